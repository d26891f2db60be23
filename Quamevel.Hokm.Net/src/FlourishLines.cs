using System.Linq;

namespace Quamevel.Hokm.Net;

/// A worn card as it travels: `<card>/<moment>/<family+family…>`.
/// The words are letters, digits and hyphen, and a worn card carries at most eight families.
public static class FlourishLines
{
    /// Where a card is worn: a trick won, a trick lost, or a hand dealt.
    public static readonly string[] Moments = { "cut", "win", "loss" };

    /// The word a menu line opens with.
    public const string Word = "flourish";

    /// The longest family name a flourish may be asked for.
    public const int LongestFamily = 16;

    /// No worn card carries more families than this.
    public const int MostTurns = 8;

    /// What a hand has worn: one card, its moment, the families to choose between.
    public static string? Write(WornCard worn)
    {
        if (!IsCard(worn.Card) || !Moments.Contains(worn.Moment)) return null;
        // Families are cut to sixteen letters, digits and hyphens before duplicates go, so "Rose"
        // and "rose!" collapse into one family; only the first eight distinct ones survive.
        var families = worn.Families.Select(Family).Where(family => family.Length > 0).Distinct().Take(MostTurns).ToArray();
        // A card whose families all clean down to nothing is not written at all rather than sent
        // with an empty third part.
        return families.Length == 0 ? null : $"{worn.Card}/{worn.Moment}/{string.Join('+', families)}";
    }

    /// What a flourish word is worn as, if it is.
    public static WornCard? Read(string word)
    {
        // Exactly three parts are required, so a family holding a slash would make the whole word
        // unreadable.
        var f = word.Split('/');
        if (f.Length != 3 || !IsCard(f[0]) || !Moments.Contains(f[1])) return null;
        // A family is kept only if it is already in cleaned form, so "Rose" on the wire is dropped
        // rather than lowered.
        var families = f[2].Split('+', System.StringSplitOptions.RemoveEmptyEntries)
            .Where(family => family.Length <= LongestFamily && family == Family(family)).Distinct().Take(MostTurns).ToArray();
        return families.Length == 0 ? null : new WornCard(f[0], f[1], families);
    }

    /// The worn cards as `flourish` lines of at most 512 characters each.
    public static IReadOnlyList<string> Mine(IEnumerable<WornCard> worn)
    {
        var lines = new List<string>();
        var line = Word;
        foreach (var item in worn.Select(Write).OfType<string>())
        {
            // The 1 is the joining space; an item that would push the line past 512 starts a new
            // line, but a single item longer than that still goes out alone over the limit.
            if (line.Length + 1 + item.Length > 512) { lines.Add(line); line = Word; }
            line += " " + item;
        }
        // A line holding only the opening word is never sent, so no worn cards gives no lines at
        // all.
        if (line.Length > Word.Length) lines.Add(line);
        return lines;
    }

    /// Is this a `flourish` line that names no seat, and what is worn.
    public static bool IsMine(string line, out IReadOnlyList<WornCard> worn)
    {
        var f = Lines.Words(line);
        worn = System.Array.Empty<WornCard>();
        // A second word that reads as a seat makes this a chair line, which IsChair handles
        // instead.
        if (f.Length < 2 || f[0] != Word || Lines.ReadSeat(f[1], out _)) return false;
        worn = f.Skip(1).Select(Read).OfType<WornCard>().ToArray();
        return true;
    }

    /// One seat's worn cards, `-` when there are none.
    public static string Chair(Quamevel.Hokm.Core.Seat seat, IEnumerable<WornCard> worn)
    {
        var items = worn.Select(Write).OfType<string>().ToArray();
        return $"{Word} {Lines.Word(seat)} {(items.Length == 0 ? "-" : string.Join(' ', items))}";
    }

    /// Is this a chair's worn cards, whose, and what is worn.
    public static bool IsChair(string line, out Quamevel.Hokm.Core.Seat seat, out IReadOnlyList<WornCard> worn)
    {
        seat = default;
        worn = System.Array.Empty<WornCard>();
        var f = Lines.Words(line);
        if (f.Length < 3 || f[0] != Word || !Lines.ReadSeat(f[1], out seat)) return false;
        // A lone `-` means the seat wears nothing; any other words that fail to read are skipped
        // and the line still counts.
        worn = f.Length == 3 && f[2] == "-" ? System.Array.Empty<WornCard>() : f.Skip(2).Select(Read).OfType<WornCard>().ToArray();
        return true;
    }

    // OWNED FLOURISHES TRAVEL SHORT //
    // -------------------------------------------------------------------------
    // an owned flourish is `flourish.<family>@<card>`; the wire carries it without the
    // `flourish.` prefix and the reader puts it back. A name that does not fit is dropped.

    /// The short name of an owned flourish, if this owned word is one.
    public static string? Short(string owned)
    {
        // The last `@` splits family from card, so a family containing `@` cannot pass the card
        // check on the remainder.
        var at = owned.LastIndexOf('@');
        // Without the `flourish.` prefix or an `@` the name is not an owned flourish and is left
        // off the wire.
        if (!owned.StartsWith("flourish.", System.StringComparison.Ordinal) || at < 0) return null;
        var family = owned[("flourish.".Length)..at];
        var game = owned[(at + 1)..];
        return family.Length == 0 || family.Length > LongestFamily || family != Family(family) || !IsCard(game) ? null : family + "@" + game;
    }

    /// A short name read back in full.
    public static string? Long(string word)
    {
        var at = word.LastIndexOf('@');
        // At zero the family would be empty, so a word starting with `@` is refused.
        if (at <= 0) return null;
        var family = word[..at];
        var game = word[(at + 1)..];
        return family.Length > LongestFamily || family != Family(family) || !IsCard(game) ? null : "flourish." + family + "@" + game;
    }

    /// The owned flourishes as one line of short names.
    public static string Owned(IEnumerable<string> owned) => "owned-flourishes " + string.Join(' ', owned.Select(Short).OfType<string>());

    /// Is this an owned-flourishes line, and the short names it carries.
    public static bool IsOwned(string line, out IReadOnlyList<string> owned)
    {
        var f = Lines.Words(line);
        owned = System.Array.Empty<string>();
        if (f.Length < 1 || f[0] != "owned-flourishes") return false;
        // The short names stay short here; callers use Long to turn one back into the full
        // `flourish.` name.
        owned = f.Skip(1).Where(word => Long(word) is not null).ToArray();
        return true;
    }

    // THE OFFER //
    // -------------------------------------------------------------------------
    // an offer travels as one line: its end in minutes, then each place as
    // place:family:price:y|o:short name – a buy travels back as offer-buy <place> <flourish>.

    /// An offer line.
    public static string Offers(int minutes, IEnumerable<(int place, string family, long price, bool by, string flourish)> places) =>
        $"offers {System.Math.Max(0, minutes)} " + string.Join(' ', places.Where(place => Short(place.flourish) is not null)
            .Select(place => $"{place.place}:{Family(place.family)}:{place.price}:{(place.by ? 'y' : 'o')}:{Short(place.flourish)}"));

    /// Is this an offer's line, when it ends, and what it sells.
    public static bool IsOffers(string line, out int minutes, out IReadOnlyList<(int place, string family, long price, bool by, string flourish)> places)
    {
        minutes = 0;
        places = System.Array.Empty<(int, string, long, bool, string)>();
        var f = Lines.Words(line);
        if (f.Length < 2 || f[0] != "offers" || !int.TryParse(f[1], out minutes) || minutes < 0) return false;
        var offered = new List<(int, string, long, bool, string)>();
        foreach (var entry in f.Skip(2))
        {
            var word = entry.Split(':');
            // Places run 0 to 9, the price must be above zero, and the fifth part must read back
            // as a short name; an entry failing any of these is skipped, not the whole line.
            if (word.Length != 5 || !int.TryParse(word[0], out var place) || place < 0 || place > 9 || !long.TryParse(word[2], out var price) || price <= 0 || word[3] is not ("o" or "y") || Long(word[4]) is null) continue;
            // The family is cleaned but not checked, so an entry whose family cleans to nothing is
            // still kept.
            offered.Add((place, Family(word[1]), price, word[3] == "y", word[4]));
        }
        places = offered;
        return true;
    }

    /// A client's ask to buy the flourish at a place – no price.
    public static string OfferBuy(int place, string flourish) => $"offer-buy {place} {Short(flourish) ?? flourish}";

    /// Is this such an ask, and for what.
    public static bool IsOfferBuy(string line, out int place, out string flourish)
    {
        place = 0;
        flourish = string.Empty;
        var f = Lines.Words(line);
        if (f.Length != 3 || f[0] != "offer-buy" || !int.TryParse(f[1], out place) || place < 0 || place > 9) return false;
        // The buy is accepted only when the flourish reads back in full, so a long name sent as is
        // by OfferBuy is refused here.
        flourish = Long(f[2]) ?? string.Empty;
        return flourish.Length > 0;
    }

    // WEAR //
    // -------------------------------------------------------------------------
    // On the wire: `wear <card> <family|->`. `-` puts the card back as it was dealt,
    // `*` is kept as it is, and anything else must already be a family name.

    /// The wear line naming the family a card travels as.
    public static string Wear(string card, string choice) => "wear " + card + " " + (choice.Length == 0 ? "-" : choice);

    /// Is this a wear line, naming what, and how it reads (`?` = nonsense).
    public static bool IsWear(string line, out string card, out string choice)
    {
        card = choice = string.Empty;
        var f = Lines.Words(line);
        if (f.Length != 3 || f[0] != "wear" || !IsCard(f[1])) return false;
        card = f[1];
        // `?` marks a word that changes when cleaned; it makes the line fail, and `*` passes
        // through untouched for the caller to keep the current family.
        choice = f[2] switch
        {
            "-" => string.Empty,
            "*" => "*",
            var word when word == Family(word) => word,
            _ => "?",
        };
        return choice != "?";
    }

    // THE TURN LINE // ------------------------------------------
    // `worn` then one `<card>/<moment>/<f+f+...>` per worn card.

    /// Everything worn, as one `worn` line.
    public static string Worn(IEnumerable<WornCard> worn) => "worn " + string.Join(' ', worn.Select(Write).OfType<string>());

    /// Is this a `worn` line, and what is worn.
    public static bool IsWorn(string line, out IReadOnlyList<WornCard> worn)
    {
        worn = System.Array.Empty<WornCard>();
        var f = Lines.Words(line);
        if (f.Length < 1 || f[0] != "worn") return false;
        worn = f.Skip(1).Select(Read).OfType<WornCard>().ToArray();
        return true;
    }

    /// The family worn at a given trick, cycling through the card's families.
    public static string Turn(WornCard worn, int trickOfTheGame) =>
        worn.Families[((trickOfTheGame % worn.Families.Count) + worn.Families.Count) % worn.Families.Count];

    private static string Family(string name)
    {
        // Lowering happens before filtering so capitals survive as letters, while anything outside
        // a-z, 0-9 and hyphen is dropped, e.g. "Gold Leaf!" becomes "goldleaf".
        var kept = new string(name.ToLowerInvariant().Where(letter => (letter is >= 'a' and <= 'z') || (letter is >= '0' and <= '9') || letter == '-').ToArray());
        return kept.Length > LongestFamily ? kept[..LongestFamily] : kept;
    }

    /// <summary>
    /// The round trip insists on the card's own spelling, so a word the card parser accepts but
    /// would write differently is refused.
    /// </summary>
    private static bool IsCard(string word) => Quamevel.Cards.Card.TryParse(word, out var card) && card.ToString() == word;
}

/*
 * Builds and reads the text lines for card-back offers, plain buys and limited-edition sales. A
 * design can travel without its "back." prefix: Short strips the prefix, Long adds it back, and
 * both accept a word only when Fine does. Builders leave out any entry that does not pass these
 * checks. Readers return false only when the leading word or the word count is wrong, and skip bad
 * entries inside a list. Rarities and refusal reasons the client does not know are turned into
 * known values.
 */
using System.Globalization;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

public static class BackLines
{
    /// <summary>
    /// This limit applies to the word after the prefix, so a full name from Long can be at most 24
    /// characters, since "back." adds five.
    /// </summary>
    public const int Longest = 19; // "prince.calligraphic"

    private const string Prefix = "back.";

    /// <summary>
    /// For example, "back.rose.gold" gives "rose.gold", while "back.rose" gives null because the
    /// rest has no dot.
    /// </summary>
    public static string? Short(string good) =>
        good.StartsWith(Prefix, StringComparison.Ordinal) && Fine(good[Prefix.Length..])
            ? good[Prefix.Length..]
            : null;

    public static string? Long(string word) => Fine(word) ? Prefix + word : null;

    public static bool Fine(string word)
    {
        // The length is checked before Split, so an overlong word is refused without being split.
        if (word.Length is 0 or > Longest) return false;
        var parts = word.Split('.');
        // The word needs exactly one dot, so "a.b.c" fails. The empty checks are needed because
        // Plain returns true for an empty part, since All is true over no letters.
        return parts is { Length: 2 }
            && parts[0] is { Length: > 0 } && parts[1] is { Length: > 0 }
            && Plain(parts[0]) && Plain(parts[1]);
    }

    /// <summary>
    /// Only lowercase ASCII letters, digits and hyphens pass, so any uppercase letter fails.
    /// </summary>
    private static bool Plain(string part) =>
        part.All(letter => letter is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    // A rarity this client does not know is read as common.
    private static string Rarity(string? said) =>
        said is "common" or "rare" or "epic" or "legendary" or "limited" ? said : "common";

    /// <summary>
    /// Minutes below zero are written as 0, and a place whose back has no fine prefixed name is
    /// dropped. For example, (3, "rare", 50, true, "back.rose.gold") is written as
    /// "3:rare:50:y:rose.gold".
    /// </summary>
    public static string Offers(
        int minutes,
        IEnumerable<(int place, string rarity, long coins, bool wanted, string back)> places) =>
        $"back-offers {Math.Max(0, minutes)} " + string.Join(' ', places
            .Where(place => Short(place.back) is not null)
            .Select(place => $"{place.place}:{Rarity(place.rarity)}:{place.coins}:{(place.wanted ? 'y' : 'o')}:{Short(place.back)}"));

    public static bool IsOffers(
        string line,
        out int minutes,
        out IReadOnlyList<(int place, string rarity, long coins, bool wanted, string back)> places)
    {
        minutes = 0;
        places = [];
        var words = Lines.Words(line);
        if (words.Length < 2 || words[0] != "back-offers" || !int.TryParse(words[1], out minutes) || minutes < 0)
            return false;
        var kept = new List<(int, string, long, bool, string)>();
        foreach (var word in words.Skip(2))
        {
            var parts = word.Split(':');
            // A kept entry needs a place from 0 to 9, positive coins, an "o" or "y" flag and a
            // fine design. The design is kept as the short word, without the prefix.
            if (parts.Length != 5 || !int.TryParse(parts[0], out var place) || place is < 0 or > 9
                || !long.TryParse(parts[2], out var coins) || coins <= 0
                || parts[3] is not ("o" or "y") || Long(parts[4]) is null)
                continue; // a place from a newer server is passed over, the rest kept
            kept.Add((place, Rarity(parts[1]), coins, parts[3] == "y", parts[4]));
        }
        places = kept;
        return true;
    }

    /// <summary>
    /// A back without the prefix is sent as it was given.
    /// </summary>
    public static string Buy(int place, string back) => $"back-offer-buy {place} {Short(back) ?? back}";

    public static bool IsBuy(string line, out int place, out string back)
    {
        place = 0;
        back = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "back-offer-buy" || !int.TryParse(words[1], out place) || place is < 0 or > 9)
            return false;
        // Unlike IsOffers, this returns the prefixed name built by Long.
        back = Long(words[2]) ?? string.Empty;
        return back.Length > 0;
    }

    // A design as it goes on the line: short when it can be, else as it is
    // when it is a fine word already.
    private static string? Wire(string back) => Short(back) ?? (Fine(back) ? back : null);

    /// <summary>
    /// An edition must be from 1 to 999, and Left and Mine must each lie between 0 and Edition.
    /// </summary>
    private static bool Fits(LimitedOffer offer) =>
        Wire(offer.Back) is not null && offer.Coins > 0
        && offer.Edition is >= 1 and <= 999 && offer.Left >= 0 && offer.Left <= offer.Edition
        && offer.Mine >= 0 && offer.Mine <= offer.Edition;

    /// <summary>
    /// Offers that fail Fits are dropped, and TrimEnd removes the trailing space when none are
    /// left, giving just "limited-offers".
    /// </summary>
    public static string LimitedOffers(IEnumerable<LimitedOffer> offers) =>
        ("limited-offers " + string.Join(' ', offers.Where(Fits)
            .Select(offer => $"{Wire(offer.Back)}:{offer.Coins}:{offer.Left}:{offer.Edition}:{offer.Mine}"))).TrimEnd();

    public static bool IsLimitedOffers(string line, out IReadOnlyList<LimitedOffer> offers)
    {
        offers = [];
        var words = Lines.Words(line);
        if (words.Length < 1 || words[0] != "limited-offers") return false;
        var kept = new List<LimitedOffer>();
        foreach (var word in words.Skip(1))
        {
            var parts = word.Split(':');
            if (parts.Length != 5 || Long(parts[0]) is null) continue;
            // NumberStyles.None allows digits only, so "-1", "+5" and padded numbers are refused.
            if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var coins)) continue;
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var left)) continue;
            if (!int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var edition)) continue;
            if (!int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var mine)) continue;
            // The design stays as the short word, which Fits accepts through the Fine branch of
            // Wire.
            var offer = new LimitedOffer(parts[0], coins, left, edition, mine);
            if (Fits(offer)) kept.Add(offer);
        }
        offers = kept;
        return true;
    }

    public static string LimitedBuy(string back) => "limited-buy " + (Wire(back) ?? back);

    public static bool IsLimitedBuy(string line, out string back)
    {
        back = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 2 || words[0] != "limited-buy") return false;
        // The name comes back with the prefix, from Long.
        back = Long(words[1]) ?? string.Empty;
        return back.Length > 0;
    }

    // Why a limited buy was refused; a reason this client does not know
    // reads as unknown.
    public static class Refused
    {
        public const string Gone = "gone";
        public const string Owned = "owned";
        public const string Coins = "coins";
        public const string Unknown = "unknown";

        internal static string Read(string said) => said is Gone or Owned or Coins ? said : Unknown;
    }

    /// <summary>
    /// The number is written as given, without any check.
    /// </summary>
    public static string LimitedGot(string back, int no) => $"limited-got {Wire(back) ?? back} {no}";

    public static bool IsLimitedGot(string line, out string back, out int no)
    {
        back = string.Empty; no = 0;
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "limited-got" || Long(words[1]) is null) return false;
        // When Lines.BackNo gives 0, the line is refused.
        no = Lines.BackNo(words[2]);
        if (no == 0) return false;
        // Unlike IsLimitedBuy, the design stays as the short word.
        back = words[1];
        return true;
    }

    // The refusal names the design too, and its reason.
    public static string LimitedNo(string back, string why) => "limited-no " + (Wire(back) ?? back) + " " + Refused.Read(why);

    public static bool IsLimitedNo(string line, out string back, out string why)
    {
        back = string.Empty; why = "unknown";
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "limited-no" || Long(words[1]) is null) return false;
        back = words[1];
        // An unknown reason still lets the line through, as "unknown".
        why = Refused.Read(words[2]);
        return true;
    }
}

public readonly record struct LimitedOffer(string Back, long Coins, int Left, int Edition, int Mine);

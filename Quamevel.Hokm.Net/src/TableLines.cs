using System.Globalization;

namespace Quamevel.Hokm.Net;

/// <summary>
/// The table words on the wire: offered tables, the limited ones and
/// their answers. A table travels as its short word; the full id is
/// <c>table.</c> followed by that word.
/// </summary>
public static class TableLines
{
    /// <summary>The longest short word a table may have.</summary>
    public const int Longest = 24;

    /// <summary>A night you get to call.</summary>
    public const string Tile = "tile";

    private const string Prefix = "table.";

    /// <summary>What <see cref="Smoke"/> gives for a word that is not a count.</summary>
    public const int NoSmoke = -1;

    /// <summary>The highest count <see cref="Smoke"/> accepts.</summary>
    public const int MostSmoke = 100;

    /// <summary>
    /// Only plain digits pass, so a sign, a space or a separator gives NoSmoke; a count above
    /// MostSmoke also gives NoSmoke, so 100 reads back as 100 and 101 as -1.
    /// </summary>
    public static int Smoke(string word) => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value <= MostSmoke ? value : NoSmoke;
    /// <summary>
    /// A count outside zero to MostSmoke is said as nothing at all, so the line simply lacks the
    /// word; 7 becomes " 7" with its leading space.
    /// </summary>
    public static string Said(int smoke) => smoke is >= 0 and <= MostSmoke ? $" {smoke}" : string.Empty;

    // The wire carries the short word; the full id is the prefix and that word.
    public static string Short(string good) => good.StartsWith(Prefix, StringComparison.Ordinal) && Fine(good[Prefix.Length..]) ? good[Prefix.Length..] : null;
    /// <summary>
    /// Null when the word would not pass Fine, so no full id is ever built from a word the wire
    /// could not carry back.
    /// </summary>
    public static string Long(string word) => Fine(word) ? Prefix + word : null;
    /// <summary>
    /// Only lowercase letters, digits and dashes, from one to Longest characters, so a short word
    /// never holds a space or a colon and fits as one word or one colon-split bit.
    /// </summary>
    public static bool Fine(string word) => word.Length > 0 && word.Length <= Longest && word.All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    /// <summary>A known rarity as it is, anything else as common.</summary>
    private static string Rarity(string said) => said is "common" or "rare" or "epic" or "legendary" or "limited" ? said : "common";

    /// <summary>
    /// An empty word is never a number, and the first character is checked only after the length
    /// is.
    /// </summary>
    public static bool IsNo(string word) => word.Length > 0 && word[0] == NoMark;
    public static int No(string word) => IsNo(word) ? Lines.BackNo(word[1..]) : 0;
    /// <summary>
    /// Outside 1 to 999 nothing is said; 12 becomes " #12", with the leading space.
    /// </summary>
    public static string NoSaid(int no) => no is >= 1 and <= 999 ? $" {NoMark}{no}" : string.Empty;

    /// <summary>The mark in front of an edition number.</summary>
    private const char NoMark = '#';

    /// <summary>
    /// The offered tables: how many minutes the offer lasts, then one
    /// word per place — slot, rarity, coins, whether this one is worn,
    /// and the table's short word: `0:rare:500:o:fox`. Places whose
    /// table has no short word are left out.
    /// </summary>
    public static string Offers(int minutes, IEnumerable<(int, string, long, bool, string)> places)
    {
        // A negative minute count goes out as zero, which keeps the reader from refusing the whole
        // line for it.
        return $"table-offers {Math.Max(0, minutes)} "
            + string.Join(' ', places.Where(place => TableLines.Short(place.Item5) != null).Select(place => $"{place.Item1}:{Rarity(place.Item2)}:{place.Item3}:{(place.Item4 ? 'y' : 'o')}:{TableLines.Short(place.Item5)}"));
    }

    /// <summary>Reads the offered tables; malformed place words are skipped.</summary>
    public static bool IsOffers(string line, out int minutes, out IReadOnlyList<(int Place, string Rarity, long Coins, bool Worn, string Back)> places)
    {
        minutes = 0;
        places = [];
        string[] words = Lines.Words(line);
        // The minute count must be present and not negative, or the whole line is refused; place
        // words after it are read one by one.
        if (words.Length < 2 || words[0] != "table-offers" || !int.TryParse(words[1], out minutes) || minutes < 0) return false;

        var wide = new List<(int, string, long, bool, string)>();
        foreach (string word in words.Skip(2))
        {
            string[] bits = word.Split(':');
            // A place must be 0 to 9, its coins above zero and its worn mark o or y; a word
            // failing any of these is dropped while the rest of the line still counts.
            if (bits.Length != 5 || !int.TryParse(bits[0], out int at) || at is < 0 or > 9
                || !long.TryParse(bits[2], out long coins) || coins <= 0 || bits[3] is not ("o" or "y")
                || TableLines.Long(bits[4]) == null) continue;                           // the look
            // An unknown rarity is kept as common rather than dropping the place.
            wide.Add((at, Rarity(bits[1]), coins, bits[3] == "y", bits[4]));
        }
        // Places stay in the order they came, and two words for the same place are both kept.
        places = wide;
        return true;
    }

    /// <summary>Asks to buy the table at a place, by its short word.</summary>
    public static string Buy(int place, string table) => $"table-offer-buy {place} {TableLines.Short(table) ?? table}";

    public static bool IsBuy(string line, out int place, out string table)
    {
        place = 0;
        table = string.Empty;
        string[] words = Lines.Words(line);
        // The place must be 0 to 9, the same range the offers reader keeps.
        if (words.Length != 3 || words[0] != "table-offer-buy" || !int.TryParse(words[1], out place) || place < 0 || place > 9) return false;

        // The wire carries the short word, so it is turned back into the full id here; a word that
        // fails Fine leaves the table empty and the line refused.
        table = TableLines.Long(words[2]) ?? string.Empty;
        return table.Length > 0;
    }

    /// <summary>The table's short word, or the word if it is already one. Null when it is not one to send.</summary>
    private static string Wire(string table) => TableLines.Short(table) ?? (TableLines.Fine(table) ? table : null);
    /// <summary>
    /// Left and the player's own count may each reach but never pass the edition size, and the
    /// edition runs 1 to 999.
    /// </summary>
    private static bool Fits(LimitedOffer offer) => TableLines.Wire(offer.Back) is not null
        && offer.Coins > 0
        && offer.Edition is >= 1 and <= 999
        && offer.Left is >= 0
        && offer.Left <= offer.Edition
        && offer.Mine is >= 0
        && offer.Mine <= offer.Edition;

    /// <summary>The limited offers, each a table word and four numbers — coins, left, edition and the player's own.</summary>
    public static string LimitedOffers(IEnumerable<LimitedOffer> offers)
        => $"limited-table-offers {string.Join(' ', offers.Where(Fits).Select(offer => $"{TableLines.Wire(offer.Back)}:{offer.Coins}:{offer.Left}:{offer.Edition}:{offer.Mine}"))}".TrimEnd();

    /// <summary>Reads the limited offers; words that do not fit are skipped.</summary>
    public static bool IsLimitedOffers(string line, out IReadOnlyList<LimitedOffer> offers)
    {
        offers = [];
        string[] words = Lines.Words(line);
        if (words.Length < 1 || words[0] != "limited-table-offers") return false;

        NumberStyles none = NumberStyles.None;
        CultureInfo culture = CultureInfo.InvariantCulture;
        var wide = new List<LimitedOffer>();
        foreach (string word in words.Skip(1))
        {
            string[] bits = word.Split(':');
            // A word needs exactly five colon-split bits and a fitting table word before any
            // number in it is read.
            if (bits.Length != 5 || !Fine(bits[0])) continue;
            // NumberStyles.None rejects signs, so none of these numbers can come in negative.
            if (!long.TryParse(bits[1], none, culture, out long id)) continue;
            if (!int.TryParse(bits[2], none, culture, out int coins)) continue;
            if (!int.TryParse(bits[3], none, culture, out int left)) continue;
            if (!int.TryParse(bits[4], none, culture, out int edition)) continue;

            var offer = new LimitedOffer(bits[0], id, coins, left, edition);
            // After parsing, the same Fits rule the writer uses decides whether the offer is kept,
            // so writer and reader agree on what is a valid offer.
            if (Fits(offer)) wide.Add(offer);
        }
        offers = wide;
        return true;
    }

    /// <summary>Asks to buy a limited table, by its word.</summary>
    public static string LimitedBuy(string table) => "limited-table-buy " + (TableLines.Wire(table) ?? table);

    public static bool IsLimitedBuy(string line, out string table)
    {
        table = string.Empty;
        string[] words = Lines.Words(line);
        if (words.Length != 2 || words[0] != "limited-table-buy") return false;

        // As with the offer buy, the full id comes back only from a word that passes Fine.
        table = TableLines.Long(words[1]) ?? string.Empty;
        return table.Length > 0;
    }

    /// <summary>The limited table and the number he got — three words.</summary>
    public static string LimitedGot(string table, int no)
        => $"limited-table-got {TableLines.Wire(table) ?? table} {no}";

    public static bool IsLimitedGot(string line, out string table, out int no)
    {
        table = string.Empty;
        no = 0;
        string[] words = Lines.Words(line);
        // Unlike the buy readers, the table is kept as the short word here, not turned into its
        // full id.
        if (words.Length != 3 || words[0] != "limited-table-got" || !TableLines.Fine(words[1])) return false;

        no = Lines.BackNo(words[2]);
        // A zero from BackNo refuses the line, so zero is never a number one got.
        if (no == 0) return false;

        table = words[1];
        return true;
    }

    /// <summary>The table and why, in the way every why travels — three words.</summary>
    public static string LimitedNo(string table, string why)
        => "limited-table-no " + (TableLines.Wire(table) ?? table) + " " + BackLines.Refused.Read(why);

    public static bool IsLimitedNo(string line, out string table, out string why)
    {
        table = string.Empty;
        why = "unknown";
        string[] words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "limited-table-no" || !TableLines.Fine(words[1])) return false;

        table = words[1];
        // The reason is read through the same Refused reader the writer used, so both sides see
        // the same value.
        why = BackLines.Refused.Read(words[2]);
        return true;
    }
}

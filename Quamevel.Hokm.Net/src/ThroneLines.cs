// A throne's word on the wire: how it is said to the vendor, and how it comes back in a place's
// offer. A good's long name is the deck's (throne.<word>); what a seat is shown is the short one.

namespace Quamevel.Hokm.Net;

public static class ThroneLines
{
    /// <summary>The longest a word gets.</summary>
    public const int Longest = 24;
    private const string Prefix = "throne.";

    /// <summary>throne.<word> as it is shown, or null if it is not a throne of this deck at all.</summary>
    public static string? Short(string good) => good.StartsWith(Prefix, StringComparison.Ordinal) && Fine(good[Prefix.Length..]) ? good[Prefix.Length..] : null;
    /// <summary>The name a throne buys is this plus its word.</summary>
    public static string? Long(string word) => Fine(word) ? Prefix + word : null;
    /// <summary>What a word may be: lower case, digits and a hyphen, short enough for one button.</summary>
    public static bool Fine(string word) => word.Length > 0 && word.Length <= Longest && word.All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    /// <summary>
    /// Any rarity not in the list is shown as common, both ways.
    /// </summary>
    private static string Rarity(string said) => said is "common" or "rare" or "epic" or "legendary" or "limited" ? said : "common";

    /// <summary>
    /// throne-offers &lt;minutes&gt; {&lt;place&gt;:&lt;rarity&gt;:&lt;wanted&gt;:&lt;with-price&gt;:&lt;for&gt;}.
    /// </summary>
    public static string Offers(int minutes, IEnumerable<(int Place, string Rarity, long Wanted, bool WithPrice, string For)> places) =>
        $"throne-offers {Math.Max(0, minutes)} " + string.Join(' ', places.Where(place => Short(place.For) is not null).Select(place => $"{place.Place}:{Rarity(place.Rarity)}:{place.Wanted}:{(place.WithPrice ? 'y' : 'o')}:{Short(place.For)}"));

    /// <summary>
    /// Reads one offers line: how long until the next price, and each place as its number, its
    /// rarity, what it wants, whether there is anything for it, and the throne (its short word);
    /// a place that is off is left out.
    /// </summary>
    public static bool IsOffers(string line, out int minutes, out IReadOnlyList<(int Place, string Rarity, long Wanted, bool WithPrice, string For)> places)
    {
        minutes = 0; places = Array.Empty<(int, string, long, bool, string)>();
        var words = Lines.Words(line);
        // The minutes parse here uses the current culture, unlike TalkLines.
        if (words.Length < 2 || words[0] != "throne-offers" || !int.TryParse(words[1], out minutes) || minutes < 0) return false;
        var read = new List<(int Place, string Rarity, long Wanted, bool WithPrice, string For)>();
        foreach (var word in words.Skip(2))
        {
            var parts = word.Split(':');
            // A bad entry is skipped, not failed, so the line still reads true with the rest;
            // place must be 0 to 9 and wanted above 0.
            if (parts.Length != 5 || !int.TryParse(parts[0], out var place) || place < 0 || place > 9) continue;
            if (!long.TryParse(parts[2], out var wanted) || wanted <= 0) continue;
            if (parts[3] is not ("o" or "y") || Long(parts[4]) is null) continue;
            read.Add((place, Rarity(parts[1]), wanted, parts[3] == "y", parts[4]));
        }
        places = read; return true;
    }

    /// <summary>
    /// One place's price (throne-offer-buy &lt;place&gt; &lt;short-throne&gt;). The index is the one the dialog had
    /// open and nothing else.
    /// </summary>
    public static string Buy(int place, string throne) => $"throne-offer-buy {place} {Short(throne) ?? throne}";
    public static bool IsBuy(string line, out int place, out string throne)
    {
        place = 0; throne = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "throne-offer-buy" || !int.TryParse(words[1], out place) || place < 0 || place > 9) return false;
        // Passed back in its long form, throne.<word>, which is the name of the good being bought.
        throne = Long(words[2]) ?? string.Empty;
        return throne.Length > 0;
    }
}

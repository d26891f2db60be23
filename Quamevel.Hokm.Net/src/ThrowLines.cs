using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Naming the throwable things on the wire. A thing a table grants is
/// <c>hokm.throw.&lt;thing&gt;</c>. The things themselves ride the
/// <c>stock</c>/<c>tray</c>/<c>more</c> lines: <c>stock</c> names a
/// thing with the count left in the pile behind a phone, <c>tray</c> a
/// hand-out of things, <c>more</c> a thing put back, optionally with
/// its coins. This file is only their names: the word for each thing,
/// its family and whether it is a modern one.
/// </summary>
public static class ThrowLines
{
    /// <summary>The pack of a fresh deal.</summary>
    public const int Pack = 10;

    /// <summary>The most things a hand-out keeps.</summary>
    public const int TrayPlaces = 6;

    /// <summary>The half of a good's identifier that comes before the thing's name.</summary>
    public const string GoodPrefix = "hokm.throw.";

    /// <summary>The word that names the pile behind a phone.</summary>
    public const string StockWord = "stock";

    /// <summary>The word that names a tray.</summary>
    public const string TrayWord = "tray";

    /// <summary>The word that names a thing put back.</summary>
    public const string MoreWord = "more";

    /// <summary>
    /// The word that names a seat that put none back, followed by the
    /// refusal's reason.
    /// </summary>
    public const string NoMoreWord = "more-";

    /// <summary>Every known thing, in no especial order.</summary>
    public static readonly IReadOnlyList<Thing> All = new[]
    {
        new Thing("slipper", Family.Striker),
        new Thing("tomato", Family.Burst),
        new Thing("tea", Family.Offering),
        new Thing("flower", Family.Fall),
        new Thing("giveh", Family.Striker),
        new Thing("charogh", Family.Striker),
        new Thing("ladle", Family.Striker),
        new Thing("skimmer", Family.Striker),
        new Thing("pillow", Family.Striker),
        new Thing("sock", Family.Striker),
        new Thing("felt-hat", Family.Striker),
        new Thing("rolling-pin", Family.Striker),
        new Thing("egg", Family.Burst),
        new Thing("watermelon", Family.Burst),
        new Thing("pomegranate", Family.Burst),
        new Thing("yogurt", Family.Burst),
        new Thing("cream-cake", Family.Burst),
        new Thing("mud", Family.Burst),
        new Thing("snowball", Family.Burst),
        new Thing("ash-reshteh", Family.Burst),
        new Thing("sharbat", Family.Offering),
        new Thing("coffee", Family.Offering),
        new Thing("faloodeh", Family.Offering),
        new Thing("saffron-ice", Family.Offering),
        new Thing("sholeh-zard", Family.Offering),
        new Thing("ghalyan", Family.Offering),
        new Thing("nuts", Family.Offering),
        new Thing("baklava", Family.Offering),
        new Thing("narcissus", Family.Fall),
        new Thing("jasmine", Family.Fall),
        new Thing("letter", Family.Fall),
        new Thing("bouquet", Family.Fall),
        new Thing("noghl", Family.Shower),
        new Thing("coins", Family.Shower),
        new Thing("petals", Family.Shower),
        new Thing("esfand", Family.Shower),
        new Thing("sangak", Family.Striker),
        new Thing("lavashak", Family.Burst),
        new Thing("bread-cheese", Family.Offering),
        new Thing("rosewater", Family.Shower),
        // The modern throws.
        new Thing("foam-slipper", Family.Striker, Modern: true),
        new Thing("remote", Family.Striker, Modern: true),
        new Thing("water-balloon", Family.Burst, Modern: true),
        new Thing("ice-cream", Family.Burst, Modern: true),
        new Thing("puffs", Family.Shower, Modern: true),
        new Thing("soda", Family.Offering, Modern: true),
        new Thing("bandari", Family.Offering, Modern: true),
        new Thing("heart-balloon", Family.Fall, Modern: true),
    };

    /// <summary>The first four things, in their own order.</summary>
    public static readonly IReadOnlyList<string> FirstFour = new[] { "slipper", "tomato", "tea", "flower" };

    /// <summary>
    /// Keyed by exact name, so a duplicate name in All throws when the class first loads, and
    /// lookups are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Thing> ByName = All.ToDictionary(t => t.Name, System.StringComparer.Ordinal);

    /// <summary>Whether a word names one of the known things.</summary>
    public static bool Knows(string name) => ByName.ContainsKey(name);

    /// <summary>The family of the thing a word names, or null.</summary>
    public static Family? FamilyOf(string name) => ByName.TryGetValue(name, out var thing) ? thing.Family : null;

    /// <summary>The good's identifier for a thing.</summary>
    public static string GoodOf(string thing) => GoodPrefix + thing;

    /// <summary>Which thing an identifier names, or null for a stranger's.</summary>
    public static string? ThingOf(string goodId)
    {
        // The exact form wins first: "hokm.throw.tea" gives "tea" with no scan.
        if (goodId.StartsWith(GoodPrefix, System.StringComparison.Ordinal) && Knows(goodId[GoodPrefix.Length..]))
        {
            return goodId[GoodPrefix.Length..];
        }
        // Any other identifier is searched for a name anywhere inside it, ignoring case, so
        // "store.TEA.pack" still gives "tea".
        foreach (var name in Longest)
        {
            // Longest is a static field declared below this method; static initializers run in
            // text order, so ByName and All must stay above it.
            if (goodId.Contains(name, System.StringComparison.OrdinalIgnoreCase)) return name;
        }
        return null;
    }

    // The longest names first, so "foam-slipper" is not read as the
    // "slipper" inside it.
    private static readonly string[] Longest = All.Select(t => t.Name)
        .OrderByDescending(n => n.Length).ThenBy(n => n, System.StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The line that names a thing and the count left in the pile.
    /// <see cref="Lines.Tidy"/> folds the word so the line always
    /// carries exactly three fields.
    /// </summary>
    public static string Stock(string thing, int left) =>
        $"{StockWord} {Lines.Tidy(thing, 16)} {System.Math.Max(0, left).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Reads the stock line, or returns false.</summary>
    public static bool IsStock(string line, out string thing, out int left)
    {
        thing = string.Empty;
        left = 0;
        var fields = Lines.Words(line);
        // A thing word with a space would make four fields; Stock tidies the word so its own lines
        // always come back as three.
        if (fields.Length != 3 || fields[0] != StockWord) return false;
        // NumberStyles.None rejects a sign, spaces and separators, so "-3" fails rather than
        // reading as a negative count.
        if (!int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var count)) return false;
        // The thing is not checked against the known names here, unlike in IsMore.
        thing = fields[1];
        left = count;
        return true;
    }

    /// <summary>The line that names a thing put back.</summary>
    public static string More(string thing) => "more " + Lines.Tidy(thing, 16);

    /// <summary>
    /// The line that names a thing put back, with its coins as a third
    /// field. Negative coins are sent as zero.
    /// </summary>
    public static string More(string thing, long coins) =>
        $"{MoreWord} {Lines.Tidy(thing, 16)} {System.Math.Max(0L, coins).ToString(CultureInfo.InvariantCulture)}";

    /// <summary>Reads the more line, or returns false.</summary>
    public static bool IsMore(string line, out string thing, out long? coins)
    {
        thing = string.Empty;
        coins = null;
        var fields = Lines.Words(line);
        // Two fields is a put-back with no coins; three carries coins. An unknown thing fails the
        // whole line.
        if (fields.Length is not (2 or 3) || fields[0] != MoreWord || !Knows(fields[1])) return false;
        if (fields.Length == 3)
        {
            // A coins field that is not plain digits fails the line instead of being dropped.
            if (!long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out var sent)) return false;
            coins = sent;
        }
        thing = fields[1];
        return true;
    }

    /// <summary>The refusal line with its reason.</summary>
    public static string NoMore(string why) => NoMoreWord + " " + why;

    /// <summary>Reads the refusal's reason, or returns false.</summary>
    public static bool IsNoMore(string line, out string why)
    {
        why = string.Empty;
        // The word must be followed by a space, so a bare "more-" with no reason never reads.
        if (!line.StartsWith(NoMoreWord + " ", System.StringComparison.Ordinal)) return false;
        why = line[(NoMoreWord.Length + 1)..].Trim();
        // A reason of only spaces trims to empty and reads as false.
        return why.Length > 0;
    }

    /// <summary>
    /// The word that is a hand-out's things, keeping only known ones,
    /// each once and at most <see cref="TrayPlaces"/>. An empty
    /// hand-out is the one dash.
    /// </summary>
    public static string TrayWordOf(IEnumerable<string> things)
    {
        var fine = Fine(things);
        return fine.Count == 0 ? "-" : string.Join(',', fine);
    }

    /// <summary>The line that serves a tray.</summary>
    public static string Tray(IEnumerable<string> things) => "tray " + TrayWordOf(things);

    /// <summary>
    /// Reads a hand-out's word: known things, <see cref="TrayPlaces"/>
    /// at most, no twin, in the order they were said.
    /// </summary>
    public static bool IsTray(string line, out IReadOnlyList<string> things)
    {
        things = System.Array.Empty<string>();
        var fields = Lines.Words(line);
        if (fields.Length != 2 || fields[0] != TrayWord) return false;
        // A lone dash is an empty hand-out; otherwise empty pieces from ",," are skipped and the
        // list goes through Fine, so a line never yields more than TrayPlaces.
        things = fields[1] == "-" ? System.Array.Empty<string>() : Fine(fields[1].Split(',', System.StringSplitOptions.RemoveEmptyEntries));
        return true;
    }

    /// <summary>Keeps the known things, each once, at most <see cref="TrayPlaces"/>.</summary>
    public static IReadOnlyList<string> Fine(IEnumerable<string> things)
    {
        var fine = new List<string>();
        foreach (var name in things)
        {
            // A twin or an unknown name is skipped without using up a place: "tea,tea,bogus,egg"
            // keeps "tea,egg".
            if (!Knows(name) || fine.Contains(name)) continue;
            fine.Add(name);
            // Stops at six, so a seventh known thing and anything after it are dropped.
            if (fine.Count == TrayPlaces) break;
        }
        return fine;
    }

    /// <summary>One thing: its name, its family and whether it is a modern one.</summary>
    public readonly record struct Thing(string Name, Family Family, bool Modern = false);

    /// <summary>The five families of a throw.</summary>
    public enum Family
    {
        Striker,

        Burst,

        Offering,

        Fall,

        Shower,
    }
}

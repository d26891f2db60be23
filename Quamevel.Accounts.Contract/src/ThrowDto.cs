using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// The throwables the game draws on, and how a good id, a list of choices or a stored
/// tray word maps onto them.
/// </summary>
public static class ThrowStock
{
    /// <summary>The size of one pack of throws.</summary>
    public const int Pack = 10;

    /// <summary>How many throwables the tray holds at most.</summary>
    public const int TrayPlaces = 6;

    /// <summary>The prefix a throwable's good id carries before its name.</summary>
    public const string GoodPrefix = "hokm.throw.";

    /// <summary>The tray word with no throwable on it.</summary>
    public const string EmptyTray = "-";

    // The throwables, in the order the game shows them; the first four are a fresh player's tray.
    public static readonly IReadOnlyList<string> All = new[]
    {
        "slipper", "tomato", "tea", "flower", "giveh", "charogh", "ladle", "skimmer", "pillow", "sock",
        "felt-hat", "rolling-pin",
        "egg", "watermelon", "pomegranate", "yogurt", "cream-cake", "mud", "snowball",
        "ash-reshteh", "sharbat", "coffee", "faloodeh", "saffron-ice", "sholeh-zard",
        "ghalyan", "nuts", "baklava",
        "narcissus", "jasmine", "letter", "bouquet", "noghl", "coins", "petals", "esfand",
        "sangak", "lavashak", "bread-cheese", "rosewater",
        "foam-slipper", "remote", "water-balloon", "ice-cream", "puffs", "soda", "bandari", "heart-balloon",
    };

    /// <summary>The tray before any choice.</summary>
    public static readonly IReadOnlyList<string> FirstFour = new[] { "slipper", "tomato", "tea", "flower" };

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "Tea" is not known even though "tea" is.
    /// </summary>
    private static readonly HashSet<string> Known = new(All, StringComparer.Ordinal);

    // The longest names first, so a good id with no prefix still reaches the right name.
    private static readonly string[] Longest = All.OrderByDescending(name => name.Length)
        .ThenBy(name => name, StringComparer.Ordinal).ToArray();

    /// <summary>True when name is a throwable the game has.</summary>
    public static bool Knows(string? name) => name is not null && Known.Contains(name);

    /// <summary>The good id a throwable lands as: the prefix, then its name.</summary>
    public static string GoodOf(string thing) => GoodPrefix + thing;

    /// <summary>
    /// The throwable a good id carries, or null when it carries none: the known name after
    /// the prefix, else the longest known name found anywhere in the id.
    /// </summary>
    public static string? ThingOf(string goodId)
    {
        // An exact prefix plus a known name returns that name directly: "hokm.throw.tea" gives
        // "tea".
        if (goodId.StartsWith(GoodPrefix, StringComparison.Ordinal) && Knows(goodId[GoodPrefix.Length..]))
        {
            return goodId[GoodPrefix.Length..];
        }

        // Longest names come first, so "foam-slipper" wins over the shorter "slipper" it contains.
        // Equal lengths are ordered ordinally, which keeps the result the same on every run.
        foreach (var name in Longest)
        {
            // Unlike Knows, this fallback ignores case and returns the listed spelling, so
            // "X.FOAM-SLIPPER" gives "foam-slipper".
            if (goodId.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // No known name appears anywhere in the id.
        return null;
    }

    /// <summary>
    /// The chosen throwables the game keeps: known, distinct, the first six.
    /// </summary>
    public static IReadOnlyList<string> Fine(IEnumerable<string> things)
    {
        // A list rather than a set, because the first-seen order is kept. A linear Contains is
        // cheap at six entries at most.
        var kept = new List<string>();
        foreach (var thing in things)
        {
            // A repeated name keeps only its first place, and an unknown one is dropped without an
            // error.
            if (!Knows(thing) || kept.Contains(thing))
            {
                continue;
            }

            kept.Add(thing);
            // Stops reading the input once six are kept, so later entries are never checked.
            if (kept.Count == TrayPlaces) { break; }
        }

        return kept;
    }

    /// <summary>
    /// A stored tray word read back: comma-joined, '-' for none, unknown names skipped,
    /// six at most, '-' again when no known name is left.
    /// Null when the word is blank or longer than 512 characters.
    /// </summary>
    public static string? TrayWordOf(string? word)
    {
        // The 512 limit applies to the raw word, before trimming.
        if (string.IsNullOrWhiteSpace(word) || word.Length > 512)
        {
            return null;
        }

        var trimmed = word.Trim();
        // "-" counts only when it stands alone. Inside a list it is just an unknown name and is
        // skipped.
        if (trimmed == EmptyTray)
        {
            return EmptyTray;
        }

        // Example: " tea, ,egg,tea,Egg " becomes "tea,egg".
        var kept = Fine(trimmed.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // An empty result is stored as "-" rather than "", so a read-back word is never blank.
        return kept.Count == 0 ? EmptyTray : string.Join(',', kept);
    }
}

/// <summary>A tray word tied to a fingerprint.</summary>
public sealed record Trayed(string Fingerprint, string Tray);

/// <summary>A throwable thrown by an account.</summary>
public sealed record Throwing(long AccountId, string Thing);

/// <summary>The throwable thrown and how many are left.</summary>
public sealed record ThrowLeft(string Thing, int Left);

/// <summary>An account's stock of goods by id.</summary>
public sealed record StockSeen(long AccountId, Dictionary<string, int> Stock);

/// <summary>A welcome grant: how many, and by whom.</summary>
public sealed record WelcomePutting(int Many, string By);

/// <summary>The count of a welcome grant that was set.</summary>
public sealed record WelcomeSet(int Many);

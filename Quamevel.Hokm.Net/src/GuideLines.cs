using System.Linq;

namespace Quamevel.Hokm.Net;

/// A guide's datagrams, the lines a player answers them with, and the key set a peer
/// remembers between sessions.
///
/// The memory is one set of short words (letter first, then letters, digits and hyphens),
/// joined by `+`, or `-` when there are none.
public static class GuideLines
{
    /// The word for an empty set.
    public const string None = "-";

    /// The longest key a player (and a datagram) may name.
    public const int Longest = 24;

    /// A set never names more keys than this.
    public const int Most = 64;

    /// The key the guide writes the first game of yours under.
    public const string FirstGame = "game";

    /// The word that opens every guide line.
    public const string Ask = "guide";

    /// The line that ends the ask at the gate.
    public const string Finished = "guide game";

    /// <summary>
    /// A letter then up to twenty-three more makes the twenty-four-character cap of Longest.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Key =
        new("^[a-z][a-z0-9-]{0,23}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// A gift the guide may give: signed in.
    public const string SignedIn = "signed";

    /// A gift the guide may give: first online.
    public const string FirstOnline = "online";

    /// A gift the guide may give: first decree.
    public const string FirstDecree = "decree";

    /// A gift the guide may give: the keepsake.
    public const string Keepsake = "keepsake";

    /// A word the guide remembers: short, lower-case, letter first. Anything else is no word.
    public static bool IsKey(string word) => word is not null && Key.IsMatch(word);

    /// Is this one of the gifts the guide gives.
    public static bool IsGift(string word) => word is FirstGame or SignedIn or FirstOnline or FirstDecree or Keepsake;

    private const char And = '+';

    /// The keys joined by `+`, or `-` when none are words.
    public static string Set(IEnumerable<string> keys)
    {
        // A null list counts as empty; keys that are not words are dropped, repeats removed and at
        // most sixty-four kept.
        var set = keys is null ? null : keys.Where(IsKey).Distinct().Take(Most).ToArray();
        return set is { Length: > 0 } ? string.Join(And, set) : None;
    }

    /// Is this the word a set travels as: `-`, or words joined `+`.
    public static bool IsSet(string word, out string[] keys)
    {
        keys = System.Array.Empty<string>();
        if (word == None) return true;
        var words = word.Split(And);
        // Reading is stricter than writing: one bad key or more than sixty-four rejects the whole
        // set instead of filtering it.
        if (words.Length > Most || !System.Array.TrueForAll(words, IsKey)) return false;
        // Duplicates are removed after the count check, so sixty-five words with repeats still
        // fail.
        keys = words.Distinct().ToArray();
        return true;
    }

    /// Is this the ask itself.
    public static bool IsAsked(string line)
    {
        var words = Lines.Words(line);
        return words is not null && words.Length == 1 && words[0] == Ask;
    }

    /// Is this any datagram the guide understands (`guide`, `guide saw …`, `guide quiet …`,
    /// `guide game`, `guide take …`, `guide on|off …`).
    public static bool IsAny(string line)
    {
        var words = Lines.Words(line);
        return words is not null && words.Length >= 1 && words[0] == Ask;
    }

    /// How the guide replies: the keys the seat is remembered under.
    public static string Saw(IEnumerable<string> keys) => $"{Ask} saw {Set(keys)}";

    /// The keys this reply remembers under, if it is one and names any.
    public static bool IsSaw(string line, out string[] keys)
    {
        keys = System.Array.Empty<string>();
        var words = Lines.Words(line);
        // A reply naming `-` reads as no reply, since it must remember at least one key.
        return words is not null && words.Length == 3 && words[0] == Ask && words[1] == "saw" && IsSet(words[2], out keys) && keys.Length != 0;
    }

    /// Whether the seat wants the guide quiet: `on` or `off`.
    public static string Quiet(bool quiet) => $"{Ask} quiet {(quiet ? "on" : "off")}";

    /// The mind a seat chose at the gate, if this line is one.
    public static bool IsQuiet(string line, out bool quiet)
    {
        quiet = false;
        var words = Lines.Words(line);
        if (words is not { Length: 3 } || words[0] != Ask || words[1] != "quiet" || words[2] is not ("on" or "off")) return false;
        quiet = words[2] == "on";
        return true;
    }

    /// Is this the line that ends the ask at the gate: `guide game`.
    public static bool IsFinished(string line)
    {
        var words = Lines.Words(line);
        return words is not null && words.Length == 2 && words[0] == Ask && words[1] == FirstGame;
    }

    /// A seat's ask to take a gift.
    public static string Take(string gift) => $"{Ask} take {gift}";

    /// Is this an ask to take a gift, and which.
    public static bool IsTake(string line, out string gift)
    {
        gift = string.Empty;
        var words = Lines.Words(line);
        if (words is not { Length: 3 } || words[0] != Ask || words[1] != "take" || !IsGift(words[2])) return false;
        gift = words[2];
        return true;
    }

    /// How the guide stands for a seat: on or off, then the keys met, waiting and taken.
    public static string Stands(bool quiet, IEnumerable<string> met, IEnumerable<string> waiting, IEnumerable<string> taken) =>
        $"{Ask} {(quiet ? "off" : "on")} {Set(met)} {Set(waiting)} {Set(taken)}";

    /// Is this how the guide stands, and what it names.
    public static bool IsStands(string line, out bool quiet, out string[] met, out string[] waiting, out string[] taken)
    {
        quiet = false;
        met = waiting = taken = System.Array.Empty<string>();
        var words = Lines.Words(line);
        // On the wire `on` means the guide speaks, so quiet is the opposite of the word.
        if (words is not { Length: 5 } || words[0] != Ask || words[1] is not ("on" or "off")) return false;
        if (!IsSet(words[2], out met) || !IsSet(words[3], out waiting) || !IsSet(words[4], out taken)) return false;
        quiet = words[1] == "off";
        return true;
    }

    /// What a gift gave: its chest (`-` for none), its coins, and its goods.
    public static string Given(string gift, string chest, long coins, IEnumerable<string> goods) =>
        string.Join(' ', new[] { "guided", gift, string.IsNullOrEmpty(chest) ? None : Lines.Tidy(chest, Longest), Big(coins) }
            .Concat(goods.Select(good => Lines.Tidy(good, 48))));

    /// Is this what a gift gave, and what.
    public static bool IsGiven(string line, out string gift, out string chest, out long coins, out string[] goods)
    {
        gift = chest = string.Empty;
        coins = 0;
        goods = System.Array.Empty<string>();
        var words = Lines.Words(line);
        // Coins must be plain digits with no sign, matching Big, which writes a negative amount as
        // 0.
        if (words.Length < 4 || words[0] != "guided" || !IsGift(words[1]) || !Long(words[3], out coins)) return false;
        gift = words[1];
        // `-` reads back as no chest, mirroring the writer; the chest is not checked against the
        // length cap.
        chest = words[2] == None ? string.Empty : words[2];
        // The goods are whatever words follow, unchecked; none gives an empty list.
        goods = words[4..];
        return true;
    }

    private static string Big(long number) => System.Math.Max(0L, number).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static bool Long(string word, out long number) =>
        long.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number);
}

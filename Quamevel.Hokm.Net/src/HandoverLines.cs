/*
 * Builds and reads the handover datagrams, each opening with `handover` and a verb: `ask` and
 * `asking` name a device, `fell` and the four answers carry an id, and the outcomes and `cancel`
 * stand alone. Each builder pairs with an Is reader that returns false, with empty or zero out
 * values, on any mismatch. Writers turn an unknown kind into `device`, pass names through
 * Lines.Plain to at most 48 characters and write negative ids as 0. The device name is always the
 * last field, read back as every word after the kind.
 */
using System.Linq;

namespace Quamevel.Hokm.Net;

/// Lines for handing a session over to another device; none carries a password or token.
public static class HandoverLines
{
    public const string Head = "handover";
    public const int LongestName = 48;
    public static readonly string[] Kinds = { "phone", "tablet", "computer", "browser", "device" };
    public static readonly string[] Answers = { "give", "keep", "block", "notme" };
    public const string Given = "handover given", Kept = "handover kept", Blocked = "handover blocked", Busy = "handover busy", NotMine = "handover notme", Cancel = "handover cancel";

    public static bool IsAny(string line) => Lines.Verb(line) == Head;
    /// <summary>
    /// TrimEnd drops the trailing space left when Name returns empty for a blank device, giving
    /// e.g. `handover ask 7 phone`.
    /// </summary>
    public static string Ask(int id, string kind, string device) => $"{Head} ask {Id(id)} {Kind(kind)} {Name(device)}".TrimEnd();
    public static bool IsAsk(string line, out int id, out string kind, out string device) => Described(line, "ask", out id, out kind, out device);
    public static string Fell(int id) => $"{Head} fell {Id(id)}";
    public static bool IsFell(string line, out int id)
    {
        id = 0;
        var w = Lines.Words(line);
        return w.Length == 3 && w[0] == Head && w[1] == "fell" && ReadId(w[2], out id);
    }
    public static string Moved(string kind, string device) => $"{Head} moved {Kind(kind)} {Name(device)}".TrimEnd();
    public static bool IsMoved(string line, out string kind, out string device)
    {
        kind = device = string.Empty;
        var w = Lines.Words(line);
        if (w.Length < 3 || w[0] != Head || w[1] != "moved" || Array.IndexOf(Kinds, w[2]) < 0) return false;
        kind = w[2];
        // The rest of the words become the name, rejoined with single spaces; with exactly three
        // words the name is empty.
        device = string.Join(' ', w.Skip(3));
        return true;
    }
    public static string Give(int id) => Answer("give", id);
    public static string Keep(int id) => Answer("keep", id);
    public static string Block(int id) => Answer("block", id);
    public static string NotMe(int id) => Answer("notme", id);
    static string Answer(string word, int id) => $"{Head} {word} {Id(id)}";
    public static bool IsAnswer(string line, out string answer, out int id)
    {
        answer = string.Empty; id = 0;
        var w = Lines.Words(line);
        if (w.Length != 3 || w[0] != Head || Array.IndexOf(Answers, w[1]) < 0 || !ReadId(w[2], out id)) return false;
        answer = w[1]; return true;
    }
    /// <summary>
    /// Seconds are clamped to 1..600 before writing, so 0 goes out as 1 and 900 as 600; IsAsking
    /// only requires at least 1.
    /// </summary>
    public static string Asking(int seconds, string kind, string device) => $"{Head} asking {Math.Clamp(seconds, 1, 600).ToString(System.Globalization.CultureInfo.InvariantCulture)} {Kind(kind)} {Name(device)}".TrimEnd();
    public static bool IsAsking(string line, out int seconds, out string kind, out string device)
    {
        seconds = 0; kind = device = string.Empty;
        var w = Lines.Words(line);
        // NumberStyles.None rejects signs, spaces and separators, so `+5` or `-5` fails here
        // before the range test.
        if (w.Length < 4 || w[0] != Head || w[1] != "asking" || !int.TryParse(w[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out seconds) || seconds < 1 || Array.IndexOf(Kinds, w[3]) < 0) return false;
        kind = w[3]; device = string.Join(' ', w.Skip(4));
        return true;
    }
    public static bool IsOutcome(string line, out string outcome)
    {
        outcome = string.Empty;
        var w = Lines.Words(line);
        // `cancel` has the same two-word shape but is not an outcome here; IsCancel reads it.
        if (w.Length != 2 || w[0] != Head || w[1] is not ("given" or "kept" or "blocked" or "busy" or "notme")) return false;
        outcome = w[1]; return true;
    }
    public static bool IsCancel(string line)
    {
        var w = Lines.Words(line);
        return w is not null && w.Length == 2 && w[0] == Head && w[1] == "cancel";
    }
    public static string Kind(string kind) => Array.IndexOf(Kinds, kind) >= 0 ? kind : "device";
    public static string Name(string device) => string.IsNullOrWhiteSpace(device) ? string.Empty : Lines.Plain(device, LongestName);
    /// <summary>
    /// Writing negatives as 0 keeps every written id acceptable to ReadId.
    /// </summary>
    static string Id(int id) => Math.Max(id, 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
    static bool ReadId(string word, out int id) => int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out id) && id >= 0;
    /// <summary>
    /// Shared by IsAsk: verb, id, a listed kind, then the name; four words give an empty name.
    /// </summary>
    static bool Described(string line, string what, out int id, out string kind, out string device)
    {
        id = 0; kind = device = string.Empty;
        var w = Lines.Words(line);
        if (w.Length < 4 || w[0] != Head || w[1] != what || !ReadId(w[2], out id) || Array.IndexOf(Kinds, w[3]) < 0) return false;
        kind = w[3]; device = string.Join(' ', w.Skip(4));
        return true;
    }
}

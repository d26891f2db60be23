using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Wording the vouch (back-channel) errand: the lines that fetch the
/// hold and tie it back. Like the other line grammars, this speaks
/// plain strings, so its grammar is checkable without an engine.
/// </summary>
public static class VouchLines
{
    /// <summary>The providers whose vouch tool a phone opens.</summary>
    public const string Google = "google", Apple = "apple";

    /// <summary>The code said for a hold.</summary>
    public const string ForIn = "in";

    /// <summary>The code said for a link.</summary>
    public const string ForTie = "link";

    private const string None = "-";

    /// <summary>The asking for ties, and the opening word of its reply.</summary>
    public const string AskTies = "vouch-ties";

    /// <summary>The opening word of the closing line.</summary>
    public const string Done = "vouch-done";

    /// <summary>The phone's word: the back-channel tool is still out, check again.</summary>
    public const string Wait = "vouch-wait";

    /// <summary>Whether a line opens any vouch line, right or wrong in the rest.</summary>
    public static bool IsAny(string line) => System.Array.IndexOf(Verbs, Lines.Verb(line)) >= 0;

    /// <summary>The errand that opens the provider's vouch tool.</summary>
    public static string Vouch(string provider, string nonce, string token, string? code = null, string? errand = null)
        => $"vouch {provider} {nonce} {token} {Word(code)} {Word(errand)}";

    /// <summary>Reads the errand, or returns false. A dash is no code/errand.</summary>
    public static bool IsVouch(string line, out string provider, out string nonce, out string token, out string? code, out string? errand)
    {
        // Outs are set before any check so a false return leaves empty strings and null codes,
        // never stale values.
        provider = nonce = token = string.Empty;
        code = errand = null;
        var fields = Lines.Words(line);
        // Vouch always writes six fields, with a dash standing in for a missing code or errand, so
        // the count stays fixed.
        if (fields.Length != 6 || fields[0] != "vouch") return false;
        (provider, nonce, token, code, errand) = (fields[1], fields[2], fields[3], Some(fields[4]), Some(fields[5]));
        return true;
    }

    /// <summary>The errand that fetches a hold.</summary>
    public static string Open(string hold) => "vouch-open " + hold;

    /// <summary>Reads the open errand's hold, or returns false.</summary>
    public static bool IsOpen(string line, out string hold) => One(line, "vouch-open", out hold);

    /// <summary>The errand that claims a hold.</summary>
    public static string Claim(string hold) => "vouch-claim " + hold;

    /// <summary>Reads the claim errand's hold, or returns false.</summary>
    public static bool IsClaim(string line, out string hold) => One(line, "vouch-claim", out hold);

    /// <summary>The errand that sends the provider, nonce, token and code back.</summary>
    public static string Tie(string provider, string nonce, string token, string? code = null)
        => $"vouch-tie {provider} {nonce} {token} {Word(code)}";

    /// <summary>Reads the tie errand, or returns false. A dash is no code.</summary>
    public static bool IsTie(string line, out string provider, out string nonce, out string token, out string? code)
    {
        provider = nonce = token = string.Empty;
        code = null;
        var fields = Lines.Words(line);
        if (fields.Length != 5 || fields[0] != "vouch-tie") return false;
        (provider, nonce, token, code) = (fields[1], fields[2], fields[3], Some(fields[4]));
        return true;
    }

    /// <summary>The ask to go out for a word, with its purpose.</summary>
    public static string Send(string purpose) => "vouch-send " + purpose;

    /// <summary>Reads the send ask's purpose, or returns false.</summary>
    public static bool IsSend(string line, out string purpose) => One(line, "vouch-send", out purpose);

    /// <summary>The look: the asking word, and a code when one is given.</summary>
    public static string Look(string word, string? code = null)
        => code is null ? "vouch-look " + word : "vouch-look " + word + " " + Code(code);

    /// <summary>Reads the look word, or returns false.</summary>
    public static bool IsLook(string line, out string word)
        => IsLook(line, out word, out _);

    /// <summary>Reads the look word and its code, or returns false.</summary>
    public static bool IsLook(string line, out string word, out string? code)
    {
        word = string.Empty;
        code = null;
        var fields = Lines.Words(line);
        // Two fields is a look with no code; three carries the code already tidied by Code.
        if (fields is not ([_, _] or [_, _, _]) || fields[0] != "vouch-look") return false;
        word = fields[1];
        code = fields.Length == 3 ? Some(fields[2]) : null;
        return true;
    }

    // The typed code keeps up to twelve letters and nothing a space
    // might split the line on.
    private static string Code(string code)
    {
        // Spaces are removed so the code stays one field; an all-space code becomes the dash.
        var kept = new string(code.Where(letter => !char.IsWhiteSpace(letter)).ToArray());
        return kept.Length == 0 ? "-" : kept.Length > 12 ? kept[..12] : kept;
    }

    /// <summary>Whether a line asks for the ties.</summary>
    public static bool IsAskTies(string line) => line == AskTies;

    /// <summary>One held member: <c>hold provider covered</c>.</summary>
    public static string Hold(string hold, string provider, string covered)
        => $"vouch-hold {hold} {provider} {covered}";

    /// <summary>Reads one held member, or returns false.</summary>
    public static bool IsHold(string line, out string hold, out string provider, out string covered)
    {
        hold = provider = covered = string.Empty;
        var fields = Lines.Words(line);
        if (fields.Length != 4 || fields[0] != "vouch-hold") return false;
        (hold, provider, covered) = (fields[1], fields[2], fields[3]);
        return true;
    }

    /// <summary>The errand that confirms a provider was tied.</summary>
    public static string Tied(string provider) => "vouch-tied " + provider;

    /// <summary>Reads the confirmation errand's provider, or returns false.</summary>
    public static bool IsTied(string line, out string provider) => One(line, "vouch-tied", out provider);

    /// <summary>The closing line with the code served.</summary>
    public static string Finished(string code) => Done + " " + code;

    /// <summary>Reads the closing line and its code, if any, or returns false.</summary>
    public static bool IsFinished(string line, out string? code)
    {
        code = null;
        var fields = Lines.Words(line);
        // A bare "vouch-done" is a close without a code.
        if (fields is not ([_, _] or [_])) return false;
        if (fields[0] != Done) return false;
        code = fields.Length == 2 ? fields[1] : null;
        return true;
    }

    /// <summary>The ask for a code, with the time left, marked <c>wrong</c> after a wrong one.</summary>
    public static string AskCode(int left, bool wrong = false) =>
        string.Create(CultureInfo.InvariantCulture, $"vouch-code {left}{(wrong ? " wrong" : string.Empty)}");

    /// <summary>Reads the code ask: the time left, at most 99, and whether it follows a wrong one.</summary>
    public static bool IsAskCode(string line, out int left, out bool wrong)
    {
        left = 0;
        wrong = false;
        var fields = Lines.Words(line);
        // Three fields are accepted only when the third is exactly "wrong".
        if (fields is not [_, _] and not [_, _, "wrong"]) return false;
        if (fields[0] != "vouch-code") return false;
        wrong = fields.Length == 3;
        // Above 99 is refused even when it parses.
        return int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out left) && left <= 99;
    }

    /// <summary>The reply to a send ask: the word it went to and its minutes.</summary>
    public static string Sent(string word, int minutes) =>
        string.Create(CultureInfo.InvariantCulture, $"vouch-sent {word} {minutes}");

    /// <summary>Reads the sent reply, or returns false.</summary>
    public static bool IsSent(string line, out string word, out int minutes)
    {
        word = string.Empty;
        minutes = 0;
        var fields = Lines.Words(line);
        if (fields.Length != 3 || fields[0] != "vouch-sent") return false;
        word = fields[1];
        return int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out minutes);
    }

    /// <summary>The ties ask's reply: one <c>word:id</c> field per tie, dash where there is no id.</summary>
    public static string Ties(System.Collections.Generic.IEnumerable<(string Word, string? TieId)> ties)
        => string.Join(' ', ties.Select(tie => tie.Word + ":" + (tie.TieId ?? None)).Prepend(AskTies));

    /// <summary>Reads the ties reply, or returns false. Dash is no id.</summary>
    public static bool IsTies(string line, out System.Collections.Generic.IReadOnlyList<(string Word, string? TieId)> ties)
    {
        ties = System.Array.Empty<(string, string?)>();
        var fields = Lines.Words(line);
        if (fields.Length == 0 || fields[0] != AskTies) return false;
        ties = fields.Skip(1).Select(word =>
        {
            var cut = word.IndexOf(':');
            // A field with no colon, or one that starts with a colon, keeps the whole field as the
            // word with no id.
            return cut <= 0 ? (word, (string?)null) : (word[..cut], Some(word[(cut + 1)..]));
        }).ToArray();
        return true;
    }

    /// <summary>
    /// Empty or blank text becomes the dash so the line keeps its field count.
    /// </summary>
    private static string Word(string? said) => string.IsNullOrWhiteSpace(said) ? None : said;

    /// <summary>
    /// Only the exact dash means none; any other text is kept.
    /// </summary>
    private static string? Some(string word) => word == None ? null : word;

    private static bool One(string line, string verb, out string said)
    {
        said = string.Empty;
        var fields = Lines.Words(line);
        // Exactly two fields, so a value with a space in it fails to read.
        if (fields.Length != 2 || fields[0] != verb) return false;
        said = fields[1];
        return true;
    }

    /// <summary>The opening words.</summary>
    public static readonly string[] Verbs = { "vouch", "vouch-open", "vouch-claim", "vouch-tie", "vouch-send", "vouch-look", AskTies };
}

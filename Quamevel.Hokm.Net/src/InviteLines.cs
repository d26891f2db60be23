using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Lines about invites: a player's own code, one invite claimed, listed or taken,
/// and chests offering coins and goods for invites.
/// </summary>
public static class InviteLines
{
    // how a code was passed on.
    public static readonly string[] Hows = ["link", "play", "clipboard", "typed"];

    public const string Mine = "invites";
    public const string ClipboardMark = "quamevel-invite:";

    /// <summary>Any line of ours about invites at all.</summary>
    public static bool IsAny(string line)
    {
        var f = Lines.Words(line);
        // The bare "invites" is the only one-word line counted; anything else must open with
        // "invite".
        return f is { Length: 1 } && f[0] is Mine || f is { Length: >= 1 } && f[0] is "invite";
    }

    /// <summary>A claim: "invite ABC7Q link", with the referring account after it when known.</summary>
    public static string Claim(string code, string how, string? from = null) => from is { Length: > 0 }
        ? $"invite {Lines.Tidy(code, 16)} {how} {Lines.Tidy(from, 16)}"
        : $"invite {Lines.Tidy(code, 16)} {how}";

    public static bool IsClaim(string line, out string code, out string how, out string? from)
    {
        code = how = string.Empty;
        from = null;
        var f = Lines.Words(line);
        // "invite take ..." is kept out so a take of three words is never read as a claim; the
        // second word must also be a known how.
        if (f is not ({ Length: 3 or 4 } and ["invite", not "take", ..]) || Array.IndexOf(Hows, f[2]) < 0)
            return false;
        code = f[1];
        how = f[2];
        // A fourth word is the referring account; with three words from stays null.
        if (f.Length is 4) from = f[3];
        return true;
    }

    /// <summary>"invites" asked on its own.</summary>
    public static bool IsMine(string line)
    {
        var f = Lines.Words(line);
        return f is [Mine];
    }

    /// <summary>"invite take 3": taking the reward of one invite.</summary>
    public static string Take(long invite) => $"invite take {invite}";

    public static bool IsTake(string line, out long invite)
    {
        invite = 0;
        var f = Lines.Words(line);
        // Number allows no sign, spaces or separators, so "-3" or "+3" fails and invite stays 0.
        return f is ["invite", "take", var n] && Number(n, out invite);
    }

    /// <summary>"invited ali": the account that invited this one.</summary>
    public static string Invited(string handle) => $"invited {Lines.Handle(handle)}";

    public static bool IsInvited(string line, out string handle)
    {
        handle = string.Empty;
        var f = Lines.Words(line);
        if (f is not ["invited", _]) return false;
        handle = f[1];
        return true;
    }

    /// <summary>"invites 3 1200 4": three counts about this account's invites.</summary>
    public static string List(int came, int earned, int lines) => $"invites {came} {earned} {lines}";

    public static bool IsList(string line, out int came, out int earned, out int lines)
    {
        came = earned = lines = 0;
        var f = Lines.Words(line);
        // All three counts must read as whole non-negative ints; one bad word fails the line.
        return f is [Mine, _, _, _] && Count(f[1], out came) && Count(f[2], out earned) && Count(f[3], out lines);
    }

    /// <summary>
    /// The time is sent as Unix seconds; a Local or Unspecified value is relabelled UTC, not
    /// converted, so its clock digits are kept as they stand.
    /// </summary>
    public static string Line(bool gift, long id, DateTime when, string handle) =>
        $"inviteline {(gift ? "gift" : "way")} {id} {new DateTimeOffset(DateTime.SpecifyKind(when, DateTimeKind.Utc)).ToUnixTimeSeconds()} {Lines.Handle(handle)}";

    public static bool IsLine(string line, out bool gift, out long id, out DateTime when, out string handle)
    {
        gift = false;
        id = 0;
        when = default;
        handle = string.Empty;
        var f = Lines.Words(line);
        if (f is not ["inviteline", "gift" or "way", _, _, _]) return false;
        gift = f[1] is "gift";
        handle = f[4];
        // Seconds past the largest DateTimeOffset are refused, since FromUnixTimeSeconds would
        // throw on them.
        if (!long.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out var at) ||
            at > DateTimeOffset.MaxValue.ToUnixTimeSeconds()) return false;
        when = DateTimeOffset.FromUnixTimeSeconds(at).UtcDateTime;
        // Handle and time are set before the id is checked, so on false the outs may hold part of
        // the line.
        return Number(f[2], out id);
    }

    /// <summary>"invitechest Chest 5 goods...": a chest offering coins and goods for invites.</summary>
    public static string Chest(string chest, long coins, IEnumerable<string> goods) =>
        $"invitechest {Lines.Tidy(chest, 24)} {coins}" +
        (string.Join(' ', goods.Select(good => Lines.Tidy(good, 64))) is { Length: > 0 } bag ? " " + bag : string.Empty);

    public static bool IsChest(string line, out string chest, out long coins, out string[] goods)
    {
        chest = string.Empty;
        coins = 0;
        goods = [];
        var f = Lines.Words(line);
        // Goods are optional: "invitechest Box 5" reads with an empty goods array.
        if (f is not ["invitechest", _, _, ..]) return false;
        chest = f[1];
        // Goods start at the fourth word; each good is one word, as Chest tidies them.
        goods = [.. f.Skip(3)];
        return Number(f[2], out coins);
    }

    /// <summary>Picks an invite code, and the referring account when there is one, out of
    /// clipboard text; both are letters and digits only.</summary>
    public static (string Code, string? From)? FromClipboard(string? clip)
    {
        var f = (clip ?? string.Empty).Trim();
        if (!f.StartsWith(ClipboardMark, StringComparison.Ordinal)) return null;
        var parts = f[ClipboardMark.Length..].Split(':');
        // The text after the mark splits on ':' into a kind, f or p, then a code of 4 to 12
        // letters or digits; "quamevel-invite:p:ab7q" gives code AB7Q.
        if (parts.Length < 2 || parts[0] is not ("f" or "p") || parts[1].Length is < 4 or > 12 ||
            !parts[1].All(char.IsLetterOrDigit)) return null;
        // A third part that holds anything else than letters or digits is dropped, not the whole
        // clip; an empty third part gives an empty from.
        var from = parts.Length > 2 && parts[2].All(char.IsLetterOrDigit) ? parts[2].ToUpperInvariant() : null;
        return (parts[1].ToUpperInvariant(), from);
    }

    private static bool Number(string word, out long number) =>
        long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static bool Count(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}

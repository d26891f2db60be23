/*
 * Builds and parses three text protocol lines about copy numbers: the one-word request "copies", a
 * "numbers" line naming a good and its copy numbers, and a "held" line listing goods with their
 * lowest copy numbers. The builders filter and cap their input, and the parsers split a line with
 * Lines.Words and check that format.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

// CopyLines - the protocol lines about copy counts and held goods
public static class CopyLines
{
    // ask for the copies count
    public const string Asked = "copies";
    // at most these many numbers in one line
    public const int Most = 8;
    // at most these many held goods in one line
    public const int MostHeld = 2000;

    /// <summary>
    /// True only when the line splits into exactly the single word "copies".
    /// </summary>
    public static bool IsAsked(string? line)
    {
        string[]? f = Lines.Words(line);
        return f != null && f.Length == 1 && f[0] == Asked;
    }

    // a line naming a good and its distinct positive copy numbers
    public static string Numbers(string? good, IEnumerable<int> numbers) => string.Join(' ', numbers
        .Where((int number) => number >= 1).Distinct().Order().Take(Most).Select((int number) => number.ToString(CultureInfo.InvariantCulture))
        .Prepend(CupLines.IsGood(good) ? good! : "-").Prepend("numbers"));

    public static bool IsNumbers(string? line, out string good, out IReadOnlyList<int> numbers)
    {
        // The outs are set first, so every false return leaves them empty.
        good = string.Empty;
        numbers = Array.Empty<int>();
        string[]? f = Lines.Words(line);
        // The line needs the keyword, a good accepted by CupLines.IsGood, and one to Most numbers,
        // so it has 3 to 10 words.
        if (f == null || f.Length < 3 || f.Length > 2 + Most || f[0] != "numbers" || !CupLines.IsGood(f[1])) return false;
        List<int> n = new();
        foreach (string at in f.Skip(2)) {
            // NumberStyles.None rejects signs and spaces, so "+3" and "-1" fail, and zero fails
            // the check below; one bad word rejects the whole line.
            if (!int.TryParse(at, NumberStyles.None, CultureInfo.InvariantCulture, out int one) || one < 1) return false;
            n.Add(one);
        }
        good = f[1];
        numbers = n;
        return true;
    }

    // a line of held goods with their lowest copy numbers - "held sardine:2 chicken:3"
    public static string Held(IEnumerable<(string Good, int Revision)> held) =>
        ("held " + string.Join(' ', held.Where((one) => CupLines.IsGood(one.Good))
            .GroupBy((one) => one.Good, StringComparer.Ordinal)
            .Select((good) => (good.Key, revision: good.Select((one) => one.Revision).Where((number) => number >= 1).DefaultIfEmpty(0).Min()))
            .OrderBy((good) => good.Key, StringComparer.Ordinal).Take(MostHeld)
            .Select((good) => good.revision >= 1 ? good.Key + ":" + good.revision.ToString(CultureInfo.InvariantCulture) : good.Key))).TrimEnd();

    public static bool IsHeld(string? line, out IReadOnlyList<(string Good, int Revision)> held)
    {
        held = Array.Empty<(string Good, int Revision)>();
        string[]? f = Lines.Words(line);
        // A bare "held" is accepted and gives an empty list, as Held writes when no good is kept.
        if (f == null || f.Length < 1 || f[0] != "held") return false;
        List<(string Good, int Revision)> h = new();
        // Only the first MostHeld words after the keyword are read; the rest are ignored rather
        // than rejecting the line.
        foreach (string at in f.Skip(1).Take(MostHeld)) {
            int colon = at.IndexOf(':');
            string good = colon < 0 ? at : at[..colon];
            int revision = 0;
            // A bad or non-positive number drops only that word, so "sardine:0" is skipped while
            // "sardine" is kept with revision 0.
            if (colon >= 0 && (!int.TryParse(at[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out revision) || revision < 1)) continue;
            if (CupLines.IsGood(good)) h.Add((good, revision));
        }
        held = h;
        return true;
    }
}

/*
 * Turns raw text into names and judges them. Clean normalizes to composed form, drops invisible
 * runes and any joiner not standing between letters or emoji, and folds each run of whitespace
 * into one space. Wrong then measures the cleaned name in text elements and returns the first rule
 * it breaks as a message. Try and Keep chain the two in that order, with Keep falling back to
 * Nobody. Fit shortens a name to at most Longest text elements, counted the way Places counts
 * them.
 */
using System.Globalization;
using System.Text;

namespace Quamevel.Accounts.Contract;

public static class Naming
{
    public const int Shortest = 2;
    public const int Longest = 16;
    public const int MostEmoji = 3;
    public const string Nobody = "Player";

    /// <summary>
    /// Compared against the whole lowercased name, so "Admin" is refused but "admin1" is not.
    /// </summary>
    public static readonly IReadOnlyList<string> Reserved =
        ["guest", "مهمان", "quamevel", "house", "خانه", "admin", "bot", "player", "بازیکن"];
    private static readonly string[] HousePrefixes = ["left:", "email:", "gone:"];

    private const int Zwnj = 0x200C;
    private const int Zwj = 0x200D;

    // sanctions driftwood from the raw input and keeps the good cargo;
    // a space is a space, no matter whoever threw it
    public static string Clean(string raw)
    {
        // Composing first makes precomposed and decomposed spellings give the same runes; a null
        // input becomes empty.
        var glyphs = (raw ?? string.Empty).Normalize(NormalizationForm.FormC).EnumerateRunes().ToList();
        var keys = new StringBuilder();

        for (var k = 0; k < glyphs.Count; k++)
        {
            var glyph = glyphs[k];
            if (IsInvisible(glyph))
                continue;
            // A ZWNJ survives only between two letters, so one at either end is dropped. The
            // neighbours are read from the uncleaned list, so an invisible rune beside it blocks
            // it.
            if (glyph.Value == Zwnj && !(k > 0 && k + 1 < glyphs.Count && Rune.IsLetter(glyphs[k - 1]) && Rune.IsLetter(glyphs[k + 1])))
                continue;
            // A ZWJ is kept only when it joins two pictographic runes.
            if (glyph.Value == Zwj && !(k > 0 && k + 1 < glyphs.Count && IsPictographic(glyphs[k - 1]) && IsPictographic(glyphs[k + 1])))
                continue;

            // Any whitespace becomes at most one space, and leading whitespace is dropped: "  a \t
            // b" gives "a b".
            if (Rune.IsWhiteSpace(glyph))
            {
                if (keys.Length > 0 && keys[^1] != ' ')
                    keys.Append(' ');
                continue;
            }

            keys.Append(glyph.ToString());
        }

        // Removes the single space left behind by trailing whitespace.
        return keys.ToString().TrimEnd(' ');
    }

    // checks a name already cleaned; null means it may pass
    public static string? Wrong(string name, IEnumerable<string>? banned = null)
    {
        if (name.Length == 0)
            return "a name cannot be nothing";

        var keys = 0;
        var emoji = 0;
        var marks = 0;

        // Counting text elements makes a letter with its combining marks, or a joined emoji
        // sequence, count as one.
        var runner = StringInfo.GetTextElementEnumerator(name);
        while (runner.MoveNext())
        {
            keys++;
            var note = ((string)runner.Current).EnumerateRunes().ToList();
            if (note.Any(Rune.IsControl))
                return "that name has something in it that is not a letter";
            // An element holding any pictographic rune counts as one emoji, and its other runes
            // are not checked or counted as letters.
            if (note.Any(IsPictographic))
            {
                emoji++;
                continue;
            }
            // Any other rune must be a letter, digit, space, ZWNJ, combining mark or one of ' - .
            // _, and marks counts letter runes.
            foreach (var chap in note)
            {
                if (Rune.IsLetter(chap))
                    marks++;
                else if (!Rune.IsDigit(chap) && chap.Value != ' ' && chap.Value != Zwnj && !IsMark(chap) && !IsAllowedMark(chap))
                    return "that name has a mark in it that cannot be written here";
            }
        }

        // These limits run only after the loop, so a control or mark error is reported first.
        if (keys < Shortest || keys > Longest)
            return $"a name is {Shortest} to {Longest} letters";
        if (emoji > MostEmoji)
            return $"a name carries at most {MostEmoji} emoji";
        // A name made only of digits, emoji or allowed marks, such as "12" or "__", fails here.
        if (marks == 0)
            return "a name needs at least one letter";

        var lower = name.ToLowerInvariant();
        if (Reserved.Contains(lower) || HousePrefixes.Any(prefix => lower.StartsWith(prefix, StringComparison.Ordinal)))
            return "that name belongs to the house";

        if (banned is not null)
        {
            // Banned words must match a whole space-separated word, so banning "bad" refuses "bad
            // guy" but not "badguy".
            var words = lower.Split(' ');
            if (banned.Any(word => words.Contains(word.Trim().ToLowerInvariant())))
                return "that name cannot be used here";
        }

        return null;
    }

    public static (string? Name, string? Wrong) Try(string raw, IEnumerable<string>? banned = null)
    {
        var cleared = Clean(raw);
        var wrong = Wrong(cleared, banned);
        // Exactly one of the pair is non-null.
        return wrong is null ? (cleared, null) : (null, wrong);
    }

    // the cleaned name when it passes the check above, otherwise the fallback
    public static string Keep(string raw, IEnumerable<string>? banned = null) => Try(raw, banned).Name ?? Nobody;

    // a name is not sent past sixteen letters in full,
    // it is shortened first so the words stay whole, then cut
    public static string Fit(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var fitted = string.Join(' ', words);
        // Drops trailing words while it is too long: "alpha beta gamma delta" has 22 elements and
        // becomes "alpha beta gamma", which has 16.
        while (words.Length > 1 && Places(fitted) > Longest)
            fitted = string.Join(' ', (words = words[..^1]));
        if (Places(fitted) <= Longest)
            return fitted;

        // A single word that is still too long is cut to its first Longest text elements, so no
        // emoji sequence is split.
        var runner = StringInfo.GetTextElementEnumerator(fitted);
        var cut = new StringBuilder();
        for (var k = 0; k < Longest && runner.MoveNext(); k++)
            cut.Append((string)runner.Current);
        return cut.ToString().TrimEnd();
    }

    // how many letters (and emoji) a name is made of,
    // not how many characters
    public static int Places(string name) => new StringInfo(name).LengthInTextElements;

    private static bool IsAllowedMark(Rune rune) => rune.Value is '\'' or '-' or '.' or '_';

    private static bool IsMark(Rune rune)
    {
        var group = Rune.GetUnicodeCategory(rune);
        // Allowing combining marks lets vowel signs and diacritics pass Wrong.
        return group is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>
    /// Clean removes these runes outright; ZWNJ and ZWJ are absent here, so they reach the joiner
    /// checks instead.
    /// </summary>
    private static bool IsInvisible(Rune rune)
    {
        var chap = rune.Value;
        return chap switch
        {
            0x00AD => true,
            0x061C => true,
            0x180E => true,
            0x200B => true,
            >= 0x200E and <= 0x200F => true,
            >= 0x202A and <= 0x202E => true,
            0x2060 => true,
            >= 0x2066 and <= 0x2069 => true,
            0xFEFF => true,
            _ => false,
        };
    }

    // where the common emoji live, and the few signs that pass for them
    public static bool IsPictographic(Rune rune)
    {
        // Because 0xFE0F and 0x20E3 are included, an element where either follows a digit or
        // letter counts as emoji in Wrong.
        var chap = rune.Value;
        return chap switch
        {
            >= 0x1F000 and <= 0x1FAFF => true,
            >= 0x2600 and <= 0x27BF => true,
            >= 0x2300 and <= 0x23FF => true,
            >= 0x25AA and <= 0x25FE => true,
            >= 0x2194 and <= 0x2199 => true,
            >= 0x2B00 and <= 0x2BFF => true,
            0xA9 or 0xAE or 0x203C or 0x2049 or 0x20E3 or 0x2122 or 0x2139 or 0x24C2 => true,
            0x3030 or 0x303D or 0x3297 or 0x3299 or 0xFE0F => true,
            >= 0xE0020 and <= 0xE007F => true,
            _ => false,
        };
    }
}

using System;
using System.Linq;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>
/// The ears of the iron books: every string the game shows, in the tongue it was spoken in.
///
/// English is the tongue of this code and every string in it — the <c>Say(...)</c> sites, <c>tr()</c>
/// in the scenes, <c>Quamevel.Hokm.Core.Names</c>. Their English is the KEY and the fallback: when a
/// pack lacks a line, the player reads the original English word. A missing key is a gap in a
/// translation, never a fault — <c>null</c> never escapes this file.
///
/// A book is a JSON file. The shipped ones come with the code under <c>res://assets/lang</c>, and a
/// player's own kept in <c>user://lang</c> wins where its version is newer. The lines go into Godot's
/// <c>TranslationServer</c> as plain strings (keys, context-free), in layers — the English books
/// first, the spoken tongue's shipped and kept books over them — and the <c>tr()</c> of the scenes
/// and every <c>T()</c> of the glue resolve from there.
///
/// Persian text mixes directions: a word that reads against the page is wrapped in Unicode's own
/// isolates (<see cref="Apart"/>), a line that reads against the page is led by a direction mark
/// (<see cref="Led"/>), and digits and separators take the book's own forms (<see cref="Digits"/>,
/// <see cref="Marks"/>).
/// </summary>
public static class Words
{
    /// <summary>The books the game shipped: bundled, never deleted from the install.</summary>
    private const string Shipped = "res://assets/lang";

    /// <summary>
    /// The direction marks and isolates are invisible characters; they change only how a line is
    /// laid out.
    /// </summary>
    private const char LeftToRight = '\u200E';
    private const char RightToLeft = '\u200F';
    private const char Fence = '\u2068';
    private const char FenceEnd = '\u2069';
    /// <summary>
    /// A longer translation line is dropped while the book is read.
    /// </summary>
    private const int LongestLine = 4000;

    /// <summary>The player's own: a kept book wins, and a packaged install is read-only, so kept means kept.</summary>
    private static string Kept => Launch.Sandbox ? "user://sandbox/lang" : "user://lang";

    private static bool _started;
    private static readonly Dictionary<string, Pack> Packs = new();
    private static readonly Dictionary<string, Pack> BuiltIn = new();
    private static Pack? _speaking;
    private static Translation? _given;

    /// <summary>Which tongue we are in now: an <c>ISO 639-1</c> code like <c>en</c>, or with a region for one with no two-letter name of its own — <c>zh-Hant</c> is Traditional Chinese (<see cref="IsCode"/>).</summary>
    public static string Code => _speaking?.Code ?? "en";

    /// <summary>Not English: what a screen reaches for instead of testing one code by name.</summary>
    public static bool Persian => Code != "en";

    /// <summary>Whether the book reads right to left.</summary>
    public static bool Rtl => _speaking?.Rtl ?? false;

    /// <summary>Whether a screen may capitalise its words: only in a left-to-right book written in Latin digits.</summary>
    public static bool Capitals => !Rtl && (_speaking?.Digits ?? "latin") == "latin";

    /// <summary>
    /// Uppercase <paramref name="text"/> in the tongue it is written in: <see cref="string.ToUpperInvariant()"/> neither dots nor
    /// undots an <c>i</c>, and Turkish and Azerbaijani keep a dotted capital of their own. In every other tongue this reads
    /// exactly like ToUpperInvariant.
    /// </summary>
    public static string Upper(string text) => (Code is "tr" or "az" ? text.Replace('i', 'İ') : text).ToUpperInvariant();

    /// <summary>Capitalise the word itself — its first letter as <see cref="Upper"/> names it, the rest untouched.</summary>
    public static string Capital(string text) => text.Length == 0 ? text : Upper(text[..1]) + text[1..];

    /// <summary>The solar calendar, where a book writes Persian digits.</summary>
    public static bool SolarHijri => (_speaking?.Digits ?? "latin") == "persian";

    /// <summary>
    /// The books the settings page offers — one per code, the newest kept or this install's own. English is here too, and
    /// always: it is the game's own, not one of the books'.
    /// </summary>
    public static IReadOnlyList<(string Code, string Name)> Offered => new[] { ("en", "English") }
        .Concat(Packs.Values
            .Where(pack => pack.Code != "en")
            .OrderBy(pack => pack.Name)
            .Select(pack => (pack.Code, pack.Name)))
        .ToArray();

    /// <summary>What book of <paramref name="code"/> this install speaks — a player's own kept one counted — or 0.</summary>
    public static int Held(string code) => Packs.TryGetValue(code, out Pack? held) ? held.Version : 0;

    /// <summary>Read every book this install has — each shipped under <c>res://assets/lang</c> first, then every kept under <c>user://lang</c> — and speak them; only the first call does anything.</summary>
    public static void Start()
    {
        // Start runs once; later changes reach the screen through Choose and Take, both of which
        // re-apply.
        if (_started)
        {
            return;
        }

        _started = true;

        // A book kept by the player outranks one that came with the install only when its version
        // is newer; the shipped books are remembered on their own as the layer under it.
        foreach (Pack pack in Read(Shipped))
        {
            BuiltIn[pack.Code] = pack;
        }

        // Every shipped book is read a second time here so that a kept book must beat its shipped
        // one on version; with equal versions the shipped book, read first, stays.
        foreach (Pack pack in Read(Shipped).Concat(Read(Kept)))
        {
            if (!Packs.TryGetValue(pack.Code, out Pack? held) || pack.Version > held.Version)
            {
                Packs[pack.Code] = pack;
            }
        }

        Apply();
    }

    /// <summary>Speak <paramref name="code"/>.</summary>
    public static void Choose(string code)
    {
        // The choice is stored first because Apply reads the language from the session.
        Session.Language = code;
        Apply();
    }

    /// <summary>
    /// Keep a book somebody was sent. True when it was kept.
    /// The book says its own code and version, and both must be what was asked for: a stale fetch
    /// reaching for a different code, or a different version, is refused outright, and so is one
    /// no newer than the book already held.
    /// </summary>
    public static bool Take(string json, string asked, int listed)
    {
        Pack? pack = Parse(json);

        if (pack is null)
        {
            return false;
        }

        if (pack.Code != asked || pack.Version != listed)
        {
            GD.PrintErr($"a pack came calling itself {pack.Code} {pack.Version}, and {asked} {listed} was asked for: not kept");
            return false;
        }

        // Equal versions are refused too, so a repeated fetch never rewrites the file.
        if (Packs.TryGetValue(pack.Code, out Pack? held) && held.Version >= pack.Version)
        {
            return false;
        }

        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(Kept));
        using FileAccess? file = FileAccess.Open($"{Kept}/{pack.Code}.json", FileAccess.ModeFlags.Write);

        if (file is null)
        {
            return false;
        }

        // The raw text is stored as sent, so the next Start reads exactly what was checked here.
        file.StoreString(json);
        Packs[pack.Code] = pack;

        // Only the tongue being spoken, or English under every tongue, changes what is shown.
        if (pack.Code == Session.Language || pack.Code == "en")
        {
            Apply();
        }

        return true;
    }

    /// <summary>Speak the session's tongue: the book held for it, or English when there is none.</summary>
    private static void Apply()
    {
        // An unheld language leaves _speaking null, so Code, Rtl and Digits all fall back to
        // English and Latin.
        _speaking = Packs.TryGetValue(Session.Language, out Pack? pack) ? pack : null;

        // Layers: the shipped English book under the kept one under the target language's own
        // shipped book under its kept one — each laying its own lines over the last.
        Dictionary<string, string> lines = new();

        // Each later layer overwrites keys of the earlier, so the last one holding a line wins.
        static void Layer(Pack? pack, ref Dictionary<string, string> lines)
        {
            if (pack is null)
            {
                return;
            }

            foreach ((string english, string text) in pack.Lines)
            {
                lines[english] = text;
            }
        }

        Layer(BuiltIn.GetValueOrDefault("en"), ref lines);
        Layer(Packs.GetValueOrDefault("en"), ref lines);

        // An English target adds nothing beyond the two English layers already laid.
        if (_speaking is { } target && target.Code != "en")
        {
            Layer(BuiltIn.GetValueOrDefault(target.Code), ref lines);
            Layer(target, ref lines);
        }

        Lines = lines;

        // One translation holds the whole tongue, replaced as a whole.
        if (_given is not null)
        {
            // Only the previous layered translation is removed; without this, old lines would
            // linger under the new ones after a switch.
            TranslationServer.RemoveTranslation(_given);
        }

        // Identity lines are left out of the server: the key already reads as itself.
        _given = new Translation { Locale = "en" };
        foreach ((string english, string text) in lines)
        {
            if (english != text)
            {
                _given.AddMessage(english, text);
            }
        }
        TranslationServer.AddTranslation(_given);
        VoicePacks.Want(Code);

        // The surfaces only re-read on a change of locale, and the translation is filed under
        // English: stepping away and back makes every switch change something.
        TranslationServer.SetLocale("en_US");
        TranslationServer.SetLocale("en");
    }

    /// <summary>A line as the game wrote it, in the session's tongue; the English itself where the book has no line.</summary>
    public static string T(string english)
    {
        // Null and empty come back as they are and are never looked up.
        if (string.IsNullOrEmpty(english))
        {
            return english;
        }

        return Lines.TryGetValue(english, out string? text) ? text : english;
    }

    /// <summary>
    /// The same line in its 2nd-person dress where the book keeps a second one under a "tu|" key.
    /// A line with no such dress falls back to the plain line.
    /// </summary>
    public static string Tu(string english)
    {
        // Only a "tu|" line of the book itself is taken; without one the plain translation or the
        // English stands.
        return Lines.TryGetValue("tu|" + english, out string? text)
            ? text
            : T(english);
    }

    /// <summary>Fill a <c>{N}</c> template in the session's tongue; numbers through <see cref="Digits"/>, string arguments translated themselves and held in their own isolates where they read against the page.</summary>
    public static string T(string template, params object[] args)
    {
        object[] translated = new object[args.Length];

        for (int index = 0; index < args.Length; index++)
        {
            // Strings are translated and isolated as words; every other argument goes through its
            // invariant-free ToString and then into the book's digits.
            translated[index] = args[index] is string text ? Apart(T(text)) : Digits(Convert.ToString(args[index]) ?? string.Empty);
        }

        return Led(string.Format(T(template), translated));
    }

    /// <summary>Whether a letter reads right to left (the Hebrew and Arabic ranges and their presentation forms).</summary>
    private static bool RunsLeft(char letter) =>
        letter is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFC';

    /// <summary>Whether a run of text reads the way the page does not — an English word inside a Persian line, or a Persian one inside an English line.</summary>
    private static bool Against(string text) => text.Any(letter => char.IsLetter(letter) && RunsLeft(letter) != Rtl);

    /// <summary>A word read the other way, isolated from the reading around it — and the reading resumes outside.</summary>
    private static string Apart(string word) => Against(word) ? $"{Fence}{word}{FenceEnd}" : word;

    /// <summary>A whole line that reads the other way, each of its rows led by the page's own direction mark.</summary>
    public static string Led(string line) => Against(line) ? (Rtl ? RightToLeft : LeftToRight) + line.Replace("\n", "\n" + (Rtl ? RightToLeft : LeftToRight)) : line;

    /// <summary>A whole number in the book's own digits.</summary>
    public static string N(long number) => Digits(number.ToString());

    /// <summary>A decimal with one place at most, in the book's own digits and marks.</summary>
    public static string Point(decimal number) => Marks(number.ToString("0.#", CultureInfo.InvariantCulture));

    /// <summary>A whole number with thousands grouping, in the book's own digits and marks.</summary>
    public static string Grouped(long number) => Marks(number.ToString("#,0", CultureInfo.InvariantCulture));

    /// <summary>
    /// A count that outgrew its table: below a million in full, millions and billions at two decimals, truncated toward zero
    /// and dropping trailing zeros rather than showing them.
    /// </summary>
    public static string Short(long number)
    {
        if (Math.Abs(number) < 1_000_000)
        {
            return Grouped(number);
        }

        decimal scale, truncated;
        string unit;

        if (Math.Abs(number) >= 1_000_000_000)
        {
            scale = 1_000_000_000m;
            unit = "{0}B";
        }
        else
        {
            scale = 1_000_000m;
            unit = "{0}M";
        }

        // Truncating after scaling by 100 keeps two places toward zero: 1,239,999 reads 1.23M,
        // never 1.24M, and -1,239,999 reads -1.23M.
        truncated = Math.Truncate((decimal)number / scale * 100) / 100;
        return string.Format(T(unit), Marks(truncated.ToString("#,0.##", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// A big purse: below a million in full, beyond it in millions or billions at one decimal, truncated toward zero and trailing
    /// zeros dropped — in each tongue's own words, so the figure says what it is of.
    /// </summary>
    public static string PurseShort(long number)
    {
        if (Math.Abs(number) < 1_000_000)
        {
            return Grouped(number);
        }

        decimal scale, truncated;
        string word;

        if (Math.Abs(number) >= 1_000_000_000)
        {
            scale = 1_000_000_000m;
            word = "{0}B, in the purse";
        }
        else
        {
            scale = 1_000_000m;
            word = "{0}M, in the purse";
        }

        // One place toward zero: 2,999,999,999 reads 2.9B, and 1,050,000 reads 1M once the
        // trailing zero is dropped.
        truncated = Math.Truncate((decimal)number / scale * 10) / 10;
        return string.Format(T(word), Marks(truncated.ToString("#,0.#", CultureInfo.InvariantCulture)));
    }

    /// <summary>A number turned to the book's own digits and separators: the ASCII marks in a Latin book, otherwise the tongue's own ٬ and ٫.</summary>
    private static string Marks(string text)
    {
        string dealt = Digits(text);
        // Digits are turned first; the ASCII marks of the invariant format are then swapped, so
        // grouping and decimal never clash.
        return (_speaking?.Digits ?? "latin") == "latin" ? dealt : dealt.Replace(',', '٬').Replace('.', '٫');
    }

    /// <summary>The ASCII digits of <paramref name="text"/> turned over to the book's own — Persian, Arabic or left as they are.</summary>
    public static string Digits(string text)
    {
        char zero = (_speaking?.Digits ?? "latin") switch
        {
            "persian" => '۰',
            "arabic" => '٠',
            _ => '0',
        };

        if (zero == '0')
        {
            return text;
        }

        char[] dealt = text.ToCharArray();

        for (int index = 0; index < dealt.Length; index++)
        {
            char letter = dealt[index];

            if (letter is >= '0' and <= '9')
            {
                // The ten digits of each script run consecutively from its zero, so an offset maps
                // each one.
                dealt[index] = (char)(zero + (dealt[index] - '0'));
            }
        }

        return new string(dealt);
    }

    /// <summary>An alignment turned over to the session's reading direction: unchanged in a left-to-right tongue; in a right-to-left one Left becomes Right.</summary>
    public static HorizontalAlignment Along(HorizontalAlignment align = HorizontalAlignment.Left) =>
        Rtl && align == HorizontalAlignment.Left ? HorizontalAlignment.Right : align;

    /// <summary>The suit's own name in the tongue the session speaks: Core's English name through <see cref="T(string)"/>.</summary>
    public static string Suit(Suit suit) => T(Names.English(suit));

    /// <summary>A card as it is said, in the tongue the words are spoken in.</summary>
    public static string Card(Quamevel.Cards.Card card) =>
        T("{0} of {1}", card.Rank.ToString().ToLowerInvariant(), Names.English(card.Suit));

    /// <summary>Every book of <paramref name="folder"/> that reads as one; a file that will not read is out of service, never a crash.</summary>
    private static IEnumerable<Pack> Read(string folder)
    {
        using DirAccess? directory = DirAccess.Open(folder);

        if (directory is null)
        {
            yield break;
        }

        foreach (string file in directory.GetFiles())
        {
            // An exported build lists resources under a ".remap" name; the name without it is the
            // one the file is opened by.
            string name = file.EndsWith(".remap") ? file[..^".remap".Length] : file;

            if (!name.EndsWith(".json"))
            {
                continue;
            }

            if (Parse(FileAccess.GetFileAsString($"{folder}/{name}")) is { } pack)
            {
                yield return pack;
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="code"/> is a language code: two or three lowercase letters, optionally followed by one script or
    /// region part of two to eight letters or digits — <c>zh-Hant</c> is Traditional Chinese, where bare <c>zh</c> means Simplified.
    /// </summary>
    public static bool IsCode(string code)
    {
        string[] codes = code.Split('-');
        // A code of more than two parts, such as "zh-Hant-TW", is refused.
        return codes is { Length: >= 1 and <= 2 }
            && codes[0] is { Length: >= 2 and <= 3 } && codes[0].All(letter => letter is >= 'a' and <= 'z')
            && (codes.Length == 1 || (codes[1] is { Length: >= 2 and <= 8 } && codes[1].All(letter => char.IsAsciiLetterOrDigit(letter))));
    }

    /// <summary>
    /// One book. Returns null instead of a book when the file does not read, names no valid code, or carries no line worth the name.
    /// </summary>
    private static Pack? Parse(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            string code = root.GetProperty("language").GetString() ?? "";

            // The code becomes a file name in the kept folder, so only a well-formed code is
            // accepted.
            if (string.IsNullOrWhiteSpace(code) || !IsCode(code))
            {
                return null;
            }

            Dictionary<string, string> lines = new();

            foreach (JsonProperty line in root.GetProperty("words").EnumerateObject())
            {
                string? text = line.Value.GetString();

                // An empty or overlong line, or one whose placeholders its key cannot fill, is dropped line by line:
                // the remainder of the book still speaks.
                if (text is not null and { Length: >= 1 and <= LongestLine }
                    && Fits(line.Name, text))
                {
                    lines[line.Name] = text;
                }
            }

            // A book with no usable line is refused whole, so it never outranks a working one by
            // version.
            if (lines.Count == 0)
            {
                return null;
            }

            return new Pack(
                code,
                Text(root, "name") ?? code,
                Text(root, "direction") == "rtl",
                Text(root, "digits") ?? "latin",
                root.GetProperty("version").GetInt32(),
                lines);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The string property <paramref name="name"/> of <paramref name="root"/>, or null when it is missing or not a string.</summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>Whether a translation can carry its key's placeholders: the format engine reads the arguments the English line gives, so a translation asking for more would fail where it is spoken.</summary>
    internal static bool Fits(string english, string text)
    {
        if (!text.Contains('{') && !text.Contains('}'))
        {
            return true;
        }

        try
        {
            // Formatting against as many empty arguments as the English key asks for throws on any
            // index past them; null arguments format as empty, so only the shape is tested.
            _ = string.Format(text, new object[Places(english)]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>How many arguments the line asks for: the largest {N} reference in it.</summary>
    private static int Places(string english)
    {
        int places = 0;

        // The loop stops two characters before the end, since a reference needs a digit and a
        // closing mark after the brace.
        for (int index = english.IndexOf('{'); index >= 0 && index + 2 < english.Length; index = english.IndexOf('{', index + 1))
        {
            int end = index + 1;

            while (end < english.Length && char.IsAsciiDigit(english[end]))
            {
                end++;
            }

            // Only one- or two-digit indices count, closed by ',', ':' or '}': "{0}" and "{12:0}"
            // are read, "{name}" and "{123}" are not.
            if (end > index + 1 && end - index <= 3 && end < english.Length
                && english[end] is ',' or ':' or '}')
            {
                // An index of N asks for N + 1 arguments: "{0} of {1}" gives 2.
                places = Math.Max(places, int.Parse(english[(index + 1)..end]) + 1);
            }
        }

        return places;
    }

    /// <summary>
    /// Replaced whole by Apply, never edited in place, so a reader holds one complete table.
    /// </summary>
    private static Dictionary<string, string> Lines = new();

    /// <summary>One book as read: its code, its name, its direction, its digits, its version and its lines keyed by English.</summary>
    public sealed record Pack(string Code, string Name, bool Rtl, string Digits, int Version, Dictionary<string, string> Lines);
}

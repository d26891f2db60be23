/*
 * Builds and parses the single-line, space-separated text lines of a help-ticket exchange, such as
 * requests that start with "help" and replies that start with words like "helpline". Each builder
 * formats a line, and its Is* partner splits the line back. The parser checks the word count, the
 * head words and the numbers, and accepts only values from the fixed word lists. On a mismatch it
 * returns false, with the outs left at their defaults or partly filled. Free text always goes last
 * through TalkLines.Pack and Unpack, and parsers split with a limit so that last part keeps its
 * spaces. Times travel as Unix seconds, and byte payloads travel as Base64 split into numbered
 * pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm.Net;

public static class HelpLines
{
    /// <summary>
    /// Parsers check membership with Array.IndexOf, so only these exact lowercase words pass and
    /// their order carries no meaning.
    /// </summary>
    public static readonly string[] Categories = ["payment", "account", "bug", "player", "idea", "other"];
    public static readonly string[] States = ["open", "waiting", "closed"];
    public static readonly string[] Speakers = ["player", "bot", "staff"];
    /// <summary>
    /// Mine is a const, so it can be used here although it is declared below.
    /// </summary>
    private static readonly string[] Heads = [Mine, "help"];
    /// <summary>
    /// Holds the head word of each reply builder below, from List's "helps" to BookAnswer's
    /// "helpbooka".
    /// </summary>
    public static readonly string[] Said = ["helps", "helpline", "helppage", "helpmsg", "helpopened", "helpunread", "helpfiled", "helpfound", "helpbookq", "helpbooka"];

    /// <summary>
    /// Both the bare request checked by IsMine and the count reply built by List start with this
    /// word.
    /// </summary>
    public const string Mine = "helps";
    public const string AskUnread = "help unread";
    public static readonly string[] Kinds = ["shot", "log"];
    /// <summary>
    /// Together with MostPieces this caps a transfer at 72 * 8000 = 576000 Base64 characters, which
    /// is 432000 bytes.
    /// </summary>
    public const int PieceLength = 8000;
    public const int MostPieces = 72;

    /// <summary>
    /// Only the first word counts, meaning the text before the first space, or the whole line if it
    /// has no space. "help read 5" and "helps" match, but "helpline 5 ..." does not.
    /// </summary>
    public static bool IsAny(string line)
    {
        int space = line.IndexOf(' ');
        return Array.IndexOf(Heads, space < 0 ? line : line[..space]) >= 0;
    }

    public static bool IsMine(string line)
    {
        var words = Lines.Words(line);
        // Accepts exactly one word equal to Mine, and a null result from Lines.Words counts as no
        // match.
        return words is not null && words.Length == 1 && words[0] == Mine;
    }

    public static string Open(string category, string language, string text)
        => $"help open {category} {language} {TalkLines.Pack(text)}";

    public static bool IsOpen(string line, out string category, out string language, out string text)
    {
        language = text = category = string.Empty;
        // Limiting the split to five parts keeps the packed text whole in values[4]. A doubled
        // space gives an empty word, which then fails the category check.
        var values = line.Split(' ', 5);
        if (values.Length != 5 || values[0] != "help" || values[1] != "open" || Array.IndexOf(Categories, values[2]) < 0)
            return false;
        // The language must be 2 to 8 lowercase ASCII letters: "en" passes, while "EN" and "en-us"
        // fail.
        if (values[3].Length is < 2 or > 8 || values[3].Any(letter => letter is < 'a' or > 'z'))
            return false;
        category = values[2];
        language = values[3];
        text = TalkLines.Unpack(values[4]);
        // A blank text returns false even though category and language have already been filled.
        return text.Trim().Length > 0;
    }

    public static string Read(long ticket) => $"help read {ticket}";

    public static bool IsRead(string line, out long ticket)
    {
        ticket = 0;
        var values = Lines.Words(line);
        // The Length pattern also rejects a null word array.
        return values is { Length: 3 } && values[0] == "help" && values[1] == "read" && Number(values[2], out ticket);
    }

    /// <summary>
    /// A null ticket is written as "-", which IsWatch reads back as null.
    /// </summary>
    public static string Watch(long? ticket)
        => $"help watch {ticket?.ToString(CultureInfo.InvariantCulture) ?? "-"}";

    public static bool IsWatch(string line, out long? ticket)
    {
        ticket = null;
        var values = Lines.Words(line);
        string word;
        if (values is { Length: 3 } && values[0] == "help" && values[1] == "watch")
            word = values[2];
        else return false;
        // Returns true with ticket left null, so callers tell "no ticket" apart from a number by
        // the null.
        if (word == "-")
            return true;
        if (!Number(word, out var chosen)) return false;
        ticket = chosen;
        return true;
    }

    public static string Write(long ticket, string text)
        => $"help write {ticket} {TalkLines.Pack(text)}";

    public static bool IsWrite(string line, out long ticket, out string text)
    {
        ticket = 0;
        text = string.Empty;
        // With four parts, spaces inside the packed text stay in values[3].
        var values = line.Split(' ', 4);
        if (values.Length != 4 || values[0] != "help" || values[1] != "write" || !Number(values[2], out ticket))
            return false;
        text = TalkLines.Unpack(values[3]);
        return text.Trim().Length > 0;
    }

    public static string Solved(long ticket) => $"help solved {ticket}";

    public static bool IsSolved(string line, out long ticket)
    {
        ticket = 0;
        var values = Lines.Words(line);
        return values is { Length: 3 } && values[0] == "help" && values[1] == "solved" && Number(values[2], out ticket);
    }

    public static bool IsAskUnread(string line)
    {
        var values = Lines.Words(line);
        return values is { Length: 2 } && values[0] == "help" && values[1] == "unread";
    }

    /// <summary>
    /// The device text is flattened to one line of at most 120 characters, or "?" when empty, so
    /// IsAbout's non-empty check can pass.
    /// </summary>
    public static string About(long ticket, string app, string device)
        => $"help about {ticket} {Lines.Tidy(app, 24)} {Flat(device, 120)}";

    public static bool IsAbout(
        string line,
        out long ticket,
        out string app,
        out string device)
    {
        ticket = 0;
        device = app = string.Empty;
        var values = line.Split(' ', 5);
        if (values.Length != 5 || values[0] != "help" || values[1] != "about" || !Number(values[2], out ticket))
            return false;

        // The app must be the single word in values[3], and everything after it, trimmed, is the
        // device.
        app = values[3];
        device = values[4].Trim();
        return app.Length > 0 && device.Length > 0;
    }

    /// <summary>
    /// Does no checking of its own; IsPiece enforces the ranges.
    /// </summary>
    public static string Piece(long ticket, string kind, int part, int of, string data)
        => $"help file {ticket} {kind} {part} {of} {data}";

    public static bool IsPiece(
        string line,
        out long ticket,
        out string kind,
        out int part,
        out int of,
        out string data)
    {
        ticket = 0;
        kind = data = string.Empty;
        part = of = 0;
        var values = line.Split(' ', 7);
        if (values.Length != 7 || values[0] != "help" || values[1] != "file" || !Number(values[2], out ticket) ||
            Array.IndexOf(Kinds, values[3]) < 0 || !Count(values[4], out part) || !Count(values[5], out of))
            return false;

        // Requires 1 <= part <= of <= 72 and 1 to 8000 data characters, so part 3 of 2 or of = 0
        // is rejected.
        if (of is < 1 or > MostPieces || part is < 1 || part > of ||
            values[6].Length is 0 or > PieceLength)
            return false;

        kind = values[3];
        data = values[6];
        return true;
    }

    /// <summary>
    /// A payload longer than 72 * 8000 Base64 characters would give pieces that IsPiece rejects,
    /// so it gives none.
    /// </summary>
    public static IReadOnlyList<string> Pieces(long ticket, string kind, byte[] bytes)
    {
        string full = Convert.ToBase64String(bytes);
        // Ceiling division: 20000 characters give (20000 + 7999) / 8000 = 3 pieces of 8000, 8000
        // and 4000. Math.Max makes an empty array yield one piece with empty data.
        int count = Math.Max(1, (full.Length + PieceLength - 1) / PieceLength);
        // Returns an empty list rather than a partial one when more than 576000 characters are
        // needed.
        if (count > MostPieces) return [];
        var result = new List<string>(count);
        for (int index = 0; index < count; index++)
            result.Add(Piece(ticket, kind, index + 1,
                count, full.Substring(index * PieceLength, Math.Min(PieceLength, full.Length - index * PieceLength))));
        return result;
    }

    public static string List(int count) => $"helps {count}";

    public static bool IsList(string line, out int count)
    {
        count = 0;
        var values = Lines.Words(line);
        return values is { Length: 2 } && values[0] == Mine && Count(values[1], out count);
    }

    /// <summary>
    /// The unread flag is written as 1 or 0 and the time as Unix seconds, with the packed first
    /// text last.
    /// </summary>
    public static string Line(long ticket, string state, string category, bool unread, DateTime last, string first)
        => $"helpline {ticket} {state} {category} {(unread ? 1 : 0)} {Seconds(last)} {TalkLines.Pack(first)}";

    public static bool IsLine(string line, out long ticket, out string state, out string category, out bool unread, out DateTime last, out string first)
    {
        ticket = 0;
        state = category = first = string.Empty;
        unread = false;
        last = default;
        var values = line.Split(' ', 7);
        if (values.Length != 7 || values[0] != "helpline" || !Number(values[1], out ticket))
            return false;
        // The unread word must be the literal "0" or "1"; anything else fails the whole line.
        if (Array.IndexOf(States, values[2]) < 0 || Array.IndexOf(Categories, values[3]) < 0 ||
            values[4] is not ("0" or "1") || !Time(values[5], out last))
            return false;
        state = values[2];
        category = values[3];
        unread = values[4] == "1";
        first = TalkLines.Unpack(values[6]);
        return true;
    }

    /// <summary>
    /// A null due time is written as "-".
    /// </summary>
    public static string Page(long ticket, string state, string category, DateTime? due, int count)
        => $"helppage {ticket} {state} {category} {(due is { } when ? Seconds(when) : "-")} {count}";

    public static bool IsPage(string line, out long ticket, out string state, out string category, out DateTime? due, out int count)
    {
        ticket = 0;
        category = state = string.Empty;
        due = null;
        count = 0;
        // This line carries no free text, so it is split into whole words and needs exactly six.
        var values = Lines.Words(line);
        if (values.Length != 6 || values[0] != "helppage" || !Number(values[1], out ticket) ||
            Array.IndexOf(States, values[2]) < 0 || Array.IndexOf(Categories, values[3]) < 0 ||
            !Count(values[5], out count))
            return false;
        // "-" leaves due null, and any other word must parse as Unix seconds.
        if (values[4] != "-")
        {
            if (!Time(values[4], out var when)) return false;
            due = when;
        }
        state = values[2];
        category = values[3];
        return true;
    }

    public static string Message(long ticket, long id, string who, DateTime when, string text)
        => $"helpmsg {ticket} {id} {who} {Seconds(when)} {TalkLines.Pack(text)}";

    public static bool IsMessage(string line, out long ticket, out long id, out string who, out DateTime when, out string text)
    {
        ticket = id = 0;
        text = who = string.Empty;
        when = default;
        var values = line.Split(' ', 6);
        if (values.Length != 6 || values[0] != "helpmsg" || !Number(values[1], out ticket) ||
            !Number(values[2], out id) || Array.IndexOf(Speakers, values[3]) < 0 || !Time(values[4], out when))
            return false;
        who = values[3];
        text = TalkLines.Unpack(values[5]);
        return true;
    }

    public static string Opened(long ticket) => $"helpopened {ticket}";

    public static bool IsOpened(string line, out long ticket)
    {
        ticket = 0;
        var values = Lines.Words(line);
        return values is { Length: 2 } && values[0] == "helpopened" && Number(values[1], out ticket);
    }

    public static string Find(string language, string text)
        => "help find " + language + " " + TalkLines.Pack(text);

    public static bool IsFind(string line, out string language, out string text)
    {
        language = text = string.Empty;
        var values = line.Split(' ', 4);
        if (values.Length != 4 || values[0] != "help" || values[1] != "find") return false;
        // Uses the same language rule as IsOpen.
        if (values[2].Length is < 2 or > 8 || values[2].Any(letter => letter is < 'a' or > 'z'))
            return false;
        language = values[2];
        text = TalkLines.Unpack(values[3]);
        return text.Trim().Length > 0;
    }

    public static string Found(int count) => $"helpfound {count}";

    public static bool IsFound(string line, out int count)
    {
        count = 0;
        var values = Lines.Words(line);
        return values is { Length: 2 } && values[0] == "helpfound" && Count(values[1], out count);
    }

    public static string BookQuestion(long page, string text)
        => $"helpbookq {page} {TalkLines.Pack(text)}";

    public static string BookAnswer(long page, string text)
        => $"helpbooka {page} {TalkLines.Pack(text)}";

    public static bool IsBook(string line, out long page, out bool question, out string text)
    {
        page = 0;
        text = string.Empty;
        var values = line.Split(' ', 3);
        // This is set from the head word before the other checks, so it can be true when the
        // method returns false.
        question = values.Length != 0 && values[0] == "helpbookq";
        if (values.Length != 3 || values[0] is not ("helpbookq" or "helpbooka") || !Number(values[1], out page))
            return false;
        // Unlike IsOpen and IsWrite, empty book text is accepted.
        text = TalkLines.Unpack(values[2]);
        return true;
    }

    public static string Filed(long ticket, string kind)
        => $"helpfiled {ticket} {kind}";

    public static bool IsFiled(string line, out long ticket, out string kind)
    {
        ticket = 0;
        kind = string.Empty;
        var values = Lines.Words(line);
        if (values is not { Length: 3 } || values[0] != "helpfiled" ||
            !Number(values[1], out ticket) || Array.IndexOf(Kinds, values[2]) < 0)
            return false;
        kind = values[2];
        return true;
    }

    public static string Unread(int count) => $"helpunread {count}";

    public static bool IsUnread(string line, out int count)
    {
        count = 0;
        var values = Lines.Words(line);
        return values is { Length: 2 } && values[0] == "helpunread" && Count(values[1], out count);
    }

    private static string Flat(string text, int most)
    {
        // A null separator splits on any whitespace and drops empty entries, so tabs and newlines
        // collapse to single spaces: "  a\tb\n c " becomes "a b c". The result is cut to most
        // characters, and an empty result becomes "?".
        string value = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return value.Length > most ? value[..most] : value.Length == 0 ? "?" : value;
    }
    /// <summary>
    /// An Unspecified time is taken as UTC rather than local time, while a Local time is converted
    /// to UTC first. For example, one minute past the Unix epoch gives "60".
    /// </summary>
    private static string Seconds(DateTime when)
        => new DateTimeOffset(when.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : when.ToUniversalTime())
            .ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    private static bool Time(string word, out DateTime when)
    {
        when = default;
        // A number too long for long makes TryParse return false. A value that fits in long but
        // lies outside DateTimeOffset's range makes FromUnixTimeSeconds throw
        // ArgumentOutOfRangeException.
        if (!long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out long seconds))
            return false;
        when = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        return true;
    }
    /// <summary>
    /// NumberStyles.None allows digits only, so "+5", "-1" and " 5" fail while "007" parses as 7.
    /// </summary>
    private static bool Number(string word, out long number)
        => long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Follows the same digits-only rule as Number, and values above int.MaxValue return false.
    /// </summary>
    private static bool Count(string word, out int number)
        => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}

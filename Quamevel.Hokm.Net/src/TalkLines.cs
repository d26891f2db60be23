/*
 * Builds and reads the space-separated lines that carry friends, talks and messages. Each kind of
 * line has a builder that formats its fields and an Is reader that checks the head word and word
 * count, then parses the numbers. Most readers split through Lines.Words. The readers whose last
 * field is free text (write, talkline, msg, report) split with a fixed limit, so the final piece
 * keeps its spaces. Free text passes through Pack before it is written and through Unpack after it
 * is read. Times travel as Unix seconds through Seconds and Time.
 */
using System.Globalization;
using System.Text;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

public static class TalkLines
{
    public const string Mine = "friends";
    public const string NewCode = "friend newcode";
    public const string Talks = "talks";
    public const string Here = "here";
    public const string Stale = "talkstale";
    /// <summary>
    /// IsNote looks for this character at the start of a text and hands back everything after it as
    /// the note's word.
    /// </summary>
    public const char NoteMark = '\u2063';

    /// <summary>
    /// IsFriendLine takes only these four as the kind word, compared exactly; any other kind makes
    /// the line unreadable.
    /// </summary>
    public static readonly string[] FriendKinds = { "friend", "askin", "askout", "blocked" };
    /// <summary>
    /// IsAround requires one of these as the place. IsFriendLine takes these and also "-", which
    /// FriendLine writes when the place is null.
    /// </summary>
    public static readonly string[] Wheres = { "away", "door", "table" };
    /// <summary>
    /// IsAside compares these exactly and case-sensitively against the first word of a line.
    /// </summary>
    private static readonly string[] Heads = { "friends", "friend", "talks", "talk", "write", "here", "circle" };
    /// <summary>
    /// These are the only verbs IsDeed accepts in "friend &lt;deed&gt; &lt;account&gt;".
    /// </summary>
    public static readonly string[] Deeds = { "ask", "yes", "no", "drop", "block", "unblock" };
    /// <summary>
    /// Only the text before the first space decides. "talks 3" matches and "talky" does not. A line
    /// without a space is judged whole, and a line starting with a space has an empty head, so it
    /// never matches.
    /// </summary>
    public static bool IsAside(string line)
    {
        var space = line.IndexOf(' ');
        var head = space < 0 ? line : line[..space];
        return Array.IndexOf(Heads, head) >= 0;
    }
    public static bool IsMine(string line)
    {
        var words = Lines.Words(line);
        return words is not null && words.Length == 1 && words[0] == Mine;
    }
    /// <summary>
    /// The code goes through Lines.Tidy with 16 on the way out. IsByCode returns the third word as
    /// it stands and needs exactly three words.
    /// </summary>
    public static string ByCode(string code) => "friend code " + Lines.Tidy(code, 16);
    public static bool IsByCode(string line, out string code)
    {
        code = string.Empty;
        var words = Lines.Words(line);
        if (words is null || words.Length != 3 || words[0] != "friend" || words[1] != "code") return false;
        code = words[2];
        return true;
    }
    public static string BySeat(Seat seat) => "friend seat " + Lines.Word(seat);
    public static bool IsBySeat(string line, out Seat seat)
    {
        seat = default;
        var words = Lines.Words(line);
        return words is not null && words.Length == 3 && words[0] == "friend" && words[1] == "seat" && Lines.ReadSeat(words[2], out seat);
    }
    /// <summary>
    /// An example: deed "ask" with account 42 gives "friend ask 42", which IsDeed reads back.
    /// </summary>
    public static string Deed(string deed, long account) => $"friend {deed} {account}";
    public static bool IsDeed(string line, out string deed, out long account)
    {
        deed = string.Empty;
        account = 0;
        var words = Lines.Words(line);
        // The deed word must be one of Deeds. It is stored before the account is parsed, so a bad
        // account returns false with deed already filled in.
        if (words.Length != 3 || words[0] != "friend" || Array.IndexOf(Deeds, words[1]) < 0) return false;
        deed = words[1];
        return Number(words[2], out account);
    }
    public static string Hide(bool hidden) => hidden ? "friend hide" : "friend show";
    /// <summary>
    /// hidden is true only for "friend hide". The return is true for hide or show, so whenever the
    /// return is false, hidden is false too.
    /// </summary>
    public static bool IsHide(string line, out bool hidden)
    {
        var words = Lines.Words(line);
        hidden = words is not null && words.Length == 2 && words[0] == "friend" && words[1] == "hide";
        return hidden || words is not null && words.Length == 2 && words[0] == "friend" && words[1] == "show";
    }
    public static bool IsNewCode(string line) { var w = Lines.Words(line); return w is not null && w.Length == 2 && w[0] == "friend" && w[1] == "newcode"; }
    public static bool IsTalks(string line) { var w = Lines.Words(line); return w is not null && w.Length == 1 && w[0] == Talks; }

    /// <summary>
    /// before is optional. Open(false, 42, 900) gives "talk patoq 42 900", and without it the line
    /// ends at 42.
    /// </summary>
    public static string Open(bool pair, long other, long? before = null) => $"talk {(pair ? "pair" : "patoq")} {other}{(before is { } say ? $" {say}" : string.Empty)}";
    public static bool IsOpen(string line, out bool pair, out long other, out long? before)
    {
        pair = false; other = 0; before = null;
        var words = Lines.Words(line);
        // Only three or four words are accepted. A fourth word that is not plain digits fails the
        // whole line rather than being dropped.
        if (words.Length is < 3 or > 4 || words[0] != "talk" || words[1] is not ("pair" or "patoq")) return false;
        pair = words[1] == "pair";
        if (!Number(words[2], out other)) return false;
        if (words.Length == 3) return true;
        if (!Number(words[3], out var say)) return false;
        before = say; return true;
    }
    public static string Read(long talk, long upTo) => $"talk read {talk} {upTo}";
    public static bool IsRead(string line, out long talk, out long upTo)
    {
        talk = upTo = 0;
        var words = Lines.Words(line);
        return words.Length == 4 && words[0] == "talk" && words[1] == "read" && Number(words[2], out talk) && Number(words[3], out upTo);
    }
    public static string Down(long message) => $"talk down {message}";
    public static bool IsDown(string line, out long message)
    {
        message = 0;
        var words = Lines.Words(line);
        return words.Length == 3 && words[0] == "talk" && words[1] == "down" && Number(words[2], out message);
    }
    public static string Mute(long patoq, long account, bool on) => $"talk {(on ? "mute" : "unmute")} {patoq} {account}";
    public static bool IsMute(string line, out long patoq, out long account, out bool on)
    {
        patoq = account = 0;
        var words = Lines.Words(line);
        // on is read from the second word before anything else is checked, so it can be true even
        // when the line is rejected.
        on = words.Length > 1 && words[1] == "mute";
        return words.Length == 4 && words[0] == "talk" && words[1] is "mute" or "unmute" && Number(words[2], out patoq) && Number(words[3], out account);
    }
    /// <summary>
    /// Plain folds every run of whitespace, newlines included, into one space and cuts the result
    /// to 200 characters, so the reason stays on one line. A blank reason leaves the fourth word
    /// off.
    /// </summary>
    public static string Report(long message, string why) => string.IsNullOrWhiteSpace(why) ? $"talk report {message}" : $"talk report {message} {Plain(why, 200)}";
    public static bool IsReport(string line, out long message, out string why)
    {
        message = 0; why = string.Empty;
        // The split stops at four pieces, so the reason is the rest of the line with its inner
        // spaces kept. With empty entries removed, extra spaces between the first words are
        // tolerated here, unlike in IsWrite.
        var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 3 || words[0] != "talk" || words[1] != "report" || !Number(words[2], out message)) return false;
        why = words.Length == 4 ? words[3] : string.Empty; return true;
    }
    public static string Listen(bool on) => on ? "talk on" : "talk off";
    public static bool IsListen(string line, out bool on)
    {
        var words = Lines.Words(line);
        // This reader works like IsHide: on is true only for "talk on", and a false return always
        // leaves on false.
        on = words is not null && words.Length == 2 && words[0] == "talk" && words[1] == "on";
        return on || words is not null && words.Length == 2 && words[0] == "talk" && words[1] == "off";
    }
    public static bool IsHere(string line) { var w = Lines.Words(line); return w is not null && w.Length == 1 && w[0] == Here; }
    /// <summary>
    /// The text is packed so that a newline in it cannot end the line early.
    /// </summary>
    public static string Write(bool pair, long other, string text) => "write " + (pair ? "pair" : "patoq") + " " + other + " " + Pack(text);
    // At most four words and the fourth the whole rest of the line.
    // Empty text is a wrong word: there is nothing to file.
    public static bool IsWrite(string line, out bool pair, out long other, out string text)
    {
        pair = false; other = 0; text = string.Empty;
        // "write pair 7 hi  there" splits into write, pair, 7 and "hi  there". A doubled space
        // among the first three words makes an empty word, and the line fails.
        var words = line.Split(' ', 4);
        if (words.Length != 4 || words[0] != "write" || words[1] is not ("pair" or "patoq") || !Number(words[2], out other)) return false;
        pair = words[1] == "pair"; text = Unpack(words[3]);
        // Whitespace alone also counts as empty, because the check is made on the trimmed text
        // after Unpack.
        return text.Trim().Length > 0;
    }

    /// <summary>
    /// hidden goes out as "on" or "off", and IsFriendList reads "on" back as hidden.
    /// </summary>
    public static string FriendList(string code, bool hidden, long me, int friends, int asksIn, int asksOut, int blocked) => $"friendlist {Lines.Tidy(code, 16)} {(hidden ? "on" : "off")} {me} {friends} {asksIn} {asksOut} {blocked}";
    public static bool IsFriendList(string line, out string code, out bool hidden, out long me, out int friends, out int asksIn, out int asksOut, out int blocked)
    {
        code = string.Empty; hidden = false; me = 0;
        friends = asksIn = asksOut = blocked = 0;
        var words = Lines.Words(line);
        if (words.Length != 8 || words[0] != "friendlist" || words[2] is not ("on" or "off")) return false;
        code = words[1]; hidden = words[2] == "on";
        // Every count must be plain digits within int range and at most 1000. A single 1001
        // rejects the whole line.
        return Number(words[3], out me) && Count(words[4], out friends) && Count(words[5], out asksIn) && Count(words[6], out asksOut) && Count(words[7], out blocked)
            && friends <= 1000 && asksIn <= 1000 && asksOut <= 1000 && blocked <= 1000;
    }
    /// <summary>
    /// A null place is written as "-", and a blank game is written as "-" by Game, so every line
    /// keeps exactly seven words.
    /// </summary>
    public static string FriendLine(string kind, long account, string where, string game, DateTime when, string handle) => $"friendline {kind} {account} {where ?? "-"} {Game(game)} {Seconds(when)} {Lines.Handle(handle)}";
    public static bool IsFriendLine(string line, out string kind, out long account, out string where, out string game, out DateTime when, out string handle)
    {
        kind = where = game = handle = string.Empty; account = 0; when = default;
        var words = Lines.Words(line);
        if (words.Length != 7 || words[0] != "friendline" || Array.IndexOf(FriendKinds, words[1]) < 0) return false;
        kind = words[1]; where = words[3]; game = words[4]; handle = words[6];
        // The handle and game are taken as given. Only the account, the time and the place are
        // checked.
        return Number(words[2], out account) && Time(words[5], out when) && (where == "-" || Array.IndexOf(Wheres, where) >= 0);
    }
    public static string TalkList(int many) => $"talks {many}";
    public static bool IsTalkList(string line, out int many)
    {
        many = 0;
        var words = Lines.Words(line);
        return words.Length == 2 && words[0] == Talks && Count(words[1], out many) && many <= 1000;
    }
    /// <summary>
    /// A null when is written as "-". The last text is packed and placed last, so it may contain
    /// spaces.
    /// </summary>
    public static string TalkLine(long talk, bool pair, long other, int unread, DateTime? when, string name, string lastText) =>
        $"talkline {talk} {(pair ? "pair" : "patoq")} {other} {unread} {(when is { } at ? Seconds(at) : "-")} {Lines.Handle(name)} {Pack(lastText)}";
    public static bool IsTalkLine(string line, out long talk, out bool pair, out long other, out int unread, out DateTime? when, out string name, out string lastText)
    {
        talk = other = 0; pair = false; unread = 0; when = null;
        name = lastText = string.Empty;
        // The split stops at eight pieces, so the eighth holds the rest of the line, spaces and
        // all.
        var words = line.Split(' ', 8);
        if (words.Length != 8 || words[0] != "talkline" || words[2] is not ("pair" or "patoq")) return false;
        pair = words[2] == "pair"; name = words[6]; lastText = Unpack(words[7]);
        // "-" stands for no time and leaves when null. Any other word must read as Unix seconds,
        // or the line fails.
        if (words[5] != "-")
        {
            if (!Time(words[5], out var at)) return false;
            when = at;
        }
        // The numbers are checked last, so a false return here can come with pair, name and
        // lastText already set.
        return Number(words[1], out talk) && Number(words[3], out other) && Count(words[4], out unread);
    }
    public static string Page(long talk, bool pair, long other, bool muted, int many) => $"page {talk} {(pair ? "pair" : "patoq")} {other} {(muted ? "on" : "off")} {many}";
    public static bool IsPage(string line, out long talk, out bool pair, out long other, out bool muted, out int many)
    {
        talk = other = 0; pair = muted = false; many = 0;
        var words = Lines.Words(line);
        if (words.Length != 6 || words[0] != "page" || words[2] is not ("pair" or "patoq") || words[4] is not ("on" or "off")) return false;
        pair = words[2] == "pair"; muted = words[4] == "on";
        return Number(words[1], out talk) && Number(words[3], out other) && Count(words[5], out many) && many <= 1000;
    }
    /// <summary>
    /// A taken-down message is sent with down flag 1 and an empty text, so its words never leave in
    /// the line.
    /// </summary>
    public static string Message(long talk, long id, long from, DateTime when, bool down, string handle, string text) => $"msg {talk} {id} {from} {Seconds(when)} {(down ? 1 : 0)} {Lines.Handle(handle)} {Pack(down ? string.Empty : text)}";
    public static bool IsMessage(string line, out long talk, out long id, out long from, out DateTime when, out bool down, out string handle, out string text)
    {
        talk = id = from = 0; when = default; down = false;
        handle = text = string.Empty;
        var words = line.Split(' ', 8);
        // The down flag must be exactly "0" or "1". Any other word rejects the line before the
        // numbers are read.
        if (words.Length != 8 || words[0] != "msg" || words[5] is not ("0" or "1")) return false;
        down = words[5] == "1"; handle = words[6]; text = Unpack(words[7]);
        return Number(words[1], out talk) && Number(words[2], out id) && Number(words[3], out from) && Time(words[4], out when);
    }
    public static string TakenDown(long talk, long id) => $"down {talk} {id}";
    public static bool IsTakenDown(string line, out long talk, out long id)
    {
        talk = id = 0;
        var words = Lines.Words(line);
        return words.Length == 3 && words[0] == "down" && Number(words[1], out talk) && Number(words[2], out id);
    }
    public static string WasRead(long talk) => $"talkread {talk}";
    public static bool IsWasRead(string line, out long talk)
    {
        talk = 0;
        var words = Lines.Words(line);
        return words.Length == 2 && words[0] == "talkread" && Number(words[1], out talk);
    }
    public static string Asked(long account, string handle) => $"asked {account} {Lines.Handle(handle)}";
    public static bool IsAsked(string line, out long account, out string handle)
    {
        account = 0; handle = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != "asked") return false;
        handle = words[2];
        return Number(words[1], out account);
    }
    public static string Around(long account, string where, string game) => $"around {account} {where} {Game(game)}";
    public static bool IsAround(string line, out long account, out string where, out string game)
    {
        account = 0; where = game = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 4 || words[0] != "around" || Array.IndexOf(Wheres, words[2]) < 0) return false;
        where = words[2]; game = words[3];
        return Number(words[1], out account);
    }
    public static string PatoqChanged(long patoq) => $"talkpatoq {patoq}";
    public static bool IsPatoqChanged(string line, out long patoq)
    {
        patoq = 0;
        var words = Lines.Words(line);
        return words.Length == 2 && words[0] == "talkpatoq" && Number(words[1], out patoq);
    }
    public static string PatoqLock(long patoq, bool on) => $"talklock {patoq} {(on ? "on" : "off")}";
    public static bool IsPatoqLock(string line, out long patoq, out bool on)
    {
        patoq = 0;
        var words = Lines.Words(line);
        // As in IsMute, on is decided before the head and the number are checked.
        on = words.Length == 3 && words[2] == "on";
        return words.Length == 3 && words[0] == "talklock" && words[2] is "on" or "off" && Number(words[1], out patoq);
    }
    public static bool IsStale(string line) { var w = Lines.Words(line); return w is not null && w.Length == 1 && w[0] == Stale; }
    /// <summary>
    /// The text needs at least one character after the mark. Null, empty text or a bare mark return
    /// false. The mark followed by "wave" gives "wave".
    /// </summary>
    public static bool IsNote(string text, out string word)
    {
        word = string.Empty;
        if (text is null || text.Length <= 1 || text[0] != NoteMark) return false;
        word = text[1..];
        return true;
    }

    // The newline writes itself as two letters, and a backslash as
    // two. Spaces move no rule and need none: the fourth word is
    // taken whole, so every space in a text keeps where it was put.
    public static string Pack(string text)
    {
        var sb = new StringBuilder();
        // A null text packs to an empty string.
        foreach (var letter in text ?? string.Empty)
            switch (letter)
            {
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': break; // a carriage return was never meant to be said
                default: sb.Append(letter); break;
            }
        return sb.ToString();
    }
    /// <summary>
    /// A backslash followed by n becomes a newline, and a backslash followed by any other letter
    /// becomes that letter. So two backslashes read back as one, undoing Pack. A lone backslash at
    /// the very end is kept as it is.
    /// </summary>
    public static string Unpack(string packed)
    {
        var sb = new StringBuilder();
        for (var at = 0; at < packed.Length; at++)
            if (packed[at] == '\\' && at + 1 < packed.Length) { var letter = packed[++at]; sb.Append(letter == 'n' ? '\n' : letter); }
            else sb.Append(packed[at]);
        return sb.ToString();
    }

    private static string Plain(string text, int most)
    {
        // Splitting with a null separator array splits on any whitespace, and removing empty
        // entries drops leading, trailing and doubled gaps.
        var plain = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return plain.Length > most ? plain[..most] : plain;
    }
    /// <summary>
    /// Blank games become "-" so the word count stays fixed. Any other game is passed through
    /// Lines.Tidy with 16.
    /// </summary>
    private static string Game(string game) => string.IsNullOrWhiteSpace(game) ? "-" : Lines.Tidy(game, 16);
    /// <summary>
    /// An Unspecified time is taken as UTC, not converted from local time. A Local time is
    /// converted to UTC first. A UTC time one minute past the Unix epoch writes "60".
    /// </summary>
    private static string Seconds(DateTime when) => new DateTimeOffset(when.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(when, DateTimeKind.Utc) : when.ToUniversalTime()).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
    private static bool Time(string word, out DateTime when)
    {
        when = default;
        // NumberStyles.None rejects signs, spaces and separators, so times before 1970 cannot be
        // read; a number past the range FromUnixTimeSeconds takes returns false.
        if (!long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)) return false;
        if (seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds()) return false;
        when = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime; return true;
    }

    /// <summary>
    /// NumberStyles.None accepts only digits, so a sign, a space or a separator fails. Numbers are
    /// therefore never negative, and a value past long range returns false.
    /// </summary>
    private static bool Number(string word, out long number) => long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    /// <summary>
    /// This is the same digits-only rule as Number, but within int range. Callers add their own
    /// upper limit of 1000 where they need one.
    /// </summary>
    private static bool Count(string word, out int number) => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}

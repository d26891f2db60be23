using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Quamevel.Hokm.Core;
using Quamevel.Cards;

namespace Quamevel.Hokm.Net;

/// <summary>The circle lines of the protocol: each line's writer and its
/// reader.</summary>
public static class PatoqLines
{
    /// <summary>Asks for your circles; also the head word of the list.</summary>
    public const string Mine = "patoqs";

    /// <summary>
    /// NightEndsAtFirst is the hour that NightEnds carries when none is set; it lies inside the
    /// 0-23 range that Hour accepts.
    /// </summary>
    public const int NightEndsAtFirst = 6;

    public const string Unseat = "unseat";

    public const string Start = "start";

    public const string MineAtTable = "circle mine";

    public const string Bids = "bids";

    public const string NoNight = "night -";

    public const string LobbyGone = "lobby-";

    /// <summary>The name of a seated bot of the given level.</summary>
    public static string BotWho(string level) => "bot-" + level;

    /// <summary>True when <paramref name="who"/> names one of the bots
    /// (<see cref="BotWho"/>).</summary>
    public static bool IsBotWho(string who, out string level)
    {
        // who[4..] drops the four characters of "bid-"'s sibling prefix "bot-"; a name without the
        // prefix leaves level empty, and the empty level is not in Bots, so the answer is false.
        level = who.StartsWith("bot-", StringComparison.Ordinal)
            ? who[4..] : string.Empty;
        // The level must match Bots exactly and ordinally, so "bot-Strong" is not a bot.
        return Array.IndexOf(Bots, level) >= 0;
    }

    /// <summary>True for <see cref="Mine"/>.</summary>
    public static bool IsMine(string line)
    {
        string[]? frame = Lines.Words(line);
        return frame is { Length: 1 } && frame[0] == Mine;
    }

    /// <summary>Look at one circle.</summary>
    public static string Look(long id) => $"patoq {id}";

    /// <summary>True when the line is <see cref="Look"/>'s.</summary>
    public static bool IsLook(string line, out long id) =>
        IsOneNumber(line, "patoq", out id);

    /// <summary>The circle's clock (a <see cref="Zone"/> word), then its
    /// name.</summary>
    public static string Found(string? clock, string name) =>
        "found " + Zone(clock) + " " + Plain(name);

    /// <summary>True for a found line; <paramref name="clock"/> is null for
    /// the empty clock.</summary>
    public static bool IsFound(string line, out string? clock, out string name)
    {
        clock = null;
        name = string.Empty;
        // Splitting at most three ways keeps the whole name in the last field, spaces and all. A
        // "-" clock means none, which is what Zone writes for a null or blank clock.
        string[] f = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 3 || f[0] != "found")
        {
            return false;
        }
        clock = f[1] == "-" ? null : f[1];
        name = f[2];
        return true;
    }

    /// <summary>Enter a circle by its code.</summary>
    public static string Join(string code) => "join " + Lines.Tidy(code, 16);

    /// <summary>True when the line is <see cref="Join"/>'s.</summary>
    public static bool IsJoin(string line, out string code) =>
        IsOneWord(line, "join", out code);

    /// <summary>Leave a circle.</summary>
    public static string Quit(long id) => $"quit {id}";

    /// <summary>True for a number (<see cref="IsOneNumber"/>).</summary>
    public static bool IsQuit(string line, out long id) =>
        IsOneNumber(line, "quit", out id);

    /// <summary><paramref name="on"/> makes that account a deputy in that
    /// circle, off takes it back.</summary>
    public static string Deputy(long id, long account, bool on) =>
        $"deputy {id} {account} {(on ? "on" : "off")}";

    /// <summary>True when the words fit: the circle, the account, and
    /// <c>on</c> or <c>off</c>.</summary>
    public static bool IsDeputy(string line, out long id, out long account, out bool on)
    {
        id = account = 0;
        on = false;
        string[]? f = Lines.Words(line);
        // The state word is checked before the numbers, so "deputy 1 2 maybe" fails without
        // reading them.
        if (f.Length != 4 || f[0] != "deputy"
            || f[3] is not ("on" or "off"))
        {
            return false;
        }
        // on is set before the numbers are read, so it can come back true even when the method
        // then returns false.
        on = f[3] == "on";
        return Number(f[1], out id) && Number(f[2], out account);
    }

    /// <summary><paramref name="account"/> is put out of the circle.</summary>
    public static string Expel(long id, long account) => $"expel {id} {account}";

    /// <summary>True when the words fit: the circle and the account.</summary>
    public static bool IsExpel(string line, out long id, out long account)
    {
        id = account = 0;
        string[]? f = Lines.Words(line);
        return f.Length == 3 && f[0] == "expel"
            && Number(f[1], out id) && Number(f[2], out account);
    }

    /// <summary>Gives the circle a new code.</summary>
    public static string Recode(long id) => $"recode {id}";

    /// <summary>True when the number is one to read.</summary>
    public static bool IsRecode(string line, out long id) => IsOneNumber(line, "recode", out id);

    /// <summary>Sets one of the circle's settings; the name is plain text
    /// (<see cref="Plain"/>).</summary>
    public static string Set(long id, string what, string value) =>
        what == "name" ? $"set {id} name {Plain(value)}"
        : $"set {id} {what} {Lines.Tidy(value, 64)}";

    /// <summary>True when the words fit: the circle, one known setting and a
    /// value that fits it.</summary>
    public static bool IsSet(string line, out long id, out string what, out string value)
    {
        id = 0;
        what = value = string.Empty;
        // The value is the fourth and last field, so a name setting keeps its spaces. Each setting
        // then checks its own value, and an unknown setting fails the whole line.
        string[] f = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 4 || f[0] != "set" || !Number(f[1], out id))
        {
            return false;
        }
        what = f[2];
        value = f[3];
        return what switch
        {
            "bot" => Array.IndexOf(Bots, value) >= 0,
            "titles" => value is "on" or "off",
            "talk" => value is "on" or "off",
            "emblem" => IsEmblemWord(value, out _, out _, out _),
            "clock" => !value.Contains(' '),
            "night" => Hour(value, out _),
            "name" => true,
            _ => false,
        };
    }

    /// <summary>The circle and an hour 0-23.</summary>
    public static string NightEnds(long id, int hour) => $"nightends {id} {hour}";

    /// <summary>True when the words fit: the circle and an hour 0-23.</summary>
    public static bool IsNightEnds(string line, out long id, out int hour)
    {
        id = hour = 0;
        string[]? f = Lines.Words(line);
        return f.Length == 3 && f[0] == "nightends"
               && Number(f[1], out id) && Hour(f[2], out hour);
    }

    /// <summary>An hour 0-23 (no sign, no space, ASCII digits).</summary>
    public static bool Hour(string word, out int hour)
    {
        // NumberStyles.None refuses a sign and any spaces, so "+5" and " 5" fail, and the range
        // test then refuses 24.
        return int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out hour)
               && hour is >= 0 and <= 23;
    }

    /// <summary>Ask for a circle's board.</summary>
    public static string Board(long id) => $"board {id}";

    /// <summary>True when the line is <see cref="Board"/>'s.</summary>
    public static bool IsBoard(string line, out long id) => IsOneNumber(line, "board", out id);

    /// <summary>Host a table for a circle.</summary>
    public static string Host(long patoq) => $"host {patoq}";

    /// <summary>True when the line is <see cref="Host"/>'s.</summary>
    public static bool IsHost(string line, out long patoq) => IsOneNumber(line, "host", out patoq);

    /// <summary>The rounds of a game.</summary>
    public static string Rounds(int rounds) => $"rounds {rounds}";

    /// <summary>True when the count is one of the game lengths
    /// (<see cref="Length"/>).</summary>
    public static bool IsRounds(string line, out int rounds)
    {
        rounds = 0;
        string[]? f = Lines.Words(line);
        return f is { Length: 2 } && f[0] == "rounds" && Length(f[1], out rounds);
    }

    /// <summary>The rounds of a lobby's game.</summary>
    public static string LobbyRounds(int rounds) => $"lobbyrounds {rounds}";

    /// <summary>True when the count is one of the game lengths
    /// (<see cref="Length"/>).</summary>
    public static bool IsLobbyRounds(string line, out int rounds)
    {
        rounds = 0;
        string[]? f = Lines.Words(line);
        return f is { Length: 2 } && f[0] == "lobbyrounds" && Length(f[1], out rounds);
    }

    /// <summary>Seven rounds, or one of the short games.</summary>
    private static bool Length(string word, out int rounds) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out rounds)
        && (rounds == 7 || Lines.ShortGames.Contains(rounds));

    /// <summary>Take a seat by code.</summary>
    public static string Seat(string code) => "seat " + Lines.Tidy(code, 16);

    /// <summary>True when the line is <see cref="Seat"/>'s.</summary>
    public static bool IsSeat(string line, out string code) =>
        IsOneWord(line, "seat", out code);

    /// <summary>True for <see cref="Unseat"/>, nothing else.</summary>
    public static bool IsUnseat(string line)
    {
        string[]? f = Lines.Words(line);
        return f is { Length: 1 } && f[0] == Unseat;
    }

    /// <summary>True for <see cref="Start"/>, nothing else.</summary>
    public static bool IsStart(string line)
    {
        string[]? f = Lines.Words(line);
        return f is { Length: 1 } && f[0] == Start;
    }

    /// <summary>A bid for <paramref name="patoq"/>'s circle by
    /// <paramref name="account"/>.</summary>
    public static string Bid(long patoq, long account) => $"bid {patoq} {account}";

    /// <summary>True when the words fit: a circle number and an account,
    /// both positive.</summary>
    public static bool IsBid(string line, out long patoq, out long account)
    {
        patoq = account = 0;
        string[]? f = Lines.Words(line);
        // Both numbers must be positive, so "bid 0 5" fails even though Number reads it.
        return f.Length == 3 && f[0] == "bid" && Number(f[1], out patoq)
               && Number(f[2], out account) && patoq > 0 && account > 0;
    }

    /// <summary>True for <see cref="MineAtTable"/>.</summary>
    public static bool IsMineAtTable(string line)
    {
        string[]? f = Lines.Words(line);
        // The line must be exactly these two words, with nothing after them.
        return f is { Length: 2 } && f[0] == "circle" && f[1] == "mine";
    }

    /// <summary>A seat's bid for <paramref name="patoq"/>'s circle.</summary>
    public static string BidSeat(long patoq, Seat seat) =>
        $"circle bid {patoq} {Lines.Word(seat)}";

    /// <summary>True when the words fit: a circle number and a <see cref="Seat"/>.</summary>
    public static bool IsBidSeat(string line, out long patoq, out Seat seat)
    {
        patoq = 0;
        seat = default;
        string[]? f = Lines.Words(line);
        return f is
        {
            Length: 4,
        } && f[0] == "circle" && f[1] == "bid"
          && Number(f[2], out patoq) && patoq > 0
          && Lines.ReadSeat(f[3], out seat);
    }

    /// <summary>True for <see cref="Bids"/>, nothing else.</summary>
    public static bool IsBidsAsked(string line)
    {
        string[]? f = Lines.Words(line);
        return f is { Length: 1 } && f[0] == Bids;
    }

    /// <summary>The answer to a circle's bid: yes or no.</summary>
    public static string Answer(long patoq, bool yes) => $"bid {patoq} {(yes ? "yes" : "no")}";

    /// <summary>True when the words fit: a positive circle number and a yes
    /// or no.</summary>
    public static bool IsAnswer(string line, out long patoq, out bool yes)
    {
        patoq = 0;
        yes = false;
        string[]? f = Lines.Words(line);
        // This and IsBid both start with "bid" and three words; the yes or no in the last word
        // sets them apart, since Number refuses those words.
        if (f.Length != 3 || f[0] != "bid" || f[2] is not ("yes" or "no"))
        {
            return false;
        }
        // yes is filled in before the circle number is checked, so a caller must go by the
        // returned value.
        yes = f[2] == "yes";
        return Number(f[1], out patoq) && patoq > 0;
    }

    /// <summary>Who was bidden for the circle, or 0 for nobody.</summary>
    public static string Bidden(long patoq, long account) => $"bidden {patoq} {account}";

    /// <summary>True when both numbers fit.</summary>
    public static bool IsBidden(string line, out long patoq, out long account)
    {
        patoq = account = 0;
        string[]? f = Lines.Words(line);
        return f.Length == 3 && f[0] == "bidden"
               && Number(f[1], out patoq) && Number(f[2], out account);
    }

    // Circle bids.

    /// <summary>The head of a bid list: <paramref name="many"/>
    /// <see cref="BidRow"/> lines follow.</summary>
    public static string BidList(int many) => $"bids {many}";

    /// <summary>True when the count fits (at most a thousand).</summary>
    public static bool IsBidList(string line, out int many)
    {
        many = 0;
        string[]? f = Lines.Words(line);
        // The cap of a thousand bounds how many rows a reader waits for after this head.
        return f.Length == 2 && f[0] == Bids
               && int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out many)
               && many <= 1000;
    }

    /// <summary>One bid: the circle, its members, the bidder, the time, the
    /// bidder's handle (<c>-</c> for none), then the circle's name to the
    /// end.</summary>
    public static string BidRow(PatoqBid bid)
    {
        // An empty stored name is written as "-".
        string who = string.IsNullOrWhiteSpace(bid.ByName)
            ? string.Empty : Lines.Handle(bid.ByName);
        // Members and When are clamped at zero because the readers parse them with
        // NumberStyles.None and would refuse a minus sign; By is written as it stands, so a
        // negative bidder makes a row that IsBidRow rejects.
        return $"bid {bid.Patoq} {Math.Max(0, bid.Members)} {bid.By} "
               + $"{Math.Max(0L, bid.When)} {(who.Length == 0 ? "-" : who)} "
               + $"{Plain(bid.Name)}";
    }

    /// <summary>True for one <see cref="BidRow"/>.</summary>
    public static bool IsBidRow(string line, out PatoqBid bid)
    {
        bid = default;
        // The split is capped at seven so the circle's name, the last field, keeps its inner
        // spaces; Plain has already reduced them to single spaces, so the writer and reader agree.
        string[] f = line.Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 7 || f[0] != "bid")
        {
            return false;
        }
        if (!Number(f[1], out long patoq)
            || !int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out int members)
            || !Number(f[3], out long kat)
            || !Number(f[4], out long when))
        {
            return false;
        }
        // The handle comes back through Lines.Spaced because BidRow wrote it through Lines.Handle;
        // a lone "-" stands for no handle and reads back as empty. The emblem is not on the line,
        // so it keeps its default.
        bid = new(patoq, f[6], members, kat, f[5] == "-" ? string.Empty : Lines.Spaced(f[5]), when);
        return true;
    }

    /// <summary>The emblem's line: the account, then the emblem word
    /// (<see cref="IsEmblemWord"/>), tidied to twelve.</summary>
    public static string Emblem(long id, string emblem) =>
        $"emblem {id} {Lines.Tidy(emblem, 12)}";

    /// <summary>True when the shape fits (<see cref="IsEmblemWord"/>'s).</summary>
    public static bool IsEmblem(string line, out long id, out string emblem)
    {
        id = 0;
        emblem = string.Empty;
        string[]? f = Lines.Words(line);
        // The assignment sits inside the condition so emblem is filled only once the word is known
        // good; any good word is at least five characters, so the length test always holds here.
        return f.Length == 3 && f[0] == "emblem" && Number(f[1], out id)
            && IsEmblemWord(f[2], out _, out _, out _)
            && (emblem = f[2]).Length > 0;
    }

    /// <summary>The three dotted parts: the frame and symbol are small
    /// positive numbers (<see cref="IsPart"/>), and the ground is one too or
    /// six hex digits.</summary>
    public static bool IsEmblemWord(string word, out int frame, out int symbol, out string ground)
    {
        frame = symbol = 0;
        ground = string.Empty;
        // StringSplitOptions.None keeps empty parts, so "1..3" gives three parts with an empty
        // middle that IsPart refuses, and a trailing dot adds a fourth part.
        string[] f = word.Split('.', StringSplitOptions.None);
        if (f.Length != 3
            || !IsPart(f[0], out frame)
            || !IsPart(f[1], out symbol)
            || (!IsPart(f[2], out _) && (f[2].Length != 6 || !f[2].All(Uri.IsHexDigit))))
        {
            return false;
        }
        ground = f[2];
        return true;
    }

    /// <summary>The head of your circles: <paramref name="many"/>
    /// <see cref="Line"/> lines follow.</summary>
    public static string List(int many) => $"patoqs {many}";

    /// <summary>True for a count: no sign, no space, no Unicode digits, and
    /// at most a thousand.</summary>
    public static bool IsList(string line, out int many)
    {
        many = 0;
        string[]? f = Lines.Words(line);
        return f.Length == 2 && f[0] == Mine
               && int.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out many)
               && many <= 1000;
    }

    /// <summary>One circle: its number, your role in it, its members, and its
    /// name to the end.</summary>
    public static string Line(long id, string role, int members, string name) =>
        $"patoq {id} {role} {members} {Plain(name)}";

    /// <summary>True for one <see cref="Line"/> with a known role.</summary>
    public static bool IsLine(string line, out long id, out string role, out int members, out string name)
    {
        id = 0;
        members = 0;
        role = name = string.Empty;
        // Five fields at most, so the name at the end may hold spaces. The role must be one of
        // Roles before the numbers are read.
        string[] f = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5 || f[0] != "patoq" || Array.IndexOf(Roles, f[2]) < 0
            || !Number(f[1], out id)
            || !int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out members))
        {
            return false;
        }
        role = f[2];
        name = f[4];
        return true;
    }

    /// <summary>A circle's card: number, code, clock (<see cref="Zone"/>),
    /// bot, titles on or off, members, and the name to the end.</summary>
    public static string Circle(
        long id,
        string code,
        string? clock,
        string bot,
        bool titles,
        int members,
        string name) =>
        $"circle {id} {code} {Zone(clock)} {bot} {(titles ? "on" : "off")} {members} {Plain(name)}";

    /// <summary>True for a <see cref="Circle"/> line: the bot on the list
    /// (<see cref="Bots"/>), the titles word on or off, and at most a
    /// thousand members.</summary>
    public static bool IsCircle(string line,
        out long id,
        out string code,
        out string clock,
        out string bot,
        out bool titles,
        out int members,
        out string name)
    {
        id = 0;
        members = 0;
        titles = false;
        name = bot = clock = code = string.Empty;
        // Eight fields at most keep the name whole. The code and clock are taken as any single
        // word here, with no check on their shape.
        string[] f = line.Split(' ', 8, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 8 || f[0] != "circle" || Array.IndexOf(Bots, f[4]) < 0
            || f[5] is not ("on" or "off")
            || !Number(f[1], out id)
            || !int.TryParse(f[6], NumberStyles.None, CultureInfo.InvariantCulture, out members)
            || members > 1000)
        {
            return false;
        }
        code = f[2];
        clock = f[3];
        bot = f[4];
        titles = f[5] == "on";
        name = f[7];
        return true;
    }

    /// <summary>One member: the account, the role, and the handle.</summary>
    public static string Member(long account, string role, string handle) =>
        $"member {account} {role} {Lines.Handle(handle)}";

    /// <summary>True for a member line: the account, a known role, and a
    /// one-word handle.</summary>
    public static bool IsMember(string line, out long account, out string role, out string handle)
    {
        account = 0;
        role = handle = string.Empty;
        // The handle has to be one word; Lines.Spaced turns it back from the form that
        // Lines.Handle wrote.
        string[] f = Lines.Words(line);
        if (f.Length != 4 || f[0] != "member" || Array.IndexOf(Roles, f[2]) < 0
            || !Number(f[1], out account))
        {
            return false;
        }
        role = f[2];
        handle = Lines.Spaced(f[3]);
        return true;
    }

    /// <summary>The head of a board: <paramref name="rows"/> <c>row</c> lines
    /// and <paramref name="titles"/> <c>title</c> lines follow.</summary>
    public static string BoardHead(long id, int rows, int titles) => $"board {id} {rows} {titles}";

    /// <summary>True for the head line when both counts are at most a
    /// thousand.</summary>
    public static bool IsBoardHead(string line, out long id, out int rows, out int titles)
    {
        id = 0;
        rows = titles = 0;
        string[]? f = Lines.Words(line);
        // Each count is capped at a thousand, giving at most two thousand lines after this head.
        return f.Length == 4 && f[0] == "board" && Number(f[1], out id)
               && int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out rows)
               && int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out titles)
               && rows <= 1000 && titles <= 1000;
    }

    /// <summary>One row of the board: the player, the counts
    /// (<see cref="PatoqRow"/>), and the handle.</summary>
    public static string Row(PatoqRow row) => string.Join(' ',
        "row", row.Who, row.Games, row.Won, row.RoundsWon,
        row.RoundsLost, row.KotsGiven, row.KotsTaken, row.ShahKotsGiven,
        row.ShahKotsTaken, row.HakemHeld, row.TimesHakem,
        Lines.Handle(row.Handle));

    /// <summary>True for a row line: the player, ten counts, then the
    /// handle.</summary>
    public static bool IsRow(string line, out PatoqRow row)
    {
        row = default;
        string[]? f = Lines.Words(line);
        if (f.Length != 13 || f[0] != "row")
        {
            return false;
        }
        // The ten counts sit in words 2 to 11, between the player at 1 and the handle at 12, and
        // must keep the order Row writes them in.
        int[] n = new int[10];
        for (int i = 0; i < 10; i++)
        {
            if (!int.TryParse(f[i + 2], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]))
            {
                return false;
            }
        }
        // The player is taken as it stands; only the handle is passed through Lines.Spaced.
        row = new(f[1], Lines.Spaced(f[12]), n[0], n[1], n[2], n[3], n[4],
            n[5], n[6], n[7], n[8], n[9]);
        return true;
    }

    /// <summary>A title of the table: its kind, then its holders.</summary>
    public static string Title(string kind, params string[] who) =>
        "title " + kind + " " + string.Join(' ', who);

    /// <summary>True for a title line: two holders for a pair, one for the
    /// other kinds (<see cref="Titles"/>).</summary>
    public static bool IsTitle(string line, out string kind, out string[] who)
    {
        kind = string.Empty;
        who = [];
        string[]? f = Lines.Words(line);
        if (f.Length < 3 || f[0] != "title" || Array.IndexOf(Titles, f[1]) < 0)
        {
            return false;
        }
        kind = f[1];
        who = f[2..];
        // A pair needs exactly two holders and every other title exactly one, so "title shah a b"
        // is refused.
        return kind == "pair" ? who.Length == 2 : who.Length == 1;
    }

    /// <summary>One night: its date, the number of games, the winner and the
    /// kotkhor.</summary>
    public static string Night(string date, int games, string winner, string kotkhor) =>
        $"night {date} {games} {winner} {kotkhor}";

    /// <summary>True for the dash line (<see cref="NoNight"/>, <paramref
    /// name="date"/> stays null) or for a night line.</summary>
    public static bool IsNight(string line, out string? date, out int games,
        out string winner, out string kotkhor)
    {
        date = null;
        games = 0;
        winner = kotkhor = string.Empty;
        string[]? f = Lines.Words(line);
        // The dash line is checked before the five-word form and returns true with date still
        // null, which is how a caller tells that there is no night.
        if (f is { Length: 2 } && f[0] == "night" && f[1] == "-")
        {
            return true;
        }
        if (f.Length != 5 || f[0] != "night"
            || !int.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out games))
        {
            return false;
        }
        date = f[1];
        winner = f[3];
        kotkhor = f[4];
        return true;
    }

    /// <summary>A lobby: its code, its circle, the count of handles, then the
    /// handles.</summary>
    public static string Lobby(string code, long patoq, IReadOnlyList<string> handles) =>
        $"lobby {code} {patoq} {handles.Count}"
        + string.Concat(handles.Select(handle => " " + Lines.Handle(handle)));

    /// <summary>True for a lobby line whose count matches its handles.</summary>
    public static bool IsLobby(string line, out string code, out long patoq, out string[] handles)
    {
        code = string.Empty;
        patoq = 0;
        handles = [];
        string[]? f = Lines.Words(line);
        // The count must match the handles that follow: "lobby k 3 2 a b" has four fixed words
        // plus two handles, so six words. A count too large to parse fails the line.
        if (f.Length < 4 || f[0] != "lobby" || !Number(f[2], out patoq)
            || !int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out int many)
            || f.Length != 4 + many)
        {
            return false;
        }
        code = f[1];
        // Handles come back through Lines.Spaced, undoing the Lines.Handle of the writer.
        handles = [.. f[4..].Select(Lines.Spaced)];
        return true;
    }

    /// <summary>True for <see cref="LobbyGone"/>, nothing else.</summary>
    public static bool IsLobbyGone(string line)
    {
        string[]? f = Lines.Words(line);
        return f is { Length: 1 } && f[0] == LobbyGone;
    }

    /// <summary>A night has started at the table with this code.</summary>
    public static string Started(string code) => "started " + Lines.Tidy(code, 16);

    /// <summary>True when the line is <see cref="Started"/>'s.</summary>
    public static bool IsStarted(string line, out string code) =>
        IsOneWord(line, "started", out code);

    /// <summary>Ask for a circle's coin board.</summary>
    public static string Coins(long id) => $"board {id} coins";

    /// <summary>True for the bare request.</summary>
    public static bool IsCoins(string line, out long id) => IsBoardOf(line, "coins", out id);

    /// <summary>Ask for a circle's cup board.</summary>
    public static string Cups(long id) => $"board {id} cups";

    /// <summary>True for the bare request.</summary>
    public static bool IsCups(string line, out long id) => IsBoardOf(line, "cups", out id);

    /// <summary>The head of a coin board: <paramref name="rows"/>
    /// <see cref="CoinRow"/> lines follow.</summary>
    public static string CoinsHead(long id, int rows) => $"board {id} coins {rows}";

    /// <summary>True for the head line (at most a thousand rows).</summary>
    public static bool IsCoinsHead(string line, out long id, out int rows) =>
        IsBoardOfHead(line, "coins", out id, out rows);

    /// <summary>One coin row: the place, the account, the step, the games, the
    /// wins, the farr (never below zero), the world rank (<c>-</c> for none),
    /// and the handle.</summary>
    public static string CoinRow(CircleCoinRow row) => string.Join(
        ' ', "coin-row", row.Place, row.Account, row.Step,
        row.Games, row.Won, Math.Max(0, row.Farr),
        row.World?.ToString(CultureInfo.InvariantCulture) ?? "-",
        Lines.Handle(row.Handle));

    /// <summary>True for one coin row: a place of at least one, a step below
    /// <see cref="LadderLines.Steps"/>, and a world rank of at least one or
    /// <c>-</c>.</summary>
    public static bool IsCoinRow(string line, out CircleCoinRow row)
    {
        row = default;
        string[]? f = Lines.Words(line);
        if (f.Length != 9 || f[0] != "coin-row")
        {
            return false;
        }
        int[] n = new int[6];
        // Index 1 is skipped because word 2 is the account, a long that Number reads below; n[1]
        // stays zero and is never used.
        for (int i = 0; i < 6; i++)
        {
            if (i != 1 && !Count(f[i + 1], out n[i]))
            {
                return false;
            }
        }
        // The place must be at least one and the step must lie below LadderLines.Steps.
        if (!Number(f[2], out long account) || n[0] < 1 || n[2] >= LadderLines.Steps)
        {
            return false;
        }
        int? world = null;
        // A world rank of "-" means none and reads back as null; any other value must be a count
        // of at least one, so "0" fails.
        if (f[7] != "-")
        {
            if (!Count(f[7], out int seen) || seen < 1)
            {
                return false;
            }
            world = seen;
        }
        row = new(n[0], account, n[2], n[3], n[4], n[5], world, Lines.Spaced(f[8]));
        return true;
    }

    /// <summary>The head of a cup board: <paramref name="rows"/>
    /// <see cref="CupRow"/> lines follow.</summary>
    public static string CupsHead(long id, int rows) => $"board {id} cups {rows}";

    /// <summary>True for the head line (at most a thousand rows).</summary>
    public static bool IsCupsHead(string line, out long id, out int rows) =>
        IsBoardOfHead(line, "cups", out id, out rows);

    /// <summary>One cup row: the place, the account, played, won, finals,
    /// best, and the handle.</summary>
    public static string CupRow(CircleCupRow row) => string.Join(
        ' ', "cup-row", row.Place, row.Account, row.Played, row.Won,
        row.Finals, row.Best, Lines.Handle(row.Handle));

    /// <summary>True for one cup row with a place of at least one.</summary>
    public static bool IsCupRow(string line, out CircleCupRow row)
    {
        row = default;
        string[]? f = Lines.Words(line);
        if (f.Length != 8 || f[0] != "cup-row")
        {
            return false;
        }
        int[] n = new int[6];
        // As in IsCoinRow, index 1 is the account word and is left to Number, so n[1] goes unused.
        for (int i = 0; i < 6; i++)
        {
            if (i != 1 && !Count(f[i + 1], out n[i]))
            {
                return false;
            }
        }
        if (!Number(f[2], out long account) || n[0] < 1)
        {
            return false;
        }
        row = new(n[0], account, n[2], n[3], n[4], n[5], Lines.Spaced(f[7]));
        return true;
    }

    /// <summary>A count word: no sign, no space, ASCII digits.</summary>
    private static bool Count(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>Exactly the board request for a positive circle number.</summary>
    private static bool IsBoardOf(string line, string board, out long id)
    {
        id = 0;
        string[]? f = Lines.Words(line);
        // The circle number must be positive here, while IsBoardOfHead accepts zero.
        return f.Length == 3 && f[0] == "board" && f[2] == board
               && Number(f[1], out id) && id > 0;
    }

    /// <summary>The board's head with at most a thousand rows.</summary>
    private static bool IsBoardOfHead(string line, string board, out long id, out int rows)
    {
        id = 0;
        rows = 0;
        string[]? f = Lines.Words(line);
        // Only the row count is bounded, at a thousand; the circle number may be zero.
        return f.Length == 4 && f[0] == "board" && f[2] == board
               && Number(f[1], out id) && Count(f[3], out rows)
               && rows <= 1000;
    }

    /// <summary>The clock as one word, or <c>-</c> for none.</summary>
    private static string Zone(string? clock) =>
        string.IsNullOrWhiteSpace(clock) ? "-" : Lines.Tidy(clock, 64);

    /// <summary>A name as plain text: one space between the words, at most
    /// sixty-four characters, <c>-</c> when empty.</summary>
    private static string Plain(string name)
    {
        // A null separator splits on any whitespace, so tabs and runs of spaces become single
        // spaces before the sixty-four cap. For example, "  a\tb " is stored as "a b".
        string stored = string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // An empty or blank name goes out as "-", so the reader still finds a last field; readers
        // hand back "-" as it stands.
        return stored.Length == 0 ? "-" : stored.Length > 64 ? stored[..64] : stored;
    }

    /// <summary>One word, an ASCII number (no sign, no space, no Unicode
    /// digits).</summary>
    private static bool Number(string word, out long number) =>
        long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>A single-number line: the verb and the number.</summary>
    private static bool IsOneNumber(string line, string verb, out long id)
    {
        id = 0;
        string[]? f = Lines.Words(line);
        return f.Length == 2 && f[0] == verb && Number(f[1], out id);
    }

    /// <summary>A single-word line: the verb, then the word.</summary>
    private static bool IsOneWord(string line, string verb, out string word)
    {
        word = string.Empty;
        string[]? f = Lines.Words(line);
        if (f.Length != 2 || f[0] != verb)
        {
            return false;
        }
        word = f[1];
        return true;
    }

    /// <summary>The roles a circle line can carry.</summary>
    public static readonly string[] Roles = ["member", "deputy", "owner"];

    /// <summary>The bots' levels.</summary>
    public static readonly string[] Bots = ["simple", "ordinary", "strong"];

    /// <summary>The table's four titles.</summary>
    public static readonly string[] Titles = ["shah", "kotkhor", "pair", "hakem"];

    /// <summary>Whether a part is a positive number of one or two
    /// digits.</summary>
    internal static bool IsPart(string part, out int number)
    {
        number = 0;
        // One or two digits, at least one, so 1 to 99; "00" and "100" both fail.
        return part.Length is >= 1 and <= 2
               && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out number)
               && number >= 1;
    }
}

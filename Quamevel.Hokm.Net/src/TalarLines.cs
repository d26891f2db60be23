using System.Globalization;

namespace Quamevel.Hokm.Net;

/// <summary>
/// One honoured face on a board: the place, the account number, the
/// value the board ranks by, the count of games played, the face word,
/// and the handle.
/// </summary>
public readonly record struct TalarRow(int Place, long Account, int Value, int Games, string Face, string Handle);

/// <summary>
/// The Talar words on the wire. Ten boards, held in <see cref="Boards"/>.
/// ```
///   talar WINDOW                            ask for the leaderboard of a window
///   talar WINDOW BOARD                      ask for one board of a window
///   talar titles                            ask for the kept titles
///   talar WINDOW WEEK ROWS                  the leaders: that many lead lines follow
///   talar-lead BOARD ACCOUNT VALUE GAMES FACE HANDLE
///   talar WINDOW BOARD WEEK ROWS RANKED     the head of one board: that many rows
///                                           follow, and how many were ranked
///   talar-row PLACE ACCOUNT VALUE GAMES FACE HANDLE
///   talar-mine BOARD PLACE|- VALUE GAMES    the player's own standing
///   talar titles ROWS                       that many title lines follow
///   talar-title BOARD WEEK                  a kept title
/// ```
/// </summary>
public static class TalarLines
{
    /// <summary>The current week's window.</summary>
    public const string Week = "week";

    /// <summary>The all-time window.</summary>
    public const string All = "all";

    /// <summary>The request for the kept titles.</summary>
    public const string AskTitles = "talar titles";

    /// <summary>
    /// A board is known only if it appears in Boards, so a word outside that list is refused
    /// everywhere a board is read.
    /// </summary>
    public static bool IsBoard(string word) => Array.IndexOf(Boards, word) >= 0;

    private static bool IsWindow(string word) => word is Week or All;

    public static string Ask(string window) => "talar " + window;

    public static bool IsAsk(string line, out string window)
    {
        window = string.Empty;
        // Exactly two words, the second a window; "talar titles" fails this since titles is no
        // window.
        if (Lines.Words(line) is not ["talar", string word] || !IsWindow(word)) return false;

        window = word;
        return true;
    }

    public static string AskBoard(string window, string board) => "talar " + window + " " + board;

    public static bool IsAskBoard(string line, out string window, out string board)
    {
        window = board = string.Empty;
        if (Lines.Words(line) is not ["talar", string said, string named] || !IsWindow(said) || !IsBoard(named)) return false;

        window = said;
        board = named;
        return true;
    }

    public static bool IsAskTitles(string line) => Lines.Words(line) is ["talar", "titles"];

    public static string Leaders(string window, int week, int rows) => $"talar {window} {week} {rows}";

    public static bool IsLeaders(string line, out string window, out int week, out int rows)
    {
        window = string.Empty;
        week = rows = 0;
        string[] words = Lines.Words(line);
        if (words.Length != 4 || words[0] != "talar" || !IsWindow(words[1])) return false;
        // There is at most one leader per board, so a leaders head asking for more rows than
        // Boards holds is refused.
        if (!Count(words[2], out week) || !Count(words[3], out rows) || rows > Boards.Length) return false;

        window = words[1];
        return true;
    }

    public static string Lead(string board, TalarRow row) => string.Join(' ', "talar-lead", board, Told(row));

    public static bool IsLead(string line, out string board, out TalarRow row)
    {
        board = string.Empty;
        row = default;
        string[] words = Lines.Words(line);
        if (words.Length != 7 || words[0] != "talar-lead" || !IsBoard(words[1])) return false;
        // A lead line carries no place, so the row is built with place 1.
        if (!Heard(words.AsSpan(2), 1, out row)) return false;

        board = words[1];
        return true;
    }

    public static string Head(string window, string board, int week, int rows, int ranked) => $"talar {window} {board} {week} {rows} {ranked}";

    public static bool IsHead(string line, out string window, out string board, out int week, out int rows, out int ranked)
    {
        window = board = string.Empty;
        week = rows = ranked = 0;
        string[] words = Lines.Words(line);
        if (words.Length != 6 || words[0] != "talar" || !IsWindow(words[1]) || !IsBoard(words[2])) return false;
        // A board head may promise no more than 1000 rows; the ranked count is not held to any
        // bound.
        if (!Count(words[3], out week) || !Count(words[4], out rows) || !Count(words[5], out ranked) || rows > 1000) return false;

        window = words[1];
        board = words[2];
        return true;
    }

    public static string Row(TalarRow row) => string.Join(' ', "talar-row", row.Place, Told(row));

    public static bool IsRow(string line, out TalarRow row)
    {
        row = default;
        string[] words = Lines.Words(line);
        if (words.Length != 7 || words[0] != "talar-row") return false;

        // A row's place must be 1 or more; the five words after it are read as for a lead.
        return Count(words[1], out int place) && place >= 1 && Heard(words.AsSpan(2), place, out row);
    }

    public static string Mine(string board, int? place, int value, int games)
        => $"talar-mine {board} {(place is int at ? at.ToString(CultureInfo.InvariantCulture) : "-")} {Math.Max(0, value)} {Math.Max(0, games)}";

    public static bool IsMine(string line, out string board, out int? place, out int value, out int games)
    {
        board = string.Empty;
        place = null;
        value = games = 0;
        string[] words = Lines.Words(line);
        if (words.Length != 5 || words[0] != "talar-mine" || !IsBoard(words[1])) return false;

        if (words[2] != "-")
        {
            // A place given as a number must be 1 or more; only the dash stands for no place.
            if (!Count(words[2], out int at) || at < 1) return false;
            place = at;
        }

        if (!Count(words[3], out value) || !Count(words[4], out games)) return false;

        board = words[1];
        return true;
    }

    public static string Titles(int rows) => $"talar titles {rows}";

    public static bool IsTitles(string line, out int rows)
    {
        rows = 0;
        // The title count is limited to 1000, as for a board head.
        return Lines.Words(line) is ["talar", "titles", string said] && Count(said, out rows) && rows <= 1000;
    }

    public static string Title(string board, int week) => $"talar-title {board} {week}";

    public static bool IsTitle(string line, out string board, out int week)
    {
        board = string.Empty;
        week = 0;
        if (Lines.Words(line) is not ["talar-title", string named, string said] || !IsBoard(named) || !Count(said, out week)) return false;

        board = named;
        return true;
    }

    /// <summary>The five words of a row after its place or board.</summary>
    private static string Told(TalarRow row)
        => string.Join(' ', row.Account, Math.Max(0, row.Value), Math.Max(0, row.Games), row.Face.Length == 0 ? "-" : Lines.Tidy(row.Face, 24), Lines.Handle(row.Handle));

    private static bool Heard(ReadOnlySpan<string> words, int place, out TalarRow row)
    {
        row = default;
        if (words.Length != 5) return false;
        // The account is digits only, so a negative account written by Told is not read back.
        if (!long.TryParse(words[0], NumberStyles.None, CultureInfo.InvariantCulture, out long account)) return false;
        if (!Count(words[1], out int value) || !Count(words[2], out int games)) return false;

        row = new TalarRow(place, account, value, games, words[3] == "-" ? string.Empty : words[3], Lines.Spaced(words[4]));
        return true;
    }

    /// <summary>
    /// Digits only: no sign, space or separator, so every count read here is zero or more.
    /// </summary>
    private static bool Count(string word, out int number) => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>The ten boards, in their order. Change the order here and nowhere else.</summary>
    public static readonly string[] Boards = ["games", "won", "lost", "kots", "kotted", "shahkots", "streak", "comeback", "hakem", "sharp"];
}

using System;
using System.Globalization;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Lines about the ladder and its boards: "world", "friends" and one per rank,
/// and an account's own rank.
/// </summary>
public static class LadderLines
{
    /// <summary>Steps on every rank.</summary>
    public const int StepsPerRank = 3;

    public const string Rank = "rank";

    public static readonly string[] Ranks = ["piyade", "savar", "pahlevan", "sepahbod", "vazir", "shah"];

    public static readonly string[] Boards = ["world", "friends"];

    /// <summary>
    /// Six ranks of three steps give 18 steps, 0 to 17.
    /// </summary>
    public static int Steps => Ranks.Length * StepsPerRank;

    /// <summary>The rank a step lands on and its place there (step 4 is second on the savar rank).</summary>
    public static (int RankIndex, int Place) Of(int step) => (step / StepsPerRank, step % StepsPerRank + 1);

    /// <summary>
    /// Both lists are searched, so a board word is either a fixed board or a rank name.
    /// </summary>
    public static bool IsBoard(string word) => Array.IndexOf(Boards, word) >= 0 || Array.IndexOf(Ranks, word) >= 0;

    /// <summary>The board of a rank, clamped to the known ranks.</summary>
    public static string RankBoard(int rank) => Ranks[Math.Clamp(rank, 0, Ranks.Length - 1)];

    /// <summary>The rank a board stands for, or null for a board that is no rank.</summary>
    public static int? RankOf(string board)
    {
        var at = Array.IndexOf(Ranks, board);
        // Fixed boards such as "world" are not in Ranks and give null.
        return at < 0 ? null : at;
    }

    /// <summary>"top &lt;board&gt;", asking for a board.</summary>
    public static string Top(string board) => "top " + board;

    public static bool IsTop(string line, out string board)
    {
        board = string.Empty;
        var f = Lines.Words(line);
        // Two words only; a third makes it a paging ask, read by IsMoreAsked.
        if (f is not ["top", var word] || !IsBoard(word)) return false;
        board = word;
        return true;
    }

    /// <summary>"top &lt;board&gt; &lt;rows already shown&gt;", asking for the rows after those.</summary>
    public static string Top(string board, int past) => $"top {board} {Math.Max(0, past)}";

    public static bool IsMoreAsked(string line, out string board, out int past)
    {
        board = string.Empty;
        past = 0;
        var f = Lines.Words(line);
        // past must be a plain non-negative int; a sign or a number above int.MaxValue fails.
        if (f is not ["top", var word, _] || !IsBoard(word) || !Count(f[2], out past)) return false;
        board = word;
        return true;
    }

    /// <summary>"rank" asked outright.</summary>
    public static bool IsRankAsked(string line)
    {
        var f = Lines.Words(line);
        return f is [Rank];
    }

    /// <summary>"top &lt;board&gt; &lt;rows&gt; &lt;ranked rows&gt;" heading a board's rows.</summary>
    public static string Head(string board, int rows, int ranked) => $"top {board} {rows} {ranked}";

    public static bool IsHead(string line, out string board, out int rows, out int ranked)
    {
        (board, rows, ranked) = (string.Empty, 0, 0);
        var f = Lines.Words(line);
        // Head shares the "top" opening with the asks, told apart only by having four words.
        if (f is not ["top", var word, _, _] || !IsBoard(word)) return false;
        // More than 1000 rows on one head is refused.
        if (!Count(f[2], out rows) || !Count(f[3], out ranked) || rows > 1000) return false;
        board = word;
        return true;
    }

    /// <summary>"top-more &lt;board&gt; &lt;past&gt; &lt;rows&gt;" heading further rows, at most 1000.</summary>
    public static string More(string board, int past, int rows) => $"top-more {board} {past} {rows}";

    public static bool IsMore(string line, out string board, out int past, out int rows)
    {
        (board, past, rows) = (string.Empty, 0, 0);
        var f = Lines.Words(line);
        if (f is not ["top-more", var word, _, _] || !IsBoard(word)) return false;
        if (!Count(f[2], out past) || !Count(f[3], out rows) || rows > 1000) return false;
        board = word;
        return true;
    }

    /// <summary>"rung &lt;place&gt; &lt;account id&gt; &lt;step&gt; &lt;games&gt; &lt;won&gt;
    /// [&lt;farr&gt;] &lt;handle&gt;"; without the farr it reads as zero.</summary>
    public static string Rung(LadderRow row) => string.Join(' ', "rung", row.Place, row.Account,
        row.Step, row.Games, row.Won, Math.Max(0, row.Farr), Lines.Handle(row.Handle));

    public static bool IsRung(string line, out LadderRow row)
    {
        row = default;
        var f = Lines.Words(line);
        // Seven words mean no farr, eight carry one; the handle is always last.
        if (f is not ["rung", _, _, _, _, _, _] and not ["rung", _, _, _, _, _, _, _])
            return false;
        // Places start at 1; a place of 0 is refused.
        if (!Count(f[1], out var place) || place < 1) return false;
        if (!long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return false;
        // A step must be below Steps, 18 with six ranks.
        if (!Count(f[3], out var step) || step >= Steps) return false;
        if (!Count(f[4], out var games) || !Count(f[5], out var won)) return false;
        var farr = 0;
        // With seven words farr stays 0, matching the Math.Max in Rung, which never writes a
        // negative.
        if (f.Length is not 7 && !Count(f[6], out farr)) return false;
        // The handle is the last word, passed through Lines.Spaced before it is kept.
        row = new LadderRow(place, id, step, games, won, Lines.Spaced(f[^1]), farr);
        return true;
    }

    /// <summary>"rank &lt;step or -&gt; &lt;trial games left&gt; &lt;place or -&gt; &lt;step won or -&gt;";
    /// a - stands for no number.</summary>
    public static string Mine(int? step, int trialLeft, int? place, int? was = null) =>
        $"rank {Word(step)} {Math.Max(0, trialLeft)} {Word(place)} {Word(was)}";

    public static bool IsMine(string line, out int? step, out int trialLeft, out int? place, out int? was)
    {
        (step, trialLeft, place, was) = (null, 0, null, null);
        var f = Lines.Words(line);
        // Five words exactly: the bare "rank" ask is a single word, read by IsRankAsked.
        if (f is not [Rank, _, _, _, _]) return false;
        if (!Maybe(f[1], out step) || !Count(f[2], out trialLeft) || !Maybe(f[3], out place) ||
            !Maybe(f[4], out was)) return false;
        // A missing step or was reads as 0 here, so only real numbers are checked against Steps;
        // place has no upper bound.
        return step.GetValueOrDefault() < Steps && was.GetValueOrDefault() < Steps;
    }

    /// <summary>
    /// Null goes out as "-", which Maybe reads back as null.
    /// </summary>
    private static string Word(int? number) => number is null ? "-" :
        number.Value.ToString(CultureInfo.InvariantCulture);

    private static bool Count(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    // the bare "-" for no number, read as null; a number otherwise.
    private static bool Maybe(string word, out int? number)
    {
        number = null;
        // The "-" check comes first, since Count would reject it.
        if (word is "-") return true;
        if (!Count(word, out var at)) return false;
        number = at;
        return true;
    }
}

/// <summary>One row on a board: the place there, the account's own numbers, its name.</summary>
public readonly record struct LadderRow(int Place, long Account, int Step, int Games, int Won, string Handle,
    int Farr = 0);

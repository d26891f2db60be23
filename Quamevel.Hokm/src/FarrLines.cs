using System;
using System.Globalization;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// Lines about a seat's farr and its road: the farr itself, what the last game moved it, the
/// road's stops and their gifts, claims and fadings, the games played behind, and the questions
/// about another player.
/// </summary>
public static class FarrLines
{
    /// <summary>"farr &lt;farr&gt; &lt;peak&gt; &lt;idle&gt;", a seat's farr.</summary>
    public static string Mine(int farr, int peak, int idle) => $"farr {Said(farr)} {Said(peak)} {Said(idle)}";

    public static bool IsMine(string line, out int farr, out int peak, out int idle)
    {
        farr = peak = idle = 0;
        return Lines.Words(line) is ["farr", var a, var b, var c] && Signed(a, out farr) && Signed(b, out peak) && Count(c, out idle);
    }

    /// <summary>"moved &lt;by&gt; &lt;result&gt; &lt;kots&gt; &lt;room&gt; &lt;left 0|1&gt;", what the last game moved the farr.</summary>
    public static bool IsMoved(string line, ref Move moved)
    {
        if (Lines.Words(line) is not ["moved", var by, var result, var kots, var room, var left] || left is not ("0" or "1")
            || !Signed(by, out int byNo) || !Signed(result, out int resultNo) || !Signed(kots, out int kotsNo) || !Count(room, out int roomNo))
            return false;
        moved = new Move(byNo, resultNo, kotsNo, roomNo, left == "1");
        return true;
    }

    /// <summary>"road &lt;stops&gt;", heading the road's stop lines.</summary>
    public static string RoadHead(int stops) => "road " + Said(Math.Max(0, stops));

    public static bool IsRoadHead(string line, out int stops)
    {
        stops = 0;
        return Lines.Words(line) is ["road", var count] && Count(count, out stops);
    }

    /// <summary>"stop &lt;step&gt; &lt;begins&gt; &lt;gift&gt; &lt;state&gt;", one stop of the road.</summary>
    public static string Stop(RoadStop stop) =>
        $"stop {Said(stop.Step)} {Said(stop.Begins)} {Said(stop.Gift)} {stop.State.ToString().ToLowerInvariant()}";

    /// <summary>A stop line read into <paramref name="stop"/>; left as it was when the line is none.</summary>
    public static bool IsStop(string line, ref RoadStop stop)
    {
        if (Lines.Words(line) is not ["stop", var step, var begins, var gift, var state]
            || !Count(step, out int stepNo) || !Count(begins, out int beginsNo) || !Count(gift, out int giftNo)
            // Only a state's own name is read, never a number standing for it.
            || !state.All(char.IsAsciiLetterLower) || !Enum.TryParse(state, true, out Gift read))
            return false;
        stop = new RoadStop(stepNo, beginsNo, giftNo, read);
        return true;
    }

    /// <summary>"claim &lt;step&gt;", asking for a stop's gift.</summary>
    public static string Claim(int step) => "claim " + Said(step);

    /// <summary>"claimed &lt;step&gt; &lt;when&gt;", a stop's gift taken.</summary>
    public static bool IsClaimed(string line, out int step, out long when)
    {
        step = 0;
        when = 0;
        return Lines.Words(line) is ["claimed", var a, var b] && Count(a, out step)
            && long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out when);
    }

    /// <summary>"faded &lt;chance&gt; &lt;step&gt;", the farr fading for idleness.</summary>
    public static string Faded(int chance, int step) => $"faded {Said(chance)} {Said(step)}";

    public static bool IsFaded(string line, out int chance, out int step)
    {
        chance = step = 0;
        return Lines.Words(line) is ["faded", var a, var b] && Count(a, out chance) && Count(b, out step);
    }

    /// <summary>"history &lt;games&gt;", heading the games played behind; bare "history" asks for them.</summary>
    public static string HistoryHead(int games) => "history " + Said(Math.Max(0, games));

    public static bool IsHistoryHead(string line, out int games)
    {
        games = 0;
        return Lines.Words(line) is ["history", var count] && Count(count, out games);
    }

    /// <summary>"played ...", one game played behind, with the three who sat with it.</summary>
    public static string Played(PastGame game) =>
        string.Join(' ', "played",
            game.Id.ToString(CultureInfo.InvariantCulture), game.When.ToString(CultureInfo.InvariantCulture), game.Kind,
            Said(game.Entry), game.Won ? "1" : "0", Said(game.Mine), Said(game.Theirs), Said(game.KotsGiven), Said(game.KotsTaken),
            game.Farr is { } farr ? Said(farr) : "-",
            Sat(game.Partner), Sat(game.Left), Sat(game.Right));

    public static bool IsPlayed(string line, out PastGame game)
    {
        game = default;
        string[] f = Lines.Words(line);
        // Eleven fixed words, then an account and a handle for each of the three who sat.
        if (f.Length != 17 || f[0] != "played" || f[5] is not ("0" or "1")) return false;
        if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out long id)
            || !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long when)
            || !Count(f[4], out int entry) || !Count(f[6], out int mine) || !Count(f[7], out int theirs)
            || !Count(f[8], out int given) || !Count(f[9], out int taken))
            return false;
        int? farr = null;
        if (f[10] != "-")
        {
            if (!Signed(f[10], out int moved)) return false;
            farr = moved;
        }
        if (!Sitting(f, 11, out Sitter partner) || !Sitting(f, 13, out Sitter left) || !Sitting(f, 15, out Sitter right)) return false;
        game = new PastGame(id, when, f[3], entry, f[5] == "1", mine, theirs, given, taken, farr, partner, left, right);
        return true;
    }

    /// <summary>"playedto &lt;game&gt; &lt;rounds&gt;", how many rounds a game behind was played to.</summary>
    public static bool IsPlayedTo(string line, out long game, out int gameTo)
    {
        game = 0;
        gameTo = 0;
        return Lines.Words(line) is ["playedto", var a, var b]
            && long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out game) && Count(b, out gameTo);
    }

    /// <summary>"who &lt;account&gt;", asking where a player stands.</summary>
    public static string Who(long account) => "who " + account.ToString(CultureInfo.InvariantCulture);

    /// <summary>"whois &lt;account&gt; &lt;step|-&gt; &lt;farr&gt; &lt;place|-&gt; &lt;games&gt; &lt;won&gt; &lt;handle&gt;", the answer.</summary>
    public static bool IsWhoIs(string line, out WhoRow player)
    {
        player = default;
        if (Lines.Words(line) is not ["whois", var account, var step, var farr, var place, var games, var won, var handle]
            || !long.TryParse(account, NumberStyles.None, CultureInfo.InvariantCulture, out long accountNo)
            || !Maybe(step, out int? stepNo) || !Signed(farr, out int farrNo) || !Maybe(place, out int? placeNo)
            || !Count(games, out int gamesNo) || !Count(won, out int wonNo))
            return false;
        player = new WhoRow(accountNo, stepNo, farrNo, placeNo, gamesNo, wonNo, Lines.Spaced(handle));
        return true;
    }

    /// <summary>"report &lt;account&gt;", asking the house to look at how a player played.</summary>
    public static string ReportPlayed(long account) => "report " + account.ToString(CultureInfo.InvariantCulture);

    /// <summary>"reported &lt;account&gt;", the report taken.</summary>
    public static bool IsReportedPlayed(string line, out long account)
    {
        account = 0;
        return Lines.Words(line) is ["reported", var a] && long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out account);
    }

    private static string Sat(Sitter sitter) =>
        sitter.Account.ToString(CultureInfo.InvariantCulture) + " " + (string.IsNullOrWhiteSpace(sitter.Name) ? "-" : Lines.Handle(sitter.Name));

    private static bool Sitting(string[] f, int at, out Sitter sitter)
    {
        sitter = default;
        if (!long.TryParse(f[at], NumberStyles.None, CultureInfo.InvariantCulture, out long account)) return false;
        sitter = new Sitter(account, f[at + 1] == "-" ? string.Empty : Lines.Spaced(f[at + 1]));
        return true;
    }

    private static string Said(int number) => number.ToString(CultureInfo.InvariantCulture);

    private static bool Count(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static bool Signed(string word, out int number) =>
        int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number);

    // the bare "-" for no number, read as null; a number otherwise.
    private static bool Maybe(string word, out int? number)
    {
        number = null;
        if (word == "-") return true;
        if (!Count(word, out int read)) return false;
        number = read;
        return true;
    }
}

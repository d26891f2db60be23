using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

// An interval the tournament is taking. It stands in front of the launcher the way
// the seat prompt used to, lifted the instant the next round is dealt; `Tournament`
// owns every rule about the room progressing, this only owns touching and drawing.
public static class CupRest
{
    // The check window stands still inside the last seconds — skipping them uncovers
    // the checks there and gives them back once the deal lands, the flicker the bid panel
    // already had before this was written.
    public const int LastSeconds = 10;

    // The server has already ended an interval this old; a quit Play that never heard
    // the sit-down would otherwise stand here forever.
    private const int Stale = 180;

    // A rehearsed room never sends to close the cup, so walking away has to say so on
    // this end. The paper completes the sit-down after about two and a half seconds; a
    // remembered surface still implied "ask again" here for that long, and a repeated
    // confirmation can become players-only exactly inside it.
    private const ulong Doubted = 3000;
    private static int _ticked;
    private static bool _rehearsed;
    private static ulong _doubtedAt;

    public sealed record Break(long Cup, int Round, int Tables, ulong? Ends);

    public static Break? Now { get; private set; }
    public static int Version { get; private set; }

    public static void Hear(long cup, int round, int tables, int seconds)
    {
        // A pause with tables still playing has no deadline; otherwise a negative seconds value is
        // clamped to zero, so the end is now and the panel reads "sitting down".
        Now = new Break(cup, round, tables, tables > 0
            ? null
            : Time.GetTicksMsec() + (ulong)Mathf.Max(0, seconds) * 1000);
        // A fresh interval cancels any pending doubt, so a walk-away heard before it cannot clear
        // the new pause.
        _doubtedAt = 0;
        // Version changes on every new or cleared pause so readers can notice the swap even when
        // the fields match.
        Version++;
    }

    // Whatever was pending for this cup is parked once it closes — the opening, a
    // dissent, or the close a company doubted and a host confirmed.
    public static void End(long cup)
    {
        if (Now?.Cup != cup)
            return;
        Forget();
    }

    // A walk-away with no authoritative end: six players still see the paper and can
    // still go, so the panel withdraws and asks again rather than standing there
    // forever.
    public static void Doubt()
    {
        // Max with 1 keeps zero free as "no doubt pending"; a repeat Doubt does not push the
        // window back.
        if (Now != null && _doubtedAt == 0)
            _doubtedAt = System.Math.Max(1, Time.GetTicksMsec());
    }

    // Only deliberately: a stale or declined interval could otherwise hide a switch to
    // players-only and not come back until this room was closed or restarted.
    private static void Forget()
    {
        _doubtedAt = 0;
        if (Now == null)
            return;
        Now = null;
        Version++;
    }

    // Runs on our own clock while it stands; the server's deadline is what the end is
    // measured against, the gap is already the crowd waiting.
    public static int? Left(Break rest)
    {
        if (rest.Ends is not { } at)
            return null;
        // Ends is unsigned, so once the deadline has passed the subtraction wraps to a large value
        // and the cast to long turns it negative, which the next line reads as zero.
        long remaining = (long)(at - Time.GetTicksMsec());
        // Rounds up, so 1 to 1000 ms left reads as 1 second and 1001 ms reads as 2; the count
        // shows 0 only once the deadline has passed.
        return remaining <= 0 ? 0 : (int)((remaining + 999) / 1000);
    }

    // Inside the last seconds it stops touching: every check on the cups surface is
    // gone by then, and skipping them uncovers them instead of appending.
    public static bool Late(Break rest) => Left(rest) is > 0 and <= LastSeconds;

    // The same sentence with or without the checks standing, so a count that stops has
    // nothing un-translatable under it.
    public static string Heading(Break rest) => Words.T("break before round {0}", rest.Round);

    public static string Said(Break rest)
    {
        if (Left(rest) is not { } left)
            return rest.Tables == 1
                ? Words.T("one more table is still playing")
                : Words.T("{0} more tables are still playing", rest.Tables);
        return left <= 0
            ? Words.T("round {0} is sitting down", rest.Round)
            : Words.T("round {0} starts in {1}", rest.Round, Clock(left));
    }

    /// <summary>
    /// Minutes and zero-padded seconds, so 95 seconds reads 1:35.
    /// </summary>
    public static string Clock(int seconds) => Words.Digits($"{seconds / 60}:{seconds % 60:00}");

    public static string Big(Break rest) => Left(rest) is { } left && left > 0
        ? Clock(left)
        : Said(rest);

    // The whole interval as one line — the minimised player reads only this and cannot
    // cover a clock. The checks hide with their panel and the check the room waits on
    // is already in the log.
    public static string OneLine(Break rest) => Left(rest) is > 0
        ? $"{Heading(rest)} · {Big(rest)}"
        : Said(rest);

    public static Color Ink(Break rest, Color otherwise) => Late(rest) ? Tiles.RedInk : otherwise;

    public static void Tick()
    {
        // After Doubted (3000 ms) with no new Hear, the pause is cleared.
        if (_doubtedAt > 0 && Time.GetTicksMsec() - _doubtedAt > Doubted)
            Forget();
        // Only a pause that already reads zero can go stale; Stale is 180 seconds, so a deadline
        // passed by more than 180000 ms is dropped, and Ends is non-null because Left gave a
        // number.
        if (Now is { } taking && Left(taking) == 0 && Time.GetTicksMsec() - taking.Ends!.Value > Stale * 1000UL)
            Forget();
        // Only counts from 1 to LastSeconds make a sound; anything else resets to zero.
        int left = Now is { } rest && Left(rest) is { } at && at is > 0 and <= LastSeconds ? at : 0;
        // A deadline can fall between two timer ticks, so a stale reading keeps ringing up
        // to that — but nothing new starts once zero.
        if (left > 0 && left != _ticked)
            Sound.Play("clock", left == 1 ? 3f : 0f);
        _ticked = left;
    }

    // For hearing the break before any room has made one. The launch line is the server's
    // own listing, so every argument the word accepts is exercised here rather than in a
    // second picture of them.
    public static void Rehearse()
    {
        // Runs at most once per process, so a later call cannot bring a cleared sample back.
        if (_rehearsed)
            return;
        _rehearsed = true;
        if (SampleLine() is { } line && Quamevel.Hokm.Net.CupLines.IsRest(line, out long cup, out int round, out int tables, out int seconds))
            Hear(cup, round, tables, seconds);
    }

    public static string SampleLine()
    {
        int at = System.Array.IndexOf(Launch.Said, "--cup-rest-sample");
        if (at < 0)
            return null;
        // With no shape word after the option, the sample shows tables still playing.
        string shape = at + 1 < Launch.Said.Length ? Launch.Said[at + 1] : "tables";
        return shape switch
        {
            "one" => Quamevel.Hokm.Net.CupLines.Rest(14, 2, 1, 0),
            "seconds" => Quamevel.Hokm.Net.CupLines.Rest(14, 2, 0, 95),
            "late" => Quamevel.Hokm.Net.CupLines.Rest(14, 2, 0, 12),
            "sitting" => Quamevel.Hokm.Net.CupLines.Rest(14, 2, 0, 0),
            _ => Quamevel.Hokm.Net.CupLines.Rest(14, 2, 3, 0),
        };
    }
}

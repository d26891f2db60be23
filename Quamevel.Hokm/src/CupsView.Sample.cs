using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>The cups board: every tournament on the server with its condition, plus an offline sample
/// of the whole board for demos.</summary>
public partial class CupsView : Control
{
    /// <summary>Draws one cup's dial: a ring, then a crown for playing or finished cups, a strike for cancelled
    /// ones, the free seats for filling cups, or a clock at the start hour otherwise.</summary>
    private static void DrawDial(CanvasItem on, Vector2 centre, float radius, CupSaid cup, bool chosen)
    {
        // The chosen cup swaps to cream throughout, for the ring, the fill, the hands and the free
        // count.
        var ring = chosen ? Tiles.Cream : Tiles.Cobalt;
        on.DrawCircle(centre, radius, chosen ? new Color(Tiles.Cream, 0.12f) : new Color(Tiles.Cobalt, 0.08f),
            antialiased: true);
        // The ring's width scales with the radius but never drops below 1.5.
        on.DrawArc(centre, radius, 0, Mathf.Tau, 48, new Color(ring, BandFrom), Mathf.Max(1.5f, radius * 0.06f), true);
        switch (cup.State)
        {
            // Playing and finished cups share the crown. A finished cup's crown is faded to the
            // ring's alpha, while a playing cup's crown is fully opaque.
            case "playing" or "done":
                DrawCrownPiece(on, centre + new Vector2(0, radius * 0.08f), radius * 1.3f,
                    cup.State == "done" ? BandFrom : 1);
                return;
            case "off":
                on.DrawLine(centre + new Vector2(-radius, radius) * 0.5f, centre + new Vector2(radius, -radius) * 0.5f,
                    Tiles.RankRed, Mathf.Max(2, radius * 0.1f), true);
                return;
            default:
                break;
        }
        // Only states other than playing, done and off get this far.
        if (cup.Fills)
        {
            // the share of seats taken sweeps around the vessel, the free count sits in the middle
            double n = cup.Cap <= 0 ? 0 : Math.Clamp((double)cup.Entered / cup.Cap, 0, 1);
            var vessel = Tiles.Cups("fill");
            if (vessel != null)
            {
                // The texture is drawn at 2.25 times the radius, so it overhangs the ring.
                float d = radius * 2.25f;
                on.DrawTextureRect(vessel, new Rect2(centre - new Vector2(d, d) / 2f, new Vector2(d, d)),
                    false);
            }
            else
            {
                on.DrawArc(centre, radius * 0.86f, 0, Mathf.Tau, 48, new Color(Tiles.Gold, 0.28f),
                    Mathf.Max(2.5f, radius * 0.17f), true);
            }
            // An empty cup draws no progress arc at all, not a zero-length one.
            if (n > 0)
            {
                // The arc starts at twelve o'clock (−π/2) and runs clockwise. It sits slightly
                // inside the vessel texture, or on the drawn track when there is no texture.
                on.DrawArc(centre, radius * (vessel != null ? 0.84f : 0.86f), -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * (float)n, 48,
                    vessel != null ? Kit.Navy : Tiles.Gold, Mathf.Max(2.5f, radius * (vessel != null ? 0.14f : 0.17f)), true);
            }
            var word = Words.N(cup.Free);
            int ps = Mathf.RoundToInt(radius * 0.95f);
            float w = Look.Bold.GetStringSize(word, fontSize: ps).X;
            on.DrawString(Look.Bold, new Vector2(centre.X - w / 2, centre.Y + ps * 0.34f), word,
                modulate: chosen ? Tiles.Cream : Tiles.Cobalt, fontSize: ps);
        }
        else
        {
            // the clock: hands at the start's own time; an open cup burns its ring down toward the start
            var clock = Tiles.Cups("dial");
            if (clock != null)
            {
                float d = radius * 2.25f;
                on.DrawTextureRect(clock, new Rect2(centre - new Vector2(d, d) / 2f, new Vector2(d, d)), false);
            }
            if (cup.State == "open")
            {
                // The ring shows the time still left as a share of the whole span from opening to
                // start. With opens to starts at 3600 s and 900 s left, a quarter of the ring
                // remains.
                double span = (cup.Starts - cup.Opens).TotalSeconds;
                double left = (cup.Starts - DateTime.UtcNow).TotalSeconds;
                // If the span is zero or negative, nothing is drawn instead of dividing by it. A
                // start that has already passed clamps to 0, and one before opening clamps to 1.
                float frac = span <= 0 ? 0f : (float)Math.Clamp(left / span, 0, 1);
                if (frac > 0)
                {
                    on.DrawArc(centre, radius * (clock != null ? 0.94f : 0.86f), -Mathf.Pi / 2, -Mathf.Pi / 2 + Mathf.Tau * frac, 48,
                        clock != null ? Kit.Navy : Tiles.Gold, Mathf.Max(2.5f, radius * (clock != null ? 0.12f : 0.17f)), true);
                }
            }
            var hour = MyClock.There(cup.Starts);
            // The hour hand also moves with the minutes, and the -π/2 shift puts twelve at the top
            // because Godot's y axis points down. At 15:30 the angle is (3 + 0.5) × τ/12 − π/2,
            // which is 105° clockwise from twelve.
            var hand = (hour.Hour % 12 + hour.Minute / 60f) * Mathf.Tau / 12 - Mathf.Pi / 2;
            // The minute hand moves in whole minutes only, with the same shift that puts zero at
            // twelve o'clock.
            var minute = hour.Minute * Mathf.Tau / 60 - Mathf.Pi / 2;
            Color hands = chosen ? Tiles.Cream : Tiles.Ink;
            // The printed dial already carries its marks, so only the two hands are drawn on it.
            if (clock != null)
            { // the dial is already printed: navy hands only
                var face = Kit.Navy;
                on.DrawLine(centre, centre + new Vector2(Mathf.Cos(hand), Mathf.Sin(hand)) * radius * 0.4f, face,
                    Mathf.Max(2, radius * 0.11f), true);
                on.DrawLine(centre, centre + new Vector2(Mathf.Cos(minute), Mathf.Sin(minute)) * radius * 0.6f, face,
                    Mathf.Max(1.5f, radius * 0.07f), true);
            }
            else
            {
                // the drawn dial: twelve marks, two hands and a gold centre cap
                for (int tick = 0; tick < 12; tick++)
                {
                    float a = tick * Mathf.Tau / 12 - Mathf.Pi / 2;
                    var edge = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    // The outer end is fixed at 0.62 of the radius. Marks at 12, 3, 6 and 9 reach
                    // further in, to 0.5 instead of 0.56, so they are longer.
                    on.DrawLine(centre + edge * radius * 0.62f,
                        centre + edge * radius * (tick % 3 == 0 ? 0.5f : 0.56f),
                        new Color(hands, 0.6f), 1.2f, true);
                }
                on.DrawLine(centre, centre + new Vector2(Mathf.Cos(hand), Mathf.Sin(hand)) * radius * 0.36f, hands,
                    Mathf.Max(2, radius * 0.1f), true);
                on.DrawLine(centre, centre + new Vector2(Mathf.Cos(minute), Mathf.Sin(minute)) * radius * 0.52f, hands,
                    Mathf.Max(1.5f, radius * 0.06f), true);
                on.DrawCircle(centre, Mathf.Max(2, radius * 0.08f), Tiles.Gold, antialiased: true);
            }
        }
    }

    /// <summary>The seal: a red wax disc with a gold rim and star, or the seal-in texture when present.</summary>
    private static void DrawSeal(CanvasItem on, Vector2 centre, float radius)
    {
        if (Tiles.Cups("seal-in") is { } mask)
        {
            float d = radius * 2.5f;
            on.DrawTextureRect(mask, new Rect2(centre - new Vector2(d, d) / 2f, new Vector2(d, d)), false);
            return;
        }
        // The shadow is drawn first so the wax disc covers all of it except the part offset below.
        on.DrawCircle(centre + new Vector2(0, radius * 0.12f), radius, new Color(0, 0, 0, 0.25f),
            antialiased: true); // the seal's cast shadow, under the seal
        on.DrawCircle(centre, radius, Tiles.RankRed, antialiased: true);
        on.DrawArc(centre, radius * 0.82f, 0, Mathf.Tau, 32, Tiles.Gold, Mathf.Max(1f, radius * 0.08f), true);
        DrawStar(on, centre, radius * 0.6f, radius * 0.28f, Tiles.Cream);
    }

    /// <summary>An eight-pointed star, outer radius <paramref name="outer" />, inner <paramref name="inner" />.</summary>
    private static void DrawStar(CanvasItem on, Vector2 centre, float outer, float inner, Color colour)
    {
        var points = new Vector2[16];
        for (int i = 0; i < 16; i++)
        {
            // There are sixteen vertices, one every π/8, alternating between outer and inner
            // reach. This gives eight points, with the first one straight up.
            float angle = i * Mathf.Pi / 8 - Mathf.Pi / 2;
            float reach = i % 2 == 0 ? outer : inner;
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
        }
        on.DrawColoredPolygon(points, colour);
    }

    /// <summary>One crown piece, centred: the crown asset when present, the drawn crown otherwise.</summary>
    internal static void DrawCrownPiece(CanvasItem on, Vector2 centre, float wide, float alpha = 1f)
    {
        if (Tiles.Piece("crown") is { } asset)
        { // the asset's own box, not a square — its native aspect
            // The height keeps the asset's own aspect ratio. A 200×100 asset drawn 60 wide ends up
            // 30 tall.
            var size = wide * asset.GetHeight() / asset.GetWidth();
            on.DrawTextureRect(asset, new Rect2(centre - new Vector2(wide, size) / 2f, new Vector2(wide, size)),
                false, new Color(1, 1, 1, alpha));
            return;
        }
        Look.DrawCrown(on, centre, wide * 0.6f, new Color(Look.GoldBright, alpha));
    }

    /// <summary>A past cup as a finished CupSaid, opening and starting on the day it started.</summary>
    private static CupSaid Said(PastCup past)
    {
        // Started is in Unix seconds. The cup opens and starts at the same instant.
        var day = DateTimeOffset.FromUnixTimeSeconds(past.Started).UtcDateTime;
        return new CupSaid(past.Id, past.Entry, past.Played, day, day, past.Played, "done", false, past.Name,
            "all", 45, 0, 0, 0, false, false, false, 0, null, null, 200, 200, null, false, past.Window, false, 0L,
            false);
    }

    /// <summary>The time a cup card shows: the cup's hour, and the day counted from the holder's clock
    /// (MyClock) rather than the system date.</summary>
    internal static string Clock(DateTime utc)
    {
        var hour = MyClock.Hour(utc);
        // Days are counted between calendar dates in MyClock's zone, not as elapsed time. Late
        // tonight to early tomorrow therefore counts as 1.
        var days = (MyClock.There(utc).Date - MyClock.Now.Date).Days;
        return days switch
        {
            0 => Words.T("at {0}", hour),
            1 => Words.T("tomorrow at {0}", hour),
            _ => Words.T("in {0} days at {1}", days, hour),
        };
    }

    /// <summary>The offline sample for the whole board — the one wire every cup and every queue is drawn from.</summary>
    internal WiredTable SampleWire() => Sample();

    private WiredTable Sample()
    {
        // This task is never completed, so the table works only from the lines overheard below.
        var table = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample", HokmRules.Standard, null); // the
        // one hokm table the whole sample lives around
        Session.Purse ??= 1840; // the sample purse
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        table.Overhear(Lines.CupList(7));
        const int hundred = 200, fairy = 64;
        bool nightOpen = Launch.Said.Contains("--cups-night-open"); // the night still open for entries
        // The Thursday Night cup comes in one of two forms depending on the flag. Its scoreboard
        // below is sent only in the playing form.
        table.Overhear(nightOpen
            ? Lines.Cup(16, hundred, fairy, now - 9000, now + 1200, 5, "open", false, name: "Thursday Night")
            : Lines.Cup(16, hundred, fairy, now - 9000, now - 2400, 22, "playing", true,
                    name: "Thursday Night"));
        table.Overhear(Lines.Cup(11, 100, 32, now - 3600, now + 5025, 21, "open", true, name: "The Friday Cup"));
        table.Overhear(Lines.Cup(12, 50, 16, now - 600, now + 1510, 6, "open", false, name: "Evening Sixteen"));
        table.Overhear(Lines.Cup(13, 250, 128, now + 7200, now + 90000, 0, "soon", false, name: "Fereydun's Weekly"));
        table.Overhear(Lines.Cup(14, 25, 8, now - 7200, now - 900, 8, "playing", false, name: "Tea House Eight"));
        table.Overhear(Lines.Cup(10, 100, 4, now - 90000, now - 20000, 4, "done", false, name: "Morning Four"));
        table.Overhear(Lines.Cup(15, 100, 8, now - 240, 253370764800L, 5, "open", false, name: "Quick Eight"));
        table.Overhear(Launch.Said.Contains("--cups-champions-only")
            ? CupLines.Prizes(11, "all", 85, 0, 0, farr: 40)
            : CupLines.Prizes(11, "final", 35, runnerUp: 10, 0, farr: 480)); // 35% to the champion, 10% to the runner-up, a farr pool of 480
        table.Overhear(CupLines.Prizes(12, "all", 45, 0, 0, farr: 100));
        table.Overhear(CupLines.Prizes(13, "semi", 25, runnerUp: 10, semi: 5, farr: 5120));
        table.Overhear(CupLines.Prizes(14, "final", 35, runnerUp: 10, 0, 0));
        table.Overhear(CupLines.Prizes(10, "all", 45, 0, 0, farr: 60));
        table.Overhear(CupLines.Stays(12));
        table.Overhear(CupLines.FromJar(13, 20000));
        table.Overhear(CupLines.FromJar(16, 6000));
        table.Overhear(CupLines.JarFree(64250));
        table.Overhear(NightLines.Night(16, 120));
        table.Overhear(NightLines.ScoresHead(16, 12, now + 4800));
        // the night's scoreboard, twelve seats, the holder's row among them
        (int coins, int hokms, int sevens, int banked, string seller)[] scorers = [
            (14, 4, 4, 13, "Sara"), (11, 4, 3, 9, "Kian"), (11, 4, 3, 9, "Leila"), (9, 3, 3, 8, "Omid"),
            (7, 4, 2, 2, Session.Name), (6, 3, 2, 1, "Mina"), (6, 4, 2, -1, "Reza"), (3, 2, 1, 0, "Nika"),
            (3, 3, 1, -4, "Dara"), (2, 3, 1, -6, "Ali"), (-1, 2, 0, -9, "Parviz"), (0, 0, 0, 0, "Shirin"),
        ];
        // The second and third rows share seat 2 because their coins, hokms, sevens and banked
        // totals are identical. After that the seats go on at 4.
        int[] seats = [1, 2, 2, 4, 5, 6, 7, 8, 9, 10, 11, 12];
        if (!nightOpen)
        {
            for (int i = 0; i < scorers.Length; i++)
            {
                // Each row's id is 100 plus its index, so the ids are unique even when seats tie.
                table.Overhear(NightLines.Score(new NightRow(seats[i], scorers[i].coins, scorers[i].hokms,
                    scorers[i].sevens, scorers[i].banked, 100 + i, scorers[i].seller)));
            }
        }
        if (Launch.Said.Contains("--cups-night-waits"))
        {
            table.Overhear(NightLines.Waits(16, 3)); // three standing tickets
        }

        table.Overhear(LookLines.DrawHead(14, 1, 2)); // the sample's head-to-head, 1-2 in the cup
        // the bench board — game 1 playing, game 2 done
        table.Overhear(LookLines.Bench(new Bench(1, "playing", 4, 2, "Sara", "Kian", "Omid", "Mina")));
        table.Overhear(LookLines.Bench(new Bench(2, "done", 7, 5, "Leila", "Reza", "Nika", "Dara")));
        // the cup's record — three past cups
        table.Overhear(LookLines.PastHead(3));
        table.Overhear(LookLines.PastCup(new PastCup(9, now - 90000, 100, 16, 0, "Sara", "Kian",
            "Wednesday Sixteen")));
        table.Overhear(LookLines.PastCup(new PastCup(16, now - 180000, 200, 22, 120, "Sara", "Kian",
            "Last Thursday Night")));
        table.Overhear(LookLines.PastCup(new PastCup(8, now - 270000, 50, 8, 0, "Omid", "Mina", "Morning Eight")));
        table.Overhear(CupLines.Prizes(15, "final", 35, runnerUp: 10, 0, 0));
        table.Overhear(CupLines.Fills(15));
        table.Overhear(CupLines.Plays(15, 3));
        table.Overhear(CupLines.Plays(11, 5));
        table.Overhear(CupLines.Named(11, "fa", "جام شب جمعه"));
        table.Overhear(CupLines.Prize(11, "back.limited.shamseh", 3, 9, 16));
        if (Launch.Said.Contains("--cups-table-prize"))
            table.Overhear(CupLines.Prize(11, "table.aineh", 3, 9, 16));
        if (Launch.Said.Contains("--cups-nightly") || Launch.Said.Contains("--cups-nightly-throne"))
        {
            // the nightly ladder: the earned prize, the night's full tier list and the next prizes on offer;
            // --cups-nightly-throne seats the holder on the throne instead
            bool throne = Launch.Said.Contains("--cups-nightly-throne");
            table.Overhear(CupLines.Prize(11, throne ? "throne.divsepid" : "back.limited.zahhak", 1, 2, 4));
            table.Overhear(CupLines.PrizeAll(11, [1, 2, 3, 4]));
            table.Overhear(CupLines.PrizeNext(11, throne
                ? ["back.limited.zahhak", "table.zahhak", "throne.divsepid"]
                : ["table.zahhak", "throne.divsepid", "back.limited.zahhak"]));
        }
        table.Overhear(CupLines.Prize(14, "back.limited.shamseh", 50, 51, 8));
        table.Overhear(CupLines.Prize(10, "back.limited.shamseh", 12, 13, 4));
        if (CupRest.SampleLine() is { } restNotice) table.Overhear(restNotice);
        table.Overhear(CupLines.Herald(11, "en", "The Friday Cup: its champions take numbers 3 and 9 of Shamseh"));
        table.Overhear(CupLines.Herald(11, "fa", "جام شب جمعه: قهرمان\u200Cها شماره\u200Cی ۳ و ۹ شمسه را می\u200Cبرند"));
        table.Overhear(CupLines.Tickets(15, 12, 2));
        if (Launch.Said.Contains("--cups-ticket"))
            table.Overhear(CupLines.Ticket(12));
        if (Launch.Said.Contains("--cups-won"))
            table.Overhear(CupLines.Won(11, "back.limited.shamseh", 3));
        if (Launch.Said.Contains("--cups-took"))
            table.Overhear(CupLines.Took(11, 2, 1600L, 80));
        // the circle brackets — one mid-play, one done
        foreach (var line in CircleSample(14, over: false))
            table.Overhear(line);
        foreach (var line in CircleSample(10, over: true))
            table.Overhear(line);
        // the session's own states from the launch flags: the chosen cup by its place on the board, the
        // circle board open on it, its sharing sheet, and a seat or step into its bracket
        var said = Launch.Said;
        // The flag needs a number after it. Active cups sort first, filling cups lead because
        // their key is DateTime.MinValue, and the rest go by start time. An index past the end
        // leaves _chosen null.
        if (Array.IndexOf(said, "--cups-choose") is int pick and >= 0 && pick + 1 < said.Length
            && int.TryParse(said[pick + 1], out var n))
            _chosen = table.CupsOf(Pasur, Khabis, Shelem).OrderBy(cup => !cup.Active).ThenBy(cup => cup.Filling ? DateTime.MinValue : cup.Starts).ElementAtOrDefault(n)?.Id;
        // This and the next flags act only when a cup was chosen, so --cups-choose must be handled
        // first.
        if (said.Contains("--cups-circle") && _chosen is { } circled) _circleOpen = circled;
        if (said.Contains("--cups-share") && _chosen is { } sharing) _sharing = sharing;
        // This flag needs two integers after it, and the seat is stored on the chosen cup's own
        // circle state.
        if (Array.IndexOf(said, "--cups-circle-table") is var ti and >= 0 && _chosen is { } seated
            && ti + 2 < said.Length && int.TryParse(said[ti + 1], out var a)
            && int.TryParse(said[ti + 2], out var b))
            CircleOf(seated).Table = (a, b); // the seat in THIS cup's session
        if (Array.IndexOf(said, "--cups-circle-step") is var si and >= 0 && _chosen is { } stepped
            && si + 1 < said.Length && int.TryParse(said[si + 1], out var s))
            CircleOf(stepped).Step = s;
        return table;
    }

    /// <summary>A circle bracket's whole offline life — the head, then every knot: thirty-two seats in eight
    /// first-round knots, all done; the four second-round knots done, playing or waiting. over → every round
    /// done, up to the final.</summary>
    private static IEnumerable<string> CircleSample(long id, bool over)
    {
        var seats = new[] { "Arash", "Bahram", "Sara", "Dara", "Negar", Session.Name, "Kaveh", "Mahsa", "Rostam", "Shirin", "Pouya", "Leila", "Siavash", "Tina", "Babak", "Roya",
            "Kian", "Mina", "Farhad", "Zhaleh", "Omid", "Parisa", "Houman", "Nazanin", "Sohrab", "Gelareh", "Bardia", "Aida", "Yashar", "Hasti", "Nima", "Taraneh" }
            .Select((name, at) => new KnotChair(1000 + at, "-", Lines.Handle(name))).ToArray();
        var knots = new List<Knot>();
        var finalists = new List<KnotChair[]>();
        for (int k = 1; k <= 8; k++)
        {
            // The seats are taken in groups of four, one group per knot. Odd knots advance the
            // group's first and third seats, and even knots the second and fourth. For k = 2 the
            // group is seats 4–7 and seats 5 and 7 advance.
            var group = seats.Skip((k - 1) * 4).Take(4).ToArray();
            var fixture = k % 2 == 1 ? new[] { group[0], group[2] } : new[] { group[1], group[3] };
            var losers = group.Except(fixture).ToArray();
            // The second score cycles with k. For k = 1 to 8 it gives 3, 4, 5, 6, 2, 3, 4, 5.
            knots.Add(new Knot(1, k, "done", 7, 2 + k % 5, fixture[0], fixture[1], losers[0], losers[1]));
            finalists.Add(fixture);
        }
        var semifinalists = new List<KnotChair[]>();
        for (int k = 1; k <= 4; k++)
        {
            // Adjacent first-round knots feed each second-round knot, so knots 1 and 2 feed knot
            // 1.
            var pair = finalists[2 * k - 2];
            var penult = finalists[2 * k - 1];
            // Unless the bracket is over, knots 1 and 2 are done, knot 3 is playing and knot 4 is
            // waiting.
            var lifecycle = over || k <= 2 ? "done" : k == 3 ? "playing" : "waiting";
            // Waiting knots carry zero scores. For k = 1 a done knot gets (7, 4).
            var (p, cups) = lifecycle switch { "done" => (7, 3 + k), "playing" => (4, 3), _ => (0, 0) };
            knots.Add(new Knot(2, k, lifecycle, p, cups, penult[0], pair[1], pair[0], penult[1])); // A,D / B,C
            semifinalists.Add(new[] { penult[0], pair[1] });
        }
        var finalists2 = new List<KnotChair[]>();
        // A bracket still in play gets only the first third-round knot, and it is waiting. The
        // final below reads finalists2[1], which exists only when over is true.
        for (int k = 1; k <= (over ? 2 : 1); k++)
        {
            var (a, b) = (semifinalists[2 * k - 2], semifinalists[2 * k - 1]);
            knots.Add(new Knot(3, k, over ? "done" : "waiting", over ? 7 : 0, over ? 5 : 0, a[0], b[1], b[0], a[1]));
            finalists2.Add(new[] { a[0], b[1] });
        }
        if (over) knots.Add(new Knot(4, 1, "done", 7, 6, finalists2[0][0], finalists2[1][1], finalists2[1][0], finalists2[0][1])); // A,B,C,D

        // The bracket shows four rounds in total. It is in round 4 once it is over and in round 2
        // while still playing.
        yield return LookLines.BracketHead(new BracketHead(id, over ? "done" : "playing", 4,
            over ? 4 : 2, 0, knots.Count));
        foreach (var knot in knots)
            yield return LookLines.Knot(knot);
    }
}

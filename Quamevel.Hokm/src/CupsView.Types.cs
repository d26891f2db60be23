/*
 * Holds the nested helper types a cups screen (a Godot Control) uses to paint its main bill, its
 * dial row, a shelf of one round's tables and a row of answer buttons, plus small objects that
 * carry an id or an action into press and draw callbacks. Each helper reaches the owning CupsView
 * through a back reference (hv.drz, or AnswerRow.view) and reads or writes its fields such as
 * _swiped, _sharing, _copied and _past. ShareToggle, GuardedPress and AnswerRow ignore a press
 * while _swiped is set, but CircleOpener and CirclePill do not check it. The hv drawing methods
 * take a CanvasItem and a size and place everything at fractions of h and pad. Three parameterless
 * Godot signals are declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class CupsView : Control
{
    [Signal] public delegate void ClosedEventHandler();
    [Signal] public delegate void PurseEventHandler();
    [Signal] public delegate void SignInEventHandler();

    /// <summary>Which of the lists is on screen.</summary>
    private enum Sift { All, Soon, Mine, Special }

    private enum Thing { Nothing, Coins, Back, Table, Throne, Crowned, Finalist, Ticket, Jar }

    /// <summary>The main bill's painter, and what the bill was built from.</summary>
    private sealed partial class hv
    {
        /// <summary>
        /// The owning view, through which hv and every press helper reach shared view state.
        /// </summary>
        internal CupsView drz;
        internal WiredTable? wire;
        internal CupSaid cup;
        internal PastCup? past;
        internal WiredTable.NightTable? scores;
        internal WiredTable.RoundDraw? draw;
        /// <summary>
        /// With scores and draw, it decides whether the podium is painted and what Under is told.
        /// </summary>
        internal bool circled;
        internal Rect2 room;
        /// <summary>
        /// h is the base scale; almost every size and offset in the draw methods is a fraction of
        /// it, and pad is the side margin.
        /// </summary>
        internal float h, pad;
        internal int name;

        internal void DrawFlowLine(CanvasItem on, Vector2 s)
        {
            Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f);
            float band = h * 0.014f;
            drz.DrawBand(on, new Rect2(band, band, s.X - band * 2, h * 0.06f), cup,
                         Mathf.RoundToInt(h * 0.03f));

            Write(on, Look.Title(name), cup.Shown, name, Kit.PaperInk,
                  pad, s.X - pad * 2, h * 0.148f, HorizontalAlignment.Center);

            // A past cup always wins and is drawn into room; the podium appears only when there is
            // no past cup, no scores, no draw and circled is false.
            if (past is { } took)
            {
                drz.DrawTaken(on, room, took);
            }
            else if (scores == null && draw == null && !circled)
            {
                drz.DrawPodium(on, room, cup);
            }

            // The third argument is true when any of scores, draw or circled is present, the same
            // cases that keep the podium off.
            var (good, caption) = drz.Under(cup, past, scores != null || draw != null || circled);
            float goodBaseline = s.Y - h * 0.2f;
            int goodSize = Look.Fits(Look.Serif, good, Mathf.RoundToInt(h * 0.024f), s.X - pad * 3.2f);
            var goodWidth = Look.Serif.GetStringSize(
                good, fontSize: goodSize).X;
            // The measured width is clamped to the text box, so the gold rules never start inside
            // the box the text was given.
            goodWidth = Mathf.Min(goodWidth, s.X - pad * 3.2f);
            Write(on, Look.Serif, good, goodSize, Tiles.Ink,
                  pad * 1.6f, s.X - pad * 3.2f, goodBaseline, HorizontalAlignment.Center);
            float lineY = goodBaseline - goodSize * 0.32f;
            // Draws one rule on each side of the centred text, from a gap of h*0.02 past the text
            // to pad*0.9 short of the panel edge. With s.X 1000, pad 50, h 1000 and a width of
            // 600, the right rule runs from x 820 to 955; a side is skipped when the text leaves
            // no room.
            foreach (float sign in new[] { -1f, 1f })
            {
                float fromEdge = s.X / 2f + sign * (goodWidth / 2f + h * 0.02f);
                float toEdge = s.X / 2f + sign * (s.X / 2f - pad * 0.9f);
                if (Mathf.Abs(toEdge - s.X / 2f) > Mathf.Abs(fromEdge - s.X / 2f))
                {
                    on.DrawLine(
                        new Vector2(fromEdge, lineY),
                        new Vector2(toEdge, lineY),
                        Tiles.Gold,
                        Mathf.Max(1f, h * 0.002f),
                        antialiased: true);
                    DrawSparkle(on, new Vector2(toEdge, lineY), h * 0.007f, Tiles.Gold);
                }
            }

            // Trouble takes precedence over news, and the ink follows: red for trouble, cobalt for
            // news alone, soft ink for the plain caption.
            string? khaneh = wire?.CupTrouble ?? wire?.CupNews;
            Write(on, Look.Serif, khaneh ?? caption, Mathf.RoundToInt(h * 0.02f),
                  khaneh == null ? Tiles.InkSoft : wire?.CupTrouble == null ? Tiles.Cobalt : Tiles.RedInk,
                  pad, s.X - pad * 2, s.Y - h * 0.157f, HorizontalAlignment.Center);

            if (cup.Mine)
            {
                // The seal sits at the top corner, mirrored to the left when the layout is
                // right-to-left.
                DrawSeal(on, new Vector2(Words.Rtl ? h * 0.055f : s.X - h * 0.055f, h * 0.05f), h * 0.045f);
            }
        }

        internal void DrawDial(CanvasItem on, Vector2 s)
        {
            float diameter = s.Y * 0.4f;
            // The dial sits on the leading side, and the text column takes the remaining width
            // beside it.
            CupsView.DrawDial(on, new Vector2(Words.Rtl ? s.X - diameter * 1.1f : diameter * 1.1f, s.Y / 2f), diameter, cup, false);
            var (hi, line, low) = drz.Foot(cup);
            float wx = Words.Rtl ? 0f : diameter * 2.6f, ww = s.X - diameter * 2.6f;
            var along = Words.Along(HorizontalAlignment.Left);
            bool pushed = hi.Length > 0;
            int hiSize = Mathf.RoundToInt(h * 0.019f), lowSize = Mathf.RoundToInt(h * 0.022f);
            // The main line takes CupRest's ink only when the view is not showing the past and the
            // current rest belongs to this cup.
            Color lineInk = (!drz._past && CupRest.Now is { } left && left.Cup == cup.Id)
                          ? CupRest.Ink(left, Kit.PaperInk)
                          : Kit.PaperInk;
            int lineSize = Mathf.RoundToInt(h * (pushed ? 0.046f : 0.036f));

            // Fast path: with no top line, or when OneLine accepts the main line at its size, the
            // three lines go on fixed baselines.
            if (!pushed || OneLine(line, lineSize, ww))
            {
                if (pushed) Write(on, Look.Serif, hi, hiSize, Tiles.InkSoft, wx, ww, s.Y * 0.2f, along);
                Write(on, Look.Bold, line, lineSize, lineInk,
                      wx, ww, s.Y * (pushed ? 0.62f : 0.46f), along);
                Write(on, Look.Serif, low, lowSize, Tiles.InkSoft,
                      wx, ww, s.Y * (pushed ? 0.92f : 0.82f), along);
                return;
            }

            // Fallback: the main line drops to the smaller size wide and gets one extra line of
            // height (ascent plus descent) when OneLine still rejects it.
            int wide = Mathf.RoundToInt(h * 0.027f);
            int wrap = OneLine(line, wide, ww) ? 1 : 2;
            float drop = Look.Bold.GetAscent(wide) + Look.Bold.GetDescent(wide);
            float block = wide * 1.1f + drop * (wrap - 1);
            // top centres the whole stack of top line, main block and bottom line vertically in
            // the row.
            float top = (s.Y - hiSize * 1.1f - block - lowSize * 1.1f) / 2f;

            Write(on, Look.Serif, hi, hiSize, Tiles.InkSoft,
                  wx, ww, top + hiSize * 0.8f, along);
            // With two lines the baseline is raised by half a line height, so the wrapped block
            // stays centred.
            float lineBase = top + hiSize * 1.1f + block - wide * 0.25f;
            Write(on, Look.Bold, line, wide, lineInk,
                  wx, ww, lineBase - drop * (wrap - 1) / 2f, along);
            Write(on, Look.Serif, low, lowSize, Tiles.InkSoft,
                  wx, ww, top + hiSize * 1.1f + block + lowSize * 0.85f, along);
        }

        internal void DrawWire(CanvasItem on, Vector2 s)
        {
            // A gold rule down the left edge, from 8% to 92% of the height, with a sparkle at its
            // middle.
            on.DrawLine(new Vector2(0, s.Y * 0.08f), new Vector2(0, s.Y * 0.92f),
                        Tiles.Gold with { A = 0.8f }, Mathf.Max(1f, h * 0.002f), antialiased: true);
            DrawSparkle(on, new Vector2(0, s.Y / 2f), h * 0.011f, Tiles.Gold);
        }
    }

    private sealed class ShareToggle
    {
        public long id;
        public hv card;

        internal void Toggle()
        {
            // Pressing the card already shared clears _sharing; any other id replaces it, and
            // _copied is reset on every accepted press.
            if (card.drz._swiped) return;
            card.drz._sharing = card.drz._sharing == id ? null : id;
            card.drz._copied = false;
            card.drz.Again();
        }
    }

    private sealed class GuardedPress
    {
        public Action open;
        public hv card;

        internal void Press()
        {
            // The wrapped action runs only when the view is not mid-swipe.
            if (!card.drz._swiped) open();
        }
    }

    private sealed class CircleOpener
    {
        public long id;
        public hv card;

        internal void Open()
        {
            card.drz.OpenCircle(id);
        }
    }

    private sealed class CirclePill
    {
        public string says;
        public int size;
        public long id;
        public hv card;

        internal void DrawPill(CanvasItem on, Vector2 s)
        {
            StyleBoxFlat box = new() { BgColor = Kit.EnamelNavy, BorderColor = Tiles.Gold, AntiAliasing = true };
            // Border width is 5% of the height, at least 1, and the corner radius is half the
            // height, so the ends are round.
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(s.Y * 0.05f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, s));
            Write(on, Look.Bold, says, size, Kit.OnNavy,
                  s.Y * 0.3f, s.X - s.Y * 0.6f, s.Y * 0.66f, HorizontalAlignment.Center);
        }

        internal void Open()
        {
            card.drz.OpenCircle(id);
        }
    }

    private sealed class TablesShelf
    {
        public string me;
        public WiredTable.RoundDraw draw;
        public float h;
        public float head;
        public float high;
        public List<Bench> shown;

        internal bool Mine(Bench bench)
        {
            // A bench is the player's own when me matches any of its four seats.
            return bench.A1 == me || bench.A2 == me || bench.B1 == me || bench.B2 == me;
        }

        internal int Order(Bench bench)
        {
            // Sort rank: own bench 0, playing 1, waiting 2, anything else 3.
            return Mine(bench) ? 0 : bench.State == "playing" ? 1 : bench.State == "waiting" ? 2 : 3;
        }

        internal void DrawShelf(CanvasItem on, Vector2 size)
        {
            ShelfWrite w = new() { on = on, size = size };
            Write(w.on, Look.Bold, Words.T("the tables of round {0}", draw.Round),
                  Mathf.RoundToInt(h * 0.026f), Tiles.Cobalt, 0, w.size.X, head * 0.7f, HorizontalAlignment.Center);
            w.big = Mathf.RoundToInt(high * 0.56f);
            // Three columns: with a width of 1000, cellW is 200 and x1 is 380, so team A fills 20
            // to 400 right-aligned, the score 400 to 600, and team B 600 to 980 left-aligned.
            float cellW = w.size.X * 0.2f;
            float x1 = (w.size.X - cellW) / 2f - w.size.X * 0.02f;
            for (int row = 0; row < shown.Count; row++)
            {
                Bench b = shown[row];
                Rect2 wash = new(0f, head + high * row + high * 0.06f, w.size.X, high * 0.88f);
                // The player's bench gets a strong wash; other odd rows get a faint stripe.
                if (Mine(b))
                {
                    w.on.DrawRect(wash, Tiles.Cobalt with { A = 0.18f });
                }
                else if (row % 2 == 1)
                {
                    w.on.DrawRect(wash, Tiles.Cobalt with { A = 0.05f });
                }
                ShelfRow line = new() { baseline = head + high * row + high * 0.68f };
                // On a done bench the A pair is set in bold, and on a waiting bench the whole row
                // uses soft ink.
                bool done = b.State == "done";
                line.ink = b.State == "waiting" ? Tiles.InkSoft : Tiles.Ink;
                Cell(Words.T("{0} and {1}", b.A1, b.A2),
                     done ? Look.Bold : Look.Serif, w.size.X * 0.02f, x1, HorizontalAlignment.Right, true, ref w, ref line);
                // The middle cell shows "waiting" instead of a score until the bench is no longer
                // waiting.
                Cell(b.State == "waiting" ? Words.T("waiting") : Words.T("{0} : {1}", b.A, b.B), Look.Bold,
                     (w.size.X - cellW) / 2f, cellW, HorizontalAlignment.Center, false, ref w, ref line);
                Cell(Words.T("{0} and {1}", b.B1, b.B2), Look.Serif, (w.size.X + cellW) / 2f, x1,
                     HorizontalAlignment.Left, true, ref w, ref line);
            }
        }
    }

    /// <summary>One cell of a table's row, at the row's baseline and ink and the shelf's big size.</summary>
    private static void Cell(string text, Font font, float x, float width, HorizontalAlignment align, bool theirs,
                             ref ShelfWrite w, ref ShelfRow line) =>
        Write(w.on, font, text, w.big, line.ink, x, width, line.baseline, align, theirs);

    /// <summary>
    /// Shared by every Cell call of one shelf draw: the canvas, its size and the one font size all
    /// rows use.
    /// </summary>
    private struct ShelfWrite
    {
        public CanvasItem on;
        public int big;
        public Vector2 size;
    }

    /// <summary>
    /// Per-row state for Cell: the row's ink and the baseline of its text.
    /// </summary>
    private struct ShelfRow
    {
        public Color ink;
        public float baseline;
    }

    private sealed class AnswerRow
    {
        public float each;
        public float tall;
        public CupsView view;
        public float top;
        public Control bill;

        internal void AnswerButton(string english, Kit.Kind kind, float x, bool yes)
        {
            // Each button is each wide and tall high at (x, top), with a font size of 2.6% of the
            // view's H. A press sends yes to AnswerPush unless a swipe is under way, and the
            // button is parented to bill.
            Button button = Kit.Button(english, new Vector2(each, tall), Mathf.RoundToInt(view.H * 0.026f), kind);
            button.Position = new Vector2(x, top);
            button.AddThemeFontOverride("font", Look.Bold);
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Pressed += () => { if (!view._swiped) view.AnswerPush(yes); };
            bill.AddChild(button);
        }
    }
}

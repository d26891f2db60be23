using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm;

/// <summary>The round history as a grid: the round, the hakem, the bid, the call with its
/// jewel, the declarer's card points and each side's change, with the totals underneath.
/// The hakem's name wears the colour when he plays for this device's side.</summary>
public partial class ShelemRounds : Control
{
    private readonly IReadOnlyList<RoundResult> _rounds;
    private readonly int _myTeam;
    private readonly Func<int, string> _nameOf;
    private readonly int _gameTo;
    private Control? _paper;

    /// <param name="rounds">The game's rounds, in bidding order.</param>
    /// <param name="myTeam">The team this device plays for; that side's numbers come first.</param>
    /// <param name="nameOf">A seat's name around this device.</param>
    /// <param name="gameTo">What a side takes the game at; one blurb under the title.</param>
    public ShelemRounds(IReadOnlyList<RoundResult> rounds, int myTeam, Func<int, string> nameOf, int gameTo)
    {
        _rounds = rounds;
        _myTeam = myTeam;
        _nameOf = nameOf;
        _gameTo = gameTo;
    }

    /// <summary>The ink for the points of a round the declarer made, picked for the current look.</summary>
    private static Color MadeInk => Night.Pick(new Color("2f7a3a"), new Color("9fdcaa"));

    /// <summary>The spoken name of how a round was called.</summary>
    private static string CallOf(RoundResult round) =>
        round.Call switch { Quamevel.Shelem.Core.Call.Saras => Words.T("saras"), Quamevel.Shelem.Core.Call.Naras => Words.T("naras"),
            Quamevel.Shelem.Core.Call.TakNaras => Words.T("tak naras"), _ => round.Trump is Suit r ? Words.Suit(r) : Words.T("hokm") };

    /// <summary>The jewel for how a round was called, or null for a round with no suit to name.</summary>
    internal static Texture2D? JewelOf(RoundResult round) =>
        round.Call switch { Quamevel.Shelem.Core.Call.Saras => Tiles.Jewel(Quamevel.Hokm.Core.Call.Saras), Quamevel.Shelem.Core.Call.Naras => Tiles.Jewel(Quamevel.Hokm.Core.Call.Naras),
            Quamevel.Shelem.Core.Call.TakNaras => Tiles.Jewel(Quamevel.Hokm.Core.Call.TakNaras), _ => round.Trump is Suit r ? Tiles.Jewel(r) : null };

    /// <summary>A number with its sign in front: a plus or a plain hyphen, then the spoken figure;
    /// zero stays bare.</summary>
    private static string Signed(int number) =>
        number == 0 ? Words.N(0) : (number < 0 ? "-" : "+") + Words.N(Math.Abs(number));

    /// <summary>Draws the icon for this grid: a framed sheet with three ruled lines.</summary>
    public static void DrawMark(CanvasItem on, Vector2 size)
    {
        // The stroke scales with the icon but never gets thinner than 1.5.
        float w = float.Max(1.5f, size.X * 0.055f);
        var frame = new Rect2(size * new Vector2(0.31f, 0.27f), size * new Vector2(0.38f, 0.46f));
        on.DrawRect(frame, Kit.OnNavy, false, w, true);
        for (int i = 0; i < 3; i++)
        {
            // The three lines sit at 28%, 50% and 72% of the frame height.
            float yy = frame.Position.Y + frame.Size.Y * (0.28f + i * 0.22f);
            on.DrawLine(new Vector2(frame.Position.X + frame.Size.X * 0.2f, yy),
                new Vector2(frame.End.X - frame.Size.X * 0.2f, yy), Kit.OnNavy, w, true);
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 70;
        Vector2 screen = GetViewportRect().Size;
        Position = Vector2.Zero;
        Size = screen;
        float s = screen.Y;
        // This backdrop ignores the mouse so that taps fall through to this control's own
        // _GuiInput.
        AddChild(new ColorRect { Color = new Color(0f, 0f, 0f, 0.45f), MouseFilter = MouseFilterEnum.Ignore, Size = screen });
        // Going back frees the overlay with no sound. Returning true tells GoBack that the back
        // action was handled.
        GoBack.On(this, () => { QueueFree(); return true; });

        float header = s * 0.13f, total = s * 0.06f, pad = s * 0.1f;
        // Rows shrink so the whole sheet fits in 90% of the screen height, capped at 6.5% of it;
        // Max(1, …) keeps an empty history from dividing by zero. With s=1000 and 20 rounds:
        // (900-130-60-100)/20 = 30.5, so each row is 30.5 rather than 65.
        float row = Mathf.Min(s * 0.065f, (s * 0.9f - header - total - pad) / Mathf.Max(1, _rounds.Count));
        float wide = Mathf.Min(screen.X * 0.9f, s * 1.6f);
        float guideH = header + total + _rounds.Count * row + pad;
        Vector2 guideO = (screen - new Vector2(wide, guideH)) / 2f;
        var guideBox = new StyleBoxFlat { BgColor = Kit.Paper, BorderColor = Kit.Edge, AntiAliasing = true };
        guideBox.SetBorderWidthAll(2);
        guideBox.SetCornerRadiusAll(Mathf.RoundToInt(s * 0.03f));
        // The sheet stops the mouse itself, so a tap on the paper doesn't reach _GuiInput and only
        // a tap on the dim backdrop closes the overlay.
        var guide = new Panel { Position = guideO, Size = new Vector2(wide, guideH), MouseFilter = MouseFilterEnum.Stop };
        guide.AddThemeStyleboxOverride("panel", guideBox);
        AddChild(guide);
        _paper = guide;
        guide.AddChild(Look.Text(Words.T("rounds"), new Rect2(0f, s * 0.015f, wide, header * 0.6f), Mathf.RoundToInt(s * 0.042f),
            Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Center));
        // Blurb under the title: how the game ends — a side takes it at the target, or a single round decides it.
        string blurb = _gameTo > 1 ? Words.T("first side to {0} takes the game", Words.N(_gameTo)) : Words.T("one round decides it");
        guide.AddChild(Look.Text(blurb, new Rect2(0f, s * 0.015f + header * 0.55f, wide, header * 0.35f),
            Mathf.RoundToInt(s * 0.026f), Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center));
        float closeSide = s * 0.06f;
        var close = Tiles.RoundPiece("button", closeSide, ShelemSheet.DrawCross);
        close.Position = new Vector2(Words.Rtl ? guideO.X + s * 0.02f : guideO.X + wide - closeSide - s * 0.02f, guideO.Y + s * 0.02f);
        close.Pressed += Close;
        AddChild(close);

        // Seven columns: the round, the hakem, the bid, the call, the points, us and them.
        // Heading and rows share the cut, so every column sits under its own word.
        float edge = wide * 0.035f, room = wide - 2f * edge;
        float[] shares = { 0.05f, 0.25f, 0.10f, 0.20f, 0.14f, 0.13f, 0.13f };
        // A column's left edge is the sum of the shares before it times the usable width. Under
        // right-to-left the same offset is measured from the right edge, so column 0 lands at the
        // far right.
        Rect2 Slot(int column, float top, float tall) { float used = shares.Take(column).Sum() * room, mine = shares[column] * room;
            return new Rect2(Words.Rtl ? wide - edge - used - mine : edge + used, top, mine, tall); }
        // Cell text is kept to 60% of the row so it still fits when rows shrink.
        int headSize = Mathf.RoundToInt(s * 0.026f), cellSize = Mathf.RoundToInt(Mathf.Min(s * 0.03f, row * 0.6f));
        void Cell(string text, int column, float top, float tall, int size, Color ink, Font? font = null) =>
            guide.AddChild(Look.Text(text, Slot(column, top, tall), size, ink, HorizontalAlignment.Center, VerticalAlignment.Center, font));
        Cell(Words.T("hakem"), 1, header, total, headSize, Tiles.InkSoft);
        Cell(Words.T("bid"), 2, header, total, headSize, Tiles.InkSoft);
        Cell(Words.T("hokm"), 3, header, total, headSize, Tiles.InkSoft);
        Cell(Words.T("points"), 4, header, total, headSize, Tiles.InkSoft);
        Cell(Words.T("us"), 5, header, total, headSize, Tiles.InkSoft);
        Cell(Words.T("them"), 6, header, total, headSize, Tiles.InkSoft);
        var cardRows = new Drawn { Size = guide.Size, MouseFilter = MouseFilterEnum.Ignore };
        float rowsTop = header + total;
        // This lambda's s is the control size and shadows the screen-height s.
        cardRows.Paint = (on, s) =>
        {
            on.DrawLine(new Vector2(edge, rowsTop), new Vector2(s.X - edge, rowsTop), new Color(Tiles.InkSoft, 0.35f), 1.5f, true);
            // Every second row, starting from the second, gets a faint band to make the rows
            // easier to tell apart.
            for (int i = 1; i < _rounds.Count; i += 2)
                on.DrawRect(new Rect2(edge, rowsTop + i * row, s.X - 2 * edge, row), new Color(Tiles.InkSoft, 0.08f));
            float tY = rowsTop + _rounds.Count * row;
            on.DrawLine(new Vector2(edge, tY), new Vector2(s.X - edge, tY), new Color(Tiles.InkSoft, 0.35f), 1.5f, true);
        };
        guide.AddChild(cardRows);
        for (int n = 0; n < _rounds.Count; n++)
        {
            RoundResult rr = _rounds[n];
            float y = rowsTop + n * row;
            Cell(Words.N(n + 1), 0, y, row, cellSize, Tiles.InkSoft);
            bool mine = rr.DeclarerTeam == _myTeam;
            Cell(_nameOf(rr.Declarer), 1, y, row, cellSize, mine ? Tiles.Cobalt : Tiles.Ink);
            Cell(Words.N(rr.Bid), 2, y, row, cellSize, Tiles.Ink);
            Rect2 hokm = Slot(3, y, row);
            string word = CallOf(rr);
            const float jewelScale = 0.72f;
            Font font = Look.Serif;
            // Text + jewel read as one unit (the jewel comes first in reading order),
            // so measure the text width and centre the whole group in the column: jewel,
            // a gap, then the text. A call with no jewel takes the plain cell.
            float textW = font.GetStringSize(word, HorizontalAlignment.Left, -1, cellSize).X;
            // The group width is the jewel at 72% of the row height, a gap of 15% of the row, then
            // the measured text. Centring that width keeps the pair balanced inside column 3,
            // which is 20% of the width.
            float groupW = JewelOf(rr) is null ? textW : jewelScale * row + row * 0.15f + textW;
            float gx = hokm.Position.X + (hokm.Size.X - groupW) / 2f;
            if (JewelOf(rr) is { } jewel)
            {
                // Under right-to-left the jewel goes to the right end of the group, so it still
                // comes first in reading order and the text takes the left end.
                float jl = Words.Rtl ? gx + groupW - jewelScale * row : gx;
                guide.AddChild(new TextureRect { Texture = jewel, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Position = new Vector2(jl, y + (row - jewelScale * row) / 2f),
                    Size = new Vector2(jewelScale * row, jewelScale * row), MouseFilter = MouseFilterEnum.Ignore });
                float tl = Words.Rtl ? gx : gx + jewelScale * row + row * 0.15f;
                // The text box is 2 wider than the measured text so that rounding doesn't wrap or
                // clip the word.
                guide.AddChild(Look.Text(word, new Rect2(tl, y, textW + 2, row), cellSize, Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Center));
            }
            else Cell(word, 3, y, row, cellSize, Tiles.Ink);
            int points = rr.Points[rr.DeclarerTeam];
            // A sweep shows the word in gold in place of the points.
            if (rr.Sweep) Cell(Words.T("SHELEM"), 4, y, row, cellSize, Tiles.Gold, Look.Bold);
            else Cell(Words.N(points), 4, y, row, cellSize, rr.Made ? MadeInk : Tiles.RedInk, Look.Bold);
            // Delta and Scores are indexed by team 0 or 1, so 1 - _myTeam is always the other
            // side; this relies on _myTeam being 0 or 1.
            int mine2 = rr.Delta[_myTeam], theirs = rr.Delta[1 - _myTeam];
            Cell(Signed(mine2), 5, y, row, cellSize, mine2 < 0 ? Tiles.RedInk : Tiles.Ink, Look.Bold);
            Cell(Signed(theirs), 6, y, row, cellSize, theirs < 0 ? Tiles.RedInk : Tiles.Ink, Look.Bold);
        }
        // The last round's running scores are the totals. With no rounds both sides show zero from
        // a fresh two-slot array.
        IReadOnlyList<int> totals = _rounds.Count > 0 ? _rounds[^1].Scores : new int[2];
        float totalTop = rowsTop + _rounds.Count * row;
        int totalSize = Mathf.RoundToInt(s * 0.036f);
        Cell(Words.T("Total"), 4, totalTop, pad, headSize, Tiles.InkSoft);
        Cell(Words.N(totals[_myTeam]), 5, totalTop, pad, totalSize, totals[_myTeam] < 0 ? Tiles.RedInk : Tiles.Ink, Look.Bold);
        Cell(Words.N(totals[1 - _myTeam]), 6, totalTop, pad, totalSize, totals[1 - _myTeam] < 0 ? Tiles.RedInk : Tiles.Ink, Look.Bold);
    }

    private void Close()
    {
        // Close can be reached from the button and from a tap on the backdrop in the same frame.
        // This guard keeps the sound from playing twice for one dismissal.
        if (IsQueuedForDeletion()) return;
        Sound.Play("tap");
        QueueFree();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // The overlay closes only on the left-button release. A press, or any other button, passes
        // through untouched.
        if (@event is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }) return;
        AcceptEvent();
        Close();
    }
}

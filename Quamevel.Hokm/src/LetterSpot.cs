using System;
using Godot;

namespace Quamevel.Hokm;

/// Where the day keeps its letter: a letter on the roof, badged with how many of the days are
/// active. A press calls Open.
public partial class LetterSpot : Control
{
    /// The reminder: on a press. Does not open the page; set where opening makes sense.
    public Action Open { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        TooltipText = Words.T("The King's Decrees");
    }

    double _since;

    /// The session's counts, unless the launch line pretends others.
    static int Done => Pretended("--decrees-done") ?? Session.DecreesDone;
    /// <summary>
    /// Active is never reported below Done, so the badge cannot count fewer active decrees than
    /// completed ones.
    /// </summary>
    static int Active => Math.Max(Pretended("--decrees-active") ?? Session.DecreesActive, Done);

    static int? Pretended(string flag)
    {
        string[] s = Launch.Said;
        int i = Array.IndexOf(s, flag);
        // A flag given without a following integer is ignored, and the session value is used
        // instead.
        return i >= 0 && i + 1 < s.Length && int.TryParse(s[i + 1], out var n) ? n : null;
    }
    public override void _Process(double delta)
    {
        _since += delta;
        // Counts are read every two seconds, and on the first frame because _done starts at -1.
        if (_since >= 2 || _done < 0)
        {
            _since = 0;
            int done = Done, active = Active;
            // A redraw is queued only on a change; the pulsing below handles the steady repaint.
            if (done != _done || active != _active)
                QueueRedraw();
            _done = done; _active = active;
        }
        if (_done > 0)
            QueueRedraw();    // the glow works every frame, like the lantern's
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            AcceptEvent();
            Open?.Invoke();
        }
    }

    // -1 until the first read.
    int _done = -1, _active = -1;

    public override void _Draw()
    {
        Vector2 sz = Size;
        // The glow only pulses while at least one decree is done; otherwise it stays at 0 and no
        // rings are drawn.
        float glow = _done > 0 ? 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 2.4f) : 0;
        // The wax badge sits high on the tile's right.
        float r = sz.X * 0.20f;
        Vector2 spot = new(sz.X * 0.86f, sz.Y * 0.12f);
        // A drawn letter from the motif set; the painted scroll below is the fallback.
        Texture2D letter = BadgeArt.Motif("letter");
        if (letter != null)
        {
            float ph = sz.Y;
            float pw = ph * letter.GetWidth() / letter.GetHeight();
            if (pw > sz.X) { pw = sz.X; ph = pw * letter.GetHeight() / letter.GetWidth(); }
            Rect2 box = new((sz.X - pw) / 2, sz.Y - ph, pw, ph);
            if (glow > 0)
                for (int i = 5; i >= 1; i--)
                {
                    Color sun = Tiles.Gold;
                    sun.A = 0.05f + 0.05f * glow;
                    DrawCircle(box.GetCenter(), ph * (0.34f + i * 0.05f), sun);
                }
            DrawTextureRect(letter, box, false);
            // With the drawn letter, the badge moves to the image's top-right corner, lowered by
            // 0.8r so that it stays inside the letter's top edge.
            spot = new Vector2(box.End.X, box.Position.Y + r * 0.8f);
        }
        else DrawScroll(this, new Rect2(Vector2.Zero, sz), glow);
        // With no active decrees, no badge is shown, and the count is never drawn as zero.
        if (_active <= 0) return;
        // The badge is crimson once any decree is done, and navy while there is none.
        DrawCircle(spot, r, _done > 0 ? Kit.Crimson : Kit.Navy);
        DrawArc(spot, r, 0, Mathf.Tau, 32, Kit.OnNavy, Mathf.Max(1, r * 0.1f), true);
        int size = Mathf.RoundToInt(r * 1.2f);
        // The text box is 2r wide and starts at spot.X - r, so centred text lands on the badge's
        // centre; 0.36 of the font size drops the baseline about half a cap height.
        DrawString(Look.Bold, new Vector2(spot.X - r, spot.Y + size * 0.36f), Words.N(_active),
            HorizontalAlignment.Center, r * 2, size, Colors.White);
    }

    /// A scroll in the painted style: cream parchment, red tiebands through it, a red-ink
    /// wax seal with a gold dot at its middle.
    internal static void DrawScroll(CanvasItem on, Rect2 box, float glow)
    {
        // a roll in its own shape sits in the tile's middle, its ends curled up, the wax at
        // their centre
        float w = box.Size.X * 0.64f, h = box.Size.Y * 0.86f;
        // The roll is 64% of the box wide and 86% tall, centred across and resting on the box's
        // bottom edge.
        Rect2 roll = new(box.Position.X + (box.Size.X - w) / 2, box.End.Y - h, w, h);
        var ink = Tiles.DayInk;
        ink.A = 0.8f;
        if (glow > 0)
            for (int i = 5; i >= 1; i--)
            {
                Color sun = Tiles.Gold;
                sun.A = 0.05f + 0.05f * glow;
                on.DrawCircle(roll.GetCenter(), roll.Size.Y * (0.34f + i * 0.05f), sun, antialiased: true);
            }
        var paper = new StyleBoxFlat
        {
            BgColor = new Color("f3e2b8"),
            BorderColor = ink,
            AntiAliasing = true,
        };
        // The border width is at least one pixel, so a tiny tile still draws an outline.
        paper.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(w * 0.04f)));
        paper.SetCornerRadiusAll(Mathf.RoundToInt(w * 0.18f));
        on.DrawStyleBox(paper, roll);
        // The roll's back edge: a sheet's thickness of parchment turned to us.
        on.DrawRect(new Rect2(roll.Position.X + w * 0.66f, roll.Position.Y + w * 0.2f,
            w * 0.24f, h - w * 0.4f), new Color("d9c08a", 0.6f));
        Vector2 top = new(box.GetCenter().X, roll.Position.Y + w * 0.16f);
        // The upper half-arc from Pi to Tau forms the curled top of the roll above its body.
        on.DrawArc(top, w * 0.44f, Mathf.Pi, Mathf.Tau, 24, ink, Mathf.Max(1, w * 0.04f), true);
        on.DrawArc(top + new Vector2(w * 0.12f, w * 0.04f), w * 0.16f,
            0, Mathf.Tau, 16, ink, Mathf.Max(1, w * 0.035f), true);
        float band = roll.Position.Y + h * 0.55f;
        var tie = new Color("b3261e");
        on.DrawRect(new Rect2(roll.Position.X - w * 0.02f, band - w * 0.06f, w * 1.04f, w * 0.12f), tie);
        on.DrawLine(new Vector2(box.GetCenter().X, band),
            new Vector2(box.GetCenter().X - w * 0.3f, band + h * 0.3f), tie, Mathf.Max(1.5f, w * 0.07f), true);
        on.DrawLine(new Vector2(box.GetCenter().X, band),
            new Vector2(box.GetCenter().X - w * 0.05f, band + h * 0.34f), tie, Mathf.Max(1.5f, w * 0.07f), true);
        // the wax sits where the ribbon is, its gold dot on it
        Vector2 seal = new(box.GetCenter().X, band);
        float rr = w * 0.36f;
        // The shadow sits slightly lower and larger than the wax so it shows as a rim under the
        // seal.
        on.DrawCircle(seal + new Vector2(0, rr * 0.1f), rr * 1.04f, new Color(0, 0, 0, 0.25f), antialiased: true);
        on.DrawCircle(seal, rr, new Color("a3181a"), antialiased: true);
        on.DrawCircle(seal - new Vector2(rr * 0.2f, rr * 0.25f), rr * 0.5f, new Color("c8352c", 0.7f), antialiased: true);
        on.DrawArc(seal, rr * 0.62f, 0, Mathf.Tau, 24, new Color("6e0d0f"), Mathf.Max(1, rr * 0.1f), true);
        Color dot = Tiles.Gold;
        dot.A = 0.85f;
        on.DrawCircle(seal, rr * 0.18f, dot, antialiased: true);
    }
}

/*
 * Draws the on-screen parts of keyboard and pad navigation. ReachHalo reads a ReachHand each
 * redraw for the target control, whether it shows, the pointer position and whether it is held. It
 * eases a rounded ring and a pointer picture towards that target. ReachHint sits under a control
 * and draws a badge for its bound key or pad button. It redraws whenever Reach.Changed fires.
 * ReachSpot is a marker control that ignores the mouse.
 */
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Draws the focus ring around the control the keyboard or pad cursor is on,
/// easing towards it, with a pointer picture beside it.
/// </summary>
internal partial class ReachHalo : Control
{
    public ReachHalo(ReachHand hand) => _hand = hand;

    private readonly ReachHand _hand;
    /// <summary>
    /// Screen-space corners in order: top-left, top-right, bottom-right, bottom-left. Outline and
    /// the pointer placement rely on this order.
    /// </summary>
    private readonly Vector2[] _corners = new Vector2[4];
    private bool _placed;
    private float _round;
    private Texture2D _picture;

    public override void _Draw()
    {
        // Clearing _placed makes the ring jump straight to the next target when it shows again,
        // instead of sliding in from its old spot.
        if (!_hand.Shows) { _placed = false; return; }
        var box = _hand.Target;
        var to = box.GetGlobalTransformWithCanvas();
        // A control may name a frame inside itself; that frame is outlined instead of the whole control.
        var frame = box.HasMeta(Reach.Frame) ? box.GetMeta(Reach.Frame).AsRect2() : new Rect2(Vector2.Zero, box.Size);
        var size = frame.Size;
        to = to.TranslatedLocal(frame.Position);
        var grow = Size.Y;
        // The margin is 0.8% of the halo's height, divided by the target's scale so it looks the
        // same on screen. At height 1000 and scale 2 that is 8 / 2 = 4 local units. A framed part
        // with OnWhole false gets no margin.
        var little = box.HasMeta(Reach.Frame) && !_hand.OnWhole; grow = little ? 0f : grow * 0.008f / Mathf.Max(0.01f, to.Scale.X);
        var wanted = new[]
        {
            to * new Vector2(-grow, -grow), to * new Vector2(size.X + grow, -grow),
            to * new Vector2(size.X + grow, size.Y + grow), to * new Vector2(-grow, size.Y + grow),
        };
        // On a whole control without a frame, a small square is set round the pointer instead.
        var onPoint = _hand.OnWhole && !box.HasMeta(Reach.Frame);
        if (onPoint)
        {
            var half = Size.Y * 0.034f; var at = _hand.At;
            wanted = new[] { at + new Vector2(-half, -half), at + new Vector2(half, -half), at + new Vector2(half, half), at + new Vector2(-half, half) };
        }
        // Frame-rate independent easing. At 60 fps, dt ≈ 0.0167 gives step = 1 − e^−0.433 ≈ 0.35
        // of the remaining distance per frame. The first placement uses 1 and snaps.
        var step = _placed ? 1f - Mathf.Exp(-26f * (float)GetProcessDeltaTime()) : 1f;
        for (var n = 0; n < 4; n++) _corners[n] = _corners[n].Lerp(wanted[n], step);
        _placed = true;

        var wide = _corners[0].DistanceTo(_corners[1]); var tall = _corners[0].DistanceTo(_corners[3]);
        // A collapsed ring, under one pixel on a side, is skipped so that Outline never divides by
        // a zero width or height.
        if (wide < 1f || tall < 1f) { return; }
        // Corner rounding: the control's own radius if it gives one, a circle for the pointer and small square buttons, a slight rounding otherwise.
        var given = box.HasMeta(Reach.Corner) ? box.GetMeta(Reach.Corner).AsSingle() / Mathf.Max(1f, Mathf.Min(size.X, size.Y)) : -1f;
        // The result is a radius as a fraction of the shorter side, capped at 0.5, where the ends
        // become full semicircles. The pointer square and small square buttons (narrower than 20%
        // of the halo height) get 0.5, which makes them circles.
        var top = given >= 0f && !onPoint ? Mathf.Min(0.5f, given) : (!onPoint && !(box is BaseButton && Mathf.Abs(size.X - size.Y) < 1f && wide < Size.Y * 0.2f) ? Mathf.Min(0.5f, Size.Y * 0.014f / Mathf.Min(wide, tall)) : 0.5f);
        _round = Mathf.Lerp(_round, top, step);

        var shape = Outline(_round * Mathf.Min(wide, tall), wide, tall);
        // Pulses between 0 and 1 at 0.7 cycles per second, to make the two glow layers breathe.
        var hundred = 0.5f + 0.5f * Mathf.Sin((float)Time.GetTicksMsec() / 1000f * Mathf.Tau * 0.7f);
        var presses = (_hand.Held ? 0.6f : 1f) * (little ? 0.45f : 1f);
        // Drawn from back to front: two wide, faint gold glows, then a thin dark edge, then a
        // bright core line. Holding shrinks the glows to 60%, and a framed part shrinks all four.
        DrawPolyline(shape, new Color(Look.GoldBright, 0.10f + 0.06f * hundred), Size.Y * 0.022f * presses, true);
        DrawPolyline(shape, new Color(Look.GoldBright, 0.22f + 0.10f * hundred), Size.Y * 0.012f * presses, true);
        DrawPolyline(shape, new Color(0, 0, 0, 0.35f), Size.Y * (little ? 0.004f : 0.0065f), true);
        DrawPolyline(shape, new Color("ffe9a3"), Size.Y * (little ? 0.0024f : 0.0038f), true);

        if (_picture == null)
        {
            // Tries the cursor sizes from largest to smallest. The first one found is kept for
            // later frames.
            _picture = Tiles.Cursor("point-80") ?? Tiles.Cursor("point-60") ?? Tiles.Cursor("point-40");
        }
        if (_picture == null) { return; }
        var tall_ = Size.Y * 0.062f * (_hand.Held ? 0.9f : 1f);
        // Despite its name, tall_ is the picture's width here. Its height follows the texture's
        // aspect ratio.
        var wide_ = new Vector2(tall_, tall_ * _picture.GetHeight() / _picture.GetWidth());
                // Near the lower right corner, drawn just inside the ring and kept on screen.
                var spot = _corners[2].Lerp(_corners[0], 0.5f * Mathf.Min(1f, Size.Y * 0.02f / Mathf.Max(1f, _corners[2].DistanceTo(_corners[0]) / 2f))) - new Vector2(wide_.X * 0.36f, wide_.Y * 0.06f);
                // Keeps the picture's right edge on screen and at least 60% of its height above
                // the bottom.
                spot.X = Mathf.Min(spot.X, Size.X - wide_.X); spot.Y = Mathf.Min(spot.Y, Size.Y - wide_.Y * 0.6f);
                DrawTextureRect(_picture, new Rect2(spot + new Vector2(Size.Y * 0.004f, Size.Y * 0.006f), wide_), false, new Color(0, 0, 0, 0.3f));
                DrawTextureRect(_picture, new Rect2(spot, wide_), false);
    }

    /// <summary>The rounded box between the corners, one point every fifteen degrees on each arc.</summary>
    private Vector2[] Outline(float radius, float wide, float tall)
    {
        // unit and side are unit vectors along the top and left edges, so the outline follows
        // rotated or skewed boxes.
        var unit = (_corners[1] - _corners[0]) / wide; var side = (_corners[3] - _corners[0]) / tall; const int ring = 6;
        // Four arcs of seven points (0° to 90° in 15° steps), plus a copy of the first point that
        // closes the polyline: 29 points.
        var list = new Vector2[(ring + 1) * 4 + 1]; var n = 0;
        // Each arc is centred one radius inside its corner. The top-left arc starts at π, and each
        // following corner starts a quarter turn further round, so the arcs join in drawing order.
        foreach (var (x, y, from) in new[] { (radius, radius, Mathf.Pi), (wide - radius, radius, 3f * Mathf.Pi / 2f), (wide - radius, tall - radius, 0f), (radius, tall - radius, Mathf.Pi / 2f) })
            for (var k = 0; k <= ring; k++)
            {
                var a = from + Mathf.Pi / 2f * k / ring;
                list[n++] = _corners[0] + unit * (x + radius * Mathf.Cos(a)) + side * (y + radius * Mathf.Sin(a));
            }
        list[n] = list[0]; return list;
    }
}

/// <summary>
/// A badge naming the key or pad button bound to its parent control.
/// </summary>
internal partial class ReachHint : Control
{
    public ReachHint(Reach.Bound bound) { _bound = bound; MouseFilter = MouseFilterEnum.Ignore; ZIndex = 5; Visible = false; }
    private readonly Reach.Bound _bound;

    /// <summary>
    /// Subscribing only while in the tree means a freed badge is not called by the static event.
    /// </summary>
    public override void _EnterTree() => Reach.Changed += Told;
    public override void _ExitTree() => Reach.Changed -= Told;
    public override void _Ready() => Told();
    private void Told() { Visible = Reach.On && Word().Length > 0; QueueRedraw(); }
    private string Word() => Reach.Pad ? Reach.PadWord(_bound.Pad) : Reach.KeyWord(_bound.Key);

    /// <summary>Draws the badge at its parent's top corner, sized against the parent's on-screen scale.</summary>
    public override void _Draw()
    {
        if (GetParent() is not Control spot) { return; }
        var word = Word();
        if (word.Length == 0) { return; }
        var screen = GetViewportRect().Size.Y;
        var scale = spot.GetGlobalTransformWithCanvas().Scale.Y; const float floor = 0.01f;
        // The plate radius is 20% of the parent's height, held between 1.7% and 2.6% of the
        // viewport height on screen. Dividing by the parent's scale turns that into local units.
        // Example: viewport 1080, scale 1, parent 100 tall gives clamp(20, 18.4, 28.1) = 20.
        var plate = Mathf.Clamp(spot.Size.Y * 0.2f, screen * 0.017f / Mathf.Max(floor, scale), screen * 0.026f / Mathf.Max(floor, scale));
        // The badge centres on the parent's top-right corner, or top-left in right-to-left
        // layouts.
        var centre = new Vector2(Words.Rtl ? plate * 0.5f : spot.Size.X - plate * 0.5f, plate * 0.5f);
        var ink = Kit.OnNavy;
        // These words are drawn as shapes, not as text.
        var drawn = word is "cross" or "circle" or "square" or "triangle" or "menu" or "view";
        var face = Look.Bold;
        // A single character is set larger (1.25 of the plate), and longer words at 0.95 so they
        // fit.
        var size = Mathf.RoundToInt(plate * (word.Length > 1 && !drawn ? 0.95f : 1.25f));
        var width = drawn ? 0f : face.GetStringSize(word, HorizontalAlignment.Left, -1, size).X;
        // A plate wide enough for the word, never narrower than a circle.
        var half = Mathf.Max(plate, width / 2f + plate * 0.45f);
        var box = new Rect2(centre.X - half, centre.Y - plate, half * 2, plate * 2);
        // A wide badge grows inwards. Its outer edge stays at most half a plate past the parent's
        // right edge, or past the left edge when right to left.
        if (!Words.Rtl) box.Position = new Vector2(Mathf.Min(box.Position.X, spot.Size.X + plate * 0.5f - box.Size.X), box.Position.Y);
        else box.Position = new Vector2(Mathf.Max(box.Position.X, -plate * 0.5f), box.Position.Y);
        centre = box.GetCenter();
        Pill(box.Grow(plate * 0.14f), new Color(0, 0, 0, 0.3f));
        // Three layers: a soft shadow grown slightly outward, a gold rim, and a navy face inset by
        // 12% of the plate.
        Pill(box, Look.GoldBright); Pill(box.Grow(-plate * 0.12f), Kit.EnamelNavy);

        var line = plate * 0.16f; var half_ = plate * 0.42f;
        switch (word)
        {
            case "cross":
                DrawLine(centre + new Vector2(-half_, -half_), centre + new Vector2(half_, half_), ink, line, true);
                DrawLine(centre + new Vector2(-half_, half_), centre + new Vector2(half_, -half_), ink, line, true); break;
            case "circle":
                DrawArc(centre, half_ * 1.1f, 0, Mathf.Tau, 24, ink, line, true); break;
            case "square":
                DrawRect(new Rect2(centre - new Vector2(half_, half_), new Vector2(half_, half_) * 2), ink, false, line); break;
            case "triangle":
                DrawPolyline([centre + new Vector2(0f, -half_ * 1.15f), centre + new Vector2(half_ * 1.15f, half_ * 0.85f), centre + new Vector2(-half_ * 1.15f, half_ * 0.85f), centre + new Vector2(0f, -half_ * 1.15f)], ink, line, true); break;
            case "menu":
                foreach (var y in new[] { -1f, 0f, 1f }) DrawLine(centre + new Vector2(-half_, y * half_ * 0.7f), centre + new Vector2(half_, y * half_ * 0.7f), ink, line, true); break;
            case "view":
                DrawRect(new Rect2(centre - new Vector2(half_, half_ * 0.7f), new Vector2(half_ * 1.4f, half_)), ink, false, line * 0.8f);
                DrawRect(new Rect2(centre - new Vector2(half_ * 0.4f, half_ * 0.2f), new Vector2(half_ * 1.4f, half_)), ink, false, line * 0.8f); break;
            default:
                var up = face.GetAscent(size); var down = face.GetDescent(size);
                // Shifting the baseline by half of ascent minus descent centres the glyphs
                // vertically on the plate.
                DrawString(face, new Vector2(centre.X - width / 2f, centre.Y + (up - down) / 2f), word, HorizontalAlignment.Left, -1, size, ink);
                break;
        }
    }

    /// <summary>Fills a pill shape: a rectangle with round ends.</summary>
    private void Pill(Rect2 box, Color colour)
    {
        var round = box.Size.Y / 2f;
        // The middle rectangle is only drawn when the box is wider than it is tall. Otherwise the
        // two end circles overlap into a single circle.
        if (box.Size.X > box.Size.Y + 0.5f) DrawRect(new Rect2(box.Position.X + round, box.Position.Y, box.Size.X - 2 * round, box.Size.Y), colour);
        DrawCircle(new Vector2(box.Position.X + round, box.Position.Y + round), round, colour, true, -1f, true);
        DrawCircle(new Vector2(box.End.X - round, box.Position.Y + round), round, colour, true, -1f, true);
    }
}

/// <summary>A marker control for a reachable spot; it takes no mouse input.</summary>
public partial class ReachSpot : Control
{
    public bool Loose { get; init; }
    public ReachSpot() { MouseFilter = MouseFilterEnum.Ignore; }
}

using System.Linq;
using Godot;

namespace Quamevel.Hokm;

// A mace swings from card to card and the trick's beaten cards crack under it.
//
// arts/mace.png is a mace pointing straight up, head at the top. It stands off
// the taker's card. On a loss it rises, swings over onto each beaten card in
// turn, and after the last blow settles back and fades. A cut is a single
// blow onto the card, followed by a ring and a burst of dust.
public sealed class MaceStroke : Stroke
{
    /// <summary>
    /// Timings are fractions of the stroke's normalised time T, which runs from 0 to 1 over Lasts.
    /// </summary>
    private const float Leaves = 0.14f;
    private const float Each = 0.28f;
    private const float Carried = 0.11f;
    private const float Swung = 0.05f;
    private const float Lies = 0.08f;
    private const float Back = 0.14f;
    private const float CutSwings = 0.12f;
    private const float CutStrikes = 0.26f;
    private const float Upright = 0f;
    private const float Drawn = -0.6f;
    /// <summary>
    /// Angles are in radians; Down, about 95 degrees, tips the mace just past horizontal onto the
    /// card.
    /// </summary>
    private const float Down = 1.66f;

    private (float, float, float)[] _dust = System.Array.Empty<(float, float, float)>();
    private (float, float, float)[] _cracks = System.Array.Empty<(float, float, float)>();
    private Vector2 _hit = new(0.5f, 0.5f);
    private float _lie;

    private static readonly Color Gold = new("f5b301");
    private static readonly Color Pale = new("ffe27a");
    private static readonly Color Deep = new("7a4c10");
    private static readonly Color Wood = new("5a2f14");
    private static readonly Color Edge = new(Deep, 0.7f);

    public override string Name => "mace";

    /// <summary>
    /// A cut runs half as long as a win or a loss.
    /// </summary>
    public override float Lasts(Moment moment) { return moment == Moment.Cut ? 0.75f : 1.5f; }

    public override bool Stretches(Moment moment) { return moment == Moment.Cut; }

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        // Dust is only drawn on a cut without cut art, so these motes are used there alone.
        _dust = new (float, float, float)[on.Many(10)];
        for (int f = 0; f < _dust.Length; f++)
            _dust[f] = (Mathf.Tau * (f + dice.Randf() * 0.7f) / _dust.Length,
            dice.RandfRange(0.9f, 1.7f), dice.RandfRange(0.18f, 0.34f));
        // Eight cracks are spread around the hit point the same way, with up to 0.6 of a slice of
        // jitter.
        _cracks = new (float, float, float)[8];
        for (int f = 0; f < _cracks.Length; f++)
            _cracks[f] = (Mathf.Tau * (f + dice.Randf() * 0.6f) / _cracks.Length,
            dice.RandfRange(0.55f, 1.1f), dice.RandfRange(-0.5f, 0.5f));
        // The hit point sits near the middle of the card as a fraction of its size, and the same
        // point is struck, cracked and lit.
        _hit = new Vector2(dice.RandfRange(0.44f, 0.56f), dice.RandfRange(0.42f, 0.54f));
        // The turn given to the loss art on the card, fixed for the whole stroke.
        _lie = dice.RandfRange(0f, Mathf.Tau);
    }

    // --- how long a journey takes ------------------------------------------

    private static float Strikes(int turn) { return Leaves + turn * Each + Carried + Swung; }
    /// <summary>
    /// The moment every blow is over, for example 0.14 + 2 * 0.28 = 0.70 with two beaten cards.
    /// </summary>
    private static float Done(int blows) { return Leaves + blows * Each; }
    private static float Struck(Flourish on) { return on.Moment == Moment.Cut ? CutStrikes : Strikes(on.Turn); }

    // --- where the mace is going -------------------------------------------

    private static float Length(Flourish on) { return on.Unit * 1.3f * on.BigSign; }

    private static Rect2 Taker(Flourish on)
    {
        // On a loss the taker is the starting card grown by 12 percent about its centre; otherwise
        // it is the card itself.
        return on.Moment == Moment.Loss
            ? new(on.From.GetCenter() - on.From.Size * 0.56f, on.From.Size * 1.12f)
            : on.Card;
    }

    private static Vector2 Stands(Flourish on)
    {
        // Its foot against the taker's right edge.
        var taker = Taker(on);
        return ByTaker(on, new Vector2(taker.End.X - on.Unit * 0.02f,
            taker.Position.Y - on.Unit * 0.38f + Length(on)));
    }

    // On a loss the point is measured from the card the stroke starts from.
    private static Vector2 ByTaker(Flourish on, Vector2 point)
    {
        return on.Moment == Moment.Loss ? on.FromPoint(point) : point;
    }

    private static float Falls(Flourish on, Vector2 target)
    {
        // The mace falls leftward only when the target lies more than a pixel left of the taker's
        // centre, so a target straight above still falls right.
        return target.X - Taker(on).GetCenter().X < -1f ? -1f : 1f;
    }

    private static Vector2 Holds(Flourish on, Vector2 target, float falls)
    {
        // The grip sits far enough from the target that the middle of the head lands on it once
        // the mace is turned to Down.
        float short_ = Length(on) - Head(on) * 0.5f;
        var as_ = new Vector2(Mathf.Sin(Down) * falls, -Mathf.Cos(Down));
        return target - as_ * short_;
    }

    // Tall art carries its own head, so the head is a share of the length;
    // otherwise it follows the unit.
    private static float Head(Flourish on)
    {
        // Only the first frame of the win art decides whether the art counts as tall.
        var courses = FlourishArt.Of("mace", Moment.Win);
        return courses != null && courses[0].GetHeight() > courses[0].GetWidth() * 1.6f
            ? Length(on) * 0.34f
            : on.Unit * 0.62f * on.BigSign;
    }

    private static float Ease(float t) { return t * t * (3f - 2f * t); }

    // --- painting ----------------------------------------------------------

    private void Journey(Flourish on, CanvasItem pen, bool strikes)
    {
        float t = on.T;
        var stands = Stands(on);
        // Without blows the count is zero and the beaten cards are never read.
        int count = strikes ? on.Beaten.Length : 0;
        float settled = Done(count);

        if (t < Leaves)
        {
            // The mace rising from the taker's card to where it stands.
            float span = Brush.Span(t, 0f, Leaves);
            var foot = ByTaker(on, Taker(on).GetCenter() + new Vector2(0f, Length(on) * 0.5f));
            var at = foot.Lerp(stands, Brush.Out(span));
            Mace(on, pen, at, Upright,
                Mathf.Lerp(0.4f, 1f, Brush.Pop(span)), Brush.Span(span, 0f, 0.3f));
            return;
        }

        if (!strikes)
        {
            // At rest, swaying back and forth.
            Mace(on, pen, stands, Upright + Swung * Mathf.Sin(on.Seconds * 3f),
                1f, 1f - Brush.Span(t, 0.6f, 0.8f));
            return;
        }

        // Time since the rise ended, cut into one Each slot per beaten card.
        float span2 = t - Leaves;

        // When settled is reached count is at least 1, because with zero blows settled equals
        // Leaves and the branch above has already returned.
        if (t >= settled)
        {
            // Back over the last card it struck, fading out.
            var sits = on.Beaten[count - 1].Position + on.Beaten[count - 1].Size * _hit;
            float fell = Falls(on, sits);
            float held = Brush.Span(t, settled, settled + Back);
            Mace(on, pen, Holds(on, sits, fell), Drawn * fell,
                1.12f + 0.2f * held, 1f - held);
            return;
        }

        int done = Mathf.FloorToInt(span2 / Each);
        // The clamp keeps the index inside the array even when rounding lands on the settled
        // boundary.
        int me = Mathf.Clamp(done, 0, count - 1);
        span2 -= me * Each;

        var target = on.Beaten[me].Position + on.Beaten[me].Size * _hit;
        float falls = Falls(on, target);
        var between = Holds(on, target, falls);

        // Where this blow began: over the card struck before it, or where the
        // mace stands for the first blow.
        Vector2 from;
        float rose;
        if (me > 0)
        {
            var would = on.Beaten[me - 1].Position + on.Beaten[me - 1].Size * _hit;
            float was = Falls(on, would);
            from = Holds(on, would, was);
            // The next carry starts from the pose the last settle ended on.
            rose = Drawn * was;
        }
        else
        {
            from = stands;
            rose = 0f;
        }

        if (span2 < Carried)
        {
            float lift = Ease(Brush.Span(span2, 0f, Carried));
            Mace(on, pen, from.Lerp(between, lift),
                Mathf.LerpAngle(rose, Drawn * falls, lift), 1f + 0.22f * Brush.Bell(lift), 1f);
            return;
        }

        if (span2 < Carried + Swung)
        {
            // Over the top and down onto the card.
            float blow = Brush.In(Brush.Span(span2, Carried, Carried + Swung));
            Mace(on, pen, between, Mathf.Lerp(Drawn * falls, Down * falls, blow),
                1.22f - 0.22f * blow, 1f);
            return;
        }

        // Only the last third of the slot drifts back, so the head rests on the card for a moment
        // first.
        float settle = Brush.Span(Brush.Span(span2, Carried + Swung, Each), 2f / 3f, 1f);
        Mace(on, pen, between,
            Mathf.Lerp(Down * falls, Drawn * falls, Ease(settle)), 1f + CutSwings * settle, 1f);
    }

    private void Blow(Flourish on, CanvasItem pen)
    {
        // The mace is raised, brought over the top and down onto the card,
        // then swung back as it fades.
        float t = on.T;
        // The blow lands slightly above the card's centre, by 4 percent of its height.
        var target = on.At + new Vector2(0f, -on.Card.Size.Y * 0.04f);
        // A cut always falls leftward.
        var stands = Holds(on, target, -1f);
        if (t < CutSwings)
        {
            float span = Brush.Span(t, 0f, CutSwings);
            Mace(on, pen, stands, Mathf.Lerp(0f, 0.6f, Ease(span)),
                1.25f, span);
            return;
        }

        if (t < CutStrikes)
        {
            float blow = Brush.In(Brush.Span(t, CutSwings, CutStrikes));
            Mace(on, pen, stands,
                Mathf.Lerp(0.6f, -1.66f, blow), 1.25f - 0.25f * blow, 1f);
            return;
        }

        // The mace rests for 0.08 after the blow, then swings back until T reaches 0.7.
        float back = Brush.Span(t, CutStrikes + 0.08f, 0.7f);
        Mace(on, pen, stands,
            Mathf.Lerp(-1.66f, 0.6f, Ease(back)), 1f + 0.15f * back, 1f - Brush.Span(back, 0.35f, 1f));
    }

    private static void Mace(Flourish on, CanvasItem pen, Vector2 end, float turn,
        float near, float alpha)
    {
        // Nearly invisible frames are skipped altogether.
        if (alpha <= 0.01f) return;
        float unit = on.Unit;
        float length = Length(on);
        float head = Head(on);
        float shaft = unit * 0.075f * on.BigSign;

        // The transform puts the mace's foot at end, so the handle reaches toward negative y
        // before rotation and scaling.
        pen.DrawSetTransform(end, turn, new Vector2(near, near));
        var courses = FlourishArt.Of("mace", Moment.Win);
        if (courses != null && courses[0].GetHeight() > courses[0].GetWidth() * 1.6f)
        {
            // Tall art is the whole mace, head included, so nothing is drawn
            // on top of it.
            var frame = courses[Brush.Loop(on.Seconds, 5f, 0)];
            float width = length * frame.GetWidth() / Mathf.Max(frame.GetHeight(), 1);
            pen.DrawTextureRect(frame, new Rect2(-width / 2f, -length, width, length),
                false, new Color(1f, 1f, 1f, alpha));
            // The transform is reset before the early return so later drawing is not rotated with
            // the mace.
            pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            return;
        }

        // The handle rises from the stance to the head behind it, and the head
        // is drawn within the same transform, so one rotation carries them both.
        var slot = new Rect2(-shaft / 2f, -(length - head * 0.72f), shaft, length - head * 0.72f);
        pen.DrawRect(slot.Grow(1.5f), new Color(0.1f, 0.06f, 0.03f, alpha));
        pen.DrawRect(slot, new Color(Wood, alpha));
        pen.DrawRect(new Rect2(slot.Position.X, slot.Position.Y, shaft * 0.35f, slot.Size.Y),
            new Color(Deep, 0.55f * alpha));
        foreach (float frac in new float[] { 0.04f, 0.50f, 0.93f })
        {
            float y = -slot.Size.Y * frac;
            pen.DrawRect(new Rect2(-shaft * 0.75f, y - shaft * 0.45f, shaft * 1.5f, shaft * 0.9f).Grow(1f),
                new Color(Deep, alpha));
            pen.DrawRect(new Rect2(-shaft * 0.75f, y - shaft * 0.45f, shaft * 1.5f, shaft * 0.9f),
                new Color(Gold, alpha));
        }
        pen.DrawCircle(new Vector2(0f, shaft * 0.2f), shaft * 0.95f, new Color(Deep, alpha));
        pen.DrawCircle(new Vector2(0f, shaft * 0.2f), shaft * 0.75f, new Color(Gold, alpha));

        var atHead = new Vector2(0f, -(length - head * 0.5f));
        var courses2 = FlourishArt.Of("mace", Moment.Win);
        if (courses2 != null)
        {
            var frame = courses2[Brush.Loop(on.Seconds, 5f, 0)];
            var drawn = new Vector2(head, head * frame.GetHeight() / Mathf.Max(frame.GetWidth(), 1));
            pen.DrawTextureRect(frame, new Rect2(atHead - drawn / 2f, drawn), false,
                new Color(1f, 1f, 1f, alpha));
        }
        else
        {
            // Without art, the head is drawn in its own transform at the top
            // of the handle.
            pen.DrawSetTransform(end + atHead.Rotated(turn) * near, turn, new Vector2(near, near));
            OxHead(pen, head, alpha);
        }
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    // Two horns swept back, a skull with two eyes, and a muzzle.
    private static void OxHead(CanvasItem pen, float size, float alpha)
    {
        float each = size / 100f;
        // Maps a 100 by 100 design grid onto size, centred on the origin.
        Vector2 P(float x, float y) { return new Vector2((x - 50f) * each, (y - 50f) * each); }
        var gold = new Color(Gold, alpha);
        var dark = new Color(Deep, alpha);

        // Horns first, so the skull laid over them leaves their points free.
        float[] sides = { -1f, 1f };
        for (int s = 0; s < sides.Length; s++)
        {
            float side = sides[s];
            // Mirrors x about the grid's centre line, so the second pass draws the other horn.
            Vector2 M(float x, float y) { return P(50f + side * (x - 50f), y); }
            pen.DrawColoredPolygon(new[] { M(34, 40), M(18, 34), M(24, 26), M(38, 30) }, gold);
            pen.DrawColoredPolygon(new[] { M(18, 34), M(8, 16), M(17, 14), M(24, 26) }, gold);
            pen.DrawColoredPolygon(new[] { M(8, 16), M(14, 2), M(17, 14) }, gold);
            pen.DrawColoredPolygon(new[] { M(28, 48), M(12, 50), M(26, 58) }, dark);
        }
        // The skull, a dark outline with a gold face inside it.
        pen.DrawColoredPolygon(new[] { P(28, 36), P(72, 36), P(77, 58), P(64, 82), P(50, 88), P(36, 82), P(23, 58) }, dark);
        pen.DrawColoredPolygon(new[] { P(31, 39), P(69, 39), P(73, 58), P(62, 79), P(50, 84), P(38, 79), P(27, 58) }, gold);
        pen.DrawCircle(P(40, 56), 3.6f * each, dark);
        pen.DrawCircle(P(60, 56), 3.6f * each, dark);
        // The muzzle, a rounded mouth.
        pen.DrawArc(P(50, 78), 6f * each, 0.2f, Mathf.Pi - 0.2f, 12, dark, Mathf.Max(1.5f, 2.4f * each));
    }

    public override void Under(Flourish on, CanvasItem pen)
    {
        if (on.Moment == Moment.Win)
        {
            Brush.Glow(pen, on.At, on.Card.Size.Y * 0.95f * on.Big,
                new Color(Gold, 0.6f * (1f - Brush.Span(on.T, 0f, 0.3f))));
            // A ring of gold off the winner's card.
            Wave(on, pen, 0f, 1.9f, 0.45f);
            return;
        }

        float at = Struck(on);
        // Nothing is drawn under a cut or loss until the blow lands.
        if (on.T < at) return;

        if (on.Moment == Moment.Cut)
        {
            Brush.Glow(pen, on.At, on.Unit * 1.6f * on.Big,
                new Color(Gold, 0.7f * (1f - Brush.Span(on.T, at, at + 0.3f))));
            Wave(on, pen, at, 2.3f, 0.6f);
            // Without cut art, a second ring follows the first.
            if (FlourishArt.Of(Name, Moment.Cut) == null)
                Wave(on, pen, at + 0.15f, 2.3f, 0.6f);
        }
        else
        {
            Wave(on, pen, at, 1.35f, 0.6f);
        }
    }

    private static void Wave(Flourish on, CanvasItem pen, float late, float far, float takes = 0.6f)
    {
        // The ring never runs past the end of the stroke, even when it starts late.
        float span = Brush.Span(on.T, late, Mathf.Min(1f, late + takes));
        if (span <= 0f) return;
        float reach = Mathf.Lerp(0.55f, far, Brush.Out(span)) * on.Unit * on.Big;
        if (on.Moment != Moment.Loss)
        {
            var courses = FlourishArt.Of("mace", Moment.Cut);
            if (courses != null)
            {
                // The cut art under the blow, fading as it spreads.
                Brush.Picture(pen, courses[Brush.Course(span)], on.At, reach * 2.27f, 0f, 1f - span * span);
                return;
            }
        }

        // No cut art: a gold ring widening off the strike.
        Brush.Ring(pen, on.At, reach,
            on.Unit * 0.09f * (1f - span) + 1.5f, new Color(Gold, 0.95f * (1f - span) * (1f - span)), Edge);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Once the mace lands on a losing card, the card cracks.
        if (on.Moment != Moment.Loss) return;
        float at = Struck(on);
        if (on.T < at) return;
        float unit = on.Unit;
        // Drawn in the face's own coordinates, so the spot is the hit fraction of the face and is
        // not offset by the card's position.
        var spot = on.Face.Size * _hit;
        float grew = Brush.Out(Brush.Span(on.T, at, at + CutSwings));
        float fade = on.Fades(0.9f);
        Brush.Glow(pen, spot, unit * 0.6f, new Color(0f, 0f, 0f, 0.5f * grew * fade));
        var courses = FlourishArt.Of(Name, Moment.Loss);
        if (courses != null)
        {
            // Played once as the mace lands; the art stays on the card.
            Brush.Picture(pen, courses[Brush.Course(Brush.Span(on.T, at, at + 0.2f))],
                spot, unit * 2.5f, _lie, fade);
            return;
        }

        foreach (var (angle, reach, sway) in _cracks)
        {
            var along = Vector2.FromAngle(angle);
            var across = new Vector2(-along.Y, along.X);
            float length = reach * unit * grew;
            var crack = new[]
            {
                spot,
                spot + along * length * 0.4f + across * sway * unit * 0.1f,
                spot + along * length * 0.75f - across * sway * unit * 0.08f,
                spot + along * length,
            };
            pen.DrawPolyline(crack, new Color(Deep, 0.95f * fade), Mathf.Max(2f, unit * 0.045f), true);
            // A one-pixel gold line, offset down and right, catches the light along each crack.
            pen.DrawPolyline(crack.Select(point => point + new Vector2(1f, 1f)).ToArray(),
                new Color(Gold, 0.5f * fade), 1f, true);
        }
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        switch (on.Moment)
        {
            // A paired win has no mace at all; the snakes take it instead.
            case Moment.Win when !on.Paired:
                Journey(on, pen, false);
                break;
            case Moment.Loss:
                Journey(on, pen, true);
                break;
            case Moment.Cut:
                Blow(on, pen);
                break;
        }
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        float unit = on.Unit;
        float t = on.T;

        switch (on.Moment)
        {
            case Moment.Cut when t >= CutStrikes && FlourishArt.Of(Name, Moment.Cut) == null:
            {
                float dust = Brush.Span(t, CutStrikes, 1f);
                foreach (var (angle, reach, close) in _dust)
                {
                    var outward = Vector2.FromAngle(angle);
                    var at = on.At + outward * (0.55f + reach * Brush.Out(dust)) * unit * on.Big;
                    Brush.Spark(pen, at - outward * close * unit * (1f - dust), at,
                        unit * 0.07f, new Color(Pale, 1f - dust), Edge);
                }
                break;
            }

            case Moment.Loss:
            {
                float struck = Struck(on);
                if (t < struck) break;
                // This is in table coordinates, unlike the card-local spot used by Mark.
                var spot = on.Card.Position + on.Card.Size * _hit;
                float flare = 1f - Brush.Span(t, struck, struck + 0.16f);
                Brush.Glow(pen, spot, unit * 0.8f * on.Big, new Color(Gold, 0.45f * flare));
                Brush.Star(pen, spot, unit * 0.55f * on.Big * Brush.Out(Brush.Span(t, struck, struck + Lies)),
                    unit * CutSwings, 8, 0.3f, new Color(Pale, flare));
                break;
            }
        }
    }
}

// Where a stroke travels: from the card it starts from toward the one it
// lands on.
internal static class Voyage
{
    // Eased in and out along the way from the start to the target.
    public static Vector2 At(Flourish on, float s)
    {
        var start = Start(on);
        s = Mathf.Clamp(s, 0f, 1f);
        // The same smoothstep as MaceStroke.Ease.
        var eased = s * s * (3f - 2f * s);
        return start.Lerp(on.At, eased);
    }

    public static Vector2 Way(Flourish on)
    {
        var way = on.At - on.From.GetCenter();
        // Under a pixel of distance the direction is undefined, so the stroke goes straight up.
        return way.LengthSquared() > 1f ? way.Normalized() : Vector2.Up;
    }

    public static Vector2 Start(Flourish on)
    {
        // The stroke starts 40 percent of the card's width from its centre, toward the target.
        return on.From.GetCenter() + Way(on) * on.From.Size.X * 0.4f;
    }

    public static Vector2 OnFace(Flourish on, float across, float down)
    {
        return on.Face.Size * new Vector2(across, down);
    }

    // A stroke must be mirrored when it travels leftward.
    public static float Over(Vector2 way)
    {
        // A small dead zone keeps a nearly vertical way from flipping back and forth.
        return way.X < -0.01f ? -1f : 1f;
    }
}

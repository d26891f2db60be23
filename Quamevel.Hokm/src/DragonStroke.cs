using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The winner's flourish: a dragon. On the cut it breathes fire out of the winner's seat
/// toward the middle of the table. On a loss it flies from the seat past the card, slashing
/// it once on the way in and once on the way back, and the card is left smoking. On a win a
/// gold glow rises under the card. It draws from the uploaded sheets where they exist and
/// falls back to drawn shapes where they do not. Declares by the manifest's name.
/// </summary>
public sealed class DragonStroke : Stroke
{
    // Timeline as fractions of the moment: it rises beside the seat, slips in past the card,
    // curves round the card's end, and heads back home.
    private const float Rises = 0.08f;
    private const float Out = 0.38f;
    private const float Round = 0.52f;
    private const float Home = 0.84f;

    // When each slash pass crosses the card, as a share of the moment.
    private static (float winner, float loser) Passes(Course c)
    {
        // Reach + Past is the route length the passes are spread over; it never drops below 1.
        var sum = Mathf.Max(c.Reach + c.Past, 1f);
        // Both crossings scale by the share of the route before and after the card. With Reach 300
        // and Past 100 the first pass falls at 0.08 + 0.30 × 0.75 = 0.305 and the second at 0.52 +
        // 0.32 × 0.25 = 0.60. The floor of 1 keeps a zero-length route from dividing by zero.
        return (Rises + 0.30f * c.Reach / sum, Round + 0.32f * c.Past / sum);
    }

    // Half the time a slash takes to cross, as a share of the moment.
    private static float Crossing(Flourish on, Course c)
        => 0.30f * on.Unit * 0.55f / Mathf.Max(c.Reach + c.Past, 1f);

    public override string Name => "dragon";

    public override float Lasts(Moment moment)
        => moment == Moment.Cut ? 0.75f : 1.6f;

    public override bool Stretches(Moment moment) => moment == Moment.Cut;

    private static readonly Color Emerald = new("1f8a5b");
    private static readonly Color Dark = new("0f4d33");
    private static readonly Color Gold = new("e8c547");
    private static readonly Color Hot = new("ffd04a");
    private static readonly Color Flame = new("ff7a1a");
    private static readonly Color Claw = new("4a0d0d");

    // Where the head sits within a dragon sheet frame, as a share of its width and height.
    private static readonly Vector2 HeadAt = new(0.88f, 0.3f);

    // Embers: (offset along the line, sideways drift, size, phase).
    private (float offset, float speed, float grow, float phase)[] _embers
        = System.Array.Empty<(float, float, float, float)>();

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        // The ember count comes from on.Many(16). Lay has to run before Light, or there are no
        // embers to draw.
        _embers = new (float, float, float, float)[on.Many(16)];
        for (var n = 0; n < _embers.Length; n++)
            _embers[n] = (dice.Randf(), dice.RandfRange(-1f, 1f),
                dice.RandfRange(0.05f, 0.12f), dice.Randf() * Mathf.Tau);
    }

    // How far the dragon travels — long enough that its head is where the eye lands.
    private static float Length(Flourish on) => on.Unit * 2.4f * Mathf.Min(on.Big, 1.3f);

    private readonly record struct Course(Vector2 Nest, Vector2 Card, Vector2 Way, Vector2 Side,
        float Apart, float Past, float Reach);

    private static Course Laid(Flourish on)
    {
        var centre = on.Card.GetCenter();
        var rim = on.From;
        // The corner of the seat's rect nearest the card is the starting point, so the dragon
        // rises at the seat's edge rather than its centre.
        var from = on.FromPoint(new Vector2(
            centre.X < rim.GetCenter().X ? rim.Position.X : rim.End.X,
            centre.Y < rim.GetCenter().Y ? rim.Position.Y : rim.End.Y));
        var run = centre - from;
        // With a run of 2 pixels or less the direction is unreliable, so it falls back to straight
        // up.
        var way = run.LengthSquared() > 4f ? run.Normalized() : Vector2.Up;
        var side = new Vector2(-way.Y, way.X);
        // Side is turned to point away from the table's middle, so the outward pass stays on the
        // inner side of the card and the return stays on the outer side.
        if (side.Dot(centre - on.Middle) < 0f) side = -side;
        return new Course(from, centre, way, side, on.Unit * 0.17f, on.Unit * 0.7f, run.Length());
    }

    private static (Vector2 at, Vector2 way, float size) Flight(Flourish on)
    {
        var c = Laid(on);
        var t = on.T;
        var nest = c.Nest - c.Side * c.Apart;   // resting beside the seat
        var target = c.Card + c.Way * c.Past;
        if (t < Rises)
            return (nest, c.Way, Brush.Out(Brush.Span(t, 0f, Rises)));

        if (t < Out)
        {
            var s = Brush.Span(t, Rises, Out);
            return (nest.Lerp(target - c.Side * c.Apart, s), c.Way, 1f);
        }
        if (t < Round)
        {
            // Curve round the end of the card in an arc rather than punching through it.
            var s = Brush.Span(t, Out, Round);
            // Half a turn carries the body from the -Side line to the +Side line. At the midpoint
            // it sits arc beyond the target, so it curves round the card's end.
            var angle = Mathf.Pi * s;
            var arc = on.Unit * 0.45f;
            var offset = -c.Side * Mathf.Cos(angle) * c.Apart + c.Way * Mathf.Sin(angle) * arc;
            // The heading is the derivative of the offset above, so the body faces along its
            // curve.
            var way = (c.Side * Mathf.Sin(angle) * c.Apart + c.Way * Mathf.Cos(angle) * arc).Normalized();
            return (target + offset, way, 1f);
        }
        // The way home runs parallel to the way out but on the opposite side of the card, so the
        // two slashes land on either side of its face.
        var done = Brush.Span(t, Round, Home);
        var settled = target + c.Side * c.Apart;
        var rest = c.Nest + c.Side * c.Apart;
        // The body shrinks away only in the last 0.2 of the moment, from 0.96 to 1, so size
        // reaches zero just as the moment ends.
        var size = 1f - Brush.Span(t, Home - 0.04f, 1f);
        return (settled.Lerp(rest, done), -c.Way, size);
    }

    // The flying body: a looping sheet where one exists, otherwise a chain of scales
    // waving behind a drawn head.
    private static void Dragon(Flourish on, CanvasItem pen)
    {
        var (at, way, size) = Flight(on);
        if (size <= 0.01f) return;
        var grown = Brush.Span(on.T, 0f, 0.23f);
        var length = Length(on) * Mathf.Lerp(0.5f, 1f, size) * Mathf.Lerp(0.35f, 1f, Brush.Out(grown));
        var sheet = FlourishArt.Of("dragon", Moment.Win);
        if (sheet is not null)
        {
            var frame = sheet[Brush.Loop(on.Seconds, 9f, 0)];
            // When the dragon heads left the frame is mirrored, keeping the art upright rather
            // than upside down.
            var flip = way.X < -0.01f ? -1f : 1f;
            var across = new Vector2(-way.Y, way.X) * flip;
            // HeadAt places the head within the frame, so the tail is set back from the head
            // position to put the frame's head exactly on the flight point.
            var tail = at - way * length * HeadAt.X - across * length * (HeadAt.Y - 0.5f);
            Brush.Across(pen, frame, tail, tail + way * length, length * flip, size);
            return;
        }
        var blade = on.Unit;
        var bend = new Vector2(-way.Y, way.X);
        // Scales are drawn from the tail (n = 14) to the head, so the nearer scales cover the
        // farther ones.
        for (var n = 14; n >= 1; n--)
        {
            var share = n / 14f;
            var pos = at - way * length * 0.8f * share
                + bend * Mathf.Sin(n * 0.7f - on.Seconds * 8f) * blade * 0.12f * share;
            var radius = Mathf.Lerp(0.18f, 0.05f, share) * blade * on.Big;
            // The dark circle 2 pixels larger drawn beneath each scale forms its outline.
            pen.DrawCircle(pos, radius + 2f, new Color(Dark, size), true, -1f, true);
            pen.DrawCircle(pos, radius, new Color(Emerald, size), true, -1f, true);
        }
        Head(pen, at, way.Angle(), blade * 0.62f * on.Big * size, size);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // One slash for each pass, on either side of the card, shown only as far as the
        // dragon has reached.
        if (on.Moment != Moment.Loss) return;
        var c = Laid(on);
        var (winner, loser) = Passes(c);
        var half = Crossing(on, c);
        var fade = on.Fades(0.9f);
        Slash(on, pen, c, c.Way, -1f, Brush.Span(on.T, winner - half, winner + half), fade);
        Slash(on, pen, c, -c.Way, 1f, Brush.Span(on.T, loser - half, loser + half), fade);
    }

    private static AtlasTexture _slash;

    /// <summary>The slash art trimmed to its drawn area, taken once from the loss sheet;
    /// null where there is no usable sheet.</summary>
    private static AtlasTexture Slash()
    {
        // The cached trim is kept for later calls, but a missing or unusable sheet is never
        // cached, so it is looked up again on each call.
        if (_slash is not null) return _slash;
        var sheet = FlourishArt.Of("dragon", Moment.Loss);
        var picture = sheet is null ? null : sheet[0].GetImage();
        if (picture is null) return null;
        var drawn = picture.GetUsedRect();
        // A used area under 4 pixels on either side counts as no art, and the spark fallback is
        // used instead.
        if (drawn.Size.X < 4 || drawn.Size.Y < 4) return null;
        return _slash = new AtlasTexture { Atlas = sheet[0], Region = new Rect2(drawn.Position, drawn.Size) };
    }

    // One slash across the card's face, revealed up to `drawn`; without art it falls back
    // to two spark lines.
    private static void Slash(
        Flourish on, CanvasItem pen, Course c, Vector2 way, float side, float drawn, float alpha)
    {
        if (drawn <= 0f || alpha <= 0f) return;
        var at = on.Face.GetCenter() + c.Side * c.Apart * side;
        var length = on.Unit * 1.15f * on.BigSign;
        var card = Slash();
        if (card is not null)
        {
            // The art is turned to the line, and the part not yet reached is left out.
            var size = card.Region.Size;
            // Y is negated so that art.Angle() is the angle of the art's own diagonal. Subtracting
            // it from the line's angle lays that diagonal along the slash.
            var art = new Vector2(size.X, -size.Y);
            var scale = length / art.Length();
            pen.DrawSetTransform(at, way.Angle() - art.Angle(), new Vector2(scale, scale));
            // Only the first `drawn` share of the width is shown, in both the destination rect and
            // the source region, so the slash grows without stretching.
            var shown = new Vector2(size.X * drawn, size.Y);
            pen.DrawTextureRectRegion(card.Atlas, new Rect2(-size / 2f, shown),
                new Rect2(card.Region.Position, shown), new Color(1f, 1f, 1f, alpha));
            // The transform is reset so that later drawing on this pen is not turned.
            pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            return;
        }
        var tail = at - way * length * 0.5f;
        var head = tail + way * length * drawn;
        Brush.Spark(pen, tail, head, on.Unit * 0.17f, new Color(0f, 0f, 0f, 0.7f * alpha));
        Brush.Spark(pen, tail, head, on.Unit * 0.1f, new Color(Claw, 0.9f * alpha));
    }

    // Where the breath starts: the point on the seat's ellipse facing the middle.
    private static (Vector2 at, Vector2 way, float size) Breath(Flourish on)
    {
        var run = on.Middle - on.From.GetCenter();
        var way = run.LengthSquared() > 4f ? run.Normalized() : Vector2.Up;
        // This is the radius of the ellipse with semi-axes Axes along `way`: 1/√(x²/a² + y²/b²).
        // It sets how far from the middle the breath starts.
        var reach = 1f / Mathf.Sqrt(way.X * way.X / (on.Axes.X * on.Axes.X)
            + way.Y * way.Y / (on.Axes.Y * on.Axes.Y));
        // The third value is that radius, not a 0 to 1 size. Callers double it to get the breath
        // length.
        return (on.Middle - way * reach, way, reach);
    }

    public override void Under(Flourish on, CanvasItem pen)
    {
        if (on.Moment == Moment.Cut)
        {
            BreathOut(on, pen);
            return;
        }
        if (on.Moment == Moment.Win)
        {
            var glow = Brush.Bell(Brush.Span(on.T, Home - 0.1f, 1f));
            Brush.Glow(pen, on.At, on.Card.Size.Y * 1.2f * on.Big, new Color(Gold, 0.7f * glow));
        }
    }

    // The fire breath: the cut sheet where one exists, otherwise a flickering cone that
    // reaches out and then pulls away from the seat.
    private static void BreathOut(Flourish on, CanvasItem pen)
    {
        var (at, way, reach) = Breath(on);
        var side = new Vector2(-way.Y, way.X);
        var length = reach * 2f;
        var sheet = on.Art;
        if (sheet is not null)
        {
            // Sheet frames 0 to 3 follow the breath's phases. The sheet must hold at least four
            // frames.
            var phase = on.T < 0.12f ? 0 : on.T < 0.3f ? 1 : on.T < 0.72f ? 2 : 3;
            var frame = sheet[phase];
            var wide = on.Axes.Y * 1.7f * Mathf.Min(on.Big, 1.2f);
            var tall = wide * frame.GetHeight() / Mathf.Max(frame.GetWidth(), 1);
            var flip = way.X < -0.01f ? -1f : 1f;
            // The 0.55 − 0.5 term moves the frame sideways by 5% of its height toward its own
            // centre line. Flip keeps that movement on the same side when the frame is mirrored.
            var from = at - way * wide * 0.4f - side * tall * (0.55f - 0.5f) * flip;
            Brush.Across(pen, frame, from, from + way * wide, tall * flip, Brush.Stay(on.T, 0.08f, 0.15f));
            return;
        }
        var front = length * Brush.Out(Brush.Span(on.T, 0f, 0.6f));
        var back = length * Brush.In(Brush.Span(on.T, 0.35f, 1f));
        // The cone is skipped once its front and back are under 2 pixels apart, at the start and
        // after it has pulled away.
        if (front - back < 2f) return;
        var shown = Brush.Stay(on.T, 0.1f, 0.3f);
        var core = new Color(Hot, 0.8f * shown);
        // The edge uses zero alpha, so each side polygon fades from the hot core out to nothing.
        var edge = new Color(Flame, 0f);
        for (var n = 0; n < 10; n++)
        {
            var near = Mathf.Lerp(back, front, n / 10f);
            var far = Mathf.Lerp(back, front, (n + 1) / 10f);
            // Each half-width widens along the cone from 0.06 × length at the seat. A small sine
            // wobble over position and time makes it flicker.
            var nearHalf = (0.12f + 0.5f * near / length) * length * 0.5f * on.Big
                * (1f + 0.08f * Mathf.Sin(near * 0.05f + on.Seconds * 18f));
            var farHalf = (0.12f + 0.5f * far / length) * length * 0.5f * on.Big
                * (1f + 0.08f * Mathf.Sin(far * 0.05f + on.Seconds * 18f));
            var inner = at + way * near;
            var outer = at + way * far;
            foreach (var sign in new[] { -1f, 1f })
                pen.DrawPolygon(
                    new[] { inner, outer, outer + side * farHalf * sign, inner + side * nearHalf * sign },
                    new[] { core, core, edge, edge });
        }
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        var blade = on.Unit;
        switch (on.Moment)
        {
            case Moment.Cut:
            {
                // A sheet answers the cut in full; this paints only where no sheet exists.
                if (on.Art is not null) break;
                var c = Breath(on);
                var drawn = Brush.Stay(on.T, 0.12f, 0.20f);
                var size = blade * 0.95f * on.Big * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Head(pen, c.at - c.way * size * 0.3f, c.way.Angle(), size, drawn);
                break;
            }
            case Moment.Loss:
            {
                Dragon(on, pen);
                // The card smokes once the second pass has gone through it.
                var (_, from) = Passes(Laid(on));
                // Smoke starts 0.05 after the second pass crosses the card and thins as `seared`
                // nears 1.
                var seared = Brush.Span(on.T, from + 0.05f, 1f);
                if (seared <= 0f) break;
                for (var n = 0; n < 3; n++)
                {
                    var at = new Vector2(on.At.X + (n - 1) * blade * 0.26f
                        + Mathf.Sin(on.Seconds * 3f + n) * blade * 0.06f,
                        on.Card.Position.Y - seared * blade * (0.35f + 0.12f * n));
                    Brush.Glow(pen, at, blade * (0.2f + 0.2f * seared) * on.Big,
                        new Color(0.2f, 0.18f, 0.18f, 0.4f * (1f - seared)));
                }
                break;
            }
        }
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        var blade = on.Unit;
        switch (on.Moment)
        {
            case Moment.Cut:
            {
                // Embers carried out along the breath, drifting sideways and rising as they
                // go out.
                var c = Breath(on);
                var way = c.way;
                var side = new Vector2(-way.Y, way.X);
                var length = c.size * 2f;
                var arrived = length * Brush.Out(Brush.Span(on.T, 0f, 0.6f));
                foreach (var (offset, drift, grow, spin) in _embers)
                {
                    var at = offset * length;
                    // Embers stay hidden until the breath's front has reached their place along
                    // it.
                    if (at > arrived) continue;
                    // Each ember's own life begins in proportion to its offset, so embers farther
                    // out appear later.
                    var t = Brush.Span(on.T, offset * 0.6f, offset * 0.6f + 0.4f);
                    var pos = c.at + way * (at + t * blade * 0.5f)
                        + side * drift * (0.1f + 0.4f * offset) * length * 0.5f * on.Big
                        + new Vector2(0f, -t * blade * 0.4f
                            + Mathf.Sin(spin + on.Seconds * 6f) * blade * 0.05f);
                    Brush.Glow(pen, pos, grow * blade * on.Big * (1f - 0.5f * t),
                        new Color(Flame, 0.9f * (1f - t)));
                }
                break;
            }
            case Moment.Loss:
            {
                // Embers trail behind the passing body.
                var (at, way, size) = Flight(on);
                // No trail is drawn once the body has shrunk away or the moment is over.
                if (size <= 0.01f || on.T >= 1f) break;
                var side = new Vector2(-way.Y, way.X);
                foreach (var (offset, drift, grow, phase) in _embers)
                {
                    var twinkle = 0.5f + 0.5f * Mathf.Sin(on.Seconds * 11f + phase);
                    var pos = at - way * Length(on) * (0.2f + 0.8f * offset)
                        + side * drift * blade * 0.3f;
                    Brush.Glow(pen, pos, grow * blade * on.Big,
                        new Color(Gold, 0.6f * size * twinkle));
                }
                break;
            }
        }
    }

    /// <summary>The dragon's head as vector shapes on a 100 x 100 grid: two horns, a dark
    /// outline, a green head and two eyes, centred on <paramref name="at"/> and turned by
    /// <paramref name="turn"/>.</summary>
    private static void Head(CanvasItem pen, Vector2 at, float turn, float size, float alpha)
    {
        var s = size / 100f;
        // P maps grid coordinates to the head's frame with (50, 50) at the centre, so `at` is the
        // middle of the head.
        Vector2 P(float x, float y) => new((x - 50f) * s, (y - 50f) * s);
        var belly = new Color(Emerald, alpha);
        var back = new Color(Dark, alpha);
        var rich = new Color(Gold, alpha);
        // All head shapes are drawn in the turned frame, and the transform is reset at the end.
        pen.DrawSetTransform(at, turn, Vector2.One);
        pen.DrawColoredPolygon(new[] { P(30, 30), P(6, 8), P(24, 40) }, rich);   // horns, drawn
        pen.DrawColoredPolygon(new[] { P(30, 70), P(6, 92), P(24, 60) }, rich);  //   under the head
        // The outline first so it shows dark round the head.
        pen.DrawColoredPolygon(new[]
        {
            P(14, 34), P(52, 24), P(86, 38), P(98, 50), P(86, 62), P(52, 76), P(14, 66),
        }, back);
        // The green fill sits about 4 grid units inside the outline on every side, which leaves a
        // dark rim.
        pen.DrawColoredPolygon(new[]
        {
            P(18, 37), P(52, 28), P(84, 41), P(93, 50), P(84, 59), P(52, 72), P(18, 63),
        }, belly);
        pen.DrawCircle(P(58, 38), 5f * s, rich, true, -1f, true);
        pen.DrawCircle(P(58, 62), 5f * s, rich, true, -1f, true);
        // The pupils sit one unit ahead of each gold eye, toward the snout.
        pen.DrawCircle(P(59, 38), 2.2f * s, back, true, -1f, true);
        pen.DrawCircle(P(59, 62), 2.2f * s, back, true, -1f, true);
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }
}

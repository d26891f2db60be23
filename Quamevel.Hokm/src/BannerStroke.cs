/*
 * Draws the banner flourish for three moments, chosen by on.Moment: a striped cloth and trailing
 * glints for the cut, a spinning ring of ribbons with a star for a win, and a band wiped across
 * the beaten card's face. When the flourish has art, a picture replaces the drawn cloth or
 * ribbons, and Light draws no win glints. Timing comes from on.T, and motion from on.Seconds.
 * Under and Mark share Cloth, which lays three wavering stripes between two distances along a
 * direction.
 */
using System;
using Godot;

namespace Quamevel.Hokm;

/// A banner flourish: a striped cloth flown across the cut with glints along
/// it, ribbons and a star spinning behind a win, and a band drawn across the
/// card that was beaten.
public sealed class BannerStroke : Stroke
{
    public override string Name => "banner";

    static readonly Color Crimson = new Color("b3202a");
    static readonly Color Gold = new Color("e8b83a");
    static readonly Color Violet = new Color("5b2a86");
    static readonly Color Pale = new Color("fff3c4");

    static readonly Color Leather = new Color("8a4a22");
    static readonly Color Tooled = new Color("5e2f14");

    static readonly Color[] Stripes = { Leather, Gold, Tooled };

    public override void Under(Flourish on, CanvasItem pen)
    {
        var unit = on.Unit;
        if (on.Moment == Moment.Cut)
        {
            var heading = Vector2.FromAngle(-0.35f);
            // bite eases out over the first 75% of T while tail eases in from T=0.2, so the strip
            // stretches and then shrinks. Both ends start at -2.8 and finish at 3.6 units times
            // Big, so at T=0 and at T=1 the length is zero and Cloth draws nothing.
            var bite = Mathf.Lerp(-2.8f, 3.6f, Brush.Out(Brush.Span(on.T, 0, 0.75f))) * unit * on.Big;
            var tail = Mathf.Lerp(-2.8f, 3.6f, Brush.In(Brush.Span(on.T, 0.2f, 1f))) * unit * on.Big;
            // With art, one looping picture is flown along the heading instead
            // of the drawn cloth.
            if (on.Art != null)
            {
                // The picture sits halfway between the two ends of the strip the cloth would
                // cover.
                var middle = on.At + heading * (bite + tail) / 2;
                Brush.Picture(pen, on.Art[Brush.Loop(on.Seconds, 10, 0)], middle, unit * 3.4f * on.Big,
                    heading.Angle(), Brush.Stay(on.T, 0.1f, 0.2f));
            }
            else
                Cloth(pen, on.At, heading, tail, bite, unit * 0.17f * on.Big, unit, on.Seconds, 1);
            return;
        }
        if (on.Moment != Moment.Win)
            return;

        // The win shape pops to full size over the first 35% of T, scaled by the card's height.
        var grow = Brush.Pop(Brush.Span(on.T, 0, 0.35f));
        var fade = Brush.Stay(on.T, 0.1f, 0.25f);
        var spin = on.Seconds * 0.45f;
        var reach = on.Card.Size.Y * on.Big * grow;

        // With art, its frames run through the opening and the picture
        // starts to turn once it has played.
        if (on.Art != null)
        {
            var frame = Brush.Course(Brush.Span(on.T, 0, 0.35f));
            Brush.Picture(pen, on.Art[frame], on.At, on.Card.Size.Y * on.Big * 2, Mathf.Max(0, on.Seconds - 0.4f) * 0.45f, fade);
            return;
        }

        // Eight thin triangles sit half a step off the star's points and turn backwards at 0.6 of
        // its rate. Even ribbons are crimson and odd ones violet, each 0.32 units wide at the base
        // and reaching 1.22 times the star.
        for (int i = 0; i < 8; ++i)
        {
            var way = Vector2.FromAngle(spin * -0.6f + Mathf.Tau * (i + 0.5f) / 8);
            var side = new Vector2(-way.Y, way.X) * unit * 0.16f;
            var color = new Color(i % 2 == 0 ? Crimson : Violet, 0.85f * fade);
            pen.DrawColoredPolygon(new[] { on.At - side, on.At + way * reach * 1.22f, on.At + side }, color);
        }
        Brush.Star(pen, on.At, reach * 0.98f, reach * 0.52f, 8, spin, new Color(Gold, 0.95f * fade));
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        var unit = on.Unit;
        if (on.Moment == Moment.Cut)
        {
            var heading = Vector2.FromAngle(-0.35f);
            var bite = Mathf.Lerp(-2.8f, 3.6f, Brush.Out(Brush.Span(on.T, 0, 0.75f))) * unit * on.Big;
            var sparks = on.Many(5);
            for (int i = 0; i < sparks; ++i)
            {
                // Sparks trail behind the cloth's leading end at 0.45-unit steps, nudged sideways
                // by a sine of their index.
                var at = on.At + heading * (bite - i * unit * 0.45f) + new Vector2(0, Mathf.Sin(i * 2.1f) * unit * 0.3f);
                // The twinkle runs from 0 to 1 and scales both the size and the alpha of each
                // glint.
                var light = 0.5f + 0.5f * Mathf.Sin(on.Seconds * 14 + i * 1.7f);
                Glint(pen, at, unit * 0.13f * on.Big * light, (1 - on.T) * light);
            }
            return;
        }
        if (on.Moment != Moment.Win || on.Art != null)
            return;

        var fade = Brush.Stay(on.T, 0.2f, 0.25f);
        var reach = on.Card.Size.Y * on.Big * 0.98f;
        // Stepping by two gives four glints on every other star angle. They turn at the star's
        // 0.45 rate and sit at its full 0.98 radius, without the pop.
        for (int i = 0; i < 8; i += 2)
        {
            var at = on.At + Vector2.FromAngle(on.Seconds * 0.45f + Mathf.Tau * i / 8) * reach;
            var light = 0.5f + 0.5f * Mathf.Sin(on.Seconds * 9 + i * 2.3f);
            Glint(pen, at, unit * 0.16f * on.Big * light, fade * light);
        }
    }

    /// <summary>
    /// A larger violet four-point star sits behind a pale one, giving the glint a dark rim.
    /// </summary>
    static void Glint(CanvasItem pen, Vector2 at, float size, float alpha)
    {
        Brush.Star(pen, at, size * 1.25f, size * 0.34f, 4, 0, new Color(Violet, 0.8f * alpha));
        Brush.Star(pen, at, size, size * 0.22f, 4, 0, new Color(Pale, alpha));
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss)
            return;

        // The band runs along the face's diagonal from top right to bottom left. At 0.62 of the
        // diagonal's length, each end overshoots the face's corners.
        var way = new Vector2(-on.Face.Size.X, on.Face.Size.Y).Normalized();
        var middle = on.Face.Size / 2;
        var reach = on.Face.Size.Length() * 0.62f;

        // Held, the band never leaves.
        var gone = on.Lingers ? 0 : Brush.In(Brush.Span(on.T, 0.72f, 1f));
        // Cloth's start end (head here) stays at -reach until gone moves it, and its far end (tail
        // here) sweeps in over the first 30%. The band therefore wipes on and later wipes off in
        // the same direction.
        var tail = Mathf.Lerp(-reach, reach, Brush.Out(Brush.Span(on.T, 0, 0.3f)));
        var head = Mathf.Lerp(-reach, reach, gone);
        // With art, one looping picture slides across the face along the band's line.
        if (on.Art != null)
        {
            // progress runs from -1 to 0 while the band draws in and from 0 to 1 as it leaves,
            // sliding the picture two reaches in all.
            var progress = Brush.Out(Brush.Span(on.T, 0, 0.3f)) - 1 + gone;
            var start = on.Face.Grow(on.Unit * 0.06f);
            Brush.Over(pen, on.Art[Brush.Loop(on.Seconds, 10, 0)], new Rect2(start.Position + way * progress * reach * 2, start.Size));
            return;
        }
        Cloth(pen, middle, way, head, tail, on.Unit * 0.18f, on.Unit, on.Seconds, 1);
    }

    /// Three bands laid side by side along the way, each wavering over its
    /// length between tail and head.
    static void Cloth(CanvasItem pen, Vector2 at, Vector2 way, float tail, float head, float stripe, float unit, float seconds, float alpha)
    {
        // A strip shorter than one unit, or one with reversed ends, is skipped.
        if (head - tail < 1)
            return;

        var across = new Vector2(-way.Y, way.X);
        for (int i = 0; i < 3; ++i)
        {
            // Each stripe edge has 17 points, splitting the length into 16 segments.
            var end = new Vector2[17];
            var other = new Vector2[17];
            for (int k = 0; k <= 16; ++k)
            {
                var along = Mathf.Lerp(tail, head, k / 16f);
                var waver = Mathf.Sin(along / unit * 2.2f + seconds * 7) * unit * 0.1f;
                // Offsets of -stripe, 0 and +stripe make the three stripes, each one stripe wide,
                // meet edge to edge.
                var centre = at + way * along + across * (waver + (i - 1) * stripe);
                end[k] = centre - across * stripe * 0.5f;
                other[k] = centre + across * stripe * 0.5f;
            }
            Brush.Band(pen, end, other, new Color(Stripes[i], alpha));
        }
    }
}

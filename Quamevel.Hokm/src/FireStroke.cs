/*
 * Draws a fire flourish around a card: on a win, flames lick round its edge while embers rise
 * above its top edge; on a cut, a glow comes with either painted art or flames, and embers burst
 * away from the source rectangle; on a loss, a burning inset outline, charred edges and three
 * rising smoke lanes. Lay rolls the flame places and ember paths once, and every drawing method
 * reuses them with on.Seconds so the motion loops. Tongues, shared by win and cut, draws painted
 * "fire" win frames when there are any and layered flame shapes when not. Cut and loss skip the
 * line-drawn parts whenever on.Art is present.
 */
using System;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>"فرو رفتن در آتش": the flame rises around the card, or the card itself burns.</summary>
public sealed class FireStroke : Stroke
{
    public override string Name => "fire";

    /// <summary>
    /// Tints run darkest to lightest; flames layer Deep widest and longest under Orange and then
    /// Yellow, the shortest.
    /// </summary>
    private static readonly Color Deep = new("c2330f");
    private static readonly Color Orange = new("ff7a1a");
    private static readonly Color Yellow = new("ffd04a");
    private static readonly Color White = new("fff3c4");

    (float phase, float sway, float scale)[] _flames = Array.Empty<(float, float, float)>();
    (float x, float rise, float size, float drift)[] _embers = Array.Empty<(float, float, float, float)>();

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        _flames = new (float, float, float)[on.Many(18)];
        for (var i = 0; i < _flames.Length; i++)
        {
            // Flames are spread evenly with up to 0.6 of a slot in jitter.
            var t = (i + dice.Randf() * 0.6f) / _flames.Length;
            // Tongues reads the first value as the place on the card's edge: 0.78 + t × 0.69,
            // wrapped into 0 to 1, so places cover 0.78 to 1 and 0 to 0.47 and leave 0.47 to 0.78
            // bare; t 0.5 gives 0.125. The second value is a sway phase, and the third a size
            // factor from 0.75 to 1.25.
            _flames[i] = (Mathf.PosMod(0.78f + t * 0.69f, 1f), dice.Randf() * Mathf.Tau, dice.RandfRange(0.75f, 1.25f));
        }
        _embers = new (float, float, float, float)[on.Many(12)];
        for (var i = 0; i < _embers.Length; i++)
            _embers[i] = (dice.RandfRange(-1f, 1f), dice.RandfRange(0.6f, 1.6f), dice.RandfRange(0.04f, 0.09f), dice.Randf() * Mathf.Tau);
    }

    public override void Under(Flourish on, CanvasItem pen)
    {
        switch (on.Moment)
        {
            case Moment.Cut:
                Brush.Glow(pen, on.At, on.Unit * 1.6f * on.Big,
                    new Color(Orange, 0.7f * (1f - Brush.Span(on.T, 0f, 0.4f))));
                if (on.Art is { } cut)
                {
                    // The painted art swells out of the flame and fades at the end.
                    var span = Mathf.Lerp(1.5f, 3.4f, Brush.Out(on.T)) * on.Unit * on.Big;
                    // The painted cut art grows from 1.5 to 3.4 units and fades out over t 0.8 to
                    // 1.
                    Brush.Picture(pen, cut[Brush.Course(on.T)], on.At, span, 0f, 1f - Brush.Span(on.T, 0.8f, 1f));
                }
                break;
            case Moment.Win:
                // A glow rises around the card when it stands.
                Brush.Glow(pen, on.At, on.Card.Size * new Vector2(1.6f, 1.3f) * on.Big,
                    new Color(Orange, 0.6f * Brush.Stay(on.T, 0.15f, 0.25f)));
                break;
        }
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        var unit = on.Unit;
        var t = on.T;
        switch (on.Moment)
        {
            case Moment.Win:
            {
                var strength = Brush.Stay(t, 0.15f, 0.25f);
                Tongues(on, pen, strength);
                foreach (var ember in _embers)
                {
                    // Each ember's life loops from 0 to 1 at 0.9 a second, offset by its phase so
                    // they do not rise together; when the value wraps, the ember starts again at
                    // the card's top.
                    var life = Mathf.PosMod(on.Seconds * 0.9f + ember.drift, 1f);
                    var x = on.At.X + ember.x * unit * 0.5f + Mathf.Sin(ember.drift + on.Seconds * 4f) * unit * 0.06f;
                    // Embers sway 0.06 unit at 4 radians a second and climb above the top edge by
                    // up to rise × 0.9 units as life nears 1.
                    var at = new Vector2(x, on.Card.Position.Y - life * ember.rise * unit * 0.9f * on.Big);
                    Brush.Glow(pen, at, ember.size * unit * on.Big,
                        new Color(Yellow, strength * (1f - life)));
                }
                break;
            }
            case Moment.Cut:
                // Flames here appear only without painted art, since Under draws the art; the Bell
                // curve times 1.5 can push strength past 1.
                if (on.Art is null) Tongues(on, pen, Brush.Bell(Brush.Span(t, 0f, 0.85f)) * 1.5f);
                var away = on.At - on.From.GetCenter();
                // Within 2 pixels of the source centre (squared length 4 or less) the direction
                // falls back to straight up, rather than normalizing a near-zero vector.
                var outward = away.LengthSquared() > 4f ? away.Normalized() : Vector2.Up;
                var aside = new Vector2(-outward.Y, outward.X);
                foreach (var ember in _embers)
                {
                    // Embers fly outward and aside as t grows; the t(1−t) term lifts them by up to
                    // 0.2 unit at t 0.5 (0.8 × 0.25), and Godot's y axis points down, so the minus
                    // means up.
                    var to = on.At + outward * ember.rise * unit * on.Big * Brush.Out(t)
                           + aside * ember.x * unit * 0.7f * Brush.Out(t)
                           - new Vector2(0f, 0.8f * t * (1f - t) * unit);
                    // Embers shrink from 1.4 to 0.4 of their size and fade out as t goes from 0 to
                    // 1.
                    Brush.Glow(pen, to, ember.size * unit * on.Big * (1.4f - t), new Color(Orange, 1f - t));
                }
                break;
            case Moment.Loss:
                if (on.Art is null)
                {
                    // The burning outline moves inward by up to 0.42 unit as the card is eaten.
                    var inset = unit * 0.42f * Brush.Out(Brush.Span(t, 0f, 0.55f));
                    var left = on.Fades(0.8f);
                    var burn = on.Card.Grow(-inset);
                    // The glow pulses between 0.2 and 1 at 13 radians a second.
                    var breathe = 0.6f + 0.4f * Mathf.Sin(on.Seconds * 13f);
                    var glow = new Color(Orange, 0.75f * left * breathe);
                    var width = Mathf.Max(1.5f, unit * 0.03f);
                    // Top, right, bottom and left edges of the shrunken rectangle, in that order.
                    pen.DrawLine(burn.Position, new Vector2(burn.End.X, burn.Position.Y), glow, width, true);
                    pen.DrawLine(new Vector2(burn.End.X, burn.Position.Y), burn.End, glow, width, true);
                    pen.DrawLine(burn.End, new Vector2(burn.Position.X, burn.End.Y), glow, width, true);
                    pen.DrawLine(new Vector2(burn.Position.X, burn.End.Y), burn.Position, glow, width, true);
                }
                break;
        }
    }

    /// <summary>Flames licking up around the edges of the card.</summary>
    void Tongues(Flourish on, CanvasItem pen, float strength)
    {
        if (strength <= 0.01f) return;
        var unit = on.Unit;
        var blaze = FlourishArt.Of("fire", Moment.Win);
        // Adding turn to each flame gives neighbouring flames different frames of the loop.
        var turn = 0;
        foreach (var (side, phase, scale) in _flames)
        {
            (var at, var outward) = Brush.Around(on.Card, side);
            // Flames lean upward off the edge: a side edge (1, 0) plus (0, −0.9) tilts them about
            // 42° up.
            var lean = (outward + Vector2.Up * 0.9f).Normalized();
            // Reach swings between 0.09 and 0.39 units before it is scaled by size, Big and
            // strength; the two sine rates keep the flicker uneven.
            var reach = (0.24f + 0.1f * Mathf.Sin(on.Seconds * 9f + phase)
                              + 0.05f * Mathf.Sin(on.Seconds * 17f + phase * 2f))
                      * scale * unit * on.Big * strength;
            var bend = 0.25f * Mathf.Sin(on.Seconds * 5f + phase);

            if (blaze is not null)
                // Each flame is a painted frame, looping over time.
                Brush.Standing(pen, blaze[Brush.Loop(on.Seconds, 9f, turn++)],
                               at - lean * unit * 0.03f, lean, reach * 1.9f);
            else
            {
                Brush.Flame(pen, at, lean, reach, unit * 0.22f, bend, new Color(Deep, 0.55f));
                Brush.Flame(pen, at, lean, reach * 0.72f, unit * 0.15f, bend, new Color(Orange, 0.7f));
                Brush.Flame(pen, at, lean, reach * 0.42f, unit * 0.09f, bend, new Color(Yellow, 0.8f));
            }
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss) return;
        if (on.Art is { } painted)
        {
            Brush.Over(pen, painted[Brush.Course(Brush.Span(on.T, 0f, 0.6f))], on.Face, on.Fades(0.8f));
            return;
        }
        var face = on.Face.Size;
        // Char depth grows to 0.42 unit; under one pixel nothing is drawn.
        var n = on.Unit * 0.42f * Brush.Out(Brush.Span(on.T, 0f, 0.55f));
        if (n < 1f) return;
        var left = on.Fades(0.8f);
        var dark = new Color(0.07f, 0.04f, 0.03f, 0.94f * left);
        var clear = new Color(0.07f, 0.04f, 0.03f, 0f);
        // Charred edges that fade inward, like burning paper.
        Color[] fades = { dark, dark, clear, clear };
        // Four trapezoids (top, bottom, left, right), each dark on its two outer vertices and
        // clear on its two inner ones, so the char fades inward.
        pen.DrawPolygon(new[] { Vector2.Zero, new Vector2(face.X, 0), new Vector2(face.X - n, n), new Vector2(n, n) }, fades);
        pen.DrawPolygon(new[] { new Vector2(face.X, face.Y), new Vector2(0, face.Y), new Vector2(n, face.Y - n), new Vector2(face.X - n, face.Y - n) }, fades);
        pen.DrawPolygon(new[] { new Vector2(0, face.Y), new Vector2(0, 0), new Vector2(n, n), new Vector2(n, face.Y - n) }, fades);
        pen.DrawPolygon(new[] { new Vector2(face.X, 0), new Vector2(face.X, face.Y), new Vector2(face.X - n, face.Y - n), new Vector2(face.X - n, n) }, fades);
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss) return;
        // The smoke only starts after t 0.2.
        var charge = Brush.Span(on.T, 0.2f, 1f);
        if (charge <= 0f) return;
        var unit = on.Unit;
        // Three lanes, at -0.28, 0 and 0.28 units from the card's centre.
        for (var lane = 0; lane < 3; lane++)
        {
            var points = new Vector2[8];
            for (var i = 0; i < points.Length; i++)
            {
                // Each lane's eight points climb above the card's top edge, up to 0.8 unit as
                // charge reaches 1, wobbling 0.05 unit sideways.
                var span = (float)i / (points.Length - 1) * charge * unit * 0.8f * on.Big;
                points[i] = new Vector2(on.At.X + (lane - 1) * unit * 0.28f
                                      + Mathf.Sin(i * 0.8f + on.Seconds * 3f + lane * 2f) * unit * 0.05f,
                    on.Card.Position.Y - span);
            }
            pen.DrawPolyline(points, new Color(0.18f, 0.16f, 0.16f, 0.4f * Brush.Bell(charge)), unit * 0.06f, true);
        }
    }
}

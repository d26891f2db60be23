/*
 * Draws a lightning flourish for three moments of a card: on a cut a bolt falls from above onto
 * the card with a widening ring and outflying sparks, on a win short streaks run round the card's
 * edge, and on a loss a bolt runs from the source rectangle to the card, which flashes white and
 * keeps a scorch. Lay rolls every random shape once, and the drawing methods reuse it each frame
 * so the bolt holds its form between frames. Flicker's steps at t 0.14, 0.22 and 0.36 also pick
 * the painted frame in Strike and the switch from _first to _second jags.
 */
using System;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>"رعد": lightning, a flash across the table and a star that remembers it.</summary>
public sealed class BoltStroke : Stroke
{
    public override string Name => "bolt";

    /// <summary>
    /// Each streak layers these tints from widest and darkest to narrowest and brightest: Deep at
    /// 0.15 unit, Sky at 0.08, and Core at 0.03 with a 1.5 pixel floor.
    /// </summary>
    private static readonly Color Core = new("ffffff");
    private static readonly Color Sky = new("5fb8ff");
    private static readonly Color Deep = new("1f3f9f");

    /// <summary>
    /// Jag offsets from -1 to 1, one for each polyline point; they stay empty until Lay fills them.
    /// </summary>
    float[] _first = Array.Empty<float>(), _second = Array.Empty<float>();
    /// <summary>
    /// Sideways offset, in units, of the cut bolt's upper end, rolled in ±1.2.
    /// </summary>
    float _from;
    (float angle, float reach)[] _sparks = Array.Empty<(float, float)>();

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        _first = Jags(dice, 11);
        _second = Jags(dice, 11);
        _from = dice.RandfRange(-1.2f, 1.2f);
        _sparks = new (float, float)[on.Many(8)];
        // Spark i gets an angle in its own slice of the circle, from i/n to (i+0.7)/n of a turn,
        // so sparks spread round with jitter but never share a slice; with 8 sparks, spark 2 lands
        // between 90° and 121.5°.
        for (var i = 0; i < _sparks.Length; i++)
            _sparks[i] = (Mathf.Tau * (i + dice.Randf() * 0.7f) / _sparks.Length, dice.RandfRange(0.8f, 1.5f));
    }

    static float[] Jags(RandomNumberGenerator dice, int many)
    {
        var jags = new float[many];
        // The first and last entries stay 0, so the bolt meets from and to exactly and only the 9
        // inner points of 11 wander.
        for (var i = 1; i < many - 1; i++) jags[i] = dice.RandfRange(-1f, 1f);
        return jags;
    }

    /// <summary>One stroke of lightning: a wide faint haze, a blue streak, a white core, jagged the whole way.</summary>
    static void Strike(CanvasItem pen, Vector2 from, Vector2 to, float[] jags, float unit, float alpha, float t)
    {
        // Flicker reaches 0 once t passes 0.66, so the bolt stops drawing from then on.
        if (alpha <= 0.01f) return;
        var span = to - from;

        // Drawn from painted frames when there are any, and as lines when not.
        var art = FlourishArt.Of("bolt", Moment.Cut);
        if (art is not null)
        {
            // The frame follows Flicker's phases: 0 for the first flash, 1 for the dim gap, 2 for
            // the second flash, and 3 for the fade.
            var frame = art[t < 0.14f ? 0 : t < 0.22f ? 1 : t < 0.36f ? 2 : 3];
            // The frame's width-to-height ratio scales the strike length, capped at 1.4 units; Max
            // keeps a zero-height frame from dividing by zero.
            var height = Mathf.Min(span.Length() * frame.GetWidth() / Mathf.Max(frame.GetHeight(), 1), unit * 1.4f);
            Brush.Down(pen, frame, from, to, height, alpha);
            return;
        }

        var across = new Vector2(-span.Y, span.X).Normalized();
        var bolt = new Vector2[jags.Length];
        // Points are spaced evenly from start to end and pushed along the perpendicular by jag ×
        // 0.3 unit; with a unit of 40, a jag of 0.5 moves its point 6 pixels.
        for (var i = 0; i < bolt.Length; i++)
            bolt[i] = from.Lerp(to, (float)i / (bolt.Length - 1)) + across * jags[i] * unit * 0.3f;
        pen.DrawPolyline(bolt, new Color(Deep, 0.6f * alpha), unit * 0.15f, true);
        pen.DrawPolyline(bolt, new Color(Sky, 0.95f * alpha), unit * 0.08f, true);
        pen.DrawPolyline(bolt, new Color(Core, alpha), Mathf.Max(1.5f, unit * 0.03f), true);
    }

    /// <summary>A lightning flicker: bright, a dim gap, bright again, then fading out.</summary>
    static float Flicker(float t) => t switch
    {
        < 0.14f => 1f,
        < 0.22f => 0.2f,
        < 0.36f => 0.9f,
        _ => Mathf.Max(0f, 1f - (t - 0.36f) / 0.3f),
    };

    public override void Under(Flourish on, CanvasItem pen)
    {
        // Only Cut and Win draw a glow here; a loss leaves this layer empty.
        switch (on.Moment)
        {
            case Moment.Cut:
                Brush.Glow(pen, on.At, on.Unit * 1.8f * on.Big,
                    new Color(Sky, 0.8f * (1f - Brush.Span(on.T, 0f, 0.4f))));
                break;
            case Moment.Win:
                // The win glow is sized from the card itself: 1.6 times its width and 1.3 times
                // its height.
                Brush.Glow(pen, on.At, on.Card.Size * new Vector2(1.6f, 1.3f) * on.Big,
                    new Color(Sky, 0.7f * Brush.Stay(on.T, 0.12f, 0.25f)));
                break;
        }
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        var unit = on.Unit;
        var t = on.T;
        switch (on.Moment)
        {
            case Moment.Cut:
            {
                // One stroke from above down onto the card: it is struck where it sits.
                var to = new Vector2(on.At.X, on.Card.Position.Y + on.Card.Size.Y * 0.06f);
                // The upper end sits 0.2 unit above y = 0, shifted sideways by _from, and the
                // lower end sits just inside the card's top edge.
                var from = new Vector2(on.At.X + _from * unit, -unit * 0.2f);
                // The jags switch at t 0.22, when Flicker's dim gap ends, so the second flash
                // falls as a new bolt.
                Strike(pen, from, to, t < 0.22f ? _first : _second, unit * on.Big, Flicker(t), t);
                var flash = Brush.Span(t, 0.1f, 1f);
                // The ring grows from 0.6 to 1.8 units, and its width shrinks toward a 1.5 pixel
                // floor while its colour fades.
                Brush.Ring(pen, on.At, Mathf.Lerp(0.6f, 1.8f, Brush.Out(flash)) * unit * on.Big,
                    unit * 0.05f * (1f - flash) + 1.5f,
                    new Color(Sky, 0.9f * (1f - flash)), new Color(Deep, 0.6f));
                foreach (var (angle, reach) in _sparks)
                {
                    var outward = Vector2.FromAngle(angle);
                    // Each spark flies out from 0.6 unit to 0.6 + reach units, and its tail
                    // shrinks to nothing as flash reaches 1.
                    var point = on.At + outward * (0.6f + reach * Brush.Out(flash)) * unit * on.Big;
                    Brush.Spark(pen, point - outward * unit * 0.22f * (1f - flash), point,
                        unit * 0.05f, new Color(Core, 1f - flash), new Color(Deep, 0.8f));
                }
                break;
            }
            case Moment.Win:
            {
                var strength = Brush.Stay(t, 0.12f, 0.25f);
                var strikes = on.Many(6);
                // Sixteen steps a second: the shape of each streak and its painted frame change on
                // this beat, not on every frame.
                var stamp = Mathf.Floor(on.Seconds * 16f);
                for (var i = 0; i < strikes; i++)
                {
                    // Streaks advance along Brush.Around by 0.55 a second and sit 1/strikes apart;
                    // with 6 strikes, streak 2 runs 0.333 ahead of streak 0.
                    var span = on.Seconds * 0.55f + (float)i / strikes;
                    (var from, var outward) = Brush.Around(on.Card, span);
                    var to = Brush.Around(on.Card, span + 0.07f).At;

                    var art = on.Art;
                    if (art is not null)
                    {
                        // Painted bolts running along the card's edge, pushed a little outward.
                        var through = Brush.Around(on.Card, span + 0.14f).At;
                        var height = (through - from).Length() * 0.36f * on.Big;
                        // The painted bolt is pushed outward by 0.42 of its height so that it
                        // rides outside the edge.
                        var downward = outward * height * 0.42f;
                        // Adding i to the step gives neighbouring streaks different frames out of
                        // 4.
                        Brush.Across(pen, art[Mathf.PosMod(i + (int)stamp, 4)], from + downward, through + downward, height, strength);
                        continue;
                    }

                    // The midpoint bows outward by 0.06 unit plus 0.16 unit times Brush.Chance for
                    // this streak and step.
                    var mid = from.Lerp(to, 0.5f) + outward * unit * (0.06f + 0.16f * Brush.Chance(i, stamp)) * on.Big;
                    var fork = from.Lerp(mid, 0.5f) + outward * unit * 0.05f * (Brush.Chance(i + 9, stamp) - 0.5f);
                    Vector2[] streak = { from, fork, mid, to };
                    pen.DrawPolyline(streak, new Color(Deep, 0.6f * strength), unit * 0.11f, true);
                    pen.DrawPolyline(streak, new Color(Sky, 0.95f * strength), unit * 0.06f, true);
                    pen.DrawPolyline(streak, new Color(Core, strength), Mathf.Max(1.5f, unit * 0.022f), true);
                }
                break;
            }
            case Moment.Loss:
            {
                // The strike leaves the edge of where the card came from and runs to the card.
                var deck = on.From.GetCenter();
                var toward = (on.At - deck).Normalized();
                // The bolt starts at half the source's width out from its centre and stops 0.42
                // card widths before the card's centre.
                var from = deck + toward * on.From.Size.X * 0.5f;
                var to = on.At - toward * on.Card.Size.X * 0.42f;
                Strike(pen, from, to, t < 0.22f ? _first : _second, unit * on.Big * 0.8f, Flicker(t), t);
                break;
            }
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss) return;
        // The card flashes white, then is left with a dark scorch where it was struck.
        var flash = Flicker(on.T) * (1f - Brush.Span(on.T, 0f, 0.4f));
        pen.DrawRect(on.Face, new Color(1f, 1f, 1f, 0.85f * flash), true);

        var left = Brush.Span(on.T, 0.15f, 0.3f) * on.Fades(0.78f);
        var hit = on.Face.Size * new Vector2(0.5f, 0.56f);
        // A scorch where the strike fell: painted frames when there are any.
        var art = on.Art;
        if (art is not null)
        {
            // With Lingers, the scorch holds on frame 2 past t 0.72 instead of moving on to frame
            // 3.
            var stage = on.T < 0.16f ? 0 : on.T < 0.4f ? 1 : (on.T < 0.72f || on.Lingers) ? 2 : 3;
            Brush.Picture(pen, art[stage], hit, on.Unit * 0.95f, 0f, on.Fades(0.82f));
            return;
        }
        Brush.Glow(pen, hit, on.Unit * 0.6f, new Color(0.05f, 0.05f, 0.08f, 0.8f * left));
        // Without painted frames, a dark glow and a seven-pointed star mark the point at half the
        // face width and 0.56 of its height.
        Brush.Star(pen, hit, on.Unit * 0.36f, on.Unit * 0.1f, 7, 0.4f, new Color(0.05f, 0.05f, 0.08f, 0.9f * left));
    }
}

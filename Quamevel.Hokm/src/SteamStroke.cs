/*
 * Draws the steam flourish: puffs on Cut, a steaming tea cup on Win, and on Loss puffs thrown from
 * on.From onto the card, followed by a fogged face with running drops. Lay seeds the drop and blot
 * tables once per flourish, so Mark's fallback drawing stays the same from frame to frame;
 * positions are stored as fractions of the face size. Crossed is the T from which the Loss wisps,
 * the drop runs and the face art frames start, and it is also the smallest blot size. Puff and
 * Wisps are the shapes drawn when no art frames exist.
 */
using System;
using Godot;

namespace Quamevel.Hokm;

public sealed class SteamStroke : Stroke
{
    const float Crossed = 0.4f;

    static readonly Color Shade = new Color(0.3f, 0.27f, 0.24f, 1f);
    static readonly Color Drop = new Color("cfe6f2");

    /// <summary>
    /// Random tables filled by Lay; they stay empty until then, so Mark draws no drops or blots
    /// before Lay runs.
    /// </summary>
    private (Vector2 At, float Fall, float Size)[] _drops = Array.Empty<(Vector2, float, float)>();
    private (Vector2 At, float Size, float Phase)[] _blots = Array.Empty<(Vector2, float, float)>();

    public override string Name => "steam";

    public override bool Has(Moment moment) => true;

    /// <summary>
    /// Loss runs for 1.1; every other moment keeps the base duration.
    /// </summary>
    public override float Lasts(Moment moment) => moment != Moment.Loss ? base.Lasts(moment) : 1.1f;

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        _drops = new (Vector2, float, float)[on.Many(7)];
        for (int i = 0; i < _drops.Length; i++)
        {
            // Drop x positions are jittered around evenly spaced slots. With 7 drops, slot 3 lands
            // at (3.5 ± 0.3)/7, between 0.457 and 0.543 of the width. y is the start height, and
            // Fall scales how far the drop runs.
            _drops[i] = (new Vector2((i + 0.5f + dice.RandfRange(-0.3f, 0.3f)) / _drops.Length, dice.RandfRange(0.22f, 0.6f)), dice.RandfRange(0.5f, 1f), dice.RandfRange(0.03f, 0.05f));
        }

        _blots = new (Vector2, float, float)[5];
        for (int i = 0; i < _blots.Length; i++)
        {
            // Blot radius is Crossed to 0.7 units. The random phase keeps the blots from drifting
            // in step.
            _blots[i] = (new Vector2(dice.RandfRange(0.15f, 0.85f), dice.RandfRange(0.15f, 0.85f)), dice.RandfRange(Crossed, 0.7f), dice.Randf() * Mathf.Tau);
        }
    }

    private static void Puff(CanvasItem pen, Vector2 at, float radius, float alpha)
    {
        // A 12% larger, darker glow at half alpha, offset slightly down, shades the white glow
        // drawn over it.
        Brush.Glow(pen, at + new Vector2(0f, radius * 0.1f), radius * 1.12f, new Color(Shade, 0.5f * alpha));
        Brush.Glow(pen, at, radius, new Color(1f, 1f, 1f, alpha));
    }

    private static void Wisps(Flourish on, CanvasItem pen, Vector2 from, float across, float alpha)
    {
        if (alpha <= 0.01f)
        {
            return;
        }

        float size = on.Unit * on.Big;
        for (int i = 0; i < 3; i++)
        {
            // Each of the three wisps rises on a cycle of 1/0.7 ≈ 1.43 s, offset by a third.
            // sin(rise·π) is zero at both ends, which hides the wrap from 1 back to 0.
            float rise = Mathf.PosMod(on.Seconds * 0.7f + i / 3f, 1f);
            Vector2 foot = from + new Vector2((i - 1) * across, -rise * size * 0.32f);
            Vector2[] line = new Vector2[7];
            for (int j = 0; j < line.Length; j++)
            {
                // Seven points climb 0.055·size apart and wave sideways on a time-driven sine.
                line[j] = foot + new Vector2(Mathf.Sin(j * 0.9f + on.Seconds * 3f + i) * size * 0.045f, -j * size * 0.055f);
            }

            float fade = alpha * Mathf.Sin(rise * Mathf.Pi);
            // A wide dark stroke under a thinner white one gives the wisp an outline.
            pen.DrawPolyline(line, new Color(Shade, 0.22f * fade), size * 0.07f, true);
            pen.DrawPolyline(line, new Color(1f, 1f, 1f, 0.85f * fade), size * 0.035f, true);
        }
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        float unit = on.Unit;
        float T = on.T;

        switch (on.Moment)
        {
            case Moment.Cut:
            {
                int count = on.Many(5);
                foreach (float side in new[] {-1f, 1f})
                {
                    for (int i = 0; i < count; i++)
                    {
                        // Puff i on each side runs over T from 0.08i to 0.08i + 0.6; puff 2, for
                        // example, spans 0.16 to 0.76. Outside its window a puff is skipped.
                        float s = Brush.Span(T, i * 0.08f, i * 0.08f + 0.6f);
                        if (s <= 0f || s >= 1f)
                        {
                            continue;
                        }

                        // Puffs start 45% of the card width out from on.At and drift further out
                        // and upward as s grows.
                        Vector2 at = on.At + new Vector2(side * (on.Card.Size.X * 0.45f + unit * 1.1f * Brush.Out(s) * on.Big), on.Card.Size.Y * 0.3f - s * unit * 0.35f);
                        Texture2D[] art = on.Art;
                        if (art != null)
                        {
                            Brush.Picture(pen, art[Brush.Course(s)], at, unit * (0.5f + 0.8f * s) * on.Big, 0f, 1f - s * s);
                        }
                        else
                        {
                            Puff(pen, at, unit * (0.2f + 0.34f * s) * on.Big, 1f - s);
                        }
                    }
                }
                return;
            }

            case Moment.Win:
            {
                float stay = Brush.Stay(T, 0.12f, 0.2f);
                float across = unit * 0.72f * on.BigSign;
                Vector2 crest = on.Crest(across);
                Texture2D[] art = on.Art;
                if (art != null)
                {
                    // The art stands on a foot half its size below the crest.
                    Vector2 foot = crest + new Vector2(0f, across * 0.5f);
                    Brush.Standing(pen, art[Brush.Loop(on.Seconds, 7f, 0)], foot, Vector2.Up, across * 2.2f * Brush.Pop(Brush.Span(T, 0f, 0.3f)), stay);
                    return;
                }

                // Without art, the cup's size combines the pop-in with the square root of stay.
                float size = across * Brush.Pop(Brush.Span(T, 0f, 0.3f)) * Mathf.Sqrt(stay);
                if (stay > 0.01f)
                {
                    Tray.DrawThing(pen, "tea", crest, size);
                }

                // Wisps rise from 0.42·size above the crest and fade in over T 0.15–0.35.
                Wisps(on, pen, crest - new Vector2(0f, size * 0.42f), unit * 0.1f * on.Big, stay * Brush.Span(T, 0.15f, 0.35f));
                return;
            }

            case Moment.Loss:
            {
                Vector2 from = on.From.GetCenter();
                int count = on.Many(5);
                // Loss reuses the Cut steam frames.
                Texture2D[] frames = FlourishArt.Of("steam", Moment.Cut);
                for (int i = 0; i < count; i++)
                {
                    // Puffs leave 0.05 apart and each takes 0.32 of T; with five puffs, the last
                    // spans 0.2 to 0.52.
                    float s = Brush.Span(T, i * 0.05f, i * 0.05f + 0.32000002f);
                    if (s <= 0f || s >= 1f)
                    {
                        continue;
                    }

                    // The Bell term arcs each puff upward on its way from on.From to the card.
                    Vector2 at = from.Lerp(on.At, Brush.Out(s)) - new Vector2(0f, Brush.Bell(s) * unit * 0.3f * on.Big);
                    float alpha = 1f - 0.6f * s * s;
                    if (frames != null)
                    {
                        Brush.Picture(pen, frames[Brush.Course(s)], at, unit * (0.45f + 0.35f * s) * on.Big, 0f, alpha);
                    }
                    else
                    {
                        Puff(pen, at, unit * (0.18f + 0.12f * s) * on.Big, 0.9f * alpha);
                    }
                }

                // A lingering flourish ramps its wisps to 0.7 from Crossed and holds them;
                // otherwise Brush.Stay shapes them from Crossed.
                float wisps = on.Lingers ? 0.7f * Brush.Span(T, Crossed, 0.6f) : Brush.Stay(T, Crossed, 0.3f);
                Wisps(on, pen, new Vector2(on.At.X, on.Card.Position.Y + unit * 0.04f), unit * 0.2f, wisps);
                return;
            }
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss)
        {
            return;
        }

        Vector2 size = on.Face.Size;
        // alpha is the smaller of a ramp over T 0.28–0.5 and on.Fades(0.68).
        float alpha = Mathf.Min(Brush.Span(on.T, 0.28f, 0.5f), on.Fades(0.68f));
        if (alpha <= 0f)
        {
            return;
        }

        Texture2D[] art = on.Art;
        if (art != null)
        {
            Brush.Over(pen, art[Brush.Course(Brush.Span(on.T, Crossed, 0.9f))], on.Face, 0.68f * alpha);
            return;
        }

        // Fallback: a pale translucent wash over the face, drifting blots, then drops running
        // down.
        pen.DrawRect(on.Face, new Color(0.92f, 0.95f, 0.97f, 0.58f * alpha), true, -1f, false);
        foreach ((Vector2 at, float blot, float phase) in _blots)
        {
            Vector2 drift = new Vector2(Mathf.Sin(on.Seconds * 1.6f + phase), Mathf.Cos(on.Seconds * 1.3f + phase)) * on.Unit * 0.05f;
            Brush.Glow(pen, size * at + drift, on.Unit * blot, new Color(1f, 1f, 1f, 0.42f * alpha));
        }

        float run = Brush.Span(on.T, Crossed, 1f);
        foreach ((Vector2 at, float fall, float drop) in _drops)
        {
            Vector2 top = size * at;
            // Run length grows with the square of run, so the drops start slowly. At run 0.5 and
            // fall 1 on a 200-high face, the bead sits 0.25·1·200·0.45 = 22.5 below its start.
            float length = run * run * fall * size.Y * 0.45f;
            Vector2 bead = top + new Vector2(0f, length);
            pen.DrawLine(top, bead, new Color(1f, 1f, 1f, 0.35f * alpha), Mathf.Max(1f, on.Unit * drop * 0.6f), true);
            pen.DrawCircle(bead, on.Unit * drop, new Color(Drop, 0.9f * alpha), true, -1f, true);
            // A small highlight, 0.3 of the bead radius, sits up and left of the bead's center.
            pen.DrawCircle(bead - new Vector2(on.Unit * drop * 0.3f, on.Unit * drop * 0.3f), on.Unit * drop * 0.3f, new Color(1f, 1f, 1f, 0.9f * alpha), true, -1f, true);
        }
    }

    public SteamStroke() {}
}

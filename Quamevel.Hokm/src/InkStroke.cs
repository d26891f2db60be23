/*
 * On a loss only, an ink stroke flies from the voyage start to the card's upper right. It then
 * drags down to the lower left, crossing the card out, and lifts away. Meanwhile Mark fades the
 * ink picture onto the face.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class InkStroke : Stroke
{
    private const float Flies = 0.28f;
    private const float Writes = 0.72f;

    private static readonly Vector2 Blot = new(0.82f, 0.1f);
    private static readonly Vector2 Tail = new(0.18f, 0.9f);

    public override string Name => "ink";

    public override bool Has(Moment moment) => moment == Moment.Loss;

    public override float Lasts(Moment moment) => 1.2f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || FlourishArt.Of("ink", Moment.Win) is not { } arts)
        {
            return;
        }

        var height = on.Unit * 1.1f;
        var toward = on.Card.Position + on.Card.Size * Blot;
        var from = on.Card.Position + on.Card.Size * Tail;
        var art = arts[Brush.Loop(on.Seconds, 6f, 0)];
        // The thickness keeps the frame's aspect ratio for the chosen length. The Max keeps a
        // zero-width frame from dividing by zero.
        var thick = height * art.GetHeight() / Mathf.Max(art.GetWidth(), 1);

        // It arrives tail first, then writes itself across the card as if
        // the card were being crossed out — and comes away clean.
        Vector2 at;
        Vector2 lean;
        var visible = 1f;
        if (on.T < Flies)
        {
            var spend = on.T / Flies;
            var entry = Voyage.Start(on);
            // Smoothstep easing: at spend 0.5 the stroke is halfway. It is fully visible once
            // spend reaches 0.2, which is T 0.056.
            at = entry.Lerp(toward, spend * spend * (3f - 2f * spend));
            // Falls back to straight down when the start and target are within one unit, since a
            // near-zero vector has no usable direction.
            lean = (toward - entry).LengthSquared() > 1f ? (toward - entry).Normalized() : Vector2.Down;
            visible = Mathf.Min(1f, spend * 5f);
        }
        else
        {
            var write = Brush.Span(on.T, Flies, Writes);
            var shake = new Vector2(-on.Card.Size.X * 0.12f, 0f) * Brush.Bell(write);
            // After Writes, the stroke slides right and up by half a unit until T 0.87, and it
            // fades out between T 0.77 and 0.9.
            at = toward.Lerp(from, write) + shake - new Vector2(-1f, 1f) * on.Unit * 0.5f * Brush.Span(on.T, Writes, 0.87f);
            lean = new Vector2(-0.55f, 0.85f).Normalized();
            visible = 1f - Brush.Span(on.T, 0.77f, 0.9f);
        }

        Brush.Across(pen, art, at - lean * height, at, thick * Voyage.Over(lean), visible);
    }

    public override void Mark(Flourish on, Godot.CanvasItem pen)
    {
        // Mark starts at 0.252, which is 0.9 × Flies, just before the stroke reaches the card.
        if (on.Moment != Moment.Loss || on.T < 0.252f || on.Art is not { } arts)
        {
            return;
        }

        Brush.Over(pen, arts[Brush.Course(Brush.Span(on.T, 0.252f, Writes))], on.Face, on.Fades(0.9f));
    }
}

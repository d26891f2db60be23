/*
 * On a loss only, a wave rolls along the voyage path during the first 0.4 of T. It then swells by
 * up to a quarter and fades out by T 0.55. Mark lays the wave picture over the face from T 0.36.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class WaveStroke : Stroke
{
    private const float Rolls = 0.4f;

    public override string Name => "wave";

    public override bool Has(Moment moment) => moment == Moment.Loss;

    public override float Lasts(Moment moment) => 1.1f;

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || FlourishArt.Of("wave", Moment.Win) is not { } arts)
        {
            return;
        }

        var crests = Brush.Span(on.T, 0f, Rolls);
        var bury = Brush.Span(on.T, Rolls, 0.55f);
        // The wave fades in over T 0 to 0.06 and fades out while it buries. Nothing is drawn at
        // either end, where the result is zero.
        var visible = Mathf.Min(Brush.Span(on.T, 0f, 0.06f), 1f - bury);
        if (visible <= 0f)
        {
            return;
        }

        var over = new Vector2(Voyage.Over(Voyage.Way(on)), 0f);
        var at = Voyage.At(on, crests);
        var art = arts[Brush.Loop(on.Seconds, 9f, 0)];
        // Big is capped at 1.3, so large cards don't get an oversized wave.
        var height = on.Unit * 1.5f * Mathf.Min(on.Big, 1.3f) * (1f + 0.25f * bury);
        var thick = height * art.GetHeight() / Mathf.Max(art.GetWidth(), 1);
        Brush.Across(pen, art, at - over * height / 2f, at + over * height / 2f, thick * over.X, visible);
    }

    public override void Mark(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < 0.36f || on.Art is not { } arts)
        {
            return;
        }

        Brush.Over(pen, arts[Brush.Course(Brush.Span(on.T, 0.36f, 0.75f))], on.Face, 0.68f * on.Fades(0.9f));
    }
}

using Godot;

namespace Quamevel.Hokm;

/// <summary>The sun. For the winner it's lit and shines over the card for a good while after.</summary>
/// <remarks>It glows and turns over the card it was played on. Over the loser's card it leaves a
/// darkened mark instead.</remarks>
public sealed class SunStroke : Stroke
{
    private const float Darkens = 0.1f;
    public override string Name => "sun";
    /// <summary>
    /// A win lasts 1.3 so the sun can linger; a loss lasts 1.
    /// </summary>
    public override float Lasts(Moment moment) => moment == Moment.Win ? 1.3f : 1;
    public override void Under(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Win || on.Friend || FlourishArt.Of("sun", Moment.Win) is not { } set)
        {
            return;
        }

        // Swells to full size quickly, then turns slowly while it stays.
        var size = on.Unit * 2.2f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0, 0.25f));
        // Stay fades in over 0.08 and holds, so the sun remains visible for the rest of the
        // stroke.
        Brush.Picture(pen, set[Brush.Loop(on.Seconds, 6, 0)], on.At, size, on.Seconds * 0.35f, Brush.Stay(on.T, 0.08f, 0.25f));
    }
    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Darkens || on.Art is not { } set)
        {
            return;
        }

        // Capped at 0.76 alpha so the card's face shows through the darkening.
        Brush.Over(pen, set[Brush.Course(Brush.Span(on.T, Darkens, 0.6f))], on.Face, 0.76f * on.Fades(0.9f));
    }
}

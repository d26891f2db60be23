/*
 * Draws the "frost" flourish from one art set. On a win, frost grows upward above the card's
 * crest. On a loss, three frost shapes sprout along the voyage path, and then Mark spreads a
 * frosted picture over the face from T 0.36.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class FrostStroke : Stroke
{
    private const float Creeps = 0.4f;

    public override string Name => "frost";

    public override float Lasts(Moment moment) => moment == Moment.Loss ? 1.1f : 1.15f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        var arts = FlourishArt.Of("frost", Moment.Win);
        if (arts is null)
        {
            return;
        }

        if (on.Moment == Moment.Win)
        {
            var size = on.Unit * 0.7f * on.BigSign;
            var at = on.Crest(size) + new Vector2(0f, size * 0.5f);
            Brush.Standing(pen, arts[Brush.Course(Brush.Span(on.T, 0f, 0.45f))], at, Vector2.Up, size, Brush.Stay(on.T, 0.05f, 0.25f));
            return;
        }

        if (on.Moment != Moment.Loss)
        {
            return;
        }

        // All loss shapes fade together between T 0.55 and 0.75.
        var faded = 1f - Brush.Span(on.T, 0.55f, 0.75f);
        for (var step = 0; step < 3; step++)
        {
            // The shapes sit at 0.25, 0.5 and 0.75 of the voyage. Each starts growing at point ×
            // 0.36 of T (0.09, 0.18, 0.27) and grows over 0.15, so the frost creeps along the path
            // in order.
            var point = (step + 1) / 4f;
            var grow = Brush.Span(on.T, point * Creeps * 0.9f, point * Creeps * 0.9f + 0.15f);
            if (grow <= 0f)
            {
                continue;
            }

            Brush.Standing(pen, arts[Brush.Course(grow * 0.99f)], Voyage.At(on, point), Vector2.Up, on.Unit * 0.35f * on.BigSign, faded);
        }
    }

    public override void Mark(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < 0.36f || on.Art is not { } arts)
        {
            return;
        }

        Brush.Over(pen, arts[Brush.Course(Brush.Span(on.T, 0.36f, 0.75f))], on.Face, 0.62f * on.Fades(0.9f));
    }
}

using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The illuminator's gold: on a cut the gold is laid on round the card frame by frame, on a win it
/// glows over the card for a while, and over the cards it beats it leaves a gilded wash.
/// </summary>
public sealed class GoldStroke : Stroke
{
    public override string Name => "gold";

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Art is not { } art) return;
        switch (on.Moment)
        {
            case Moment.Cut:
                // The gold is laid on once through its frames.
                float laid = on.Unit * 1.15f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.2f));
                Brush.Picture(pen, art[Brush.Course(Brush.Span(on.T, 0.05f, 0.85f))], on.At, laid, 0f, on.Fades(0.85f));
                break;
            case Moment.Win:
                // The glow loops on wall time and stays over the card.
                float glow = on.Unit * 1.3f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f)], on.At, glow, 0f, Brush.Stay(on.T, 0.08f, 0.25f));
                break;
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only the beaten cards are gilded over.
        if (on.Moment != Moment.Loss || on.Art == null) return;
        Brush.Over(pen, on.Art[Brush.Course(Brush.Span(on.T, 0.05f, 0.6f))], on.Face, 0.7f * on.Fades(0.9f));
    }
}

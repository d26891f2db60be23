using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The spider's web: on a cut it is spun out over the card frame by frame, on a win it hangs in
/// the card's upper corner, and it lies over the face of the cards it beats.
/// </summary>
public sealed class WebStroke : Stroke
{
    public override string Name => "web";

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Art is not { } art) return;
        switch (on.Moment)
        {
            case Moment.Cut:
                // The web is spun once through its frames while it grows to cover the card.
                float spun = on.Unit * 1.2f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.3f));
                Brush.Picture(pen, art[Brush.Course(Brush.Span(on.T, 0f, 0.8f))], on.At, spun, 0f, on.Fades(0.85f));
                break;
            case Moment.Win:
                // Hung in the upper corner, stirring on wall time.
                float hung = on.Unit * 0.8f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Vector2 corner = on.At + new Vector2(on.Unit * 0.36f, -on.Unit * 0.5f);
                Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f)], corner, hung, 0f, Brush.Stay(on.T, 0.08f, 0.25f));
                break;
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only the beaten cards are caught in the web.
        if (on.Moment != Moment.Loss || on.Art == null) return;
        Brush.Over(pen, on.Art[Brush.Course(Brush.Span(on.T, 0.05f, 0.6f))], on.Face, 0.85f * on.Fades(0.9f));
    }
}

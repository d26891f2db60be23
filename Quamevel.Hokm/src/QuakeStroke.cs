using Godot;

namespace Quamevel.Hokm;

/// <summary>An earthquake. Cracks open under the card.</summary>
/// <remarks>Over the winner's own card it grows from the middle and breaks apart, and over the
/// loser's it cracks and then cracks again as it settles.</remarks>
public sealed class QuakeStroke : Stroke
{
    private const float Cracks = 0.12f;
    /// <summary>
    /// Spread is not read by the code shown here.
    /// </summary>
    private static readonly Rect2 Spread = new(0.13f, 0.06f, 0.62f, 0.8f);
    public override string Name => "quake";
    public override float Lasts(Moment moment) => 1;
    public override void Under(Flourish on, CanvasItem pen)
    {
        if (FlourishArt.Of("quake", Moment.Win) is not { } cracks)
        {
            return;
        }

        // Growing from the middle as it breaks apart, for the winner.
        if (on.Moment == Moment.Win)
        {
            var grow = Brush.Span(on.T, 0, 0.7f);
            var width = Mathf.Lerp(1.3f, 2.8f, Brush.Out(grow)) * on.Unit * on.Big;
            // The frame index is scaled by 0.99 so Course stays below the last frame's upper end
            // when grow reaches 1.
            Brush.Picture(pen, cracks[Brush.Course(grow * 0.99f)], on.At, width, 0, 1 - Brush.Span(on.T, 0.5f, 0.8f));
            return;
        }

        // Cracking open under the loser's card once the first crack has come.
        if (on.Moment != Moment.Loss || on.T < Cracks)
        {
            return;
        }

        var wave = Brush.Span(on.T, Cracks, 0.72f);
        // The loser's crack starts smaller, 1 to 1.9 Unit, and stays at most 0.8 opaque.
        Brush.Picture(pen, cracks[Brush.Course(wave * 0.99f)], on.At, Mathf.Lerp(1, 1.9f, Brush.Out(wave)) * on.Unit * on.Big, 0, 0.8f * (1 - Brush.Span(on.T, 0.52f, 0.82f)));
    }
}

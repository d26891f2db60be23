/*
 * On a loss only, plants a looping flag at 38% across and 72% down the card. It pops up between T
 * 0.1 and 0.4 and sways gently. On a win nothing is drawn.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class FlagStroke : Stroke
{
    private const float Stick = 0.08f;

    public override string Name => "flag";

    public override bool Has(Moment moment) => moment == Moment.Loss;

    public override float Lasts(Moment moment) => 0.9f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.Art is not { } arts)
        {
            return;
        }

        var size = on.Unit * 1.05f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0.1f, 0.4f));
        var at = on.Card.Position + new Vector2(on.Card.Size.X * 0.38f, on.Card.Size.Y * 0.72f);
        Brush.Planted(pen, arts[Brush.Loop(on.Seconds, 6f, 0)], at, size, 0.04f * Mathf.Sin(on.Seconds * 2f), false, Stick, on.Fades(0.95f));
    }
}

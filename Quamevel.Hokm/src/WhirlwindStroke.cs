/*
 * On a loss only, a whirlwind travels the voyage path with a sideways wobble until T 0.42. It then
 * circles the card once by T 0.64, and it fades and shrinks by T 0.78. Mark lays its picture over
 * the face from T 0.42.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class WhirlwindStroke : Stroke
{
    private const float Crosses = 0.42f;
    private const float Circles = 0.64f;

    public override string Name => "whirlwind";

    public override bool Has(Moment moment) => moment == Moment.Loss;

    public override float Lasts(Moment moment) => 1.2f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || FlourishArt.Of("whirlwind", Moment.Win) is not { } arts)
        {
            return;
        }

        var time = on.T;
        var height = on.Unit * 0.95f * Mathf.Min(on.Big, 1.3f);
        var over = Voyage.Way(on);
        var aside = new Vector2(-over.Y, over.X);

        // Up, across, and round — one line of travel, then we circle the card.
        Vector2 at;
        if (time < Crosses)
        {
            var point = time / Crosses;
            // The wobble runs through one full sine period over the trip and reaches up to 0.3
            // unit on either side of the path.
            at = Voyage.At(on, point) + aside * Mathf.Sin(point * Mathf.Tau) * on.Unit * 0.3f;
        }
        else
        {
            var point = Brush.Span(time, Crosses, Circles);
            // Starting at π/2 puts the whirlwind at the bottom of an ellipse 0.45 card width by
            // 0.3 card height, centred 0.2 card height below on.At.
            var round = Mathf.Tau * point + Mathf.Pi / 2f;
            at = on.At + new Vector2(Mathf.Cos(round) * on.Card.Size.X * 0.45f, Mathf.Sin(round) * on.Card.Size.Y * 0.3f + on.Card.Size.Y * 0.2f);
        }

        var fade = Mathf.Min(Brush.Span(time, 0f, 0.1f), 1f - Brush.Span(time, Circles, 0.78f));
        // Size grows from 30% to full height over T 0 to 0.12, then shrinks to 51% (0.3 + 0.7 ×
        // 0.3) by T 0.78.
        var size = height * Mathf.Lerp(0.3f, 1f, Mathf.Min(Brush.Span(time, 0f, 0.12f), 1f - 0.7f * Brush.Span(time, Circles, 0.78f)));
        Brush.Standing(pen, arts[Brush.Loop(on.Seconds, 12f, 0)], at, Vector2.Up, size, fade);
    }

    public override void Mark(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Crosses || on.Art is not { } arts)
        {
            return;
        }

        Brush.Over(pen, arts[Brush.Course(Brush.Span(on.T, Crosses, 0.76f))], on.Face, 0.85f * on.Fades(0.9f));
    }
}

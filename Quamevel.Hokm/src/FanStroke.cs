/*
 * Draws the "fan" flourish. On a win, a looping fan waves at the card's right edge. On a loss,
 * pieces taken from on.Art settle one after another over the card face, and one more lands near
 * the top edge. The win branch looks up its own art set, while the loss branch draws from on.Art.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class FanStroke : Stroke
{
    // Where each piece settles, against your card: across it and down.
    private static readonly (float H, float V, float Size, float Rolled)[] Beads =
    {
        (0.30f, 0.12f, 0.45f, 0.30f),
        (0.55f, 0.28f, 0.38f, 0.40f),
        (0.20f, 0.45f, 0.42f, 0.48f),
        (0.62f, 0.55f, 0.35f, 0.56f),
        (0.38f, 0.70f, 0.40f, 0.64f),
    };

    public override string Name => "fan";

    public override bool Befriends => true;

    public override float Lasts(Moment moment) => moment == Moment.Win ? 1.3f : 0.9f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment == Moment.Win)
        {
            if (FlourishArt.Of("fan", Moment.Win) is not { } arts)
            {
                return;
            }

            var size = on.Unit * 0.9f * on.BigSign;
            var center = new Vector2(on.Card.End.X + on.Unit * 0.12f, on.Card.Position.Y + size * 0.75f);
            var angle = -0.35f + 0.28f * Mathf.Sin(on.Seconds * 7f);
            var grow = Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
            Brush.Planted(pen, arts[Brush.Loop(on.Seconds, 8f, 0)], center, size * grow, angle, false, 0.5f, Brush.Stay(on.T, 0.1f, 0.2f));
            return;
        }

        if (on.Moment != Moment.Loss || on.Art is not { } spent)
        {
            return;
        }

        var unit = on.Unit * 0.6f;
        var faded = on.Fades(0.9f);
        foreach (var (h, v, scale, rolled) in Beads)
        {
            // Each bead falls over 0.25 of T from its Rolled start, so the five land between T
            // 0.30 and 0.89. Beads whose fall has not begun are skipped.
            var fall = Brush.Span(on.T, rolled, rolled + 0.25f);
            if (fall <= 0f)
            {
                continue;
            }

            var at = on.Card.Position + on.Card.Size * new Vector2(h, v);
            // The sway phase is offset by the bead's horizontal spot, so neighbouring beads don't
            // swing in step.
            Brush.Hanging(pen, spent[Brush.Course(fall * 0.99f)], at, unit * scale, 0.04f * Mathf.Sin(on.Seconds * 7f + h * 9f), faded);
        }

        // And one last piece near the card's top edge.
        var seat = on.Card.Position + new Vector2(on.Card.Size.X * 0.8f, on.Card.Size.Y * 0.04f);
        // The top-edge piece steps through its frames over T 0.15 to 0.65, ahead of most beads.
        var slam = Brush.Course(Brush.Span(on.T, 0.15f, 0.65f));
        Brush.Hanging(pen, spent[slam], seat, unit, 0.05f * Mathf.Sin(on.Seconds * 9f), faded);
    }
}

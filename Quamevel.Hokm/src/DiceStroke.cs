using Godot;

namespace Quamevel.Hokm;

/// <summary>Two dice. Tumbles across to the opener's card and lands there.</summary>
/// <remarks>Two dice leaving their own card one after another, turning as they go, arcing
/// the distance between them and then laying where they landed. One after the other instead of
/// together, because two of the same art travelling the same arc read as one die.</remarks>
public sealed class DiceStroke : Stroke
{
    private const float Rolls = 0.42f;
    private const float Shakes = 0.3f;
    public override string Name => "dice";
    public override bool Has(Moment moment) => moment == Moment.Loss;
    public override float Lasts(Moment moment) => 1.1f;
    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || FlourishArt.Of("dice", Moment.Win) is not { } dice)
        {
            return;
        }

        // The arc keeps to one side of the straight line between the two cards, each die on
        // its own side.
        on.Portrait();
        var way = Voyage.Way(on);
        var sideways = new Vector2(-way.Y, way.X);
        var size = on.Unit * 0.32f * Mathf.Min(on.Big, 1.3f);

        if (on.T >= Rolls)
        {
            // Both faces up on the card, quivering as they settle.
            Landed(on, pen, dice, size);
            return;
        }

        for (var i = 0; i < 2; i++)
        {
            // The second die leaves 0.05 later and so finishes 0.05 after Rolls; its last frames
            // fall past Rolls and are never drawn.
            var f = Brush.Span(on.T, i * 0.05f, i * 0.05f + Rolls);

            // Skips a die that has not left yet or has finished.
            if (f is <= 0 or >= 1)
            {
                continue;
            }

            // Each bounce's height falls away as it goes.
            var height = Mathf.Abs(Mathf.Sin(f * Mathf.Pi * 2)) * (1 - f * 0.5f) * on.Unit * 0.4f;
            var at = Voyage.At(on, f) + sideways * (i == 0 ? -0.2f : 0.2f) * on.Unit - new Vector2(0, height);
            // The dice spin in opposite directions, and the frame offset keeps their faces apart.
            Brush.Picture(pen, dice[Brush.Loop(on.Seconds, 14, i * 2)], at, size, (f * 6 + i) * (i == 0 ? 1 : -1), Mathf.Min(1, f * 8));
        }
    }

    /// <summary>Both faces rolled onto the card: the player's card shown flat (the game covers it while this moves) with two face-up dice over it.</summary>
    private static void Landed(Flourish on, CanvasItem pen, Texture2D[] art, float size)
    {
        var alpha = on.Fades(0.9f);

        // Below this alpha nothing is drawn, not even the held card.
        if (alpha <= 0.003f)
        {
            return;
        }

        // Quivering on landing, easing off as it settles.
        var shake = 1 - Brush.Span(on.T, Rolls, 0.72f);
        var by = new Vector2(Mathf.Sin(on.Seconds * 58), Mathf.Cos(on.Seconds * 47) * 0.6f) * on.Unit * 0.035f * shake;
        var portrait = on.Portrait();

        if (portrait is not null)
        {
            // Hold is called only while the portrait is drawn over its rectangle.
            on.Hold();
            // Its own rectangle rather than the Control: the Control is the table's size under the scale.
            Brush.Over(pen, portrait, new(on.Card.Position + by, on.Card.Size), alpha);
        }

        var pop = Brush.Pop(Brush.Span(on.T, Rolls, 0.54f));

        for (var i = 0; i < 2; i++)
        {
            var at = on.Card.Position + on.Card.Size * new Vector2(i == 0 ? 0.32f : 0.68f, 0.62f) + by;
            Brush.Picture(pen, art[0], at, size * 1.1f * pop, i == 0 ? -0.12f : 0.1f, alpha);
        }
    }
}

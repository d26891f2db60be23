using System.Linq;
using Godot;

namespace Quamevel.Hokm;

// Snakes rise from the edges of a card and strike toward the beaten cards.
//
// arts/snakes.png holds four tiles: rising, uncoiled, striking, and turned
// toward a beaten card. A paired winner's card, or the starting card of a
// loss's first turn, gets the snakes; a losing card gets its own art once
// the snakes have struck.
public sealed class SnakesStroke : Stroke
{
    private const float Strikes = 0.5f;
    private const float Struck = 0.66f;

    public override string Name => "snakes";

    public override float Lasts(Moment moment) { return 1.2f; }

    // It has no cut variant at all, so it never stretches.
    public override bool Stretches(Moment moment) { return false; }

    private static void Snakes(Flourish on, CanvasItem pen, Rect2 nest, Rect2[] beaten)
    {
        var tiles = FlourishArt.Of("snakes", Moment.Win);
        if (tiles == null) return;
        float t = on.T;
        float length = on.Unit * 1.3f * on.BigSign;
        // The snakes pop up over the first 0.14 and shrink in the last 0.16, down to 40 percent of
        // their size.
        float up = Brush.Pop(Brush.Span(t, 0f, 0.14f));
        float down = 1f - Brush.Span(t, 0.84f, 1f);
        float size = length * Mathf.Min(up, 1.1f) * Mathf.Lerp(0.4f, 1f, down);
        // Sizes under a pixel are skipped.
        if (size < 1f) return;

        // With no beaten card one snake rises on the right; with one, a snake
        // rises on that card's side; with more, one on each side aims at the
        // leftmost and rightmost beaten cards.
        float centre = nest.GetCenter().X;
        // Cards are sorted by their centre, so the first is the leftmost and the last the
        // rightmost.
        var sockets = (from card in beaten orderby card.GetCenter().X select card).ToList();
        var nips = sockets.Count switch
        {
            0 => new[] { (1f, (Rect2?)null) },
            1 => new[] { (sockets[0].GetCenter().X < centre - 1f ? -1f : 1f, (Rect2?)sockets[0]) },
            _ => new[] { (-1f, (Rect2?)sockets[0]), (1f, (Rect2?)sockets[sockets.Count - 1]) },
        };
        foreach (var (side, socket) in nips)
        {
            var mouth = new Vector2(
                side < 0f ? nest.Position.X + nest.Size.X * 0.14f : nest.End.X - nest.Size.X * 0.14f,
                nest.Position.Y + on.Unit * 0.06f);
            // Tiles run rising, uncoiled, striking, then turned toward the target until 0.74, and
            // back to uncoiled afterward or when there is no target.
            int tile = t < 0.14f ? 0 : t < 0.32f ? 1 : t < 0.5f ? 2 : t < 0.74f && socket != null ? 3 : 1;
            float aim = side * 0.08f * Mathf.Sin(on.Seconds * 4f + side);
            if (tile == 3 && socket is Rect2 beaten2)
            {
                var from = new Vector2(side, -0.35f).Normalized();
                var to = (beaten2.GetCenter() - mouth).Normalized();
                // The turn is clamped to 1.3 radians either way, so the head never twists around
                // behind the snake.
                aim = Mathf.Clamp(from.AngleTo(to), -1.3f, 1.3f);
                // The snake facing its target grows by a quarter; size keeps that growth for any
                // later snake in the loop.
                size *= 1.25f;
            }
            Brush.Planted(pen, tiles[tile], mouth, size, aim, side < 0f, 0.5f, down);
        }
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment == Moment.Win && on.Paired)
            Snakes(on, pen, on.Card, on.Beaten);

        // An unpaired loss gets the snakes on its starting card, once, on its
        // first turn.
        if (on.Moment == Moment.Loss && !on.Paired && on.Turn == 0)
            Snakes(on, pen, on.From, on.Beaten);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only a losing card gets the bite art, after the snakes have struck.
        if (on.Moment != Moment.Loss || on.T < Struck) return;
        var courses = on.Art;
        if (courses == null) return;
        // The bite art plays from 0.66 to 0.91 of the stroke.
        int frame = Brush.Course(Brush.Span(on.T, Struck, 0.91f));
        Brush.Picture(pen, courses[frame], Voyage.OnFace(on, 0.5f, 0.52f), on.Unit * 0.95f, 0f, on.Fades(0.9f));
    }
}

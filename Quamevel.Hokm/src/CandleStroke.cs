using Godot;

namespace Quamevel.Hokm;

/// <summary>A candle. The flame comes down off the table and lights, and the wax falls to dot the opener's card.</summary>
/// <remarks>The candle's own art is the flame being brought down onto the card; over that card a
/// few blobs of wax are sown around it, each one landing at its own moment.</remarks>
public sealed class CandleStroke : Stroke
{
    // Where on the card the flame is held while the wax is sown under it.
    private static readonly Vector2 Lip = new(0.86f, 0.48f);
    /// <summary>
    /// Arrives also serves as the upper bound of a blob's X offset in Lay, along with the flame's
    /// height on the card.
    /// </summary>
    private const float Arrives = 0.3f;
    private const float Falls = 0.12f;
    private static readonly Color Wax = new("f3e9cf");
    private static readonly Color WaxEdge = new("9c8458");

    private (Vector2 Offset, float Size, float Wait)[] sown = [];

    public override string Name => "candle";
    public override bool Has(Moment moment) => moment == Moment.Loss;
    public override float Lasts(Moment moment) => 1.3f;

    // Each blob gets its own spot, size and moment, rolled once when the stroke is laid.
    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        // Many decides the count; each blob's wait grows by 0.06 so they land one after another.
        sown = new (Vector2 Offset, float Size, float Wait)[on.Many(9)];

        for (var i = 0; i < sown.Length; i++)
        {
            // Offsets are fractions of the card's size; waits start at 0.34, after the flame
            // arrives at 0.3.
            sown[i] = (new Vector2(dice.RandfRange(-0.3f, Arrives), dice.RandfRange(-0.12f, 0.48f)), dice.RandfRange(0.9f, 1.5f), 0.34f + i * 0.06f + dice.Randf() * 0.03f);
        }
    }

    private static float Size(Flourish on) => on.Unit * 1.1f * on.BigSign;
    /// <summary>Whether its own card is off to the left of the card it came from, so the
    /// direction to come in from can be mirrored.</summary>
    private static bool Mirrored(Flourish on) => on.At.X < on.From.GetCenter().X - 1;
    private static Vector2 Hangs(Flourish on) => on.Card.Position + on.Card.Size * new Vector2(0.5f, Arrives);
    private static Vector2 LipAt(Flourish on, float t)
    {
        var end = Hangs(on);
        var ease = Brush.Span(t, 0, Arrives);
        var start = Voyage.Start(on) - new Vector2(0, on.Unit * 0.4f);
        var sway = new Vector2(0, Mathf.Sin(on.Seconds * 5) * on.Unit * 0.02f);
        // Smoothstep brings the flame in; the sway only fades in between 0.3 and 0.4, so it starts
        // once the flame is held.
        return start.Lerp(end, ease * ease * (3 - 2 * ease)) + sway * Brush.Span(t, Arrives, 0.4f);
    }

    private Vector2 Spot(Flourish on, int i)
    {
        // Around the flame, a little below it, kept inside the card.
        var at = Hangs(on) + on.Card.Size * (new Vector2(0, 0.15f) + sown[i].Offset);
        // An inset of 0.08 Unit keeps every blob inside the card's edge.
        var bounds = on.Card.Grow(-on.Unit * 0.08f);
        return at.Clamp(bounds.Position, bounds.End);
    }

    private static void Drop(CanvasItem pen, Vector2 at, float radius)
    {
        // A teardrop: a circle with a point on top.
        pen.DrawCircle(at, radius + 1.5f, WaxEdge, true, -1, true);
        pen.DrawCircle(at, radius, Wax, true, -1, true);
        pen.DrawColoredPolygon([at + new Vector2(-radius * 0.6f, -radius * 0.5f), at + new Vector2(0, -radius * 2.2f), at + new Vector2(radius * 0.6f, -radius * 0.5f)], Wax);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss)
        {
            return;
        }

        var alpha = on.Fades(0.9f);

        for (var i = 0; i < sown.Length; i++)
        {
            // A blob appears only after its wait plus Falls, then pops in over 0.1 of the stroke.
            var stays = Brush.Span(on.T, sown[i].Wait + Falls, sown[i].Wait + Falls + 0.1f);

            if (stays <= 0)
            {
                continue;
            }

            // Drawn relative to the card's own position, unlike Spot's absolute point.
            var at = Spot(on, i) - on.Card.Position;
            var radius = on.Unit * 0.14f * sown[i].Size * on.BigSign * Brush.Pop(stays);

            if (on.Art is { } drawings)
            {
                // One drawing while the blob is still landing, another once it has settled.
                Brush.Picture(pen, drawings[stays < 1 ? 2 : 3], at, radius * 2.4f, 0, alpha);
            }
            else
            {
                // With no art, plain circles stand in: a darker rim 1.5 wider under the wax
                // colour.
                pen.DrawCircle(at, radius + 1.5f, new Color(WaxEdge, 0.9f * alpha), true, -1, true);
                pen.DrawCircle(at, radius, new Color(Wax, alpha), true, -1, true);
            }
        }
    }
}

using Godot;

namespace Quamevel.Hokm;

/// <summary>A meteor: up off the bottom of the card and back down on the opener's.</summary>
/// <remarks>It climbs from where the voyage starts, hangs above the card for a moment and then
/// falls onto it, leaving a charred mark behind.</remarks>
public sealed class MeteorStroke : Stroke
{
    /// <summary>
    /// Phases: climbs until 0.44, hangs until 0.5, falls until 0.62; Under, Light and Mark all
    /// start at Lands.
    /// </summary>
    private const float Climbs = 0.44f;
    private const float Hangs = 0.5f;
    private const float Lands = 0.62f;
    public override string Name => "meteor";
    public override bool Has(Moment moment) => moment == Moment.Loss;
    public override float Lasts(Moment moment) => 1.2f;

    private static float Top(Flourish on) => on.Unit * 4.4f * Mathf.Min(on.Big, 1.3f);
    /// <summary>Where it is and which way its heading points, flipping down past <see cref="Hangs"/>.</summary>
    private static (Vector2 At, Vector2 Ahead) Flight(Flourish on)
    {
        var t = on.T;
        var start = Voyage.Start(on);
        var crown = new Vector2(on.At.X, on.At.Y - Top(on));

        if (t < Climbs)
        {
            var rise = Brush.Span(t, 0, Climbs);
            // X eases at both ends and Y eases out, so the path bends over into the crown instead
            // of a straight line.
            var at = new Vector2(Mathf.Lerp(start.X, crown.X, rise * rise * (3 - 2 * rise)), Mathf.Lerp(start.Y, crown.Y, Brush.Out(rise)));
            // The heading turns gradually from the straight line toward straight up as the climb
            // ends.
            var heading = (crown - start).Normalized().Lerp(Vector2.Up, rise).Normalized();
            return (at, heading);
        }

        if (t < Hangs)
        {
            return (crown, Vector2.Up);
        }

        var fall = Brush.In(Brush.Span(t, Hangs, Lands));
        return (crown.Lerp(on.At, fall), Vector2.Down);
    }
    public override void Paint(Flourish on, CanvasItem pen)
    {
        // The meteor itself is not drawn from Lands on; the ring, flash and mark take over.
        if (on.Moment != Moment.Loss || on.T >= Lands || FlourishArt.Of("meteor", Moment.Win) is not { } meteor)
        {
            return;
        }

        var (at, ahead) = Flight(on);
        var width = on.Unit * 1.4f * Mathf.Min(on.Big, 1.3f);
        // A touch small up there and growing coming down onto the card.
        var size = on.T < Climbs ? 1 : on.T < Hangs ? 0.4f : Mathf.Lerp(0.4f, 1.2f, Brush.Span(on.T, Hangs, Lands));
        var image = meteor[Brush.Loop(on.Seconds, 12, 0)];
        var length = width * image.GetHeight() / Mathf.Max(image.GetWidth(), 1);
        // Stretched along what it's heading, so it streaks instead of showing a tile at rest.
        Brush.Across(pen, image, at - ahead * width * size * 0.88f, at + ahead * width * 0.12f, length * Voyage.Over(ahead), Mathf.Min(1, on.T * 12));
    }
    public override void Under(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Lands)
        {
            return;
        }

        var t = Brush.Span(on.T, Lands, 0.97f);
        var radius = Mathf.Lerp(0.5f, 1.5f, Brush.Out(t)) * on.Unit * on.Big;
        Brush.Ring(pen, on.At, radius, on.Unit * 0.08f * (1 - t) + 1.5f, new Color(1, 0.7f, 0.2f, 0.85f * (1 - t) * (1 - t)), new Color(0.4f, 0.12f, 0.02f, 0.7f));
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Lands)
        {
            return;
        }

        var t = 1 - Brush.Span(on.T, Lands, 0.78f);
        Brush.Glow(pen, on.At, on.Unit * 0.9f * on.Big, new Color(1, 0.85f, 0.4f, 0.55f * t));
        Brush.Star(pen, on.At, on.Unit * 0.6f * on.Big * Brush.Out(Brush.Span(on.T, Lands, 0.7f)), on.Unit * 0.12f, 8, 0.1f, new Color(1, 0.97f, 0.8f, t));
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Lands || on.Art is not { } art)
        {
            return;
        }

        // Lying in place after it lands, charred, for the rest of the card.
        var course = Brush.Course(Brush.Span(on.T, Lands, 1.07f));
        var pop = Brush.Pop(Brush.Span(on.T, Lands, 0.7f));
        Brush.Picture(pen, art[course], Voyage.OnFace(on, 0.5f, 0.52f), on.Unit * 0.95f * pop, 0, on.Fades(0.9f));
    }
}

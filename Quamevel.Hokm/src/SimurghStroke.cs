using Godot;

namespace Quamevel.Hokm;

/// <summary>A phoenix. Circles the table first, over the face of everyone who has gone.</summary>
/// <remarks>It runs around one ellipse every card shares, checked against each card, so the path
/// and that check agree on which card is underneath. What is laid per round is only where the
/// cards sit; the orbit and the cycle that carries the bird around it are fixed.</remarks>
public sealed class SimurghStroke : Stroke
{
    private readonly record struct Flight(Vector2 Centre, Vector2 Radii, float From);

    private const float Rises = 0.1f;
    private const float Leaves = 0.9f;
    private const float Falls = 0.18f;

    public override string Name => "simurgh";

    public override float Lasts(Moment moment) => 1.6f;

    // Everything this stroke does stays inside its own card: there is nothing on
    // the other side of it to reach for.
    public override bool Stretches(Moment moment) => false;

    // The bird is a tall picture, so the measure is capped on a big room.
    private static float Length(Flourish on) => on.Unit * 2.6f * Mathf.Min(on.Big, 1.3f);
    /// <summary>The ring it flies, for this round, around the middle of the table. The radii are
    /// the table's axes scaled by how far the chosen card sits from the middle, so the ring passes
    /// through it; for a win that card is the winner's own, otherwise the one it came from.</summary>
    private static Flight Laid(Flourish on)
    {
        // A win centres the orbit's pass on the winning card, otherwise on the source card.
        var middle = on.Moment == Moment.Win ? on.At : on.From.GetCenter();
        // Axes are floored at 1 so the divide below never hits zero.
        var axes = new Vector2(Mathf.Max(on.Axes.X, 1), Mathf.Max(on.Axes.Y, 1));
        // Offset is in axis units: 1 means the card sits on the table's ellipse itself.
        var offset = (middle - on.Middle) / axes;
        // The radius is taken at the card's share of the distance, with a floor for a round which
        // happens to fall near the middle.
        var reach = Mathf.Max(offset.Length(), 0.25f);
        // Starting at the card the Simurgh has chosen.
        var from = offset.LengthSquared() > 1e-4f ? Mathf.Atan2(offset.Y, offset.X) : Mathf.Pi / 2;
        // For example, a card halfway out along X gives reach 0.5 and radii half the table's axes.
        return new(on.Middle, axes * reach, from);
    }

    /// <summary>A point on the lap at <paramref name="s"/>, starting at the flight's own angle.</summary>
    private static Vector2 Along(Flight flight, float s) =>
        flight.Centre + new Vector2(Mathf.Cos(flight.From + Mathf.Tau * s) * flight.Radii.X, Mathf.Sin(flight.From + Mathf.Tau * s) * flight.Radii.Y);

    /// <summary>The point on the ring, the way it heads at that point, and how high the bird flies
    /// above it there.</summary>
    private static (Vector2 At, Vector2 Aim, float Wide) Where(Flourish on, Flight flight, float s)
    {
        // Outside 0..1 the bird would go round twice or back up, so the lap is held at its ends.
        s = Mathf.Clamp(s, 0, 1);
        var from = flight.From + Mathf.Tau * s;
        // This is the ellipse's tangent, the derivative of Along, so the bird faces the way it
        // moves.
        var outward = new Vector2(-Mathf.Sin(from) * flight.Radii.X, Mathf.Cos(from) * flight.Radii.Y);
        // Height rises from 0.2 to 0.8 Unit over the first 15 percent of the lap and drops back
        // over the last 15 percent.
        return (Along(flight, s), outward.LengthSquared() > 0.01f ? outward.Normalized() : Vector2.Right, on.Unit * (0.2f + 0.6f * Mathf.Min(Brush.Span(s, 0, 0.15f), 1 - Brush.Span(s, 0.85f, 1))));
    }

    /// <summary>Where around the ring this round's card sits, as a moment of the stroke.
    /// Taken from the round's own point rather than from where the bird is at a moment.</summary>
    private static float Passes(Flourish on, Flight flight)
    {
        var offset = (on.At - flight.Centre) / flight.Radii;
        var full = offset.LengthSquared() > 1e-4f ? Mathf.Atan2(offset.Y, offset.X) : flight.From;
        // PosMod keeps the fraction in 0..1 when the card's angle sits behind the start.
        var s = Mathf.PosMod((full - flight.From) / Mathf.Tau, 1);
        // Clamped to Rises..Leaves, the window in which the bird is actually on the lap.
        return Mathf.Lerp(Rises, Leaves, Mathf.Clamp(s, Rises, Leaves));
    }

    private static void Bird(Flourish on, CanvasItem pen, bool shadow)
    {
        if (FlourishArt.Of("simurgh", Moment.Win) is not { } art)
        {
            return;
        }

        var flight = Laid(on);
        var lap = Brush.Span(on.T, Rises, Leaves);
        var (at, aim, wide) = Where(on, flight, lap);
        // Fades in over Rises and out after Leaves, matching the lap window.
        var alpha = Mathf.Min(Brush.Span(on.T, 0, Rises), 1 - Brush.Span(on.T, Leaves, 1));

        if (alpha <= 0.01f)
        {
            return;
        }

        var big = Length(on) * Mathf.Lerp(0.5f, 1, Brush.Out(Brush.Span(on.T, 0, 0.2f)));
        var rock = Mathf.Sin(on.Seconds * 7) * on.Unit * 0.05f;

        if (shadow)
        {
            Brush.Glow(pen, at + new Vector2(0, wide * 0.4f), new Vector2(big * 0.4f, big * 0.26f), new Color(0.1f, 0.06f, 0.02f, 0.32f * alpha));
            return;
        }

        var image = art[Brush.Loop(on.Seconds, 9, 0)];
        // The artwork flies head-first along its own right edge, so it is mirrored on the way back.
        var mirror = aim.X < -0.01f ? -1 : 1;
        // Lifted above the ring by its height and rocking, centred a little behind the point.
        var centre = at - new Vector2(0, wide + rock) - aim * big * 0.55f;
        Brush.Across(pen, image, centre, centre + aim * big, big * mirror, alpha);
    }

    public override void Under(Flourish on, CanvasItem pen)
    {
        // The bird's shadow, once for a win that is not a friend's and once for the first
        // unpaired loss.
        if (on.Moment == Moment.Win && !on.Friend)
        {
            Bird(on, pen, true);
        }

        // Turn 0 limits it to one bird among several unpaired losses, so they do not each fly
        // their own.
        if (on.Moment == Moment.Loss && !on.Paired && on.Turn == 0)
        {
            Bird(on, pen, true);
        }
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment == Moment.Win && !on.Friend)
        {
            Bird(on, pen, false);
        }

        if (on.Moment == Moment.Loss && !on.Paired && on.Turn == 0)
        {
            Bird(on, pen, false);
        }

        if (on.Moment != Moment.Loss || on.Art is not { } plume)
        {
            return;
        }

        var flight = Laid(on);
        // The feather drops to the card after the bird has come past that part of the circle,
        // from where the bird was when it passed.
        var wait = Passes(on, flight);
        // Falls is the fraction of the stroke the feather takes to drop.
        var drift = Brush.Span(on.T, wait, wait + Falls);

        if (drift <= 0 || drift >= 1)
        {
            return;
        }

        // Maps back to the lap's own fraction, so the feather starts where the bird was at that
        // moment.
        var (at, _, wide) = Where(on, flight, Brush.Span(wait, Rises, Leaves));
        var from = at - new Vector2(0, wide);
        var position = from.Lerp(on.At, Brush.In(drift)) + new Vector2(Mathf.Sin(drift * 9) * on.Unit * 0.12f, 0);
        Brush.Picture(pen, plume[0], position, on.Unit * Leaves * on.BigSign, Mathf.Sin(drift * 9) * 0.25f, Mathf.Min(1, drift * 4));
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.Art is not { } plume)
        {
            return;
        }

        // Then lying there, charred in place for the rest of the round.
        var wait = Passes(on, Laid(on)) + Falls;

        if (on.T < wait)
        {
            return;
        }

        var course = Brush.Course(Brush.Span(on.T, wait, wait + 0.3f));
        Brush.Picture(pen, plume[course], Voyage.OnFace(on, 0.5f, 0.5f), on.Unit * Leaves * on.BigSign, 0, on.Fades(Leaves));
    }
}

using Godot;
using Quamevel.Cards;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

public readonly record struct Timing(double Chairs, double Total);

/// <summary>Animations and resting places for cards thrown onto the table.</summary>
public static class CardThrow
{
    /// <summary>The hop height a thrown card is given on its way to its rest.</summary>
    public const float Touchdown = 0.55f;

    /// <summary>Seconds a card takes to square up into its place.</summary>
    public const double SquareTime = 0.22;

    /// <summary>How much a card's footprint is grown when checking whether cards cover one another.</summary>
    public const float Risen = 1.12f;

    /// <summary>How far across a card its corner index reaches, as a share of its width.</summary>
    private const float SaysAcross = 0.33f;

    /// <summary>How far down the card its index is printed, as a share of its own height.</summary>
    private const float SaysDown = 0.3f;

    /// <summary>Where <paramref name="card"/> comes to rest and at what angle. Without tiles it rests square at its rect; otherwise it lies a little inward and askew, varied by card and seat.</summary>
    public static (Vector2 At, float Angle) Lie(TableLayout layout, Card card, int seat, int place, Rect2 rect, float? mySide = null)
    {
        if (!TableLayout.Tiles) return (rect.Position, 0);
        // Each salt passed to Dice draws a separate value from this one seed. Dice(1) and Dice(2)
        // are shared by the spiral and the corner nudge, so both offsets scale together.
        int seed = card.Ordinal * 31 + seat * 17;
        float Dice(int salt)
        {
            // Turns the seed into a repeatable fraction in [0, 1): the same card from the same
            // seat always gets the same lie, so redrawing the table doesn't shuffle resting cards.
            float n = Mathf.Sin((seed + salt * 7.13f) * 12.9898f) * 43758.5453f;
            return n - Mathf.Floor(n);
        }
        Vector2 outward = (layout.TableCentre - rect.GetCenter()).Normalized();
        Vector2 sideways = new(-outward.Y, outward.X);
        Vector2 spiral = rect.Position + outward * rect.Size.X * (0.1f + 0.36f * Dice(1)) + sideways * rect.Size.X * (Dice(2) - 0.5f) * 0.56f;

        if (TableLayout.Corners)
        {
            Vector2 nudge = outward * rect.Size.X * (0.02f + 0.08f * Dice(1)) + sideways * rect.Size.X * (Dice(2) - 0.5f) * 0.12f;
            float lean = Mathf.DegToRad(18f + 10f * Dice(4));
            if (layout.TrickRow) return (rect.Position + sideways * rect.Size.X * (Dice(2) - 0.5f) * 0.05f, RowLean(place) * (0.9f + 0.2f * Dice(4)));
            Vector2 a = rect.Position + nudge;
            // In corner mode, places 0 and 2 lean one way and 1 and 3 the other.
            bool right = place is 0 or 2;
            return (a, right ? lean : -lean);
        }
        // The thrown side applies only to the card from place 0. Other wide places get a random
        // side.
        float Wide() => place == 0 && mySide is float s ? s : (Dice(3) < 0.5f ? 1f : -1f);
        float angle = place switch
        {
            1 => -Mathf.DegToRad(8f + 22f * Dice(4)),
            3 => Mathf.DegToRad(8f + 22f * Dice(4)),
            _ => Wide() * Mathf.DegToRad(5f + 19f * Dice(4)),
        };
        return (spiral, angle);
    }

    /// <summary>Which way a thrown card travelled across the table, or null when its sideways speed is too small to tell.</summary>
    public static float? Side(Vector2 velocity) => Mathf.Abs(velocity.X) > 120f ? Mathf.Sign(velocity.X) : null;

    /// <summary>How long a dealt card is in the air, varied a little by card and seat so cards in flight together don't all land at once.</summary>
    public static double Flight(Card card, int seat)
    {
        int salt = card.Ordinal * 13 + seat * 5;
        // salt % 7 spreads flights over 0.4 to 0.5 s in steps of 1/60 s. For example, ordinal 3
        // from seat 2 gives salt 49, remainder 0, and a 0.4 s flight.
        return 0.4 + 0.1 * (salt % 7) / 6.0;
    }

    /// <summary>Deals a card in from its seat's starting point to <paramref name="rest"/> at <paramref name="angle"/>; other seats' cards start face down from <paramref name="held"/> or their hand's place. Returns the flight's length in seconds.</summary>
    public static double ThrowIn(Node owner, CardSlot slot, TableLayout layout, Card card, int seat, int place, Vector2 rest, float angle, Rect2? held = null)
    {
        double duration = Flight(card, seat);
        // Rotation and scale must turn about the middle of the card, not its corner.
        slot.PivotOffset = slot.Size / 2f;
        if (place == 0)
        {
            Rect2 start = layout.MyCard(0, 1);
            slot.Position = start.Position;
            slot.Rotation = -angle;
        }
        else
        {
            Rect2 start = held ?? layout.TheirCard(place, 0, 1);
            // The card starts at the size of the hand card it leaves from and grows back to 1
            // during the first half of the flight.
            float factor = start.Size.X / slot.Size.X;
            slot.Position = start.GetCenter() - slot.Size / 2f;
            slot.Scale = new Vector2(factor, factor);
            // Wrapped to (-pi, pi] so the card never turns more than half a circle on its way in.
            float read = Mathf.Wrap(layout.TheirCardAngle(place, 0, 1), -Mathf.Pi, Mathf.Pi);
            // At half a turn, -pi and pi are the same pose. Taking the sign of the target angle
            // makes the card turn the short way to it instead of spinning almost a full circle.
            if (Mathf.Abs(Mathf.Abs(read) - Mathf.Pi) < 0.01f) read = angle < 0 ? -Mathf.Pi : Mathf.Pi;
            slot.Rotation = read;
            slot.FaceDown = true;
            slot.Flip(duration * 0.42, turnUp: true, delay: 0);
        }
        Tween tween = owner.CreateTween();
        tween.TweenProperty(slot, "position", rest, duration).SetTrans(Tween.TransitionType.Quart).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(slot, "rotation", angle, duration).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(slot, "scale", Vector2.One, duration * 0.5).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        slot.Hop(duration, 0, 0.9f, Touchdown);
        return duration;
    }

    /// <summary>Sends a flung card out past its release point in the direction it was thrown and back to <paramref name="rest"/>, turning to <paramref name="lean"/>. Returns the tween and its length in seconds.</summary>
    public static (Tween Flight, double Seconds) Fly(Node owner, CardSlot slot, TableLayout layout, Vector2 velocity, Rect2 lying, Vector2 rest, float lean)
    {
        float speed = velocity.Length();
        // Below 1 unit the direction is meaningless, so a near-still release heads straight up the
        // screen.
        Vector2 heading = speed > 1f ? velocity.Normalized() : Vector2.Up;
        // For example, a speed of 1000 gives 140, 100 is raised to 24, and 3000 is capped at 280.
        // At 140 the flight lasts 0.36 + 140/2000 = 0.43 s.
        float distance = Mathf.Clamp(speed * 0.14f, 24f, 280f);
        float factor = lying.Size.X / slot.Size.X;
        // The pivot is the slot's centre, so scaling keeps the centre fixed. Shifting by half the
        // size difference puts the scaled card's centre on the centre of the lying rect.
        rest += (lying.Size - slot.Size) / 2f;
        Vector2 from = slot.Position;
        // The overshoot is worked out on the card's centre, kept on the table with a 70 margin,
        // then turned back into a top-left position.
        Vector2 past = layout.OnTable(from + heading * distance * 1.6f + slot.Size / 2, 70f) - slot.Size / 2f;
        double flightSeconds = 0.36 + distance / 2000.0;
        slot.PivotOffset = slot.Size / 2f;
        Tween flight = owner.CreateTween();
        // A quadratic Bezier from the release point through the overshoot to rest, so the card
        // sails out past where it was let go and curves back. The check matters because the slot
        // can be freed while the tween is still running.
        flight.TweenMethod(Callable.From<float>(t => { if (GodotObject.IsInstanceValid(slot)) slot.Position = from.Lerp(past, t).Lerp(past.Lerp(rest, t), t); }), 0f, 1f, flightSeconds).SetTrans(Tween.TransitionType.Quart).SetEase(Tween.EaseType.Out);
        flight.Parallel().TweenProperty(slot, "rotation", lean, flightSeconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        // Skipped when the card already has the lying size, so no empty scale tween is added.
        if (!Mathf.IsEqualApprox(factor, 1)) flight.Parallel().TweenProperty(slot, "scale", new Vector2(factor, factor), flightSeconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        if (TableLayout.Tiles) slot.Hop(flightSeconds, 0, 0.8f, Touchdown);
        return (flight, flightSeconds);
    }

    /// <summary>Covers the slot with a click area that calls <paramref name="tapped"/> on a left mouse press.</summary>
    public static void AddSquareTap(CardSlot slot, System.Action tapped)
    {
        Control hit = new()
            { MouseFilter = Control.MouseFilterEnum.Stop, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        hit.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        hit.GuiInput += input =>
        {
            // Only the press triggers the tap, so a release or a right click does nothing.
            if (input is not InputEventMouseButton button ||
                button.ButtonIndex != MouseButton.Left || !button.Pressed)
                return;
            tapped();
        };
        slot.AddChild(hit);
    }

    /// <summary>Eases a card into <paramref name="place"/>, turning it to <paramref name="angle"/>.</summary>
    public static void Square(Node owner, CardSlot slot, Rect2 place, float angle = 0)
    {
        Tween tween = owner.CreateTween();
        tween.TweenProperty(slot, "position", place.Position, SquareTime).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(slot, "rotation", angle, SquareTime).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>The lean of a card in a trick row: twelve degrees one way for places 0 and 2, the other way for 1 and 3.</summary>
    public static float RowLean(int place) => Mathf.DegToRad(12f) * (place is 0 or 2 ? 1 : -1);

    /// <summary>The angle a card is squared to: its row lean on a trick-row table, otherwise straight.</summary>
    public static float Squared(TableLayout layout, int place) => layout.TrickRow ? RowLean(place) : 0;

    /// <summary>Moves an untidy lie step by step toward its square place until it no longer covers another card's index; falls back to the square place at <paramref name="straight"/>.</summary>
    public static (Vector2 At, float Angle) Clear(Rect2 place, (Vector2 At, float Angle) untidy, float straight, IReadOnlyList<(Rect2 Place, float Angle)> others)
    {
        // Tries shares 1.0 down to 0.1, giving up a tenth of the untidiness each time. Share 0 is
        // never tried here; it is the fallback below and is used even if it still clashes.
        for (int steps = 10; steps > 0; steps--)
        {
            float share = steps / 10f;
            Rect2 at = new(place.Position.Lerp(untidy.At, share), place.Size);
            float angle = Mathf.Lerp(straight, untidy.Angle, share);
            // With no other cards this returns the untidy lie unchanged on the first try.
            if (!others.Any(other => Clash(at, angle, other.Place, other.Angle))) return (at.Position, angle);
        }
        return (place.Position, straight);
    }

    /// <summary>Whether either card, grown by <see cref="Risen"/> and rotated to its lie, covers the other's printed index.</summary>
    private static bool Clash(Rect2 one, float oneAngle, Rect2 other, float otherAngle)
    {
        // Both footprints are grown by Risen before testing, so near misses still count as
        // covering.
        Vector2[] oneRisen = Quad(Grown(one), oneAngle, Vector2.Zero, Vector2.One);
        Vector2[] otherRisen = Quad(Grown(other), otherAngle, Vector2.Zero, Vector2.One);
        // The test runs both ways, because only one of the two cards may be covering the other's
        // index.
        return Says(other, otherAngle).Any(index => Overlap(oneRisen, index))
            || Says(one, oneAngle).Any(index => Overlap(otherRisen, index));
    }

    private static Rect2 Grown(Rect2 rect) => new(rect.GetCenter() - rect.Size * Risen / 2, rect.Size * Risen);

    /// <summary>The regions of a card its index is printed over, at its own lie: the top corner, plus the mirrored bottom corner when both corners are printed.</summary>
    private static IEnumerable<Vector2[]> Says(Rect2 rect, float angle)
    {
        Vector2 size = new(SaysAcross, SaysDown);
        yield return Quad(rect, angle, Vector2.Zero, size);
        if (CardArt.BothCorners) yield return Quad(rect, angle, Vector2.One - size, Vector2.One);
    }

    /// <summary>The quad a rectangular region of a card occupies once it is rotated by <paramref name="angle"/> about the card's own centre.</summary>
    private static Vector2[] Quad(Rect2 rect, float angle, Vector2 from, Vector2 to)
    {
        Vector2 middle = rect.Size / 2;
        Vector2 Seen(float x, float y) => rect.Position + middle + (new Vector2(x, y) * rect.Size - middle).Rotated(angle);
        return [Seen(from.X, from.Y), Seen(to.X, from.Y), Seen(to.X, to.Y), Seen(from.X, to.Y)];
    }

    private static bool Overlap(Vector2[] one, Vector2[] other)
    {
        // A separating-axis test, which holds only for convex quads. Edges that merely touch (<=)
        // count as apart.
        foreach (Vector2[] shape in (Vector2[][])[one, other])
        {
            for (int corner = 0; corner < shape.Length; corner++)
            {
                Vector2 along = shape[(corner + 1) % shape.Length] - shape[corner];
                Vector2 across = new(-along.Y, along.X);
                (float lowest, float highest) = Span(one, across);
                (float otherLowest, float otherHighest) = Span(other, across);
                if (highest <= otherLowest || otherHighest <= lowest) return false;
            }
        }
        return true;
    }

    private static (float Lowest, float Highest) Span(Vector2[] shape, Vector2 along)
    {
        // An empty shape leaves the span inverted, so it never overlaps anything.
        float lowest = float.MaxValue, highest = float.MinValue;
        foreach (Vector2 corner in shape)
        {
            float reach = corner.Dot(along);
            lowest = Mathf.Min(lowest, reach);
            highest = Mathf.Max(highest, reach);
        }
        return (lowest, highest);
    }
}

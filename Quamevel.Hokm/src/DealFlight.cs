using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The deal's flight from one place to another: the card thrown from the pack to a chair or
/// a trick spot, fading in, shrinking from the pack's size, flying home and flipping when shown.
/// </summary>
public static class DealFlight
{
    /// <summary>The close-up at this card's corner.</summary>
    public const double CloseUp = 0.16;

    /// <param name="slot">The dealt card's own face; it must already be a live child of its chair or trick row</param>
    /// <param name="from">Where the card starts: the pack's spot.</param>
    /// <param name="pack">The pack's own size: the card shows in the pack's square first and
    /// shrinks to its own inside the flight.</param>
    /// <param name="home">Where the card lands.</param>
    /// <param name="angle">The homeward tilt (zero for a straight trick deal).</param>
    /// <param name="faceUp">Show the face during the flight.</param>
    public static void Toss(CardSlot slot, Vector2 from, Vector2? pack, Vector2 home, float angle, bool faceUp)
    {
        // Position is the top-left corner, so half the size is taken off to centre the card on the
        // pack's spot.
        slot.Position = from - slot.Size / 2f;
        slot.Rotation = 0f;
        // The card starts fully clear and the 0.01 s tween brings it in, so no frame shows it at
        // its old place.
        slot.Modulate = new Color(1f, 1f, 1f, 0f);
        if (faceUp)
        {
            // A card shown face up starts face down so the Flip below can turn it over mid-flight.
            slot.FaceDown = true;
        }

        Tween shown = slot.CreateTween();
        shown.TweenProperty(slot, "modulate", Colors.White, 0.01);
        if (pack.HasValue)
        {
            Vector2 square = pack.Value;
            // A zero size would divide by zero in the scale, so then the card keeps its own size
            // and skips the shrink.
            if (slot.Size.X > 0f && slot.Size.Y > 0f)
            {
                // Scaling about the centre keeps the card centred on its path while it shrinks.
                slot.PivotOffset = slot.Size / 2f;
                slot.Scale = square / slot.Size;
                Tween shrink = slot.CreateTween();
                shrink.TweenProperty(slot, "scale", Vector2.One, 0.42).SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.Out);
            }
        }

        slot.Home = home;
        slot.HomeAngle = angle;
        slot.FlyHome(0.42);
        // A face-up card hops higher, 0.9 against 0.6.
        slot.Hop(0.42, 0d, faceUp ? 0.9f : 0.6f, 1f);
        if (faceUp)
        {
            // The flip starts 0.294 s in, so it ends near the 0.42 s landing.
            slot.Flip(0.294, true, 0.105);
        }

        // The deal sound plays at 0.336 s, shortly before the card lands.
        Sound.Later("deal", 0.336, 0f);
    }

    /// <summary>The beat after a dealt card lands before the next is thrown, longer after a
    /// chair is done and longer still after a round is done.</summary>
    public static double After(bool chairDone, bool roundDone) => 0.13 + (roundDone ? 0.3 : chairDone ? 0.2 : 0d);
}

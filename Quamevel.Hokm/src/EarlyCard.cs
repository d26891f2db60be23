using System;
using Godot;

namespace Quamevel.Hokm
{
    /// <summary>Cards laid early, before a trick resolves: the flight of a card
    /// from your hand, the arrival of one another chair laid, and a card given
    /// back to its hand. A laid card rests tilted, so it reads as laid *early*
    /// rather than as the next one in a line.</summary>
    public static class EarlyCard
    {
        private const string TapName = "EarlyTap";
        /// <summary>How far a laid card leans off vertical.</summary>
        public const float Tilt = 0.12f;
        /// <summary>How long a lay's flight takes.</summary>
        public const double LayFlight = 0.36;

        /// <summary>An invisible cover over the whole slot that takes a
        /// left-button release as the card being taken. It stops the mouse,
        /// so its own <c>GuiInput</c> hears the click.</summary>
        public static void AddTap(CardSlot slot, Action taken)
        {
            var tap = new Control
            {
                Name = TapName,
                MouseFilter = Control.MouseFilterEnum.Stop,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            };
            tap.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
            // Only the release of the left button counts, so a press that is dragged away and
            // released elsewhere is not taken.
            tap.GuiInput += (@event) =>
            {
                if (@event is InputEventMouseButton press &&
                    press.ButtonIndex == MouseButton.Left && !press.Pressed)
                    taken();
            };
            slot.AddChild(tap);
        }

        /// <summary>One card flying from under the cursor onto the table. It is
        /// first thrown up off the hand along the cursor's travel, higher the
        /// faster the cursor was moving. Then it settles onto its spot, tilted
        /// and scaled to fit. <c>landed</c> fires the moment the card lands.</summary>
        public static void Lay(Node owner, CardSlot slot, TableLayout layout,
            Rect2 target, Vector2 velocity, Action landed)
        {
            // A harder throw goes higher, kept on the table by the layout.
            var speed = velocity.Length();
            // The rise grows with the cursor speed, 0.08 of a pixel per unit, capped at 120: a
            // speed of 500 lifts it 40.
            var height = Mathf.Clamp(speed * 0.08f, 0f, 120f);
            // A near-still cursor has no direction to follow, so the card rises straight up.
            var toward = speed > 1f ? velocity.Normalized() : Vector2.Up;
            // The raised point is clamped onto the table by the layout and then turned back into a
            // top-left position.
            var high = layout.OnTable(slot.Position + slot.Size / 2f
                + toward * height, 70f) - slot.Size / 2f;
            // The pivot is set before the tweens run, so scale and tilt turn about the middle.
            slot.PivotOffset = slot.Size / 2f;    // grow and tilt about the middle

            var flight = owner.CreateTween();
            // The rise takes 40% of the flight and the settle takes the other 60%: 0.144 and 0.216
            // of 0.36 seconds.
            const double horizontal = LayFlight * 0.4;
            const double rest = LayFlight - horizontal;
            flight.TweenProperty(slot, "position", high, horizontal)
                .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
            flight.TweenProperty(slot, "position",
                    target.GetCenter() - slot.Size / 2f, rest)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            // Tilt and scale run in parallel with the settle only, not with the rise.
            flight.Parallel().TweenProperty(slot, "rotation", EarlyCard.Tilt, rest);
            flight.Parallel().TweenProperty(slot, "scale",
                target.Size / slot.Size, rest);
            // The callback waits until every step before it is done, so landed fires once the card
            // has settled.
            flight.TweenCallback(Callable.From(() =>
            {
                slot.Peek = true;
                slot.Repaint();
                landed();
            }));
            // Hop, flip and sound start with the flight and are timed against LayFlight, so they
            // stay in step if it changes.
            slot.Hop(LayFlight, 0d);
            slot.Flip(0.7 * LayFlight, false);
            // The slap, keyed off the flight so it keeps time with it.
            Sound.Later("deal", 0.8 * LayFlight);
        }

        /// <summary>A laid card put straight onto its spot, with no flight.</summary>
        public static void Rest(CardSlot slot, Rect2 spot)
        {
            slot.PivotOffset = slot.Size / 2f;
            slot.Scale = spot.Size / slot.Size;
            slot.Position = spot.GetCenter() - slot.Size / 2f;
            slot.Rotation = EarlyCard.Tilt;
        }

        /// <summary>A card another chair laid early, flying in from
        /// <c>from</c> onto its spot. <c>landed</c> fires as it lands.</summary>
        public static void Arrive(Node owner, CardSlot slot, Vector2 from, Rect2 spot, Action landed)
        {
            slot.Position = from;
            var flight = owner.CreateTween();
            // This moves to the spot's top-left and leaves scale alone, unlike Lay, which centres
            // and scales the card onto its spot.
            flight.TweenProperty(slot, "position", spot.Position, 0.34)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            flight.Parallel().TweenProperty(slot, "rotation", EarlyCard.Tilt, 0.34);
            flight.TweenCallback(Callable.From(landed));
            slot.Hop(0.34, 0d);
            Sound.Later("deal", 0.8 * 0.34, -3f);
        }

        /// <summary>A laid card given back to a hand. It flies home to
        /// <c>rect</c> at <c>angle</c>, a card of your own turning back over
        /// on the way. <c>home</c> fires when it is there.</summary>
        public static void Back(CardSlot slot, Rect2 rect, float angle, bool mine, Action home)
        {
            slot.Peek = false;
            // The tap cover is freed, so a card sent back can no longer be taken by a click.
            slot.GetNodeOrNull(TapName)?.QueueFree();
            var flight = slot.CreateTween();
            flight.TweenProperty(slot, "position", rect.GetCenter() - slot.Size / 2f, LayFlight)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            flight.Parallel().TweenProperty(slot, "rotation", angle, LayFlight);
            flight.Parallel().TweenProperty(slot, "scale", rect.Size / slot.Size, LayFlight);
            // The pivot is set before the tween's first frame, so the tween runs with it in place.
            slot.PivotOffset = slot.Size / 2f;
            slot.Hop(LayFlight, 0d);
            if (mine)
                slot.Flip(0.7 * LayFlight, true, 0.15 * LayFlight);
            Sound.Play("deal", 0f);
            // Appended after the parallel group, home fires only when position, turn and scale
            // have all finished.
            flight.TweenCallback(Callable.From(home));
        }

        /// <summary>A laid card turned face up where it lies.</summary>
        public static void TurnUp(CardSlot slot, Rect2 spot)
        {
            slot.Position = spot.Position;
            slot.PivotOffset = spot.Size / 2f;
            slot.Rotation = EarlyCard.Tilt;
            // The card is marked face down first, so the flip that follows turns it face up.
            slot.FaceDown = true;
            slot.Flip(0.3, true);
        }
    }
}

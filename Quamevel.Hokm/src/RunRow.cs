using System;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// Where the cards of a run are laid on the table, and how they glide there and back.
/// </summary>
public static class RunRow
{
    /// <summary>Seconds a card takes to glide into its place.</summary>
    public const double Into = 0.36;
    /// <summary>Seconds between one card of a run and the next.</summary>
    public const double Beat = 0.07;

    /// <summary>
    /// Card <paramref name="index"/> of a run of <paramref name="count"/> from
    /// <paramref name="place"/>'s seat, laid near the trick.
    /// </summary>
    public static Rect2 Spot(TableLayout layout, int place, int index, int count)
    {
        var centre = layout.TrickCard(place);
        var size = centre.Size * .72f;
        if (layout.TrickRow)
        {
            // The trick lies in a straight line: the run goes just above or below it,
            // centred across the table.
            size = centre.Size * .5f;
            // Cards overlap, each showing 30% of its width; a run of 4 at width 50 is 50 + 3·15 =
            // 95 wide.
            float step = size.X * .3f, width = size.X + step * (count - 1);
            float centreY = layout.TableCentre.Y;
            // Seats 2 and 3 lay above the table's middle, 0 and 1 below.
            bool above = place is 2 or 3;
            float y = centreY + (above ? -.25f : .25f) * centre.Size.Y - size.Y / 2f;
            return new Rect2(new Vector2(layout.TableCentre.X - width / 2f + index * step, y), size);
        }
        if (TableLayout.Corners)
        {
            // Beside the seat's trick card, to its left or right, level with the table's middle.
            float step = size.X * .36f, width = size.X + step * (count - 1);
            bool left = place is 0 or 3;
            // Left seats grow the run leftwards from their card's outer edge so it never covers
            // the trick card.
            float outside = left ? centre.Position.X - size.X * .45f : centre.End.X + size.X * .45f;
            return new Rect2(new Vector2((left ? outside - width : outside) + index * step,
                                         layout.TableCentre.Y - size.Y / 2f), size);
        }
        var first = (layout.TrickCard(0).GetCenter() + layout.TrickCard(2).GetCenter()) / 2f;
        // Out from the middle of the table past this seat's own card a little way.
        var reach = centre.GetCenter() + layout.TrickCard((place + 1) % 4).GetCenter() - first;
        // Pushes 32% further out along that line so the run clears the trick.
        var pull = first + (reach - first) * 1.32f;
        return new Rect2(pull + new Vector2((index - (count - 1) / 2f) * size.X * .36f, 0) - size / 2f, size);
    }

    /// <summary>
    /// A clear patch of table for a run of size <paramref name="row"/> ahead of
    /// <paramref name="place"/>'s hand, or none.
    /// </summary>
    /// <remarks>
    /// Walks from the hand in towards the middle of the table, trying the straight line
    /// and a little to either side of it, and takes the first patch that stays on the
    /// table and clear of the hand and of the four trick cards.
    /// </remarks>
    static Rect2? Ahead(TableLayout layout, int place, Vector2 row)
    {
        // A full twelve-card hand is measured regardless of how many cards are held, so the patch
        // stays clear however the hand grows.
        Rect2 At(int i) => place is 0 ? layout.MyCard(i, 12) : layout.TheirCard(place, i, 12);
        Rect2 hand = At(0);
        for (int i = 1; i < 12; i++) hand = hand.Merge(At(i));
        // Shrinks the hand by a fifth of its smaller side so a run may overlap the fan's loose
        // edges.
        var body = hand.Grow(-Mathf.Min(hand.Size.X, hand.Size.Y) * .2f);
        var centre = layout.TableCentre;
        var out_ = hand.GetCenter() - centre;
        // A hand sitting on the table centre has no outward direction, so no patch is searched.
        if (out_.Length() < 1) return null;
        var unit = out_ / out_.Length();
        var across = new Vector2(-unit.Y, unit.X);
        var trick = new[] { layout.TrickCard(0), layout.TrickCard(1), layout.TrickCard(2), layout.TrickCard(3) };
        var gap = row.Y * .05f;
        float[] lines = { 0, .35f, -.35f }; // the line out, and a card either side of it
        // Steps of half a percent from near the hand to a fifth of the way out; the first clear
        // patch nearest the hand wins.
        for (float along = .98f; along >= .2f; along -= .005f)
            foreach (var side in lines)
            {
                var point = centre + unit * out_.Length() * along + across * row.X * side;
                var here = new Rect2(point - row / 2f, row);
                if (here.Position.X < 0 || here.Position.Y < 0 ||
                    here.End.X > layout.Width || here.End.Y > layout.Height) continue;
                if (here.Grow(gap).Intersects(body)) continue;
                bool taken = false;
                foreach (var box in trick) taken |= here.Grow(gap).Intersects(box);
                if (!taken) return here;
            }
        return null;
    }

    /// <summary>
    /// Card <paramref name="index"/> of a run laid in the clear patch ahead of the seat,
    /// or at its <see cref="Spot"/> when there is none.
    /// </summary>
    public static Rect2 InFront(TableLayout layout, int place, int index, int count)
    {
        var card = layout.TrickCard(place).Size * .6f;
        float step = card.X * .36f;
        var row = new Vector2(card.X + step * (count - 1), card.Y);
        var spare = Ahead(layout, place, row);
        if (spare is not { } slot) return Spot(layout, place, index, count);
        // Cards step from the patch's left edge; the patch was sized for count cards so the last
        // one ends at its right edge.
        return new Rect2(slot.Position.X + index * step, slot.Position.Y, card.X, card.Y);
    }

    /// <summary>Card <paramref name="index"/>'s glide from the hand to its place at the run.</summary>
    public static void LayIn(CardSlot slot, Rect2 spot, int index, bool fromFan, Action landed)
    {
        if (fromFan)
        {
            // A card from the fan starts face down and turns over on its way.
            slot.FaceDown = true;
            // The flip starts a tenth of a second after its card's glide so it turns mid-flight.
            slot.Flip(.3, true, .1 + index * Beat);
        }
        double delay = index * Beat;
        var glide = slot.CreateTween();
        glide.TweenProperty(slot, "position", spot.Position, Into).SetDelay(delay)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        glide.Parallel().TweenProperty(slot, "size", spot.Size, Into).SetDelay(delay);
        glide.Parallel().TweenProperty(slot, "rotation", 0f, Into).SetDelay(delay);
        // Runs after the parallel glides finish, so landed fires once the card is in place.
        glide.TweenCallback(Callable.From(landed));
        slot.Hop(Into, delay);
        // The sound is timed near the card's arrival.
        Sound.Later("deal", delay + .3, -3);
    }

    /// <summary>Slides a card back to <paramref name="to"/>, then calls <paramref name="done"/>.</summary>
    public static void Close(CardSlot slot, Vector2 to, Action done)
    {
        var sweep = slot.CreateTween();
        sweep.TweenProperty(slot, "position", to, .2)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        sweep.TweenCallback(Callable.From(done));
    }

    /// <summary>How long a run of <paramref name="count"/> cards takes to go back home.</summary>
    public static double HomeTime(int count) => .3 + (count - 1) * Beat;

    /// <summary>
    /// Sends card <paramref name="index"/> of a run back to its place in the hand, one beat
    /// after the card before it, turning it over first when <paramref name="faceDown"/> is set.
    /// </summary>
    public static void GoHome(CardSlot slot, int index, Vector2 to, Vector2 size, float angle, bool faceDown)
    {
        double delay = index * Beat;
        if (faceDown) slot.Flip(.2, false, delay);
        var back = slot.CreateTween();
        back.TweenProperty(slot, "position", to, .3).SetDelay(delay)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        back.Parallel().TweenProperty(slot, "size", size, .3).SetDelay(delay);
        back.Parallel().TweenProperty(slot, "rotation", (double)angle, .3).SetDelay(delay);
        Sound.Later("deal", delay + .2, -6);
    }
}

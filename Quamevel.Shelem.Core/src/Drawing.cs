using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>
/// The draw that opens a Shelem round, and the seating it leaves behind.
///
/// Cards are turned up one at a time, starting at a given seat and moving
/// round. The seat that turns up the first ace is <paramref name="First"/>;
/// the seat that turns up the second ace is its <paramref name="Partner"/>.
/// </summary>
public sealed record ShelemDrawing(
    IReadOnlyList<Play> Flips,
    int First,
    int Partner
)
{
    /// <summary>
    /// The two seats to exchange so that the partner sits where the rules put
    /// the first ace's partner. <c>null</c> when the aces already turned up
    /// exactly there.
    /// </summary>
    public (int, int)? Swap => Partner == ShelemRules.Partner(First)
        ? null
        : (Partner, ShelemRules.Partner(First));

    /// <summary>The four seats, with <see cref="Swap"/> applied.</summary>
    public IReadOnlyList<int> Order
    {
        get
        {
            int[] chairs = { 0, 1, 2, 3 };

            // Swap is null when Partner already sits at ShelemRules.Partner(First), and then Order
            // is the identity 0,1,2,3.
            if (Swap is var (one, other))
                (chairs[one], chairs[other]) = (chairs[other], chairs[one]);

            return chairs;
        }
    }

    /// <summary>The hand a chair will hold.</summary>
    public int SeatOf(int chair) => Order.ToList().IndexOf(chair);
}

public static class ShelemDraw
{
    /// <summary>
    /// A shuffled pack turned up until both aces are out, and not one card
    /// after.
    /// </summary>
    public static ShelemDrawing Open(IRandomSource random, int first = 0) =>
        Open(first, () => Deck.Shuffled(random));

    /// <summary>
    /// A shuffled pack turned up until the first ace. The seat that turned it
    /// up is first, and its partner is the seat the rules pair it with.
    /// </summary>
    public static ShelemDrawing ForDealer(IRandomSource random, int first)
    {
        var flips = new List<Play>();
        int seat = first;

        foreach (var turn in Deck.Shuffled(random))
        {
            // The ace itself is recorded before returning, so Flips always ends on it.
            flips.Add(new Play(seat, turn));

            // The ace ends the draw: the seat that turned it is first, and
            // is partnered by the seat the rules pair it with.
            if (turn.Rank == Rank.Ace)
                return new ShelemDrawing(flips, First: seat, Partner: ShelemRules.Partner(seat));

            seat = ShelemRules.Next(seat);
        }

        // Only a pack with no ace at all reaches here.
        throw new ShelemRuleException("a pack with no ace");
    }

    /// <param name="first">The first turn falls on this seat and runs round.</param>
    /// <param name="pack">
    /// Supplies a fresh pack each time the previous one is turned up without
    /// both aces appearing.
    /// </param>
    public static ShelemDrawing Open(int first, Func<IReadOnlyList<Card>> pack)
    {
        var flips = new List<Play>();
        int? firstAce = null;
        int seat = first;

        // A bound on the number of flips, so a pack that never shows two aces
        // cannot keep the draw going forever.
        while (flips.Count <= 416)
        {
            // A fresh pack is taken when one runs out; seat and firstAce carry over, so turns
            // continue round the table across packs.
            foreach (var turn in pack())
            {
                flips.Add(new Play(seat, turn));

                if (turn.Rank == Rank.Ace)
                {
                    if (firstAce is null)
                    {
                        firstAce = seat;
                    }
                    else
                    {
                        // The second ace is the last card added: the draw stops on it and no card
                        // follows.
                        return new ShelemDrawing(flips, firstAce.Value, Partner: seat);
                    }
                }

                seat = ShelemRules.Next(seat);
                // Skipping the first ace's seat means only the other three seats turn up cards
                // until the second ace, so the partner always differs from First.
                if (seat == firstAce) // the first ace's seat turns up no more cards
                    seat = ShelemRules.Next(seat);
            }
        }

        // Reached only once a finished pack leaves more than 416 flips without a second ace.
        throw new ShelemRuleException("a draw that never finds its two aces");
    }
}

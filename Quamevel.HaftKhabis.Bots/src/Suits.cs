using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Bots;

/// <summary>Which suit a hand leaves behind.</summary>
public static class Suits
{
    /// <summary>
    /// The longest suit in a hand, Jacks not counted; ties prefer a suit the victim has been seen lacking, then the suit already in force.
    /// </summary>
    /// <param name="hand">The cards left.</param>
    /// <param name="inForce">The suit already in force.</param>
    /// <param name="view">What the brain has seen, or nothing.</param>
    /// <param name="victim">The seat that would face the suit, or nothing.</param>
    public static Suit Longest(IEnumerable<Card> hand, Suit inForce, SeatView? view = null, int? victim = null)
    {
        var counts = new int[4];
        foreach (Card card in hand)
        {
            if (card.Rank != Rank.Jack)
            {
                // Assumes the suit enum values are 0 to 3, as indexes into counts.
                counts[(int)card.Suit]++;
            }
        }

        // OrderBy is stable, so once all three keys tie, enum order decides; without a view or
        // victim the middle key is false for every suit.
        return Enum.GetValues<Suit>()
            .OrderByDescending(suit => counts[(int)suit])
            .ThenByDescending(suit => view is not null && victim is int seat && view.SeenLacking(seat, suit))
            .ThenByDescending(suit => suit == inForce)
            .First();
    }
}

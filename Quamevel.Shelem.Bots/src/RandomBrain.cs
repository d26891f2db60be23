using Quamevel.Cards;

using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// Bids, lays and plays at random.
/// </summary>
public sealed class RandomBrain : IShelemBrain
{
    private readonly IRandomSource _random;

    /// <summary>Plays at random with the given random source.</summary>
    public RandomBrain(IRandomSource random) => _random = random;

    /// <inheritdoc/>
    public string Name => "random";

    /// <inheritdoc/>
    public int? Bids(SeatView view)
        => view.HighBidder is null && _random.Next(3) == 0 ? view.NextBid : null;

    /// <inheritdoc/>
    public Laying Lays(SeatView view)
    {
        // Shuffling a copy leaves the view's hand in its order.
        var hand = view.Hand.ToArray();
        Deck.Shuffle(hand, _random);

        // With no-hokm calls allowed, the call is drawn among the first four Call values. Without
        // them it is always the first value.
        int calls = view.Rules.NoHokmCalls ? 4 : 1;

        return new Laying(hand.Take(view.Rules.WidowSize).ToArray(), (Call)_random.Next(calls));
    }

    /// <inheritdoc/>
    public Card Plays(SeatView view)
    {
        var legal = view.Legal;
        return legal[_random.Next(legal.Count)];
    }
}

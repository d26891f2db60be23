using Quamevel.Cards;

using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// The top rung: card play is settled by playing the fight out, not by reading the hand.
/// </summary>
/// <remarks>
/// Bidding counts the hand's worth and leaves a margin under it.  Laying picks the best call for
/// its hand with the same counts.  Card play rolls every legal card out against a number of
/// guessed deals and plays the one that scores best.
/// </remarks>
public sealed class HardBrain : IShelemBrain
{
    /// <summary>
    /// The tricks a no-hokm call must beat the best hokm by before it is preferred.
    /// </summary>
    public const double NoHokmMargin = 0.5;

    /// <summary>
    /// What the hand's worth is held back by before Hard will commit to a bid, in points.
    /// </summary>
    public const double Caution = 10;

    private readonly IRandomSource _random;
    private readonly int _deals;
    private readonly double _caution;
    private readonly double _noHokmMargin;

    /// <summary>Plays with the given random source and how many deals it rolls out (24 by default).</summary>
    public HardBrain(IRandomSource random, int deals = 24, double caution = Caution, double noHokmMargin = NoHokmMargin)
    {
        _random = random;
        _deals = deals;
        _caution = caution;
        _noHokmMargin = noHokmMargin;
    }

    /// <inheritdoc/>
    public string Name => "hard";

    /// <inheritdoc/>
    public int? Bids(SeatView view)
        => Assess.Bid(view, Assess.Worth(view.Hand, view.Rules, _noHokmMargin) - _caution);

    /// <inheritdoc/>
    public Laying Lays(SeatView view)
    {
        // The same margin is used as in bidding, so the call laid is the one the bid was counted
        // on.
        var (call, _) = Assess.BestCall(view.Hand, view.Rules, _noHokmMargin);

        return new Laying(Assess.ToLay(view.Hand, call, call == Call.Hokm ? Assess.BestSuit(view.Hand) : null, view.Rules), call);
    }

    /// <inheritdoc/>
    public Card Plays(SeatView view)
    {
        var legal = view.Legal;
        // A forced card needs no rollouts, which saves the whole loop.
        if (legal.Count == 1)
            return legal[0];

        var value = new double[legal.Count];

        // Every legal card is scored against the same guessed deal, so the cards are compared on
        // equal deals. Cost grows as deals times legal cards.
        for (int deal = 0; deal < _deals; deal++)
        {
            var guess = Rollout.Deal(view, _random);

            for (int i = 0; i < legal.Count; i++)
                value[i] += Rollout.Value(view, guess, legal[i]);
        }

        // A strict > keeps the earliest legal card on ties. With zero deals every value is 0, so
        // the first card is played.
        int best = 0;
        for (int i = 1; i < legal.Count; i++)
            if (value[i] > value[best])
                best = i;

        return legal[best];
    }
}

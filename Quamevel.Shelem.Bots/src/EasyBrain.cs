using Quamevel.Cards;

using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// The first rung: bids by counting its hand and plays its cards by habit.
/// </summary>
/// <remarks>
/// Easy lays the hand's ducks into the widow and always calls its best suit as hokm.
/// </remarks>
public sealed class EasyBrain : IShelemBrain
{
    /// <summary>
    /// This is null when no rules are given. Plain then derives the rules from the seat at each
    /// bid.
    /// </summary>
    private readonly ShelemRules _plain;

    /// <summary>
    /// Bids under the given rules, or under the seat's rules with the no-hokm calls left out.
    /// </summary>
    public EasyBrain(ShelemRules? rules = null) => _plain = rules!;

    /// <inheritdoc/>
    public string Name => "easy";

    /// <inheritdoc/>
    public int? Bids(SeatView view)
        => Assess.Bid(view, Assess.Worth(view.Hand, Plain(view), 0));

    /// <inheritdoc/>
    public Laying Lays(SeatView view)
    {
        var hokm = Assess.BestSuit(view.Hand);

        return new Laying(Assess.ToLay(view.Hand, Call.Hokm, hokm, view.Rules), Call.Hokm);
    }

    /// <inheritdoc/>
    public Card Plays(SeatView view)
        => Habit.Pick(view.Hand, Rollout.SpotOf(view));

    /// <summary>
    /// The with expression copies the seat's rules with no-hokm calls off, so bidding counts only
    /// hokm strength. This matches Lays, which always calls hokm.
    /// </summary>
    private ShelemRules Plain(SeatView view)
        => _plain ?? view.Rules with { NoHokmCalls = false };
}

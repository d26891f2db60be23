using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Bots;

/// <summary>Picks a legal move uniformly at random, and says "tak" half the time.</summary>
/// <param name="random">The source of the random choices.</param>
public sealed class RandomBrain(IRandomSource random) : IKhabisBrain
{
    /// <inheritdoc/>
    public string Name => "random";

    /// <inheritdoc/>
    public Move Choose(SeatView view)
    {
        // Assumes at least one legal move is offered; an empty list would make the index out of
        // range.
        IReadOnlyList<Move> moves = view.Moves;
        return moves[random.Next(moves.Count)];
    }

    /// <inheritdoc/>
    public bool SaysTak(SeatView view) => random.Next(2) == 0;
}

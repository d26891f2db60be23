using System.Collections.Generic;
using Quamevel.Cards;
using Quamevel.Pasur.Core;

namespace Quamevel.Pasur.Bots;

// The brainless one: every legal move is as good as any other.
public sealed class RandomBrain : IPasurBrain
{
    private readonly IRandomSource _random;

    public RandomBrain(IRandomSource random) => _random = random;

    public string Name => "random";

    public Move Choose(SeatView view)
    {
        IReadOnlyList<Move> moves = view.Moves;
        // Expects at least one legal move. Each is equally likely.
        return moves[_random.Next(moves.Count)];
    }
}

using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Pasur.Core;

namespace Quamevel.Pasur.Bots;

// The brain a seat is turned over to when its driver leaves the table: it takes whenever it
// can, picking among the takes at random, and otherwise plays any legal move at random.
public sealed class LeaverBrain : IPasurBrain
{
    private readonly IRandomSource _random;

    public LeaverBrain(IRandomSource random) => _random = random;

    public string Name => "جانشین";

    public Move Choose(SeatView view)
    {
        IReadOnlyList<Move> moves = view.Moves;
        // An empty move list is a broken deal state, so it fails loudly instead of indexing out of
        // range.
        if (moves.Count == 0)
            throw new PasurRuleException($"chair {view.Seat} has nothing it may play");
        // Any take is preferred over a lay, whatever it takes. Only with no take does a lay get
        // chosen.
        Move[] takes = moves.Where(move => !move.Lays).ToArray();
        return takes.Length > 0 ? takes[_random.Next(takes.Length)] : moves[_random.Next(moves.Count)];
    }
}

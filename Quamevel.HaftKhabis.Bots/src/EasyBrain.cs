using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Bots;

/// <summary>
/// Plays the first card it can, keeps the Jacks, names its longest suit, and forgets to say "tak" now and then. Barely looks at the rest of the hand.
/// </summary>
/// <param name="random">Decides whether to remember "tak".</param>
/// <param name="forgetsInTen">How often it forgets: the chance is out of ten.</param>
public sealed class EasyBrain(IRandomSource random, int forgetsInTen = 2) : IKhabisBrain
{
    /// <inheritdoc/>
    public string Name => "easy";

    /// <inheritdoc/>
    public Move Choose(SeatView view)
    {
        // Draws and other moves are set aside so only card plays compete for the first pick.
        List<Move> plays = [.. view.Moves.Where(move => move.Kind == MoveKind.Play)];
        if (plays.Count == 0)
        {
            return view.Moves[0];      // no card to play: take whatever move is offered first
        }

        // Order follows view.Moves, so the first non-Jack play offered wins, with no weighing of
        // the hand.
        Move? noJack = plays.FirstOrDefault(move => move.Card!.Value.Rank != Rank.Jack);
        if (noJack is not null)
        {
            return noJack;             // never the Jack if anything else will do
        }

        // Every play left is a Jack here; the Jack itself is excluded from the count so it cannot
        // sway the named suit.
        Card jack = plays[0].Card!.Value;
        Suit longest = Suits.Longest(view.Hand.Where(card => card != jack), view.Top.Suit);
        return Move.Play(jack, longest);
    }

    /// <inheritdoc/>
    public bool SaysTak(SeatView view) => random.Next(10) >= forgetsInTen;
}

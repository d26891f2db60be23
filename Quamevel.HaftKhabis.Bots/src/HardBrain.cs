using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Bots;

/// <summary>
/// A brain whose every move is scored: an empty hand at once, then by what playing costs now and what is left to face next.
/// </summary>
public sealed class HardBrain : IKhabisBrain
{
    /// <inheritdoc/>
    public string Name => "hard";

    /// <inheritdoc/>
    public bool SaysTak(SeatView view) => true;

    /// <inheritdoc/>
    public Move Choose(SeatView view)
    {
        IReadOnlyList<Move> moves = view.Moves;
        // A single move needs no scoring, which also skips the hand and seat lookups.
        if (moves.Count == 1)        // the only legal move
        {
            return moves[0];
        }

        Move? best = null;
        double bestScore = double.NegativeInfinity;
        // Strict greater-than keeps the earliest move on a tie, so equal scores fall back to offer
        // order.
        foreach (Move move in moves)
        {
            double score = Score(move, view);
            if (score > bestScore)
            {
                bestScore = score;
                best = move;
            }
        }

        return best!;
    }

    private static double Score(Move move, SeatView view)
    {
        if (move.Kind == MoveKind.Draw)
        {
            // A draw owing cards costs three per card, so owing 2 scores -6 and owing 5 scores
            // -15; a plain draw is -10.
            return view.Top.Owed > 0 ? -3 * view.Top.Owed : -10;
        }

        if (move.Kind == MoveKind.Pass)
        {
            return -2;
        }

        Card card = move.Card!.Value;
        var left = view.Hand.ToList();
        left.Remove(card);
        // Emptying the hand outranks every other score.
        if (left.Count == 0)
        {
            return 1000;
        }

        Suit suit = move.Names ?? card.Suit;
        // A Ten that reverses sends play the other way, so the victim is the seat on that side.
        int onward = view.Rules.TenReverses && card.Rank == Rank.Ten ? -view.Direction : view.Direction;
        int victim = view.Rules.Next(view.Seat, onward);
        // Max guards an empty hand against division by zero; exposure is 6 for one card, 1.5 for
        // four.
        int count = Math.Max(1, view.HandCounts[victim]);
        double exposure = 6.0 / count;

        // Each non-Jack card left in the suit in force adds 1.5, so three such cards make 14.5.
        double score = 10 + 1.5 * left.Count(c => c.Suit == suit && c.Rank != Rank.Jack);
        if (view.SeenLacking(victim, suit))
        {
            score += 3 + exposure;     // the victim has been seen lacking this suit
        }

        switch (card.Rank)
        {
            case Rank.Seven when view.Rules.SevenDraws > 0:
                if (view.Top.Owed > 0)
                {
                    score += 20;       // a raise
                }
                else
                {
                    score += 2 + 2 * exposure;
                    bool keepable = left.Count(c => c.Rank == Rank.Seven) > 0;
                    if (!keepable && count >= 4)
                    {
                        score -= 4;    // no other Seven left while the next hand is still large
                    }
                }

                break;
            case Rank.Eight when view.Rules.EightPlaysAgain:
                // Playing again is only worth it if some card left fits on this one; otherwise the
                // extra turn is wasted.
                score += left.Any(c => Plays.Fits(c, new PileTop(card, suit, 0), view.Rules)) ? 4 : -9;
                break;
            case Rank.Ace when view.Rules.AceSkips:
                // With two players a skip returns the turn, so it is scored like playing again.
                if (view.Rules.Players == 2)
                {
                    score += left.Any(c => Plays.Fits(c, new PileTop(card, suit, 0), view.Rules)) ? 4 : -9;
                }
                else
                {
                    score += exposure;
                }

                break;
            case Rank.Ten when view.Rules.TenReverses && view.Rules.Players > 2:
                {
                    int onEnd = view.Rules.Next(view.Seat, view.Direction);
                    // Rewards reversing when the seat on the current side is short and the new
                    // victim is long.
                    score += 6.0 / Math.Max(1, view.HandCounts[onEnd]) - exposure;
                    break;
                }
            case Rank.Jack when view.Rules.JackIsWild:
                if (left.Count > 1)
                {
                    score -= 7;        // a wild card spent while the hand is still long
                }

                // The victim-aware tiebreak is used here, unlike in EasyBrain.
                if (move.Names != Suits.Longest(left, view.Top.Suit, view, victim))
                {
                    score -= 5;        // not the suit the victim is least likely to hold
                }

                break;
        }

        return score;
    }
}

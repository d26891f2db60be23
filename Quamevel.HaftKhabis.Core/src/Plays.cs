/*
 * Works out the legal moves against the pile top. Fits tests one card, AsMoves turns a card into
 * moves with one per suit for a wild jack, and Moves gathers them. Right after a draw, only the
 * drawn card or a pass is offered; otherwise it offers every fitting card plus a draw when
 * allowed.
 */
using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Core;

/// <summary>
/// Suit is the suit in force, which Fits matches instead of the card's own suit, and Owed is a
/// pending draw count.
/// </summary>
public readonly record struct PileTop(Card Card, Suit Suit, int Owed);

public sealed record Move(MoveKind Kind, Card? Card = null, Suit? Names = null)
{
    public static Move Play(Card card, Suit? names = null) => new(MoveKind.Play, card, names);
    public static Move Draw { get; } = new(MoveKind.Draw);
    public static Move Pass { get; } = new(MoveKind.Pass);

    public override string ToString() => Kind switch
    {
        MoveKind.Play => Names is { } goals ? $"{Card} names {Quamevel.Cards.Card.SuitLetter(goals)}" : Card.Value.ToString(),
        MoveKind.Draw => "draw",
        _ => "pass",
    };
}

public static class Plays
{
    public static bool Fits(Card card, PileTop top, KhabisRules rules)
    {
        // This check comes first, so while a draw is owed even a wild jack does not fit.
        if (top.Owed > 0) return rules.SevensStack && card.Rank == Rank.Seven;
        if (rules.JackIsWild && card.Rank == Rank.Jack) return true;
        return card.Suit == top.Suit || card.Rank == top.Card.Rank;
    }

    /// Which move does playing this card mean? A jack is every suit at once; the rest are one.
    public static IEnumerable<Move> AsMoves(Card card, KhabisRules rules) =>
        rules.JackIsWild && card.Rank == Rank.Jack
            ? Enum.GetValues<Suit>().Select(goals => Move.Play(card, goals))
            : new[] { Move.Play(card) };

    public static IReadOnlyList<Move> Moves(IReadOnlyList<Card> hand, PileTop top, Card? drawn, KhabisRules rules)
    {
        var moves = new List<Move>();

        // A drawn card replaces the hand entirely, and a pass is always offered so the turn can
        // end.
        if (drawn is { } given)
        {
            if (rules.PlayTheDrawnCard && Fits(given, top, rules)) moves.AddRange(AsMoves(given, rules));
            moves.Add(Move.Pass);
            return moves;
        }

        // Equal cards in the hand add their moves only once.
        foreach (var card in hand.Distinct())
            if (Fits(card, top, rules)) moves.AddRange(AsMoves(card, rules));

        // With 2 owed and a seven in hand under SevensStack, the moves are that seven and Draw.
        if (moves.Count == 0 || top.Owed > 0 || !rules.DrawOnlyWhenStuck)
            moves.Add(Move.Draw);

        return moves;
    }
}

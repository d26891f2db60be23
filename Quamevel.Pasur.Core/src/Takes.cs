/*
 * Finds which floor cards a played card can capture and turns them into legal moves. Options
 * dispatches on rank and uses the recursive Sums for number cards. Moves pairs each option with
 * its card and adds plain lays, Allows checks a chosen capture against Options, and MakesSur
 * decides whether a capture that clears the floor earns a sur.
 */
using Quamevel.Cards;
namespace Quamevel.Pasur.Core;

/// <summary>A number card takes any combination of number cards that sums with it to eleven. A jack takes everything but queens and kings, a queen takes a queen, a king takes a king.</summary>
public static class Takes
{
    /// <summary>
    /// Aces count as one and other number ranks as their Rank enum value; null marks faces, which
    /// IsFace relies on.
    /// </summary>
    public static int? Value(Card card) => card.Rank switch
    {
        Rank.Jack or Rank.Queen or Rank.King => null,
        Rank.Ace => 1,
        _ => (int)card.Rank,
    };
    public static bool IsFace(Card card) => Value(card) is null;

    public static IReadOnlyList<IReadOnlyList<Card>> Options(Card card, IReadOnlyList<Card> floor, int eleven = 11)
    {
        var options = new List<IReadOnlyList<Card>>();
        switch (card.Rank)
        {
            case Rank.Jack:
                var jacks = floor.Where(on => on.Rank != Rank.Queen && on.Rank != Rank.King).ToArray();
                if (jacks.Length > 0) options.Add(jacks);
                break;
            case Rank.Queen or Rank.King:
                foreach (var on in floor) if (on.Rank == card.Rank) options.Add([on]);
                break;
            default:
                var numbers = floor.Where(on => !IsFace(on)).OrderBy(on => Value(on)).ThenBy(on => on).ToArray();
                // Sorting ascending lets Sums stop early; the target is eleven minus the card's
                // value, so a seven looks for floor cards summing to four.
                Sums(numbers, 0, eleven - Value(card)!.Value, [], options);
                break;
        }
        return options;
    }

    static void Sums(Card[] numbers, int from, int left, List<Card> chosen, List<IReadOnlyList<Card>> found)
    {
        // An empty set is not a take, so a card already worth eleven yields no option.
        if (left == 0) { if (chosen.Count > 0) found.Add(chosen.ToArray()); return; }
        for (var i = from; i < numbers.Length; i++)
        {
            var value = Value(numbers[i])!.Value;
            if (value > left) return;                    // sorted ascending
            chosen.Add(numbers[i]);
            // Recursing from i + 1 uses each floor card once and yields each subset once rather
            // than every ordering of it.
            Sums(numbers, i + 1, left - value, chosen, found);
            chosen.RemoveAt(chosen.Count - 1);
        }
    }

    public static IReadOnlyList<Move> Moves(IReadOnlyList<Card> hand, IReadOnlyList<Card> floor, PasurRules rules)
    {
        var moves = new List<Move>();
        foreach (var card in hand)
        {
            var options = Options(card, floor, rules.Eleven);
            foreach (var option in options) moves.Add(new Move(card, option));
            // Laying is offered when the card takes nothing, or for every card when the rules do
            // not force a take.
            if (options.Count == 0 || !rules.MustTake) moves.Add(Move.Lay(card));
        }
        return moves;
    }

    /// <summary>Whether taking exactly these cards with this card is one of its options.</summary>
    public static bool Allows(Card card, IReadOnlyList<Card> floor, IReadOnlyList<Card> taken, int eleven = 11)
        => Options(card, floor, eleven).Any(option => option.OrderBy(c => c).SequenceEqual(taken.OrderBy(c => c)));

    public static bool MakesSur(Move move, IReadOnlyList<Card> floor, PasurRules rules, bool lastDeal)
        => !move.Lays && move.Taken.Count == floor.Count
        && (rules.JackMakesSur || move.Card.Rank != Rank.Jack)
        && (rules.SurInLastDeal || !lastDeal);
}

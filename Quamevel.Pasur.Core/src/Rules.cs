using Quamevel.Cards;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Pasur.Core;

/// <summary>
/// Everything a seat may know. No opponent's hand.
/// </summary>
public sealed record SeatView(
    int Seat,
    PasurRules Rules,
    IReadOnlyList<Card> Hand,
    IReadOnlyList<Card> Floor,
    IReadOnlyList<int> HandCounts,
    IReadOnlyList<IReadOnlyList<Card>> Taken,
    IReadOnlyList<int> Surs,
    IReadOnlyList<int> Score,
    int Stock,
    int Dealer,
    int Turn,
    int DealNumber,
    bool LastDeal,
    bool RoundOver)
{
    public int Side => Rules.SideOf(Seat);

    public bool MyTurn => !RoundOver && Turn == Seat;

    /// <summary>
    /// No legal plays are offered when it is not this seat's turn or the round is over, so callers
    /// get an empty list rather than a stale one.
    /// </summary>
    public IReadOnlyList<Move> Moves => MyTurn ? Takes.Moves(Hand, Floor, Rules) : [];

    /// <summary>What a card counter cannot see any more: not yours, not on the floor, not taken.</summary>
    public IReadOnlyList<Card> Unseen()
    {
        // The unseen cards are the full pack minus this hand, the floor and every taken pile, so
        // opponents' hands and the stock both count as unseen.
        HashSet<Card> seen = new(Hand);
        seen.UnionWith(Floor);
        foreach (IReadOnlyList<Card> mine in Taken)
        {
            seen.UnionWith(mine);
        }

        return Deck.Ordered().Where(card => !seen.Contains(card)).ToArray();
    }
}

/// <summary>
/// A play. <see cref="Taken"/> empty is a lay.
/// </summary>
public sealed record Move(Card Card, IReadOnlyList<Card> Taken)
{
    public static Move Lay(Card card) => new(card, Array.Empty<Card>());

    public bool Lays => Taken.Count == 0;

    public override string ToString() => Lays ? $"{Card} lays" : $"{Card} takes {string.Join(' ', Taken)}";

    /// <summary>
    /// The same card taking the same cards, in any order, as <see cref="Takes.Allows"/> compares
    /// captures.
    /// </summary>
    public bool Equals(Move? other) =>
        other is not null && Card == other.Card && Taken.OrderBy(c => c).SequenceEqual(other.Taken.OrderBy(c => c));

    /// <summary>
    /// XOR ignores order, so the same taken cards listed in any order hash alike. A card listed
    /// twice cancels itself out.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = Card.GetHashCode();
        foreach (Card taken in Taken)
        {
            hash ^= taken.GetHashCode() * 397;
        }

        return hash;
    }
}

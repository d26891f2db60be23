using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Core;

/// <summary>What one seat is allowed to know. <see cref="Hand"/> is the seat's
/// own and <see cref="HandCounts"/> is how many cards every seat holds; the
/// facedown stock is given only as its size.</summary>
public sealed record SeatView(
    /// <summary>Whose view this is.</summary>
    int Seat,
    /// <summary>The variant in force.</summary>
    KhabisRules Rules,
    /// <summary>The seat's own hand.</summary>
    IReadOnlyList<Card> Hand,
    /// <summary>The face-up top card.</summary>
    PileTop Top,
    /// <summary>The card drawn this turn, else null.</summary>
    Card? Drawn,
    /// <summary>The played pile, in order.</summary>
    IReadOnlyList<Card> Pile,
    /// <summary>Card counts for every seat, indexed by seat.</summary>
    IReadOnlyList<int> HandCounts,
    /// <summary>Size of the facedown stock.</summary>
    int Stock,
    int Dealer,
    int Turn,
    int Direction,
    /// <summary>Hands won.</summary>
    IReadOnlyList<int> Wins,
    /// <summary>Whether this seat has called Tak this hand.</summary>
    bool SaidTak,
    /// <summary>Seats that owe a Tak penalty.</summary>
    IReadOnlyList<int> OwesTak,
    /// <summary>Per seat and suit, whether the seat has been seen to hold none
    /// of that suit.</summary>
    IReadOnlyList<IReadOnlyList<bool>> Lacks,
    /// <summary>Whether the hand has closed, pending the next deal.</summary>
    bool HandOver,
    /// <summary>Whether Tak is blocked.</summary>
    bool TakBlocked)
{
    /// <summary>It is this seat's move.</summary>
    public bool MyTurn => !HandOver && Turn == Seat;

    /// <summary>Legal moves right now. Empty when it is not this seat's turn
    /// or the hand is closed.</summary>
    public System.Collections.Generic.IReadOnlyList<Move> Moves =>
        MyTurn ? Quamevel.HaftKhabis.Core.Plays.Moves(Hand, Top, Drawn, Rules) : System.Array.Empty<Move>();

    /// <summary>The next seat in the current direction of play.</summary>
    public int NextSeat => Rules.Next(Seat, Direction);

    /// <summary>Whether the seat has been seen to hold none of the suit.</summary>
    public bool SeenLacking(int seat, Suit suit) => Lacks[seat][(int)suit];

    /// <summary>Cards this seat has not seen this hand: everything outside its
    /// own hand and the played pile, still facedown or in another hand.</summary>
    public System.Collections.Generic.IReadOnlyList<Card> Unseen()
    {
        // The set is seeded from the seat's own hand so that lookups during the filter stay
        // constant-time; a card in both hand and pile is counted once.
        System.Collections.Generic.HashSet<Card> seen = new(Hand);
        // The drawn card and the face-up top are not added here, so they count as unseen unless
        // they also appear in the hand or the pile.
        seen.UnionWith(Pile);
        // Results keep the order of Deck.Ordered(), so the list is stable between calls for the
        // same hand and pile; an empty hand and pile yields the whole deck.
        return Deck.Ordered().Where(card => !seen.Contains(card)).ToArray();
    }
}

/// <summary>
/// Moves returns only Play, Draw and Pass kinds; Tak calls are not part of this list.
/// </summary>
public enum MoveKind { Play, Draw, Pass }

using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>The four plays of one trick, in the order the players played.</summary>
public sealed class Trick
{
    /// <summary>
    /// The capacity matches the four seats.
    /// </summary>
    private readonly List<CardPlay> _plays = new(4);

    /// <summary>The seat that led the trick.</summary>
    public Seat Leader { get; }

    /// <summary>The plays so far, in order.</summary>
    public IReadOnlyList<CardPlay> Plays => _plays;

    /// <summary>The number of plays so far.</summary>
    public int Count => _plays.Count;

    /// <summary>The suit that led the trick, or none when no one has played yet.</summary>
    public Suit? LedSuit => _plays.Count > 0 ? _plays[0].Card.Suit : null;

    /// <summary>True once all four seats have played.</summary>
    public bool IsComplete => _plays.Count == 4;

    /// <summary>An empty trick led by a seat.</summary>
    public Trick(Seat leader) => Leader = leader;

    /// <summary>Adds a play in play order; a fifth play is a rule violation.</summary>
    internal void Add(Seat seat, Card card)
    {
        // The check comes before the add, so the count never goes past four.
        if (IsComplete) throw new HokmRuleException("a fifth card on a finished trick");
        // Seat order and card legality are not checked here; the caller must enforce them.
        _plays.Add(new CardPlay(seat, card));
    }

    /// <summary>The seat that currently wins the trick; none for an empty trick.</summary>
    public Seat? WinningSeat(Suit? trump, Call call = Call.Hokm)
        => _plays.Count > 0 ? TrickRules.Best(_plays, trump, call).Seat : null;

    /// <summary>The seat that won a finished trick.</summary>
    public Seat Winner(Suit? trump, Call call = Call.Hokm)
    {
        // This needs all four plays; WinningSeat gives the leader of a trick still in progress.
        if (!IsComplete) throw new HokmRuleException("the trick is not finished");
        return TrickRules.Best(_plays, trump, call).Seat;
    }
}

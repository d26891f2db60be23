using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Core;

/// <summary>The draw at the start of a hand: every card flipped, with the chair it went to, and the turn order it gives.</summary>
public sealed record KhabisDraw(
    IReadOnlyList<(int Chair, Card Card)> Flips,
    IReadOnlyList<int> Order)
{
    /// <summary>Flips cards from a shuffled deck round the table until all but one chair have an ace; the last chair goes last.</summary>
    public static KhabisDraw Open(int players, IRandomSource random, int from = 0)
    {
        // With fewer than two chairs the draw could never fix a turn order.
        if (players < 2)
            throw new KhabisRuleException($"a draw for {players}");
        var flips = new List<(int, Card)>();
        var order = new List<int>();
        var chair = from;
        foreach (var card in Deck.Shuffled(random))
        {
            // This is checked before the next flip, so no card is drawn once players - 1 aces are
            // out. For example, with 3 players the draw ends at the second ace.
            if (order.Count >= players - 1)
                break;
            // Chairs that already hold an ace get no more cards. The loop always stops, because
            // fewer than players - 1 chairs are taken when this line is reached.
            while (order.Contains(chair))
                chair = (chair + 1) % players;
            flips.Add((chair, card));
            if (card.Rank == Rank.Ace)
                order.Add(chair);
            chair = (chair + 1) % players;
        }
        // This takes the lowest chair still without an ace and puts it last.
        order.Add(Enumerable.Range(0, players).First(c => !order.Contains(c)));
        return new KhabisDraw(flips, order);
    }

    /// <summary>Where a chair sits in the turn order.</summary>
    public int SeatOf(int chair)
    {
        // A chair's index in Order is its seat, so seat 0 is the first ace.
        for (var i = 0; i < Order.Count; i++)
            if (Order[i] == chair) return i;
        throw new KhabisRuleException($"no chair {chair}");
    }
}

/// <summary>What one move comes to: the seat that played, the drawn cards, the notices.</summary>
/// <param name="Fined">A tak of the player's own that missed.</param>
/// <param name="HandOver">The hand is decided: dealer and winner, turns and reshuffles.</param>
public sealed record Moved(
    int Seat,
    Move Move,
    IReadOnlyList<Card> Drawn,
    bool Passed,
    bool Reshuffled,
    int? Skipped = null,
    bool Reversed = false,
    bool Again = false,
    bool OwesTak = false,
    TakMissed? Fined = null,
    HandResult? HandOver = null);

/// <summary>The outcome of pressing a tak: whether it was said, and the cards drawn.</summary>
public sealed record TakPress(bool Saying, IReadOnlyList<Card> Drawn, bool Reshuffled)
{
    /// <summary>
    /// These are shared instances with no drawn cards, so False is false for both.
    /// </summary>
    public static TakPress Said { get; } =
        new(Saying: true, Drawn: Array.Empty<Card>(), Reshuffled: false);
    public static TakPress Nothing { get; } =
        new(Saying: false, Drawn: Array.Empty<Card>(), Reshuffled: false);
    /// <summary>Whether any card was drawn.</summary>
    public bool False => Drawn.Count > 0;
}

/// <summary>A tak that missed: the seat, the cards drawn, and whether the deck was reshuffled.</summary>
public sealed record TakMissed(
    int Seat,
    IReadOnlyList<Card> Drawn,
    bool Reshuffled);

/// <summary>What is decided at the end of a hand, for the next one.</summary>
public sealed record HandResult(
    int Number,
    int Dealer,
    int Winner,
    IReadOnlyList<int> CardsLeft,
    int Turns,
    int Reshuffles);

using Quamevel.Cards;

namespace Quamevel.Pasur.Core;

/// <summary>
/// The draw for who opens a game of Pasur: the shuffled deck is dealt face up one card at a
/// time, seat by seat, starting from a random seat, until the first ace turns up. The seat
/// that receives that ace plays first, and the seat before it deals.
/// </summary>
public sealed record PasurDraw(IReadOnlyList<(int Seat, Card Card)> Flips)
{
    /// <summary>
    /// The flips, in order; the last of them turned the ace.
    /// </summary>
    public IReadOnlyList<(int Seat, Card Card)> Flips { get; init; } = Flips;

    /// <summary>The seat that drew the ace and so plays first.</summary>
    public int First => Flips[^1].Seat;

    /// <summary>
    /// The seat that deals: the one just before the first player in seat order.
    /// </summary>
    public int Dealer(PasurRules rules) => (First + rules.Players - 1) % rules.Players;

    /// <summary>Draws for the first player: deals the shuffled deck one card at a time, from a
    /// random seat onwards, until an ace turns up.</summary>
    /// <exception cref="PasurRuleException">The deck ran out without an ace.</exception>
    public static PasurDraw Open(PasurRules rules, IRandomSource random)
    {
        // The starting seat is random as well as the deck, so the ace does not always fall to the
        // same seat for a given shuffle.
        var seat = random.Next(rules.Players);
        var flips = new List<(int, Card)>();
        foreach (var card in Deck.Shuffled(random))
        {
            flips.Add((seat, card));
            // Stops at the first ace only, so the last flip is always the ace and First reads it
            // from there.
            if (card.Rank == Rank.Ace)
                return new PasurDraw(flips);
            seat = rules.Next(seat);
        }

        // Reached only when the shuffled deck holds no ace at all; Flips is then never built
        // empty.
        throw new PasurRuleException("a draw that never found its ace");
    }
}

/// <summary>What one move produced, for whoever is witnessing the game.</summary>
public sealed record Played(
    int Seat,
    Move Move,
    bool Sur,
    bool NewDeal,
    RoundResult? RoundOver);

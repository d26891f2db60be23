using Quamevel.Cards;
using Quamevel.Hokm.Core;
namespace Quamevel.Hokm.Bots;

/// <summary>
/// The decision side of a player: the opening bid for the hand, and every
/// card after that.
/// </summary>
public interface IPlayerBrain
{
    string Name { get; }

    /// <summary>The trump suit this player names.</summary>
    Suit ChooseTrump(SeatView view);

    /// <summary>The card to play.</summary>
    Card ChooseCard(SeatView view);

    /// <summary>Whether to call weak cards and deal the hand afresh.</summary>
    bool CallsMiddle(SeatView view) => false;

    /// <summary>The contract for the hand; by default no special call.</summary>
    Call ChooseCall(SeatView view) => Call.Hokm;
}

/// <summary>
/// The bot's rule for the middle call: a hand with no suit of three cards
/// and no two-card suit holding a jack or better is called weak.
/// </summary>
public static class MiddleCall
{
    public static bool Weak(SeatView view)
    {
        // Suits absent from the hand never appear, so a void is never a strong suit here.
        foreach (var suit in view.Hand.GroupBy(card => card.Suit))
        {
            var cards = suit.ToArray();
            if (cards.Length >= 3) return false;
            if (cards.Length == 2 && cards.Any(card => card.Rank >= Rank.Jack)) return false;
        }
        // An empty hand has no strong suit and so counts as weak.
        return true;
    }
}

/// <summary>
/// The bot's rule for calling with no hokm named: weigh the hand for each
/// of the two contracts and call the stronger one, or neither.
/// </summary>
public static class NoHokmCall
{
    public static Call Choose(SeatView view)
    {
        // The low contract needs three near-top cards behind two top cards where the top contract
        // needs two.
        int gozasht = Weigh(view, Call.TakNaras, nextWithTwo: 2);
        int jam = Weigh(view, Call.Naras, nextWithTwo: 3);
        // A tie between non-zero weights goes to the top contract.
        if (gozasht == 0 && jam == 0) return Call.Hokm;
        return jam > gozasht ? Call.Naras : Call.TakNaras;
    }

    /// <summary>
    /// How much the hand counts towards a contract: three top cards, or two
    /// with enough near-top cards behind them; otherwise nothing. Each top
    /// card weighs four, each near-top card one.
    /// </summary>
    private static int Weigh(SeatView view, Call call, int nextWithTwo)
    {
        // Heights 12 and up count as top cards and 9 to 11 as near-top, on the scale Calls.Height
        // gives for that contract.
        int top = view.Hand.Count(card => Calls.Height(call, card.Rank) >= 12);
        int near = view.Hand.Count(card => { var h = Calls.Height(call, card.Rank); return h >= 9 && h < 12; });
        // Three top and one near weigh 3 * 4 + 1 = 13; two top with too few near weigh 0.
        return top >= 3 || (top == 2 && near >= nextWithTwo) ? top * 4 + near : 0;
    }
}

/// <summary>
/// The weakest opponent: it plays any card the rules allow it, with no
/// opinion of its hand at all.
/// </summary>
public sealed class RandomBot(IRandomSource random) : IPlayerBrain
{
    public string Name => "تصادفی";

    public Suit ChooseTrump(SeatView view)
    {
        var suits = view.Hand.Select(card => card.Suit).Distinct().ToArray();
        // A hand with no cards falls back to Spades so a trump is always returned.
        return suits.Length == 0 ? Suit.Spades : suits[random.Next(suits.Length)];
    }

    public Card ChooseCard(SeatView view)
    {
        var legal = view.Legal;
        if (legal.Count == 0)
            throw new HokmRuleException($"{view.Me} has nothing it is allowed to play");
        // Every legal card is equally likely, given a uniform random source.
        return legal[random.Next(legal.Count)];
    }
}

using Quamevel.Cards;

using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// Counts of a hand's strength that the bots bid, lay and call by.
/// </summary>
public static class Assess
{
    private const double Help = 3.5;

    /// <summary>
    /// What a trick is worth at average: its own points plus a twelfth of the deck's card points.
    /// </summary>
    public static double PointsATrick(ShelemRules rules)
        => rules.TrickPoints + rules.Worth(Deck.Ordered(rules.Jokers)) / 12d;

    /// <summary>How many tricks this hand takes under a suit calling its hokm.</summary>
    public static double TricksWith(IReadOnlyList<Card> hand, Suit hokm)
    {
        // Each joker counts as one whole trick, whatever the call.
        double tricks = hand.Count(card => card.IsJoker);

        foreach (Suit suit in Enum.GetValues<Suit>())
        {
            var holding = hand.Where(card => !card.IsJoker && card.Suit == suit).ToArray();
            bool ace = holding.Any(card => card.Rank == Rank.Ace);
            bool king = holding.Any(card => card.Rank == Rank.King);
            bool queen = holding.Any(card => card.Rank == Rank.Queen);

            // Under hokm, every card of the suit counts, plus extra for honours: four cards with
            // ace and king give 4*0.75+0.5+0.4=3.9. In other suits a king counts only with one
            // more card and a queen only with two more.
            tricks += suit == hokm
                ? holding.Length * 0.75 + (ace ? 0.5 : 0) + (king ? 0.4 : 0) + (queen ? 0.2 : 0)
                : (ace ? 1 : 0) + (king && holding.Length >= 2 ? 0.5 : 0) + (queen && holding.Length >= 3 ? 0.2 : 0);
        }

        return tricks;
    }

    /// <summary>
    /// How many tricks this hand takes under a call's own board.
    /// </summary>
    /// <remarks>
    /// Each suit counts its unbroken run from the top of the call's order; once that run reaches
    /// two, the rest of the suit counts mostly too, and a guarded second rank counts half.
    /// </remarks>
    public static double TricksWith(IReadOnlyList<Card> hand, Call call)
    {
        var order = call.Down();
        double tricks = 0;

        foreach (Suit suit in Enum.GetValues<Suit>())
        {
            var holding = hand.Where(card => !card.IsJoker && card.Suit == suit).Select(card => card.Rank).ToHashSet();
            // This is the length of the unbroken run from the top of the call's order. Holding the
            // first, second and fourth ranks gives a run of 2.
            int rung = order.TakeWhile(holding.Contains).Count();

            tricks += rung;
            // Once the run reaches 2, the rest of the suit counts at 0.7 each. The example above
            // adds (3-2)*0.7=0.7, for 2.7 in all.
            if (rung >= 2)
                tricks += (holding.Count - rung) * 0.7;
            else if (holding.Contains(order[1]) && holding.Count >= 2)
                tricks += 0.5;
        }

        return tricks;
    }

    /// <summary>The suit this hand prefers as hokm.</summary>
    public static Suit BestSuit(IReadOnlyList<Card> hand)
        => Enum.GetValues<Suit>().OrderByDescending(suit => TricksWith(hand, suit)).First();

    /// <summary>
    /// The call this hand wants for its round: plays its best suit as hokm, or the own board that
    /// fetches the most tricks for it, as much as the rules allow.
    /// </summary>
    public static (Call Call, double Tricks) BestCall(IReadOnlyList<Card> hand, ShelemRules rules, double noHokmMargin)
    {
        (Call Call, double Tricks) best = (Call.Hokm, TricksWith(hand, BestSuit(hand)));
        if (!rules.NoHokmCalls)
            return best;

        foreach (Call call in Calls.NoHokm)
        {
            // The margin comes off before comparing. Because the test is a strict >, a tie keeps
            // hokm.
            double tricks = TricksWith(hand, call) - noHokmMargin;
            if (tricks > best.Tricks)
                best = (call, tricks);
        }

        return best;
    }

    /// <summary>What this hand is worth for its round: the trick points plus the points of its tricks and a partner's help.</summary>
    public static double Worth(IReadOnlyList<Card> hand, ShelemRules rules, double noHokmMargin)
        => rules.TrickPoints + (BestCall(hand, rules, noHokmMargin).Tricks + Help) * PointsATrick(rules);

    /// <summary>The amount this bot would call at, or none if it would rather check.</summary>
    public static int? Bid(SeatView view, double worth)
    {
        if (PartnerHoldsItAlone(view))
            return null;

        int step = view.Rules.BidStep;
        // This rounds the worth down to a whole bid step: a worth of 107 with a step of 5 gives
        // 105.
        int price = (int)Math.Floor(worth / step) * step;

        // Only the next bid amount is ever offered, capped at MaxBid, and only once the rounded
        // worth reaches it.
        return price < view.NextBid ? null : Math.Min(view.NextBid, view.Rules.MaxBid);
    }

    /// <summary>
    /// Whether this hand stands for the calls beside it already: its partner holds the high bid
    /// while every seat on the other side has passed, so outbidding it gains nothing.
    /// </summary>
    public static bool PartnerHoldsItAlone(SeatView view)
    {
        if (view.HighBidder != ShelemRules.Partner(view.Seat))
            return false;

        // The game has four seats, numbered 0 to 3.
        for (int seat = 0; seat < 4; seat++)
            if (ShelemRules.TeamOf(seat) != view.Team && !view.Passed[seat])
                return false;

        return true;
    }

    /// <summary>The pick: the hand's worst cards, up to the widow's size.</summary>
    /// <remarks>
    /// Jokers and hokm cards are kept, as are cards in a suit's run from the top of the call's
    /// order; the rest go lowest first, short suits before long ones, and cards that hold points
    /// sooner than their height alone would send them.
    /// </remarks>
    public static IReadOnlyList<Card> ToLay(IReadOnlyList<Card> hand, Call call, Suit? hokm, ShelemRules rules)
    {
        var order = call.Down();

        double height(Card card)
        {
            // With no hokm, jokers are laid first. With hokm, they rank above every other card and
            // are kept.
            if (card.IsJoker)
                return hokm is null ? -100 : 1000 + Tricks.JokerHeight(card);

            if (hokm is not null && card.Suit == hokm)
                return 1000 + (int)card.Rank;

            var rungs = hand.Where(other => !other.IsJoker && other.Suit == card.Suit)
                .Select(other => other.Rank).ToHashSet();
            // IndexOf finds the card only when it sits in the suit's top run. Any other card gets
            // -1.
            int rung = order.TakeWhile(rungs.Contains).ToList().IndexOf(card.Rank);

            // Adding 500 keeps run cards behind all loose ones. Each card of the suit's length
            // adds 3, so long suits are laid later, and a card holding points loses 8, so it goes
            // sooner.
            return rung >= 0 ? 500 + Calls.Height(call, card.Rank) : Calls.Height(call, card.Rank) + rungs.Count * 3 - (rules.Worth(card) > 0 ? 8 : 0);
        }

        // Ordinal breaks ties, so the same hand always lays the same cards.
        return hand.OrderBy(height).ThenBy(card => card.Ordinal).Take(rules.WidowSize).ToArray();
    }
}

using Quamevel.Cards;
using Quamevel.Hokm.Core;
namespace Quamevel.Hokm.Bots;

/// <summary>A rule-based bot that counts the deck.</summary>
public sealed class CountingBot : IPlayerBrain
{
    public string Name => "شمارنده";

    public bool CallsMiddle(SeatView view) => MiddleCall.Weak(view);

    public Call ChooseCall(SeatView view) => NoHokmCall.Choose(view);

    public Suit ChooseTrump(SeatView view)
    {
        // Clubs is only a placeholder; the first suit scored always beats int.MinValue, so an
        // empty hand returns Clubs and a tie keeps the suit met first in this order.
        Suit bestSuit = Suit.Clubs;
        int bestScore = int.MinValue;
        foreach (var suit in new[] { Suit.Clubs, Suit.Diamonds, Suit.Hearts, Suit.Spades })
        {
            var cards = view.Hand.Where(card => card.Suit == suit).ToArray();
            // Length dominates, then how strong the suit is.
            int score = cards.Length * 10 + cards.Sum(card => card.Rank switch
            {
                Rank.Ace => 6,
                Rank.King => 4,
                Rank.Queen => 3,
                Rank.Jack => 2,
                Rank.Ten => 1,
                _ => 0,
            });
            if (score > bestScore) { bestScore = score; bestSuit = suit; }
        }
        return bestSuit;
    }

    public Card ChooseCard(SeatView view)
    {
        var legal = view.Legal;
        // An empty legal list is a rule breach, not a choice, so it throws rather than guessing a
        // card.
        if (legal.Count == 0)
            throw new HokmRuleException($"{view.Me} has nothing it is allowed to play");
        // A forced card skips all counting, including the Recall built below.
        if (legal.Count == 1) return legal[0];

        // No-hokm contracts are played by choosing on an upright view and mapping the pick back
        // through Calls.Upright, so the counting rules below serve both contracts.
        if (view.Call is Call.TakNaras or Call.Naras)
            return Calls.Upright(view.Call, ChooseCard(view.Upright()));

        var recall = new Recall(view);
        return view.Trick.Count == 0 ? Lead(recall, legal) : Follow(recall, legal);
    }

    // ------------------------------------------------------------------
    // Leading
    // ------------------------------------------------------------------

    private static Card Lead(Recall recall, IReadOnlyList<Card> legal)
    {
        var view = recall.View;
        var trump = recall.Trump;
        var me = view.Me;
        var partner = view.Partner;
        // Opponents sit one seat after me and one seat after my partner in the direction of play.
        var opponents = new[] { Seats.Next(me, view.Direction), Seats.Next(partner, view.Direction) };

        var trumps = legal.Where(card => card.Suit == trump)
            .OrderByDescending(card => card.Rank).ToArray();

        // Draw their trump with a boss trump while either of them may still
        // hold one.
        int unseenTrump = trump is { } trumpSuit ? recall.UnseenOf(trumpSuit) : 0;
        bool theyHaveTrump = trump is { } named &&
            opponents.Any(seat => recall.MayHold(seat, named));
        if (trumps.Length > 0 && theyHaveTrump && recall.IsBoss(trumps[0]))
            return trumps[0];

        // Long in trump against what is still out: keep drawing, from the
        // bottom.
        if (trumps.Length >= 3 && theyHaveTrump && trumps.Length >= unseenTrump - 1)
            return trumps[trumps.Length - 1];

        // A side suit is safe to lead when neither opponent can cut it.
        bool ContestedByThem(Suit suit) =>
            suit == trump || opponents.All(seat => !recall.MayTrump(seat, suit));
        var safeBoss = legal.Where(card => card.Suit != trump && recall.IsBoss(card) && ContestedByThem(card.Suit))
            .OrderByDescending(card => recall.UnseenOf(card.Suit)).ToArray();
        if (safeBoss.Length > 0) return safeBoss[0];

        // Holding trump, lead a singleton of a safe suit to empty it.
        if (trumps.Length > 0)
        {
            var singletons = legal.Where(card => card.Suit != trump && ContestedByThem(card.Suit))
                .GroupBy(card => card.Suit).Where(group => group.Count() == 1)
                .Select(group => group.First()).OrderBy(card => card.Rank).ToArray();
            if (singletons.Length > 0) return singletons[0];
        }

        // Otherwise lead low into a safe suit the partner may cut.
        var empties = legal.Where(card => card.Suit != trump &&
                recall.MayTrump(partner, card.Suit) && ContestedByThem(card.Suit))
            .OrderBy(card => card.Rank).ToArray();
        if (empties.Length > 0) return empties[0];

        // Otherwise lead low from the longest side suit, safe suits first.
        var sideCards = legal.Where(card => card.Suit != trump).ToArray();
        if (sideCards.Length > 0)
        {
            var longest = sideCards.GroupBy(card => card.Suit)
                .OrderByDescending(group => ContestedByThem(group.Key))
                .ThenByDescending(group => group.Count())
                .ThenBy(group => group.Min(card => (int)card.Rank)).First();
            return longest.OrderBy(card => card.Rank).First();
        }
        // Reached only when every legal card is trump, so trumps is not empty here.
        return recall.IsBoss(trumps[0]) ? trumps[0] : trumps[trumps.Length - 1];
    }

    // ------------------------------------------------------------------
    // Following
    // ------------------------------------------------------------------

    private static Card Follow(Recall recall, IReadOnlyList<Card> legal)
    {
        var view = recall.View;
        var trump = recall.Trump;
        var led = view.LedSuit!.Value;
        var best = view.WinningCard!.Value;
        // With three cards down this seat plays last and nothing can follow it.
        var last = view.Trick.Count == 3;
        var following = view.Hand.Any(card => card.Suit == led);

        // A partner's winner is kept only if it plays last or no unseen card can take it.
        if (view.PartnerIsWinning && (last || recall.Holds(best, led)))
            // The partnership already has the trick: give it the cheapest
            // card.
            return following ? Lowest(legal) : Discard(recall, legal);

        // Beating and ranking use the plain Free contract, since no-hokm hands were mapped to an
        // upright view earlier.
        var wins = legal.Where(card => TrickRules.Beats(card, best, led, trump, Call.Hokm))
            .OrderBy(card => TrickRules.Strength(card, led, trump, Call.Hokm)).ToArray();

        if (following)
        {
            if (wins.Length == 0) return Lowest(legal);
            // Playing last, the cheapest winner is enough because no later card can beat it.
            if (last) return wins[0];

            // A winner that is sure to hold the trick.
            var sure = wins.FirstOrDefault(card => recall.Holds(card, led));
            // A default Card marks no match; this relies on no real winner equalling default.
            if (sure != default) return sure;
            // Second to play with no sure winner: play low and leave the trick to the seats
            // behind.
            if (view.Trick.Count == 1) return Lowest(legal);

            // The next seat may cut: a high card would only be thrown away.
            var behind = Seats.Next(view.Me, view.Direction);
            // If the next seat may cut, a winner is still played unless the partner already leads
            // the trick.
            if (recall.MayTrump(behind, led)) return view.PartnerIsWinning ? Lowest(legal) : wins[0];

            var insurance = High(recall, wins, led);
            // When the partner's card is already as good as our best, a high card adds nothing.
            return view.PartnerIsWinning && Equal(recall, best, insurance)
                ? Lowest(legal) : insurance;
        }

        if (view.PartnerIsWinning) return Discard(recall, legal);

        var cuts = wins.Where(card => card.Suit == trump).ToArray();
        if (cuts.Length > 0)
        {
            if (last) return cuts[0];
            var trumpHigh = cuts.FirstOrDefault(card => recall.Holds(card, led));
            if (trumpHigh != default) return trumpHigh;
            // Leave the trick to a partner still to play who may beat the
            // winning card in its own suit.
            if (recall.StillToPlay().Contains(view.Partner) && recall.MayHold(view.Partner, led)
                && recall.UnseenAbove(best) > 0 && best.Suit == led)
                return Discard(recall, legal);
            return cuts[0];
        }
        return Discard(recall, legal);
    }

    // ------------------------------------------------------------------
    // Small judgements
    // ------------------------------------------------------------------

    private static Card Lowest(IReadOnlyList<Card> cards) =>
        cards.OrderBy(card => card.Rank).First();

    /// <summary>
    /// The lowest card of the led suit that is as good as the highest one;
    /// without the led suit, the first card.
    /// </summary>
    private static Card High(Recall recall, IReadOnlyList<Card> cards, Suit led)
    {
        var top = cards.Where(card => card.Suit == led)
            .OrderByDescending(card => card.Rank).ToArray();
        // With no led-suit card the list is trumps ordered weakest first, so the first card is the
        // cheapest cut.
        var result = top.Length > 0 ? top[0] : cards[0];
        foreach (var above in top.Skip(1))
            if (Equal(recall, above, result)) result = above;
        return result;
    }

    /// <summary>
    /// Whether two cards are equals as far as the trick is concerned: the
    /// same suit, with as many unseen cards above each.
    /// </summary>
    private static bool Equal(Recall recall, Card low, Card high) =>
        low.Suit == high.Suit && recall.UnseenAbove(low) == recall.UnseenAbove(high);

    /// <summary>
    /// The throwaway of last resort: out of trump if there is a choice,
    /// keeping boss cards, and the lowest card otherwise.
    /// </summary>
    private static Card Discard(Recall recall, IReadOnlyList<Card> legal)
    {
        var trump = recall.Trump;
        var chosen = legal.Where(card => card.Suit != trump).ToArray();
        // Only trump is left, so the lowest trump is thrown.
        if (chosen.Length == 0) return legal.OrderBy(card => card.Rank).First();

        bool holdsTrump = recall.View.Hand.Any(card => card.Suit == trump);
        var length = chosen.GroupBy(card => card.Suit)
            .ToDictionary(group => group.Key, group => group.Count());
        // Keep boss cards; holding trump, shorten the shortest suit first.
        return chosen.OrderBy(card => recall.IsBoss(card) ? 1 : 0)
            .ThenBy(card => holdsTrump ? length[card.Suit] : 0)
            .ThenBy(card => card.Rank).First();
    }
}

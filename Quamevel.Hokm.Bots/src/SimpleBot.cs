/*
 * SimpleBot picks a trump and the cards to play for one seat, working only from what its SeatView
 * shows. ChooseTrump scores each suit by length plus honour weight. ChooseCard plays a forced card
 * at once, sends naras and tak-naras calls through the upright view, then either leads or follows.
 * Following gives the cheapest card when the partner holds the trick, otherwise the weakest card
 * that still wins.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Bots;

/// <summary>
/// The plain old-school player: takes its tricks, follows suit, and never pushes luck.
/// </summary>
public sealed class SimpleBot : IPlayerBrain
{
    public string Name => "ساده";

    public Suit ChooseTrump(SeatView view)
    {
        Suit best = default;
        // Starting at int.MinValue means the first suit always sets best; only a strictly higher
        // score replaces it, so ties go to the earlier suit in the array.
        int bestScore = int.MinValue;
        foreach (Suit suit in new[] { Suit.Hearts, Suit.Clubs, Suit.Spades, Suit.Diamonds })
        {
            int score = TrumpScore(view, suit);
            if (score > bestScore)
            {
                bestScore = score;
                best = suit;
            }
        }
        return best;
    }

    /// <summary>
    /// Each held card of the suit adds 3 plus its honour weight; for example, the ace and seven of
    /// hearts give (3+4)+(3+0)=10.
    /// </summary>
    private static int TrumpScore(SeatView view, Suit suit)
    {
        int score = 0;
        foreach (Card held in view.Hand)
        {
            if (held.Suit != suit) continue;
            score += 3 + held.Rank switch
            {
                Rank.Ace => 4,
                Rank.King => 3,
                Rank.Queen => 2,
                Rank.Jack => 1,
                _ => 0,
            };
        }
        return score;
    }

    public Card ChooseCard(SeatView view)
    {
        var legal = view.Legal;
        if (legal.Count == 0)
        {
            throw new HokmRuleException($"{view.Me} has nothing it is allowed to play");
        }
        if (legal.Count == 1)
        {
            return legal[0];
        }

        if (view.Call is Call.Naras or Call.TakNaras)
        {
            // A naras or tak-naras call is handled by choosing for the upright view, then mapping
            // that pick back through the call.
            return Calls.Upright(view.Call, ChooseCard(view.Upright()));
        }

        // Under no-hokm the trump is null, so every trump test below is false; otherwise a missing
        // trump throws.
        Suit? trump = view.NoHokm ? null : view.Trump ?? throw new HokmRuleException("no hokm has been named");
        return view.Trick.Count == 0 ? Lead(view, legal, trump) : Follow(view, legal, trump);
    }

    private static Card Lead(SeatView view, IReadOnlyList<Card> legal, Suit? trump)
    {
        // A sure winner first: an off-trump ace, else the trump ace.
        foreach (Card card in legal)
        {
            if (card.Rank == Rank.Ace && card.Suit != trump)
            {
                return card;
            }
        }
        foreach (Card card in legal)
        {
            if (card.Rank == Rank.Ace && card.Suit == trump)
            {
                return card;
            }
        }

        Card[] offTrump = legal.Where(card => card.Suit != trump).ToArray();
        // When every legal card is trump, the longest-suit choice falls back to the full legal
        // list.
        IReadOnlyList<Card> suitChoices = offTrump.Length == 0 ? legal : offTrump;

        // Then the longest suit, ties going to the higher top card: lead its top card.
        IGrouping<Suit, Card> thick = suitChoices
            .GroupBy(card => card.Suit)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Max(card => (int)card.Rank))
            .First();
        return thick.OrderByDescending(card => card.Rank).First();
    }

    private static Card Follow(SeatView view, IReadOnlyList<Card> legal, Suit? trump)
    {
        bool partnerWinning = view.PartnerIsWinning;
        if (partnerWinning)
        {
            return Cheapest(legal, trump);
        }
        // Follow is only reached with a non-empty trick, which is what these null-forgiving reads
        // rely on.
        Suit led = view.LedSuit!.Value;
        Card holder = view.WinningCard!.Value;
        // Sorting by ascending strength makes wins[0] the weakest card that still takes the trick.
        Card[] wins = legal
            .Where(card => TrickRules.Beats(card, holder, led, trump, Call.Hokm))
            .OrderBy(card => TrickRules.Strength(card, led, trump, Call.Hokm))
            .ToArray();
        return wins.Length != 0 ? wins[0] : Cheapest(legal, trump);
    }

    private static Card Cheapest(IReadOnlyList<Card> legal, Suit? trump)
    {
        // Adding 100 to trump ranks sorts every off-trump card before any trump, as long as rank
        // values stay below 100.
        return legal.OrderBy(card => card.Suit == trump ? 100 + (int)card.Rank : (int)card.Rank).First();
    }
}

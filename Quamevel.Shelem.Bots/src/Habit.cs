/*
 * Chooses one seat's card from the trick state in a Spot by fixed rules, with no randomness. Pick
 * narrows the hand to legal cards through Tricks and returns a lone legal card at once. Otherwise
 * an unled trick goes to Lead and a started trick goes to Follow. Both can fall back on Throw,
 * which gives away the least costly card. Rollout's Value calls Pick for every seat to play a hand
 * out.
 */
using Quamevel.Cards;
using Quamevel.Shelem.Core;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Shelem.Bots
{
    /// <summary>
    ///     The trick-taking habits: lead, follow, throw. Pure code, no RNG.
    /// </summary>
    public static class Habit
    {
        /// <summary>Picks a card by habit.</summary>
        public static Card Pick(IReadOnlyList<Card> hand, Spot spot) 
        {
            var led = Tricks.Led(spot.Trick, spot.Trump);
            var legal = Tricks.Legal(hand, spot.Trick, spot.Trump, spot.Call);
            // A null led suit sends the choice to Lead.
            if (legal.Count == 1)
                return legal[0];
            else
                return led == null
                    ? Lead(hand, legal, spot)
                    : Follow(legal, led.Value, spot);
        }

        static Card Lead(IReadOnlyList<Card> hand, IReadOnlyList<Card> legal, Spot spot)
        {
            // With a Hokm call and no trump yet, the first led card sets trump in Value, so this
            // leads the top rank of the best suit rather than a low card.
            if (spot.Call == Call.Hokm && spot.Trump == null) {
                var best = Assess.BestSuit(hand);
                var pool = legal.Where(card => !card.IsJoker && card.Suit == best).ToArray();
                // With no legal card in the best suit, the pool falls back to legal non-jokers,
                // then to every legal card if only jokers remain.
                IReadOnlyList<Card> cards = (pool.Length == 0) ?
                    legal.Where(card => !card.IsJoker).ToArray() is { Length: > 0 } rest ? rest : legal
                    : pool;
                return cards.MaxBy(card => (int)card.Rank);
            }

            // Leads a legal non-trump card of the first rank Calls.Down gives for this call, if
            // one exists.
            var down = Calls.Down(spot.Call)[0];
            foreach (var shot in legal)
                if (shot.Rank == down && !Tricks.IsTrump(shot, spot.Trump))
                    return shot;
            // When the seat's team holds the declaration and trump is set, leads the strongest
            // legal trump.
            if (ShelemRules.TeamOf(spot.Seat) == ShelemRules.TeamOf(spot.Declarer) && spot.Trump is { } hokm) {
                var trumps = legal.Where(card => Tricks.IsTrump(card, hokm)).ToArray();
                if (trumps.Length > 0)
                    return trumps.MaxBy(card => Tricks.Strength(card, null, hokm, spot.Call));
            }

            // Otherwise leads the weakest card of the longest suit among zero-worth non-trump
            // cards. For example, three worthless clubs and one worthless heart give the lowest
            // club.
            var dump = legal.Where(card => spot.Rules.Worth(card) == 0 && !Tricks.IsTrump(card, spot.Trump)).ToArray();
            IReadOnlyList<Card> pool2 = (dump.Length == 0) ?
                legal.Where(card => !card.IsJoker).ToArray() is { Length: > 0 } spare ? spare : legal
                : dump;
            var suit = pool2.GroupBy(card => card.Suit).OrderByDescending(group => group.Count()).First().Key;
            return pool2.Where(card => card.Suit == suit).MinBy(card => Tricks.Strength(card, null, spot.Trump, spot.Call));
        }

        static Card Follow(IReadOnlyList<Card> legal, Suit led, Spot spot)
        {
            var rules = spot.Rules;
            var call = spot.Call;
            var trump = spot.Trump;
            var best = Tricks.Best(spot.Trick, trump, call);
            var bestStrength = Tricks.Strength(best.Card, led, trump, call);
            var partner = ShelemRules.TeamOf(best.Seat)
                == ShelemRules.TeamOf(spot.Seat);
            var last = spot.Trick.Count == 3;
            // The points the trick already carries, counting its trick points and the worth of the
            // cards played so far.
            var stake = rules.TrickPoints + rules.Worth(spot.Trick.Select(play => play.Card));

            var winners = legal.Where(card => Tricks.Strength(card, led, trump, call) > bestStrength).ToArray();
            // When the partner is winning and either this seat plays last or the best strength
            // modulo 100 is at least 13, this seat gives the partner its most valuable card. Ties
            // go to a non-trump card, then to the weaker card.
            if (partner && (last || bestStrength % 100 >= 13))
                return legal
                    .OrderByDescending(rules.Worth)
                    .ThenBy(card => Tricks.IsTrump(card, trump) ? 1 : 0)
                    .ThenBy(card => Tricks.Strength(card, led, trump, call))
                    .First();
            else if (!partner && winners.Length > 0 && (!last && stake >= 10
                || winners.Any(card => Tricks.SuitOf(card, trump) == led)))
            {
                // The last seat takes the trick with its cheapest winner because nobody can
                // overtake it. Earlier seats play their strongest winner.
                var card = last
                    ? winners.MinBy(card => Tricks.Strength(card, led, trump, call))
                    : winners.MaxBy(card => Tricks.Strength(card, led, trump, call));
                // This saves a trump rather than ruffing a low-stake trick of another suit before
                // the last seat.
                return Tricks.IsTrump(card, trump) && trump != led && !last && stake < 10
                    ? Throw(legal, spot) 
                    : card;
            }
            else
            return Throw(legal, spot);
        }

        /// <summary>
        /// Non-trump cards sort first, so a trump is thrown only when nothing else is legal.
        /// </summary>
        static Card Throw(IReadOnlyList<Card> legal, Spot spot) => legal
            .OrderBy(card => Tricks.IsTrump(card, spot.Trump) ? 1 : 0)
            .ThenBy(spot.Rules.Worth)
            .ThenBy(card => Tricks.Strength(card, null, spot.Trump, spot.Call))
            .First();
    }
}

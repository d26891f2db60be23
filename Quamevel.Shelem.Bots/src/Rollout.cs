using Quamevel.Cards;
using Quamevel.Shelem.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Shelem.Bots
{
    /// <summary>
    ///     The pure part of the rollout. Everything in this class takes its randomness in explicitly.
    /// </summary>
    public static class Rollout
    {
        /// <summary>The trick-taking state of the seat's own view.</summary>
        public static Spot SpotOf(SeatView view) => new(view.Rules, view.Seat, view.Declarer ?? view.Seat, view.Call, view.Trump, view.Trick);

        /// <summary>
        ///     Deals out the cards the seat cannot see, keeping its own hand and the laid-down cards where they are and
        /// respecting every void that play has shown. Each unseen card goes to the seat with the most room left that
        /// can hold its suit; cards no such seat can take go to any seat with room, or else to the laid-down cards.
        /// </summary>
        public static GuessedDeal Deal(SeatView view, IRandomSource random)
        {
            var unseen = view.Unseen().ToArray();
            // The shuffle makes the only randomness, so equal counts give different deals across
            // samples.
            Deck.Shuffle(unseen, random);
            var hands = Enumerable.Range(0, 4).Select(_ => new List<Card>()).ToArray();
            var counts = view.HandCounts.ToArray();
            hands[view.Seat].AddRange(view.Hand);
            // Zeroing the seat's own count keeps unseen cards out of the hand it already holds.
            counts[view.Seat] = 0;
            var laid = view.LaidDown.ToList();
            var stranded = new List<Card>();

            foreach (var card in unseen) {
                // The predicate is always false, so place starts at -1.
                var place = Array.FindIndex(counts, 0, 4, count => false);
                var suit = Tricks.SuitOf(card, view.Trump);
                for (var seat = 0; seat < 4; seat++)
                    if (counts[seat] > 0 && (suit == null || !view.Lacks[seat][(int)suit])
                        && (place < 0 || counts[seat] > counts[place]))
                        place = seat;
                // A card that no seat can hold under the voids is kept aside rather than forced in
                // now.
                if (place < 0)
                    stranded.Add(card);
                else {
                    hands[place].Add(card);
                    counts[place]--;
                }
            }
            foreach (var card in stranded) {
                // Stranded cards go to the first seat with room, ignoring voids, and when all
                // counts are 0 they join the laid-down cards.
                var place = Array.FindIndex(counts, count => count > 0);
                if (place < 0)
                    laid.Add(card);
                else {
                    hands[place].Add(card);
                    counts[place]--;
                }
            }
            return new GuessedDeal(hands, laid);
        }

        /// <summary>
        ///     What the seat's team finishes with, measured in points against the other team, when the seat plays
        ///     <paramref name="card"/> and every seat plays the rest of the hand out by Habit.
        /// </summary>
        public static double Value(SeatView view, GuessedDeal deal, Card card)
        {
            var rules = view.Rules;
            var declarer = view.Declarer!.Value;
            var call = view.Call;
            var trump = view.Trump;
            var hands = deal.Hands.Select(hand => hand.ToList()).ToArray();
            var trick = view.Trick.ToList();
            var won = view.TricksWon.ToArray();
            var points = view.Points.ToArray();
            var leading = view.Seat;
            var pick = card;
            // The laid-down cards' worth plus one trick's points goes to the declarer's team up
            // front.
            points[ShelemRules.TeamOf(declarer)] += rules.TrickPoints
                + rules.Worth(deal.LaidDown);

            // Play runs until all 12 tricks are won.
            while (won[0] + won[1] < 12) {
                // Under a Hokm call the first non-joker card played sets trump.
                if (call == Call.Hokm && trump == null && !pick.IsJoker)
                    trump = pick.Suit;
                hands[leading].Remove(pick);
                trick.Add(new Play(leading, pick));
                if (trick.Count == 4) {
                    var winner = Tricks.Best(trick, trump, call).Seat;
                    var team = ShelemRules.TeamOf(winner);
                    won[team]++;
                    points[team] += rules.TrickPoints + trick.Sum(play => rules.Worth(play.Card));
                    trick.Clear();
                    leading = winner;
                }
                else
                    leading = ShelemRules.Next(leading);
                // The guard skips picking a card once the last trick is done, since every hand is
                // empty.
                if (won[0] + won[1] < 12)
                    pick = Habit.Pick(hands[leading], new Spot(rules, leading, declarer, call, trump, trick));
            }
            var final = Scoring.Settle(rules, ShelemRules.TeamOf(declarer), view.HighBid, points, won);
            // For example, settled scores of 165 for this team and 100 for the other give 65.
            return final[view.Team] - final[1 - view.Team];
        }
    }
}

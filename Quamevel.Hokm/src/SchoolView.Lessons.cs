/*
 * Builds the steps of several school lessons on ranks, tricks, following suit and the trump suit.
 * Each lesson method creates a small state object that holds a back-reference to the view and
 * returns a list of Step records whose Lay, Tap, Named and Between delegates point at that
 * object's methods. Lay methods clear the table and lay cards. Tap handlers check a Hit, ignore
 * taps off their own cards, and answer Keep, Wrong or Done, using view.Later with a 0.9 delay to
 * lay the next round. All steps of one lesson share one object, so counters such as pair, placed
 * and round carry from tap to tap, and random picks made while the list is built stay fixed across
 * its steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

public partial class SchoolView : Control
{
    // The ladder of one suit, the bigger of two cards, and five cards put in order.
    private sealed class RanksLesson
    {
        public SchoolView view;
        public Dictionary<Rank, CardSlot> rungs;
        public Suit suit;
        /// <summary>
        /// The rank pairs to compare, in order; pair indexes the one on the table and only
        /// PickBigger moves it forward.
        /// </summary>
        public List<(Rank, Rank)> pairs;
        public int pair;
        /// <summary>
        /// The two slots of the pair on the table; PickBigger accepts taps only on these.
        /// </summary>
        public CardSlot[] shown;
        /// <summary>
        /// The cards still waiting above; placed counts the spots already filled and picks the next
        /// spot to fly to.
        /// </summary>
        public List<CardSlot> five;
        public int placed;

        // The rung whose number or name was spoken.
        public CardSlot Named(string word)
        {
            foreach (var (rank, slot) in rungs)
            {
                // Ranks up to 10 are matched against their spoken number and higher ones against
                // their rank word, ignoring case. Null comes back when nothing matches, including
                // before any ladder has been laid.
                var said = (int)rank <= 10 ? Words.N((int)rank) : Words.T(RankWord(rank));
                if (string.Equals(word, said, StringComparison.OrdinalIgnoreCase))
                    return slot;
            }
            return null;
        }

        // The suit laid out as stairs, from the 2 up to the given rank.
        public void Up(int upTo, bool aceHigh)
        {
            view.Clear();
            rungs.Clear();
            // Every rank up to the cap, in the order Ranks yields them; each later rank sits one
            // rung higher.
            var ladder = Ranks().Where(rank => (int)rank <= upTo).ToList();
            // Room for a full thirteen-card ladder: the least of 82% of the layout width, thirteen
            // cards overlapped to 78% of a card, and the gap between plate 3's right edge and
            // plate 1's left edge less 0.3 of a card.
            var span = Mathf.Min(Mathf.Min(view._layout.Width * 0.82f, 13f * view._layout.Card.X * 0.78f),
                view._layout.Plate(1).Position.X - view._layout.Plate(3).End.X - view._layout.Card.X * 0.3f);
            // Twelve steps between thirteen left edges, so the last card ends exactly at span;
            // e.g. span 1000 and card width 100 give a gap of 75, and the thirteenth card spans
            // 900 to 1000.
            var gap = (span - view._layout.Card.X) / 12f;
            // The full climb of twelve rungs at 0.012 of the height each, plus 0.03 of the height
            // more.
            var rise = 12f * view._layout.Height * 0.012f + view._layout.Height * 0.03f;
            // Taking the larger value pushes the ladder down until its highest rung, twelve rungs
            // up, still sits 0.03 of the height below the point Under returns for the three lines.
            var top = Mathf.Max(view._layout.TableCentre.Y - view._layout.Card.Y * 0.2f,
                view.Under("In every suit the cards go up like stairs. The 2 is the smallest, then 3, then 4, all the way to 10.",
                           "After the 10 come the picture cards: the jack, then the queen, then the king.",
                           "And above them all, the ace. It has only one sign on it, but it's the biggest card in its suit.") + rise);
            for (var i = 0; i < ladder.Count; i++)
            {
                // X starts from the same left edge whatever the cap, so the 10-card and 13-card
                // stairs line up rung for rung from step to step; y drops 0.012 of the height per
                // rung, so each rung stands higher.
                var point = new Vector2((view._layout.Width - span) / 2f + i * gap, top - i * view._layout.Height * 0.012f);
                var slot = view.Lay(new Card(suit, ladder[i]), point, 0f);
                rungs[ladder[i]] = slot;
                // With aceHigh set, the ace glows, rises a further 0.03 of the height and hops
                // larger. Otherwise only ranks within three of the cap hop; e.g. a cap of 10 makes
                // 8, 9 and 10 hop, with delays staggered by 0.03 per rung.
                if (ladder[i] == Rank.Ace && aceHigh)
                {
                    view.Glow(slot);
                    slot.Position += new Vector2(0f, -view._layout.Height * 0.03f);
                    slot.Hop(0.5, 0.1, 1.2f, 1f);
                }
                else if ((int)ladder[i] > upTo - 3)
                    slot.Hop(0.35, i * 0.03, 1f, 1f);
            }
        }

        // The rungs strictly between two cards, lowest first.
        public IReadOnlyList<CardSlot> Between(CardSlot from, CardSlot to) =>
            rungs.Where(rung => rung.Key > from.Card.Rank && rung.Key < to.Card.Rank)
                 .OrderBy(rung => rung.Key)
                 .Select(rung => rung.Value)
                 .ToList();

        public void UpToTen() => Up(10, false);

        public void UpToKing() => Up(13, false);

        /// <summary>
        /// Only this step passes aceHigh, so the ace's glow and lift appear on the third ladder
        /// step alone.
        /// </summary>
        public void UpToAce() => Up(14, true);

        // Two cards of one suit, in either order.
        public void ShowPair()
        {
            view.Clear();
            // Each pair gets a fresh random suit; the lesson's own suit is kept for the ladder.
            var family = Families[view._dice.Next(4)];
            var (first, second) = pairs[pair];
            // A coin flip chooses the order, so the bigger card is not always on the left.
            var order = view._dice.Next(2) == 0 ? new[] { first, second } : new[] { second, first };
            for (var i = 0; i < 2; i++)
            {
                shown[i] = view.Lay(new Card(family, order[i]),
                    view.InRow(i, 2, view._layout.TableCentre.Y - view._layout.Card.Y / 2f, 1.5f), 0f);
                shown[i].Hop(0.3, i * 0.08, 1f, 1f);
            }
        }

        public Verdict PickBigger(Hit hit)
        {
            var card = hit.Card;
            // Taps on anything other than the two shown cards leave the step waiting.
            if (card is null || !shown.Contains(card))
                return Verdict.Keep;
            // Ladder builds every pair from two distinct ranks, so MaxBy always finds one clear
            // bigger card.
            var bigger = shown.MaxBy(slot => slot.Card.Rank);
            if (card != bigger)
            {
                // The message names the bigger card first, then the one tapped.
                view.Wrong(card, "Not that one. The {0} is bigger than the {1}.",
                    RankWord(bigger.Card.Rank), RankWord(card.Card.Rank));
                return Verdict.Wrong;
            }
            view.Right(card);
            // With six pairs, the sixth right answer returns Done and no further pair is
            // scheduled.
            pair++;
            if (pair >= pairs.Count)
                return Verdict.Done;
            view.Later(ShowPair, 0.9);
            return Verdict.Keep;
        }

        // Five cards of one suit above, five empty spots below to fill from the smallest up.
        public void LayFive()
        {
            view.Clear();
            five.Clear();
            // Reset so the first correct pick flies to the leftmost spot.
            placed = 0;
            var family = Families[view._dice.Next(4)];
            // Five distinct ranks from one shuffle, so the smallest is never tied.
            var ranks = view.Shuffled(Ranks()).Take(5).ToList();
            for (var i = 0; i < 5; i++)
            {
                var slot = view.Lay(new Card(family, ranks[i]),
                    view.InRow(i, 5, view._layout.TableCentre.Y - view._layout.Card.Y * 1.05f, 1.25f), 0f);
                slot.Hop(0.3, i * 0.05, 1f, 1f);
                five.Add(slot);
            }
            for (var i = 0; i < 5; i++)
            {
                // The spots use the same row and y as the flight targets in PickSmallest, so each
                // placed card lands on its spot.
                var spot = new Rect2(view.InRow(i, 5, view._layout.TableCentre.Y + view._layout.Card.Y * 0.2f, 1.25f),
                    view._layout.Card);
                // Each spot is registered with id 100 plus its index and is drawn by PaintSpot.
                view._discs.Add((spot, 100 + i, PaintSpot));
            }
        }

        public Verdict PickSmallest(Hit hit)
        {
            var card = hit.Card;
            if (card is null || !five.Contains(card))
                return Verdict.Keep;
            // The smallest among the cards still above; once it is removed, the next smallest
            // becomes the target.
            var smallest = five.MinBy(slot => slot.Card.Rank);
            if (card != smallest)
            {
                // Here the tapped card is named first, as the bigger of the two.
                view.Wrong(card, "Not that one. The {0} is bigger than the {1}.",
                    RankWord(card.Card.Rank), RankWord(smallest.Card.Rank));
                return Verdict.Wrong;
            }
            five.Remove(card);
            // Spot index placed fills the spots left to right, so they end up in rising order.
            view.Fly(card, view.InRow(placed, 5, view._layout.TableCentre.Y + view._layout.Card.Y * 0.2f, 1.25f), 0f);
            placed++;
            if (five.Count > 0)
                return Verdict.Keep;
            // Earlier correct picks only fly; Right is called on the last card alone.
            view.Right(card);
            return Verdict.Done;
        }
    }

    // Four cards of one suit on the table: the biggest takes the trick.
    private sealed class TrickLesson
    {
        public Suit suit;
        public SchoolView view;
        /// <summary>
        /// Four cards fixed when the lesson is built, so the first three steps show the same trick.
        /// </summary>
        public Card[] shown;
        public CardSlot[] trick;
        public int round;

        public Card CardOf(Rank rank) => new Card(suit, rank);

        public void PlayOut()
        {
            view.Clear();
            // Seat i gets shown[i], with starts 0.45 apart so the cards land one by one.
            for (var i = 0; i < 4; i++)
                view.Played(i, shown[i], i * 0.45);
        }

        public void ShowWinner()
        {
            view.Clear();
            // The trick is laid again with no delay, and the highest rank glows; all four cards
            // share one suit, so rank alone decides.
            var winner = Enumerable.Range(0, 4).Select(PlayAt).ToArray().MaxBy(slot => slot.Card.Rank);
            view.Glow(winner);
            winner.Hop(0.45, 0.2, 1.2f, 1f);
        }

        public CardSlot PlayAt(int place) => view.Played(place, shown[place], 0);

        public void PlayWithHand()
        {
            view.Clear();
            for (var i = 0; i < 4; i++)
                view.Played(i, shown[i], 0);
            // The five hand cards come from the whole deck, sorted by Ordinal, and have no tie to
            // the trick.
            view.Hand(view.Shuffled(AllCards()).Take(5).OrderBy(card => card.Ordinal).ToList());
        }

        // A fresh trick of four cards from one suit.
        public void DealTrick()
        {
            view.Clear();
            // Each round draws a new suit and four distinct ranks, so the winner is never tied;
            // trick keeps the slots for PickWinner.
            var family = Families[view._dice.Next(4)];
            var ranks = view.Shuffled(Ranks()).Take(4).ToArray();
            for (var i = 0; i < 4; i++)
                trick[i] = view.Played(i, new Card(family, ranks[i]), i * 0.12);
        }

        public Verdict PickWinner(Hit hit)
        {
            var card = hit.Card;
            // Taps off the four trick cards are ignored.
            if (card is null || !trick.Contains(card))
                return Verdict.Keep;
            var bigger = trick.MaxBy(slot => slot.Card.Rank);
            if (card != bigger)
            {
                view.Wrong(card, "The {0} is bigger than that one, so it takes the trick.", RankWord(bigger.Card.Rank));
                return Verdict.Wrong;
            }
            view.Right(card);
            // Three correct tricks finish the step.
            round++;
            if (round >= 3)
                return Verdict.Done;
            view.Later(DealTrick, 0.9);
            return Verdict.Keep;
        }
    }

    // A card is led: which cards in hand may follow it.
    private sealed class FollowLesson
    {
        public SchoolView view;
        /// <summary>
        /// The example is dealt once and shown by ShowExample, ShowLegal and ShowFollowed; now
        /// holds the current round's deal.
        /// </summary>
        public (Card, List<Card>) example;
        /// <summary>
        /// Legal cards already tapped this round, so a repeat tap is ignored rather than counted
        /// twice.
        /// </summary>
        public HashSet<CardSlot> found;
        public (Card, List<Card>) now;
        public CardSlot led;
        public List<CardSlot> hand;
        public int round;

        // A led card and a six-card hand holding one to three cards of its suit.
        public (Card, List<Card>) Deal()
        {
            var ledSuit = Families[view._dice.Next(4)];
            var deck = view.Shuffled(AllCards());
            // The lead is the first card of the chosen suit in the shuffle.
            var lead = deck.First(card => card.Suit == ledSuit);
            // Next(3) gives 0 to 2, so the hand gets 1 to 3 other cards of the led suit.
            var follow = deck.Where(card => card.Suit == ledSuit && card != lead).Take(1 + view._dice.Next(3));
            // The rest of the hand comes from other suits; e.g. two followers leave room for four
            // others, six cards in all.
            var other = deck.Where(card => card.Suit != ledSuit).Take(6 - follow.Count());
            // The hand is sorted by Ordinal so it lies in a fixed order.
            return (lead, follow.Concat(other).OrderBy(card => card.Ordinal).ToList());
        }

        public void ShowExample()
        {
            view.Clear();
            view.Played(1, example.Item1, 0);
            view.Hand(example.Item2);
        }

        // The same hand with every card that may not be played greyed out.
        public void ShowLegal()
        {
            view.Clear();
            view.Played(1, example.Item1, 0);
            // Any hand card not in Legal's answer for the led suit is paled.
            var legal = TrickRules.Legal(example.Item2, example.Item1.Suit);
            foreach (var slot in view.Hand(example.Item2))
            {
                if (!legal.Contains(slot.Card))
                    Pale(slot);
            }
        }

        // Three players follow the led suit, the fourth plays another, and the lead still wins.
        public void ShowFollowed()
        {
            view.Clear();
            var ledSuit = example.Item1.Suit;
            // The first suit in Families that differs from the led one.
            var other = Families.First(suit => suit != ledSuit);
            var cards = new[]
            {
                new Card(ledSuit, Rank.Ten), new Card(ledSuit, Rank.Eight),
                new Card(ledSuit, Rank.Four), new Card(other, Rank.Ace),
            };
            var played = new CardSlot[4];
            for (var i = 0; i < 4; i++)
                played[i] = view.Played((1 + i) % 4, cards[i], i * 0.3);
            view.Glow(played[0]);
        }

        public void NewRound()
        {
            view.Clear();
            found.Clear();
            now = Deal();
            // The lead goes to seat 1 or 3 at random.
            led = view.Played(view._dice.Next(2) == 0 ? 1 : 3, now.Item1, 0);
            hand = view.Hand(now.Item2);
        }

        public void Start()
        {
            NewRound();
            // This must run while this step is current, since it writes the suit word into
            // _steps[_at].Args for the step's line. Later reruns Start each round, so the words
            // follow the new lead.
            view._steps[view._at].Args = new object[] { Words.Suit(now.Item1.Suit) };
        }

        /// <summary>
        /// Saying the led suit's name points at the led card; any other word gives null.
        /// </summary>
        public object NamedSuit(string word) =>
            Same(word, Words.Suit(now.Item1.Suit)) ? led : null;

        public Verdict PickLegal(Hit hit)
        {
            var card = hit.Card;
            // Taps off the hand, or on a card already found, change nothing.
            if (card is null || !hand.Contains(card) || found.Contains(card))
                return Verdict.Keep;
            var legal = TrickRules.Legal(now.Item2, now.Item1.Suit);
            if (!legal.Contains(card.Card))
            {
                view.Wrong(card, "You've got {0}, so that one has to wait.", Words.Suit(now.Item1.Suit));
                var suit = now.Item1.Suit;
                // After a wrong pick, saying the suit's name returns the hand cards of that suit.
                // IsInstanceValid skips slots already freed, and suit is copied to a local so the
                // handler keeps this round's suit.
                view._asideNamed = word => Same(word, Words.Suit(suit))
                    ? hand.Where(slot => GodotObject.IsInstanceValid(slot) && slot.Card.Suit == suit).ToList()
                    : null;
                return Verdict.Wrong;
            }
            found.Add(card);
            view.Lift(card);
            // The round ends only once every legal card is tapped; e.g. with two legal cards, the
            // second correct tap ends it.
            if (found.Count < legal.Count)
                return Verdict.Keep;
            // After three rounds the step is Done; otherwise a new deal follows.
            round++;
            if (round >= 3)
                return Verdict.Done;
            view.Later(Start, 0.9);
            return Verdict.Keep;
        }
    }

    // The trump suit: what it looks like, how it cuts, and when it may be played.
    private sealed partial class HokmLesson
    {
        public Suit trump;
        public SchoolView view;
        /// <summary>
        /// The non-trump suits in Families order; ShowCut, ShowOvercut and ShowMustFollow take
        /// indexes 0, 1 and 2, one suit each.
        /// </summary>
        public Suit[] plain;
        public int who;
        public CardSlot[] trick;
        public Suit ledNow;
        public int take;
        public List<CardSlot> table;
        public List<CardSlot> mine;

        public bool NotTrump(Suit suit) => suit != trump;

        /// <summary>
        /// Either the hokm word or the trump suit's name gives LitHokm; anything else gives null.
        /// </summary>
        public object NamedHokm(string word) =>
            Same(word, Words.T(LitHokm)) || Same(word, Words.Suit(trump)) ? LitHokm : null;

        public void ShowTrump()
        {
            view.Clear();
            view.ShowHokm(trump);
            // Three trump cards of low, middle and high rank, laid in a row.
            var ranks = new[] { Rank.Two, Rank.Seven, Rank.Queen };
            for (var i = 0; i < 3; i++)
                view.Lay(new Card(trump, ranks[i]),
                        view.InRow(i, 3, view._layout.TableCentre.Y - view._layout.Card.Y / 2f, 1.3f), 0f)
                    .Hop(0.35, i * 0.1, 1f, 1f);
        }

        // A small trump takes a trick full of big cards of another suit.
        public void ShowCut()
        {
            view.Clear();
            view.ShowHokm(trump);
            var family = plain[0];
            var cards = new[]
            {
                new Card(family, Rank.Ace), new Card(family, Rank.Five),
                new Card(family, Rank.King), new Card(trump, Rank.Two),
            };
            CardSlot last = null;
            for (var i = 0; i < 4; i++)
                last = view.Played((1 + i) % 4, cards[i], i * 0.35);
            view.Glow(last);
        }

        // Two trumps in one trick: the bigger trump takes it.
        public void ShowOvercut()
        {
            view.Clear();
            view.ShowHokm(trump);
            var family = plain[1];
            var cards = new[]
            {
                new Card(family, Rank.Queen), new Card(trump, Rank.Three),
                new Card(trump, Rank.Nine), new Card(family, Rank.Jack),
            };
            var played = new CardSlot[4];
            for (var i = 0; i < 4; i++)
                played[i] = view.Played((1 + i) % 4, cards[i], i * 0.35);
            // The nine of trump glows, beating the three of trump and both cards of the led suit.
            view.Glow(played[2]);
        }

        // Holding the led suit, the trumps in hand have to wait.
        public void ShowMustFollow()
        {
            view.Clear();
            view.ShowHokm(trump);
            var family = plain[2];
            view.Played(1, new Card(family, Rank.Nine), 0);
            var cards = new List<Card>
            {
                new Card(family, Rank.Four), new Card(family, Rank.Jack),
                new Card(trump, Rank.Ace), new Card(trump, Rank.Six),
                new Card(plain[0], Rank.King),
            };
            // The hand holds the four and jack of the led suit, so everything else, trumps
            // included, is paled.
            var legal = TrickRules.Legal(cards, family);
            foreach (var slot in view.Hand(cards.OrderBy(card => card.Ordinal).ToList()))
            {
                if (!legal.Contains(slot.Card))
                    Pale(slot);
            }
        }
    }

    // The lessons these drills teach, step by step, as Counting lays the score drill's.

    /// The second lesson: the ladder of a suit, the bigger of two, and five put in order.
    private List<Step> Ladder()
    {
        // The ace pairs start the list; four random pairs bring it to six.
        var pairs = new List<(Rank, Rank)> { (Rank.Ace, Rank.King), (Rank.Ace, Rank.Queen) };
        // Two distinct ranks from one shuffled list, so a pair never ties.
        while (pairs.Count < 6)
        {
            // Two distinct ranks from one shuffled list, so a pair never ties.
            var two = Shuffled(Ranks()).Take(2).ToArray();
            pairs.Add((two[0], two[1]));
        }
        // The pairs are shuffled once, so their order is fixed for this run of the lesson.
        var ranks = new RanksLesson { view = this, rungs = new(), suit = Families[_dice.Next(4)], pairs = Shuffled(pairs), shown = new CardSlot[2], five = new() };
        return new List<Step>
        {
            new Step { Line = School.RanksLow, Lay = ranks.UpToTen, Named = ranks.Named, Between = ranks.Between },
            new Step { Line = School.RanksCourt, Lay = ranks.UpToKing, Named = ranks.Named, Between = ranks.Between },
            new Step { Line = School.RanksAce, Lay = ranks.UpToAce, Named = ranks.Named, Between = ranks.Between },
            new Step { Line = School.RanksPick, Lay = ranks.ShowPair, Tap = ranks.PickBigger },
            new Step { Line = School.RanksOrder, Lay = ranks.LayFive, Tap = ranks.PickSmallest },
            new Step { Line = School.RanksDone },
        };
    }

    /// The fourth lesson: four cards down, and the biggest takes the trick.
    private List<Step> Tricks()
    {
        var trick = new TrickLesson { view = this, suit = Families[_dice.Next(4)], trick = new CardSlot[4] };
        // Four distinct ranks of the lesson's suit, built as cards through CardOf.
        trick.shown = Shuffled(Ranks()).Take(4).Select(trick.CardOf).ToArray();
        return new List<Step>
        {
            new Step { Line = School.TrickFirst, Lay = trick.PlayOut },
            new Step { Line = School.TrickAll, Lay = trick.ShowWinner },
            new Step { Line = School.TrickWords, Lay = trick.PlayWithHand },
            new Step { Line = School.TrickGame, Lay = trick.DealTrick, Tap = trick.PickWinner },
        };
    }

    /// The fifth lesson: the led suit is followed while it is held.
    private List<Step> Following()
    {
        var follow = new FollowLesson { view = this, found = new(), hand = new() };
        // The example is dealt once, before any step runs, so the three showing steps agree.
        follow.example = follow.Deal();
        return new List<Step>
        {
            new Step { Line = School.FollowRule, Lay = follow.ShowExample },
            new Step { Line = School.FollowPale, Lay = follow.ShowLegal },
            new Step { Line = School.FollowOther, Lay = follow.ShowFollowed },
            new Step { Line = School.FollowGame, Lay = follow.Start, Named = follow.NamedSuit, Tap = follow.PickLegal },
        };
    }

    /// The sixth lesson: the hokm, how it cuts, and when it may be played.
    private List<Step> MagicSuit()
    {
        // One trump suit for the whole lesson; the HokmWho step passes its name as Args.
        var trump = Families[_dice.Next(4)];
        // Plain holds every suit but the trump.
        var hokm = new HokmLesson { view = this, trump = trump, plain = Families.Where(suit => suit != trump).ToArray(), trick = new CardSlot[4] };
        return new List<Step>
        {
            new Step { Line = School.HokmMagic, Lay = hokm.ShowTrump, Named = hokm.NamedHokm },
            new Step { Line = School.HokmBeats, Lay = hokm.ShowCut, Named = hokm.NamedHokm },
            new Step { Line = School.HokmTwo, Lay = hokm.ShowOvercut, Named = hokm.NamedHokm },
            new Step { Line = School.HokmOnly, Lay = hokm.ShowMustFollow, Named = hokm.NamedHokm },
            new Step { Line = School.HokmWho, Args = new object[] { Words.Suit(trump) }, Lay = hokm.DealTrick, Named = hokm.NamedHokm, Tap = hokm.PickWinner },
            new Step { Line = School.HokmTake, Lay = hokm.DealTable, Named = word => hokm.FindLed(word), Tap = hokm.PickTrump },
        };
    }

    /// The seventh lesson: the hakem, and the suit he holds most of made the hokm.
    private List<Step> Choosing()
    {
        // FindHakem is wrapped in lambdas where it serves as the Named handler.
        var drill = new HakemDrill { view = this };
        return new List<Step>
        {
            new Step { Line = School.HakemWho, Lay = drill.DealHakem, Named = word => drill.FindHakem(word) },
            new Step { Line = School.HakemFive, Lay = drill.DealHakemCards, Named = word => drill.FindHakem(word) },
            new Step { Line = School.HakemYou, Lay = drill.ShowFiveOnly },
            new Step { Line = School.HakemGame, Lay = drill.ShowFive, Tap = drill.PickMost },
            new Step { Line = School.HakemDone },
        };
    }
}

/*
 * Builds the scripted steps of each numbered shelem lesson as a fresh list of Step objects, in the
 * order the teacher speaks them. In each step, Line holds the teacher's text, Lay sets up the
 * table, and an optional Judge maps a player act to a Verdict (Ignore, No with a hint, Hold or
 * Yes); After, Missed, Answer and Can are attached alongside. The Lay and After delegates work
 * through view state shared with the rest of the class, such as _hand, _sum, _turn, _crown, _bid,
 * _hokm, _taken and _points. They also call helpers like Deal, OnTheTable, TheyPlay and Later, the
 * last taking a delay and a delegate. Several steps lay nothing or only part of the table, so they
 * depend on what the step before them left there, and reordering steps inside a lesson can change
 * what appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Shelem.Core;
using Call = Quamevel.Hokm.Core.Call;

namespace Quamevel.Hokm;

public partial class ShelemSchoolView : Control
{
    /// <summary>
    /// Returns a new list on every call, so each run of a lesson gets its own delegates. Lessons 1
    /// to 7 and 10 have their own cases, and any other number, 8 and 9 included, falls to the
    /// default shelem lesson.
    /// </summary>
    private List<Step> Lesson(int lesson)
    {
        switch (lesson)
        {
            // Lesson 1 covers sides, card points and trick points. It ends with a counting
            // question whose After leaves the player's side holding one trick worth 20.
            case 1:
                // In the tapping step below, Judge ignores anything but a Pick that carries a card
                // and answers No for a card Worth rejects. It returns Hold while another Worth
                // card not marked Won remains in _hand, leaving out the tapped card itself, and
                // Yes once none is left. With AS 10D 5C 5H among the eight dealt, the fourth
                // correct tap gives Yes.
                return new()
                {
                    new()
                    {
                        Line = "Iraj, my son, shelem is played by four, two against two. You and I are a pair, and Tur and Salm play against us.",
                        Lay = () => Deal(Twelve, 12),
                    },
                    new()
                    {
                        Line = "In shelem you play for points. Only three kinds of card are worth anything: an ace is 10, a ten is 10, and a five is 5.",
                        Lay = () =>
                        {
                            // Deal(string.Empty, 0) is how steps in this file start with no hand,
                            // so only what the step places next is on show.
                            Deal(string.Empty, 0);
                            // Lesson 6 repeats these three calls with first arguments 0.4, 0.8 and
                            // 1.2 to show that the points do not change under any call.
                            PointCard(3.6, "AS");
                            PointCard(4.9, "10D", 1);
                            PointCard(6.2, "5C", 2);
                        },
                    },
                    new()
                    {
                        Line = "And every trick you take is worth 5, whatever is in it.",
                        Lay = () =>
                        {
                            Deal("KH 9S 7D", 3);
                            // Cards go down in the order 2, 3, 0, 1, which is how play runs from
                            // the teacher's lead. Seat 0 is the player, 1 is Tur, 2 is the teacher
                            // and 3 is Salm, as the later bidding steps show by name.
                            OnTheTable(2, "KC", false);
                            OnTheTable(3, "9C", false);
                            OnTheTable(0, "3C", false);
                            OnTheTable(1, "7C", false);
                            // None of KC 9C 3C 7C carries points, so the trick's worth is just its
                            // 5.
                            _sum = Words.N(5);
                        },
                    },
                    new()
                    {
                        Line = "The aces, tens and fives make 100. The tricks make 65: twelve are played, and a thirteenth you'll meet soon. So every round has 165 points in it.",
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            // The families add up as 40 + 40 + 20 = 100, which the sum at 2.60
                            // shows. After Tricks, the sum moves to ShelemRules.House.AllPoints,
                            // put by the spoken line at 165: the 100, plus thirteen tricks of 5.
                            Later(0.30, () => Family("AS AH AD AC", 0, 40));
                            Later(1.00, () => Family("10S 10H 10D 10C", 1, 40));
                            Later(1.70, () => Family("5S 5H 5D 5C", 2, 20));
                            Later(2.60, () => _sum = Words.N(100));
                            Later(4.20, Tricks);
                            Later(8.60, () => _sum = Words.N(ShelemRules.House.AllPoints));
                        },
                    },
                    new()
                    {
                        Line = "Tap every card in your hand that's worth points.",
                        Picks = true,
                        Lay = () => Deal("AS 10D 5C KH 9S 7D QC 5H", 8),
                        Judge = act => act.What != Doing.Pick || act.Card is not { } card
                            ? Verdict.Ignore
                            : !Worth(card)
                                ? Verdict.No("That one is worth nothing.")
                                : _hand.Count(slot => Worth(slot.Card) && !slot.Won && slot.Card != card) > 0
                                    ? Verdict.Hold
                                    : Verdict.Yes,
                    },
                    new()
                    {
                        Line = "This trick is yours. How many points is it worth?",
                        Numbers = new[] { 15, 20, 25 },
                        Lay = () =>
                        {
                            // Seat 2 leads the ace, so the trick goes to the player's side: AS 10
                            // + 5H 5 + trick 5 = 20. That is the value Number checks against among
                            // the choices 15, 20 and 25.
                            Deal(string.Empty, 0);
                            OnTheTable(2, "AS", false);
                            OnTheTable(3, "5H", false);
                            OnTheTable(0, "KD", false);
                            OnTheTable(1, "2C", false);
                        },
                        Judge = Number(20, "Add them up: the ace is 10, the five is 5, and the trick itself is 5."),
                        Missed = TrickCounted,
                        After = () =>
                        {
                            // Missed and After both run TrickCounted. Only After also writes the
                            // result into index 0 of _taken and _points, the player's side, so the
                            // player's tally shows one trick and 20 points.
                            TrickCounted();
                            _sum = Words.N(20);
                            _taken[0] = 1;
                            _points[0] = 20;
                        },
                    },
                };

            // Lesson 2 teaches following suit with plain cards. None of its steps sets _hokm.
            case 2:
                return new()
                {
                    new()
                    {
                        Line = "The play is hokm's. The first card says the suit, and if you have that suit you have to play it.",
                        Lay = () =>
                        {
                            // _turn names the seat about to play, so it is set to 2 before the
                            // teacher's lead and to 3 in the next step once QH is down.
                            Deal("9H 4H KC 2S 7D QS", 6);
                            _turn = 2;
                            Later(0.9, () => TheyPlay(2, "QH"));
                        },
                    },
                    new()
                    {
                        Line = "The biggest card of that suit takes the trick, and whoever takes it leads the next one.",
                        Lay = () =>
                        {
                            Deal("9H 4H KC 2S 7D QS", 6);
                            OnTheTable(2, "QH", false);
                            _turn = 3;
                            Later(0.7, () => TheyPlay(3, "7H"));
                            // IPlay plays the player's 9H for them. Seat 1's KH is then the
                            // highest heart, so Taken(1) hands the trick to Tur, who will lead
                            // next.
                            Later(1.4, () => IPlay(C("9H")));
                            Later(2.1, () => TheyPlay(1, "KH"));
                            Later(3.0, () => Taken(1));
                        },
                    },
                    new()
                    {
                        Line = "I've led a heart. Play a card.",
                        Can = card => card.Suit == Suit.Hearts,
                        Answer = new Act(Doing.Play, C("9H")),
                        Lay = () =>
                        {
                            // Can restricts play to hearts, and the hand holds 9H and 4H. Judge
                            // ignores acts other than Play and answers No to any card that is not
                            // a heart. Answer names 9H, and After has Tur follow with 8H.
                            Deal("9H 4H KC 2S 7D QS", 6);
                            OnTheTable(2, "JH", false);
                            OnTheTable(3, "3H", false);
                        },
                        Judge = act => act.What != Doing.Play
                            ? Verdict.Ignore
                            : act.Card is not { Suit: Suit.Hearts }
                                ? Verdict.No("You've got hearts, so it has to be a heart.")
                                : Verdict.Yes,
                        After = () => Later(0.7, () => TheyPlay(1, "8H")),
                    },
                    new()
                    {
                        Line = "Now I've led a club and you have none. You can play anything.",
                        Answer = new Act(Doing.Play, C("QS")),
                        Lay = () =>
                        {
                            // KC is gone from this hand, so no club remains. The step sets no Can,
                            // and Judge accepts any Play.
                            Deal("9H 4H 2S 7D QS", 5);
                            // Seat 2's KC is the highest club played. The closing step of this
                            // lesson lays nothing new and calls Taken(2) on this same table once
                            // Tur's 2C follows the player's card.
                            OnTheTable(2, "KC", false);
                            OnTheTable(3, "5C", false);
                        },
                        Judge = act => act.What == Doing.Play ? Verdict.Yes : Verdict.Ignore,
                        After = () => Later(0.7, () => TheyPlay(1, "2C")),
                    },
                    new()
                    {
                        Line = "A card of another suit can't take the trick, however big it is, unless it's the hokm. We'll get to that.",
                        Lay = () => Later(0.5, () => Taken(2)),
                    },
                };

            // Lesson 3 walks through the auction: an opening bid, raises, passes, a winner, two
            // bidding tasks and an all-pass.
            case 3:
                return new()
                {
                    new()
                    {
                        Line = "Before the play comes the auction. Everyone looks at their twelve cards and bids how many points their side will take.",
                        Lay = () => Deal(Twelve, 12),
                    },
                    new()
                    {
                        Line = "The first bid is at least 100, and every bid goes at least 5 over the last.",
                        Lay = () =>
                        {
                            Deal(Twelve, 12);
                            _turn = 3;
                            // Seat 3 opens at 100, the lowest first bid, and seat 1 raises by the
                            // smallest step of 5, to 105.
                            Later(0.9, () => Bids(3, 100, 1));
                            Later(1.8, () => Bids(1, 105, 2));
                        },
                    },
                    new()
                    {
                        Line = "If you don't want to go higher, you pass, and you're out of the auction for this round.",
                        Lay = () => Later(0.8, () => Word(2, Words.T("pass"), 3)),
                    },
                    new()
                    {
                        Line = "The last one left wins the auction. That player is the hakem of the round, and their side has to reach the bid.",
                        Lay = () =>
                        {
                            // With seat 2 and now seat 3 passed, Tur at seat 1 is the last bidder
                            // left, so _crown marks seat 1.
                            Later(0.8, () => Word(3, Words.T("pass"), 1));
                            Later(1.6, () => _crown = 1);
                        },
                    },
                    new()
                    {
                        Line = "Tur bid 105. Go higher: press plus until it says 120, then bid.",
                        Bidding = true,
                        Answer = new Act(Doing.Bid, Number: 120),
                        Lay = () =>
                        {
                            // The previous step left _crown on seat 1. This step reopens the
                            // auction, so the mark is cleared before Tur's 105 is shown again.
                            _crown = null;
                            Deal(Twelve, 12);
                            Bids(1, 105, 0);
                            // Asks offers 110, 5 over Tur's 105, as the starting figure. Judge
                            // answers Yes only to a bid of exactly 120 and No to any other bid or
                            // a pass, and After records the player's 120.
                            Asks(110);
                        },
                        Judge = act => act.What switch
                        {
                            Doing.Bid => act.Number == 120 ? Verdict.Yes : Verdict.No("Press plus until it says 120."),
                            Doing.Pass => Verdict.No("Press plus until it says 120."),
                            _ => Verdict.Ignore,
                        },
                        After = () => Bids(0, 120, 2),
                    },
                    new()
                    {
                        Line = "Salm bid 150. That's too high for these cards. Pass.",
                        Bidding = true,
                        Answer = new Act(Doing.Pass),
                        Lay = () =>
                        {
                            // This hand holds no ace, ten or five, so it carries no card points;
                            // that is why 150 counts as too high here. Asks offers 155, 5 over
                            // Salm, Judge refuses any bid and accepts only Pass, and After shows
                            // the player's pass.
                            Deal("KH 9S 7D QC 3H 2S JD 6C 4H 8S 2D 3C", 12);
                            Bids(3, 150, 0);
                            Asks(155);
                        },
                        Judge = act => act.What switch
                        {
                            Doing.Bid => Verdict.No("Too high for these cards. Pass this time."),
                            Doing.Pass => Verdict.Yes,
                            _ => Verdict.Ignore,
                        },
                        After = () => Word(0, Words.T("pass"), 1),
                    },
                    new()
                    {
                        Line = "And if all four pass, the cards are dealt again.",
                        Lay = () =>
                        {
                            Deal(Twelve, 12);
                            // _bid is reset to 0 before seats 0 to 3 each show a pass.
                            _bid = 0;
                            for (int s = 0; s < 4; s++)
                                Word(s, Words.T("pass"), 0);
                        },
                    },
                };

            case 4:
                // In the laying step below, Judge returns Hold for each Pick and Yes on Lay, so it
                // does not grade which four cards were chosen. The final step has only a Line and
                // lays nothing new.
                return new()
                {
                    new()
                    {
                        Line = "Four cards lie in the middle. Whoever wins the auction takes all four, and holds sixteen.",
                        Lay = () =>
                        {
                            Deal(BeforeTheWidow, 12);
                            // _crown = 0 makes the player the auction winner who takes the four
                            // cards from the middle.
                            _crown = 0;
                            LayWidow();
                            Later(1.6, () => TakeWidow("10H 6H KC 2D"));
                        },
                    },
                    new()
                    {
                        Line = "Then you lay four of the sixteen aside, face down. Nobody else sees them.",
                        Lay = () =>
                        {
                            Deal(Sixteen, 12);
                            // LiftAll raises the same four cards the next step counts, and
                            // LayThemDown later sets them aside.
                            Later(0.8, () => LiftAll("10H 2C 7D 2D"));
                            Later(2.2, LayThemDown);
                        },
                    },
                    new()
                    {
                        Line = "They count as one more trick for your side: 5, and whatever points are in them. That's the thirteenth trick.",
                        Lay = () =>
                        {
                            // This step can be reached with the four cards already piled, only
                            // laid down, or neither, so it rebuilds what is missing. When _laid is
                            // empty it lifts and lays them again, and then it piles them, so
                            // _kept[0] exists for the LabelOn below.
                            if (_kept.Count == 0)
                            {
                                if (_laid.Count == 0)
                                {
                                    LiftAll("10H 2C 7D 2D");
                                    LayThemDown();
                                }

                                PileTheLaid();
                            }

                            Settle(0);
                            LabelOn(_kept[0], Words.N(5), true);
                            Later(2.4, () =>
                            {
                                // The laid cards are spread at 0.8 card size above the middle. For
                                // i from 0 to 3, (i - 2) gives offsets of -2, -1, 0 and 1 widths
                                // times 1.08, so the row sits a little left of centre.
                                Vector2 small = CardSize * 0.8f;
                                string[] laid = { "10H", "2C", "7D", "2D" };

                                for (int i = 0; i < laid.Length; i++)
                                {
                                    CardSlot slot = Spreads(C(laid[i]),
                                        Middle + new Vector2((i - 2) * small.X * 1.08f, -small.Y * 0.62f), small);

                                    // Only 10H, at i = 0, carries points, so only it gets a label
                                    // of 10, and the sum of 15 is the extra trick's 5 plus that
                                    // 10.
                                    if (i == 0)
                                        LabelOn(slot, Words.N(10));
                                }

                                _sum = Words.N(15);
                                Sound.Play("lift");
                            });
                        },
                    },
                    new()
                    {
                        Line = "You won the auction. Tap four cards, then lay them down.",
                        Picks = true,
                        Laying = true,
                        Answer = new Act(Doing.Lay),
                        Lay = () => Deal(Sixteen, 12),
                        Judge = act => act.What switch
                        {
                            Doing.Pick => Verdict.Hold,
                            Doing.Lay => Verdict.Yes,
                            _ => Verdict.Ignore,
                        },
                    },
                    new()
                    {
                        Line = "A ten you couldn't have kept is safe there. Think before you lay.",
                    },
                };

            // Lesson 5 covers the hakem's call and how the first card led names the hokm.
            case 5:
                return new()
                {
                    new()
                    {
                        Line = "Then the hakem makes the call: hokm, or a round with no hokm. Say hokm, and the suit isn't named yet.",
                        Plaques = new[] { "hokm", "saras", "naras", "tak naras" },
                        Lay = () =>
                        {
                            // Plaques lists the four calls. The next two steps set no Lay, so this
                            // Hearts hand and _crown on seat 0 stay in place for the leading task,
                            // where Can allows only hearts and Answer names AH.
                            Deal(Hearts, 12);
                            _crown = 0;
                        },
                    },
                    new()
                    {
                        Line = "The first card you play names it: its suit is the hokm for the whole round.",
                    },
                    new()
                    {
                        Line = "You've said hokm, and you're strong in hearts. Lead a heart.",
                        Can = card => card.Suit == Suit.Hearts,
                        Answer = new Act(Doing.Play, C("AH")),
                        Judge = act => act.What != Doing.Play
                            ? Verdict.Ignore
                            : act.Card is not { Suit: Suit.Hearts }
                                ? Verdict.No("Lead your long suit: hearts.")
                                : Verdict.Yes,
                        After = () =>
                        {
                            // _hokm is set only here, after the heart lead is accepted, which
                            // matches the rule that the first card played names the suit.
                            // _score.Shine() and the hokm sound follow.
                            _hokm = Suit.Hearts;
                            _score.Shine();
                            Sound.Play("hokm");
                        },
                    },
                    new()
                    {
                        Line = "Hearts are the hokm now. Its sign stands at the top of the table.",
                    },
                    new()
                    {
                        Line = "From here it's hokm's own rule: with none of the suit led, you can play a hokm, and the smallest hokm beats everything else.",
                        Lay = () => Deal("3H 7H KS 9C", 4),
                    },
                    new()
                    {
                        Line = "Salm led a diamond and you have none. Take the trick with a hokm.",
                        Rests = 2.9,
                        Answer = new Act(Doing.Play, C("3H")),
                        Lay = () =>
                        {
                            // Salm at seat 3 leads AD, and the hand 3H 7H KS 9C holds no diamond,
                            // so any heart takes the trick. Judge accepts either heart even though
                            // Answer names 3H. After, seats 1 and 2 follow with diamonds, and
                            // Taken(0) gives the trick to the player.
                            Deal("3H 7H KS 9C", 4);
                            OnTheTable(3, "AD", false);
                        },
                        Judge = act => act.What != Doing.Play
                            ? Verdict.Ignore
                            : act.Card is not { Suit: Suit.Hearts }
                                ? Verdict.No("That won't take it. Play a hokm.")
                                : Verdict.Yes,
                        After = () =>
                        {
                            Later(0.6, () => TheyPlay(1, "4D"));
                            Later(1.2, () => TheyPlay(2, "9D"));
                            Later(2.1, () => Taken(0));
                        },
                    },
                };

            // Lesson 6 shows the three no-hokm orders and two questions asking which card wins
            // under naras and tak naras.
            case 6:
                return new()
                {
                    new()
                    {
                        Line = "Or the hakem can play with no hokm at all. Then only the suit led can take the trick, and there are three ways to play it.",
                        Lay = () => Deal("JS 6D QH 2C 9S KD", 6),
                    },
                    new()
                    {
                        Line = "Saras: the usual order. The ace is the biggest, then the king, down to the two.",
                        Lay = () =>
                        {
                            // Row is given the Quamevel.Shelem.Core call, written out in full.
                            // Inside namespace Quamevel.Hokm, both the Call alias and the Core
                            // prefix resolve to Quamevel.Hokm.Core.Call, which is the type Called
                            // receives. Row's cards are joined with spaces, the form every other
                            // Deal call here uses.
                            Deal(string.Join(' ', Row(Quamevel.Shelem.Core.Call.Saras)), 0);
                            Called(Core.Call.Saras);
                        },
                    },
                    new()
                    {
                        Line = "Naras: turned upside down. The two is the biggest, then the three, and the ace is the smallest.",
                        Lay = () =>
                        {
                            Deal(string.Join(' ', Row(Quamevel.Shelem.Core.Call.Naras)), 0);
                            Called(Core.Call.Naras);
                        },
                    },
                    new()
                    {
                        Line = "Tak naras: the ace stays on top, and under it the two, the three, and on down. The king is the smallest.",
                        Lay = () =>
                        {
                            Deal(string.Join(' ', Row(Quamevel.Shelem.Core.Call.TakNaras)), 0);
                            Called(Core.Call.TakNaras);
                        },
                    },
                    new()
                    {
                        Line = "This round is naras. Who takes this trick? Tap the winning card.",
                        Picks = true,
                        Lay = () =>
                        {
                            // In naras the two is highest, then the three. Among 9S 3S KS 6S no
                            // two is played, so 3S wins, and OneCard expects exactly that card.
                            Deal(string.Empty, 0);
                            Called(Core.Call.Naras);
                            Pickable(2, "9S");
                            Pickable(3, "3S");
                            Pickable(0, "KS");
                            Pickable(1, "6S");
                        },
                        Judge = OneCard("3S", "In naras the small ones win. Look for the smallest."),
                    },
                    new()
                    {
                        Line = "Now it's tak naras. Who takes this one?",
                        Picks = true,
                        Lay = () =>
                        {
                            // In tak naras the order is ace, then two, three and on down to king.
                            // With no ace played, 2S beats 4S, 7S and KS.
                            Deal(string.Empty, 0);
                            Called(Core.Call.TakNaras);
                            Pickable(2, "7S");
                            Pickable(3, "2S");
                            Pickable(0, "KS");
                            Pickable(1, "4S");
                        },
                        Judge = OneCard("2S", "In tak naras the ace is on top, then the two, then the three. There's no ace here."),
                    },
                    new()
                    {
                        Line = "The points never change. An ace is worth 10 in naras too.",
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            PointCard(0.4, "AS");
                            PointCard(0.8, "10D", 1);
                            PointCard(1.2, "5C", 2);
                        },
                    },
                };

            // Lesson 7 scores a round. Shows takes the bid, our take and their take, and each trio
            // used here splits 165: 130 + 35, 100 + 65, 70 + 95. At 130 the bid of 120 is reached
            // and we score 130. At 100 we fall short but beat their 65, so we score -120. At 70
            // they took 95, more than us, so we score -240. Signed lets those negative choices be
            // offered.
            case 7:
                return new()
                {
                    new()
                    {
                        // Each question step shows the same trio as its rule step and passes our
                        // score and their take to Scored in After.
                        Line = "When the cards run out, each side counts what it took. If the hakem's side reached its bid, it scores everything it took.",
                        Lay = () => Shows(120, 130, 35),
                    },
                    new()
                    {
                        Line = "The other side always keeps what it took.",
                    },
                    new()
                    {
                        Line = "Short of the bid, and the hakem's side loses the bid: it comes off their score.",
                        Lay = () => Shows(120, 100, 65),
                    },
                    new()
                    {
                        Line = "And if the other side took more than they did, they lose it twice over.",
                        Lay = () => Shows(120, 70, 95),
                    },
                    new()
                    {
                        Line = "We bid 120 and took 130. What do we score?",
                        Numbers = new[] { 120, 130, 165 },
                        Signed = true,
                        Lay = () => Shows(120, 130, 35),
                        Judge = Number(130, "We reached the bid, so we score all we took."),
                        After = () => Scored(130, 35),
                    },
                    new()
                    {
                        Line = "We bid 120 and took 100. They took 65. What do we score?",
                        Numbers = new[] { 100, -120, -240 },
                        Signed = true,
                        Lay = () => Shows(120, 100, 65),
                        Judge = Number(-120, "We fell short, so the bid comes off. But we took more than they did."),
                        After = () => Scored(-120, 65),
                    },
                    new()
                    {
                        Line = "We bid 120 and took 70. They took 95. What now?",
                        Numbers = new[] { 70, -120, -240 },
                        Signed = true,
                        Lay = () => Shows(120, 70, 95),
                        Judge = Number(-240, "They took more than we did, so the bid comes off twice."),
                        After = () => Scored(-240, 95),
                    },
                    new()
                    {
                        Line = "The first side to reach 200 or 505, whichever the table plays to, wins the game.",
                        Lay = () => Deal(string.Empty, 0),
                    },
                };

            // Lesson 10 adds the two jokers: their points, their rank above the hokm, their part
            // in a round with no hokm, and a six-card lay.
            case 10:
                return new()
                {
                    new()
                    {
                        Line = "Some tables play with two jokers. Then the pack has fifty-four cards, and six lie in the middle instead of four.",
                        Lay = () =>
                        {
                            // LayWidow is used here as in lesson 4; the spoken line gives six
                            // cards in the middle with jokers.
                            Deal(JokerTwelve, 12);
                            LayWidow();
                        },
                    },
                    new()
                    {
                        Line = "The red joker is worth 20 and the black one 15. So a round with jokers has 200 points in it, and the first bid is 120.",
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            PointCard(0.4, "JR", 0.5f);
                            PointCard(1.6, "JB", 1.5f);
                            // The total is read from Rules rather than ShelemRules.House. The line
                            // puts it at 200: the 165 of a plain round plus the jokers' 20 and 15.
                            Later(3.4, () => _sum = Words.N(Rules.AllPoints));
                        },
                    },
                    new()
                    {
                        Line = "A joker is the biggest hokm of all. The red one beats the black one, and the black one beats the ace of hokm.",
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            // With hearts as hokm, the three cards are spread from lowest to
                            // highest. For i from 0 to 2, (i - 1.5) gives -1.5, -0.5 and 0.5
                            // widths times 1.25.
                            _hokm = Suit.Hearts;
                            Vector2 small = CardSize * 0.9f;
                            string[] joint = { "AH", "JB", "JR" };

                            for (int i = 0; i < joint.Length; i++)
                            {
                                CardSlot slot = Spreads(C(joint[i]),
                                    Middle + new Vector2((i - 1.5f) * small.X * 1.25f, -small.Y * 0.62f), small);

                                // slot is declared inside the loop body, so each pass has its own
                                // variable, and the delayed delegate marks JR's slot, the last
                                // one, as the winner.
                                if (i == joint.Length - 1)
                                    Later(1.8, () =>
                                    {
                                        slot.Won = true;
                                        slot.Repaint();
                                        Sound.Play("lift");
                                    });
                            }
                        },
                    },
                    new()
                    {
                        Line = "Lead a joker and you've led hokm. Everyone has to play a hokm if they have one.",
                        Lay = () =>
                        {
                            Deal("JR 9H 4H KC 2S 7D", 6);
                            _hokm = Suit.Hearts;
                            _turn = 1;
                            // Tur leads the black joker with hearts as hokm, and seats 2 and 3
                            // follow with hearts, since a joker lead counts as a hokm lead.
                            Later(0.9, () => TheyPlay(1, "JB"));
                            Later(1.8, () => TheyPlay(2, "KH"));
                            Later(2.7, () => TheyPlay(3, "3H"));
                        },
                    },
                    new()
                    {
                        Line = "In a round with no hokm a joker takes nothing. It only scores for whoever takes the trick it lands in.",
                        Rests = 2.4,
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            // _hokm is cleared here because earlier steps of this lesson set it to
                            // hearts.
                            _hokm = null;
                            Called(Core.Call.Saras);
                            OnTheTable(2, "9S", false);
                            // The slots OnTheTable returns are kept so the delayed delegate can
                            // mark the king and label the joker. In saras KS is the highest spade
                            // among 9S, KS and 2S, so the king takes the trick and Taken(0) hands
                            // it to the player.
                            CardSlot joker = OnTheTable(3, "JR", false);
                            CardSlot king = OnTheTable(0, "KS", false);
                            OnTheTable(1, "2S", false);
                            Later(0.9, () =>
                            {
                                king.Won = true;
                                king.Repaint();
                                LabelOn(joker, Words.N(Rules.RedJokerPoints));
                                Sound.Play("lift");
                            });
                            Later(3.0, () => Taken(0));
                        },
                    },
                    new()
                    {
                        Line = "You won the auction and hold eighteen. Tap six cards, then lay them down.",
                        Picks = true,
                        Laying = true,
                        Answer = new Act(Doing.Lay),
                        Lay = () =>
                        {
                            // _round is set to the hokm call before dealing the eighteen. As in
                            // lesson 4, Judge holds on each Pick and accepts the Lay without
                            // checking which six were picked.
                            _round = Core.Call.Hokm;
                            Deal(Eighteen, 12);
                            _crown = 0;
                        },
                        Judge = act => act.What switch
                        {
                            Doing.Pick => Verdict.Hold,
                            Doing.Lay => Verdict.Yes,
                            _ => Verdict.Ignore,
                        },
                    },
                    new()
                    {
                        Line = "Tur led the black joker. Take the trick.",
                        Rests = 2.6,
                        Can = card => card == Card.RedJoker,
                        Answer = new Act(Doing.Play, Card.RedJoker),
                        Lay = () =>
                        {
                            // Tur at seat 1 has led JB with hearts as hokm and _crown on seat 1.
                            // Can allows only Card.RedJoker, since even AH is below the black
                            // joker. After, the trick goes to seat 0.
                            Deal("JR AH 9H 4H KC 2S", 6);
                            _hokm = Suit.Hearts;
                            _crown = 1;
                            OnTheTable(1, "JB", false);
                            OnTheTable(2, "KH", false);
                            OnTheTable(3, "5H", false);
                        },
                        Judge = act => act.What != Doing.Play
                            ? Verdict.Ignore
                            : act.Card != Card.RedJoker
                                ? Verdict.No("Only the red joker beats the black one.")
                                : Verdict.Yes,
                        After = () => Later(1.2, () => Taken(0)),
                    },
                    new()
                    {
                        Line = "That's all the difference. The rest of the game is what you've learned already.",
                    },
                };

            // The default lesson, reached for every number without its own case, shows a shelem:
            // all twelve tricks, its pay and the highest bid.
            default:
                return new()
                {
                    new()
                    {
                        Line = "Take all twelve tricks and that's a shelem. It pays 330, twice a whole round.",
                        Lay = () =>
                        {
                            Deal(string.Empty, 0);
                            // Keep receives 13 while _taken[0] is 12, the same one-over pairing
                            // the play step uses with 12 and 11.
                            Keep(13);
                            _taken[0] = 12;
                            // The line puts SweepPays at 330, twice the 165 of a whole round.
                            _sum = Words.N(ShelemRules.House.SweepPays);
                        },
                    },
                    new()
                    {
                        Line = "The highest bid is 165, and only a shelem makes it.",
                        Lay = () =>
                        {
                            // This step deals nothing, so the table from the step before stays,
                            // and both the sum and _bid show MaxBid.
                            _sum = Words.N(ShelemRules.House.MaxBid);
                            _bid = ShelemRules.House.MaxBid;
                        },
                    },
                    new()
                    {
                        Line = "We've taken eleven. One trick left. Lead your last card.",
                        Rests = 3.0,
                        Answer = new Act(Doing.Play, C("AS")),
                        Lay = () =>
                        {
                            // The hand holds only AS, so Judge accepts any Play. After, seats 1 to
                            // 3 answer with lower spades, and TakenToThePile ends the twelfth
                            // trick.
                            Deal("AS", 1);
                            Keep(12);
                            _taken[0] = 11;
                        },
                        Judge = act => act.What == Doing.Play ? Verdict.Yes : Verdict.Ignore,
                        After = () =>
                        {
                            Later(0.6, () => TheyPlay(1, "2S"));
                            Later(1.2, () => TheyPlay(2, "4S"));
                            Later(1.8, () => TheyPlay(3, "9S"));
                            Later(2.6, TakenToThePile);
                        },
                    },
                    new()
                    {
                        Line = "Shelem! 330 points.",
                        Lay = () =>
                        {
                            _sum = Words.N(ShelemRules.House.SweepPays);
                            // The sweep's pay is written to the player's side at index 0 before
                            // the plaque rises over the table.
                            _points[0] = ShelemRules.House.SweepPays;
                            ShelemView.RisePlaque(this, _top, _layout.RingRect, true, Knock);
                        },
                    },
                };
        }
    }
}

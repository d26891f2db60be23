/*
 * Runs lesson drills for a trick-taking card game. Each drill lays out a scene on the view, and
 * then a pick handler checks the learner's tap and returns a Verdict. On a right answer that is
 * not the last, the handler bumps its own round counter and schedules the next deal with
 * view.Later. The hokm lesson asks which card wins a trick, then which trump takes a table. The
 * hakem drill asks which suit the hand is longest in, and the score drill asks whether a score is
 * a kot.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The lessons.</summary>
public partial class SchoolView : Control
{
	/// <summary>
	/// Every pick handler returns one of these: Keep when the tap is ignored or another round has
	/// been scheduled, Wrong after a mistake was shown, and Done once the last round was answered
	/// right.
	/// </summary>
	enum Verdict { Keep, Wrong, Done }

	/// <summary>Which card takes the trick, then which of your trumps takes it.</summary>
	sealed partial class HokmLesson
	{
		/// <summary>An Ace of the led suit, more of that suit, and one or two small trumps, led from a random seat.</summary>
		internal void DealTrick()
		{
			view.Clear();
			view.ShowHokm(trump);

			var led = plain[view._dice.Next(3)];
			var hand = view.Shuffled(AllCards());

			// On the round where who is 1 the trick holds two trumps, so the learner must compare
			// them; otherwise one small trump beats the Ace. The led-suit count shrinks to match,
			// keeping four cards in all.
			int trumps = who == 1 ? 2 : 1;
			var cards = new[] { new Card(led, Rank.Ace) }
				.Concat(hand.Where(card => card.Suit == led && card.Rank != Rank.Ace).Take(3 - trumps))
				.Concat(hand.Where(card => card.Suit == trump && card.Rank <= Rank.Nine).Take(trumps))
				.ToList();
			// Only the followers are shuffled, so the Ace is always the card led.
			var rest = view.Shuffled(cards.Skip(1).ToList());
			cards = new[] { cards[0] }.Concat(rest).ToList();

			// Card i goes to seat (first + i) % 4, so with first = 3 the Ace lands on seat 3 and
			// the others on seats 0, 1 and 2, each 0.12 s after the one before.
			var first = view._dice.Next(4);
			for (int i = 0; i < 4; i++)
				trick[(first + i) % 4] = view.Played((first + i) % 4, cards[i], i * 0.12);
		}

		internal Verdict PickWinner(Hit hit)
		{
			var chosen = hit.Card;
			if (chosen is null || !trick.Contains(chosen))
				return Verdict.Keep;

			// The only non-trumps in this trick are led-suit cards, and the Ace guarantees there
			// is one, so the first non-trump names the led suit.
			var led = trick.Where(slot => slot.Card.Suit != trump).Select(slot => slot.Card.Suit).First();
			var best = trick.MaxBy(slot => TrickRules.Strength(slot.Card, led, trump, Core.Call.Hokm))!;

			if (chosen != best)
			{
				if (chosen.Card.Suit == trump)
					view.Wrong(chosen, "If two people play a hokm, the bigger hokm wins.");
				else
					view.Wrong(chosen, "That little {0} is a hokm, so it beats the {1}.",
						Words.Card(best.Card), Words.Card(chosen.Card));
				return Verdict.Wrong;
			}

			view.Right(chosen);
			// Three right answers end the lesson; earlier ones deal a fresh trick after 0.9 s.
			if (++who >= 3)
				return Verdict.Done;
			view.Later(DealTrick, 0.9);
			return Verdict.Keep;
		}

		/// <summary>Three of the led suit on the table (the last one a trump on the second round), and two trumps in your hand.</summary>
		internal void DealTable()
		{
			view.Clear();
			view.ShowHokm(trump);

			ledNow = plain[view._dice.Next(3)];
			var other = plain.First(suit => suit != ledNow);

			// The three are sorted low to high, so the middle one is played first and the lowest
			// second; the highest comes third, except on the round where take is 1, when a trump
			// Four replaces it.
			var three = view.Shuffled(AllCards()).Where(card => card.Suit == ledNow).Take(3)
				.OrderBy(card => card.Rank).ToList();
			var cards = new[] { three[1], three[0], take == 1 ? new Card(trump, Rank.Four) : three[2] };
			table = new();
			for (int i = 0; i < 3; i++)
				table.Add(view.Played(1 + i, cards[i], i * 0.3));

			// On that round the small trump in hand is the Two, which loses to the Four, so only
			// the Jack wins. Otherwise no trump is on the table and either trump takes it.
			var five = new List<Card>
			{
				new(trump, take == 1 ? Rank.Two : Rank.Five),
				new(trump, Rank.Jack),
				new(other, Rank.Ace),
				new(other, Rank.Seven),
			};
			mine = view.Hand(five.OrderBy(card => card.Ordinal).ToList());
			// Fills the current step's text placeholder with the led suit's name.
			view._steps[view._at].Args = [Words.Suit(ledNow)];
		}

		/// <summary>
		/// Resolves a word to the first card on the table, but only when the word is the led suit's
		/// name.
		/// </summary>
		internal object? FindLed(string word) =>
			Same(word, Words.Suit(ledNow)) && table.Count > 0 ? table[0] : null;

		internal Verdict PickTrump(Hit hit)
		{
			var slot = hit.Card;
			if (slot is null || !mine.Contains(slot))
				return Verdict.Keep;

			if (slot.Card.Suit != trump)
			{
				view.Wrong(slot, "That one can't take it. Play a hokm.");
				return Verdict.Wrong;
			}

			// A trump is right only if it is the strongest of the table cards plus itself.
			var mightWin = table.Select(played => played.Card).Append(slot.Card).ToList();
			if (mightWin.MaxBy(card => TrickRules.Strength(card, ledNow, trump, Core.Call.Hokm)) != slot.Card)
			{
				view.Wrong(slot, "If two people play a hokm, the bigger hokm wins.");
				return Verdict.Wrong;
			}

			// Taken out of the hand so it can't be picked again, then flown to the first trick
			// spot.
			mine.Remove(slot);
			view.Fly(slot, view._layout.TrickCard(0).Position, 0);
			view.Right(slot);
			// Two right answers end the drill.
			if (++take >= 2)
				return Verdict.Done;
			view.Later(DealTable, 0.9);
			return Verdict.Keep;
		}
	}

	/// <summary>Who the hakem is, and which suit you hold most of.</summary>
	sealed class HakemDrill
	{
		public SchoolView view;
		public List<Card> five;
		public int round;

		internal void MakeHakem(int place)
		{
			// Flags exactly one seat as hakem and clears the others, redrawing each plate.
			for (int i = 0; i < 4; i++)
			{
				view._plates[i].IsHakem = i == place;
				view._plates[i].QueueRedraw();
			}
		}

		internal object? FindHakem(string word) =>
			Same(word, Words.T("Hakem")) ? view.HakemSeat() : null;

		internal void DealHakem()
		{
			view.Clear();
			MakeHakem(1);
		}

		/// <summary>The hakem takes five cards, face down.</summary>
		internal void DealHakemCards()
		{
			view.Clear();
			MakeHakem(1);
			var x = view.Seat(1);
			// The cards fan leftward from seat 1: the first sits 1.3 card widths left of the seat
			// and each next one 0.18 widths further, centred on the seat's height, each hopping
			// 0.06 s after the previous.
			for (int i = 0; i < 5; i++)
			{
				var slot = view.Lay(new Card(Suit.Clubs, Rank.Two), new(
					x.Position.X - view._layout.Card.X * 1.3f - i * view._layout.Card.X * 0.18f,
					x.GetCenter().Y - view._layout.Card.Y / 2));
				slot.FaceDown = true;
				slot.Hop(0.3, i * 0.06);
			}
		}

		/// <summary>Five cards where one suit is plainly the longest.</summary>
		internal void DealFive()
		{
			var hand = view.Shuffled(AllCards());
			var most = Families[view._dice.Next(4)];
			// With size 3, two other suits give one card each, for 3-1-1; with size 2 it is
			// 2-1-1-1. Either way the chosen suit is strictly longest.
			var size = 2 + view._dice.Next(2);
			five = hand.Where(card => card.Suit == most).Take(size)
				.Concat(hand.Where(card => card.Suit != most)
					.GroupBy(card => card.Suit)
					.SelectMany(group => group.Take(1))
					.Take(5 - size))
				.OrderBy(card => card.Ordinal)
				.ToList();
		}

		internal void ShowFive()
		{
			view.Clear();
			MakeHakem(0);
			view.Hand(five);

			for (int i = 0; i < 4; i++)
			{
				var suit = Families[i];
				// Four suit discs sit in a row above the table centre. Each entry holds its hit
				// rectangle, the disc index that PickMost reads, and a painter bound to that
				// disc's suit.
				var radius = view._layout.Card.X * 0.42f;
				var at = view.InRow(i, 4, 0f, 1.35f) + new Vector2(view._layout.Card.X / 2, view._layout.TableCentre.Y - view._layout.Card.Y * 0.55f);
				view._discs.Add((new Rect2(at - new Vector2(radius, radius), radius * 2, radius * 2),
					i, (on, where) => PaintSuitDisc(on, where, suit)));
			}
		}

		internal void ShowFiveOnly()
		{
			DealFive();
			ShowFive();
			// Shows the hand with no discs, so nothing can be picked.
			view._discs.Clear();
		}

		internal Verdict PickMost(Hit hit)
		{
			if (hit.Disc < 0 || hit.Disc > 3)
				return Verdict.Keep;

			var picked = Families[hit.Disc];
			var counts = Families.ToDictionary(suit => suit, Held);
			var most = counts.Values.Max();
			if (counts[picked] < most)
			{
				// The hint names the first suit that reaches the top count.
				var better = counts.First(pair => pair.Value == most).Key;
				view.Aside("You've only got {0} of those. You've got more {1}.", counts[picked], Words.Suit(better));
				return Verdict.Wrong;
			}

			// Only the picked disc stays on screen.
			view._discs.RemoveAll(disc => disc.Item2 != hit.Disc);
			view.ShowHokm(picked);
			// Two right rounds end the drill.
			if (++round >= 2)
				return Verdict.Done;
			view.Later(DealAgain, 0.9);
			return Verdict.Keep;
		}

		internal int Held(Suit suit) => five.Count(card => card.Suit == suit);

		internal void DealAgain()
		{
			DealFive();
			ShowFive();
		}
	}

	/// <summary>Reading the score, and telling a kot from a plain win.</summary>
	sealed class ScoreDrill
	{
		public SchoolView view;
		public List<int> asks;
		public int ask;

		internal void Table(int ours, int theirs, int lit)
		{
			view.Clear();
			view._ours = ours;
			view._theirs = theirs;
			view._roundsOurs = view._roundsTheirs = 0;
			// A lit of 0 lights seats 0 and 2, a lit of 1 lights seats 1 and 3, and any other
			// value, such as -1, lights none.
			for (int i = 0; i < 4; i++)
				view._plates[i].IsTurn = lit == 0
					? i == 0 || i == 2
					: lit == 1 && (i == 1 || i == 3);
			view._extra = view.DrawTricks;
		}

		internal void ShowSevenFour() => Table(7, 4, 0);

		internal void ShowRounds()
		{
			Table(0, 0, 0);
			// Set after Table, because Table zeroes both round counters.
			view._roundsOurs = 7;
			view._roundsTheirs = 5;
		}

		internal void ShowSevenNil() => Table(7, 0, 0);

		internal object? FindHakem(string word) =>
			Same(word, Words.T("Hakem")) ? view.HakemSeat() : null;

		internal void ShowHakemMove()
		{
			Table(7, 3, -1);
			view._plates[1].IsHakem = true;
			view._plates[1].QueueRedraw();
			// After 1.4 s the hakem marker moves from seat 1 to seat 2.
			view.Later(MoveHakem, 1.4);
		}

		internal void MoveHakem()
		{
			view._plates[1].IsHakem = false;
			view._plates[2].IsHakem = true;
			view._plates[1].QueueRedraw();
			view._plates[2].QueueRedraw();
		}

		/// <summary>A score, and a yes and a no button for whether it is a kot.</summary>
		internal void Ask()
		{
			Table(7, asks[ask], -1);
			foreach (var plate in view._plates)
				plate.IsHakem = false;

			var size = new Vector2(view._layout.Height * 0.2f, view._layout.Height * 0.078f);
			var top = view._layout.TableCentre.Y + view._layout.Card.Y * 0.75f;
			for (int i = 0; i < 2; i++)
			{
				bool yes = i == 0;
				var button = Kit.Button(yes ? "Yes" : "No", size, Mathf.RoundToInt(view._layout.Height * 0.032f), Kit.Kind.Plain);
				// Yes sits left of centre and No to the right, each 0.15 button widths from the
				// middle.
				button.Position = new Vector2(view._layout.Width / 2 + (yes ? -size.X - size.X * 0.15f : size.X * 0.15f), top);
				// Yes sends disc 1 and No sends disc 0 through view.Judge, and Answer reads that
				// value.
				button.Pressed += () => view.Judge(new Hit(null, -1, yes ? 1 : 0));
				view._board.AddChild(button);
				view._laid.Add(button);
			}
		}

		internal Verdict Answer(Hit hit)
		{
			if (hit.Disc is not (0 or 1))
				return Verdict.Keep;

			// A score counts as a kot only when the other side took none, so 7 to 0 needs Yes and
			// 7 to 3 needs No.
			bool kot = asks[ask] == 0;
			if ((hit.Disc == 1) != kot)
			{
				view.Aside("Look again: they took {0}. A kot is only when they take none.", asks[ask]);
				return Verdict.Wrong;
			}

			// Each right answer moves to the next entry in asks after 0.5 s, until the list runs
			// out.
			if (++ask >= asks.Count)
				return Verdict.Done;
			view.Later(Ask, 0.5);
			return Verdict.Keep;
		}
	}
}

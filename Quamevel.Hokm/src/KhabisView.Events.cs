using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.Hokm;

/// The haft khabis table.
public partial class KhabisView : Control {
	/// Each plate's turn clock, and our own ticking in the last seconds.
	private void RunTheClock() {
		(double, double)? clock = !_seated || _sheet is not null ? null : Game.TurnClock;
		for (int seat = 0; seat < Players; seat++) {
			var plate = _plates[seat];
			if (plate is null) {
				continue;
			}
			// The clock runs only on the seat whose turn it is and shows the share of time left.
			// With 3 of 10 seconds used, it shows 0.7; the clamp keeps an overrun at 0.
			float? left = clock is { } running && Game.Turn == seat ? Mathf.Clamp(1f - (float)(running.Item1 / running.Item2), 0f, 1f) : null;
			// Plates with no clock before and none now skip the redraw; a plate whose clock has
			// just stopped still gets one redraw to clear it.
			if (left is null && plate.Clock is null) {
				continue;
			}
			plate.Clock = left;
			// The seconds are rounded up, so 0.2 seconds left still reads 1, and the Max keeps an
			// overrun from showing a negative number.
			plate.ClockSeconds = clock is { } shown ? Mathf.Max(0, Mathf.CeilToInt((float)(shown.Item2 - shown.Item1))) : 0;
			plate.QueueRedraw();
		}
		bool mine = clock is not null && Game.Turn == Game.Me && !Game.Autoplay;
		// The double chime sounds only on the frame when our turn begins, not on every frame of
		// it.
		if (mine && !_myTurnHeard) {
			Sound.Play("clock");
			Sound.Later("clock", 0.3);
		}
		_myTurnHeard = mine;
		double remaining = clock is { } rest ? rest.Item2 - rest.Item1 : 0;
		// In the last five seconds the tick is the whole second, rounded up, so each change from 5
		// down to 1 plays one sound; the final second is played louder.
		int tick = mine && remaining > 0 && remaining <= 5 ? Mathf.CeilToInt((float)remaining) : 0;
		if (tick > 0 && tick != _tick) {
			Sound.Play("clock", tick == 1 ? 3f : 0f);
		}
		_tick = tick;
	}

	public override void _Process(double delta) {
		if (Game is KhabisWired house && house.OfTheHouse) {
			var top = _layout.PlateDrawn(_layout.Plate(0));
			var bottom = _layout.PlateDrawn(_layout.Plate(3));
			float roomTop = TableLayout.Corners ? bottom.End.Y + H * 0.02f : top.Position.Y - H * 0.3f;
			//  The register leaves space for the ring, the plate, and the Tak button.
			float roomRight = Math.Min(Math.Min(_layout.RingRect.Position.X, top.End.X + H * 0.3f), _tak.Position.X) - H * 0.015f;
			float roomBottom = top.Position.Y - H * 0.025f;
			TableTabs.Room = new Rect2(H * 0.02f, roomTop, Math.Max(H * 0.1f, roomRight - H * 0.02f), Math.Max(H * 0.1f, roomBottom - roomTop));
		}
		AimTheFaces();
		foreach (var plate in _plates) {
			plate?.Tick(delta);
		}
		_ask.Tick();
		_ceremony.Tick(delta);
		Game.Clocks(delta);
		RunTheClock();
		Rehearse(delta);
		if (_school) {
			KhabisVoice.Tick();
		}
		_takFace.QueueRedraw();
		_tak.Visible = _seated && !Game.HandOver;
		if (Game.Online) {
			Game.Update(delta);
			//  Once the house waits on the next deal, the sheet closes unless the game is won.
			if (_sheet is not null && Game is KhabisWired { DealWaiting: true } && Game.Winner is null) {
				_sheet.QueueFree();
				_sheet = null;
				_busy = false;
			}
			WatchTheCup(delta);
			// Only a tournament table with a winner, while the sheet or the book is open, counts
			// toward leaving; _cupGoing stops a second departure once one has begun.
			Unsend();
			Unsend();
			ShowWire();
		}
		// While an animation runs, no further event is taken, so events play one at a time in
		// order; each handler clears _busy when it ends.
		if (_busy) {
			return;
		}
		if (Game.TryNext(out var happened)) {
			Show(happened);
		} else if (!Game.Online) {
			Game.Update(delta);
		}
	}

	private void Show(KhabisEvent happened) {
		if (Rehearsing) {
			GD.Print($"[khabis] {happened.What} " + $"chair {happened.Seat} {happened.Moved?.Move} " + $"{(happened.Moved?.HandOver is { } t ? $"hand to {t.Winner}" : "")}" + $"{(happened.Fine is not null ? $"fined {happened.Fine.Drawn.Count}" : "")}" + $" holds {Game.MyHand.Count}");
		}
		switch (happened.What) {
			case KhabisEvent.Kind.Dealt:
				//  Every hand begins empty; a catch-up lands where the cards are.
				DrawSayings();
				DealIn(happened.CaughtUp);
				break;
			case KhabisEvent.Kind.Moved:
				Moved(happened.Moved!);
				break;
			case KhabisEvent.Kind.SaidTak:
				_plates[happened.Seat]?.Say(Words.T("Tak!"), 1.8);
				Sound.Play("tap");
				Settle(0.1);
				break;
			case KhabisEvent.Kind.FalseTak:
				FalseTak(happened.Fine!);
				break;
			case KhabisEvent.Kind.Fined:
				Fined(happened.Fine!);
				break;
		}
	}

	private async void Moved(Moved moved) {
		_busy = true;
		int seat = moved.Seat;
		var plate = _plates[seat];
		if (seat == Game.Me) {
			Overtaken(moved.Move.Card);
		}
		//  A seat playing again is done with it once it does anything but draw.
		if (_againSeat == seat && moved.Move.Kind != MoveKind.Draw) {
			EndAgain();
		}
		switch (moved.Move.Kind) {
			case MoveKind.Play:
				await Played(seat, moved);
				break;
			case MoveKind.Draw:
				if (moved.Reshuffled) {
					await Reshuffle();
				}
				// The fine owed to the seven is counted as paid by this draw, so the counter is
				// cleared before the cards fly in; _wasOwed tells the later steps that this was a
				// paid draw.
				_wasOwed = _shownOwed > 0;
				_shownOwed = 0;
				_signs.QueueRedraw();
				if (_wasOwed) {
					SevenOn(seat);
					await PayIntoHand(seat, moved.Drawn);
				} else {
					await IntoHand(seat, moved.Drawn);
				}
				//  Once the turn has moved on after the draw, playing again is over.
				if (_againSeat == seat && Game.Turn != seat) {
					EndAgain();
				}
				if (seat == Game.Me && Game.Drawn is { } lifted && Game.Turn == Game.Me) {
					_lifted = lifted;
				}
				if (moved.Passed && seat != Game.Me && moved.Drawn.Count > 0) {
					plate!.Say(Words.T("Pass"));
				}
				break;
			case MoveKind.Pass:
				if (seat != Game.Me) {
					plate!.Say(Words.T("Pass"));
				}
				break;
		}
		if (TurnAfter(moved) is { } next) {
			await SweepNeedle(next, _shownDirection);
		} else if (moved.Again) {
			NodNeedle();
		}
		GrowBack();
		_wasOwed = false;
		if (moved.HandOver is { } std) {
			if (PaintedWins) {
				await StampWin(std.Winner);
			} else {
				_shownWins[std.Winner]++;
			}
			Settle(0.2);
			await Seconds(0.8);
			ShowSheet(std);
			// At the end of a hand, _busy stays set and the sheet takes over; nothing further is
			// shown until the sheet is closed.
			return;
		}
		_busy = false;
		Settle(0.15);
	}

	/// A card the seat put on the pile.
	private async Task Played(int seat, Moved moved) {
		var card = moved.Move.Card!.Value;
		// Our own card is taken out of the hand and its handlers removed before it moves to the
		// pile, so a tap cannot reach a card that has already been played.
		if (seat == Game.Me && _mine.TryGetValue(card, out var mine)) {
			if (_sent == card) {
				_sent = null;
			}
			_mine.Remove(card);
			mine.Tapped -= OnTapped;
			mine.Thrown -= OnThrown;
			mine.PickedUp -= OnPickedUp;
			//  Sized for the pile.
			mine.Size = PileSize;
			mine.PivotOffset = PileSize / 2f;
		} else {
			//  From under their arm, so the card can be seen to come out.
			var from = _theirs[seat].Count > 0 ? _theirs[seat][^1] : null;
			if (from is not null) {
				_theirs[seat].RemoveAt(_theirs[seat].Count - 1);
			}
			mine = NewCard(card, PileSize, false, false);
			mine.Position = from?.Position ?? HandEnd(seat);
			from?.QueueFree();
		}
		Unbadge(mine);
		Badge(mine, card, true);
		OntoThePile(mine);
		Sound.Play("play");
		if (card.Rank == Rank.Seven) {
			Jolt(0.2, mine);
		}
		Settle(0.25);
		await Seconds(0.3);
		// A winning card ends the hand, so seals, fines, reversals and skips are not shown.
		if (moved.HandOver is not null) {
			return;
		}
		var rules = Game.Rules;
		if (moved.Move.Names is { } suit) {
			await SpinTheCompass(suit);
		} else if (rules.IsKhabis(card.Rank)) {
			await this.Stamp(SealOf(card.Rank), BesideThePile, H * 0.065f, null);
		}
		_shownSuit = moved.Move.Names ?? card.Suit;
		_signs.QueueRedraw();
		// The fine builds up on the shown counter, so a seven played onto another seven raises the
		// amount already owed.
		if (card.Rank == Rank.Seven && rules.SevenDraws > 0) {
			_shownOwed += rules.SevenDraws;
			DivRises(rules.Next(seat, _shownDirection));
			Owe(rules.SevenDraws);
			await Seconds(0.6);
		}
		if (moved.Again) {
			PlaysAgain(seat, mine);
		}
		if (moved.Reversed) {
			TurnTheRing(_shownDirection);
			// The ring turns from the old direction before the direction is flipped, so the seats
			// that follow use the new way of play.
			_shownDirection = -_shownDirection;
			await Seconds(0.5);
		}
		if (moved.Skipped is { } skipped) {
			await Shrink(skipped);
		}
		await Seconds(0.15);
	}

	/// Cards that take their seat's place, a red trail up to the hand after.
	private async Task IntoHand(int seat, IReadOnlyList<Card> drawn, bool red = false, Vector2[]? from = null) {
		double at = 0;
		for (int i = 0; i < drawn.Count; i++) {
			var card = drawn[i];
			var slot = seat == Game.Me ? IntoMyHand(card) : IntoTheirHand(seat);
			// When there are fewer start points than cards, the last start point is used for the
			// rest; a null or empty list lets Fly pick the start.
			Fly(slot, at, from?.Length > 0 ? from[Math.Min(i, from.Length - 1)] : null);
			if (red) {
				RedTrail(slot, at);
			}
			// Red fine cards come in more slowly, 0.2 seconds apart, than a plain draw at 0.12
			// seconds apart.
			at += red ? 0.2 : 0.12;
		}
		await Seconds(at + 0.35);
	}

	/// The pile goes to the side, we shuffle, and a fresh pile is made.
	private async Task Reshuffle() {
		_pack.Visible = false;
		_packCount.Text = string.Empty;
		// The top card stays in play; only the cards under it are taken away and freed.
		var top = _pile.Count > 0 ? _pile[^1] : null;
		var at = Middle - PileSize / 2f;
		foreach (var slot in _pile.Where(slot => slot != top)) {
			//  On tiles the cards gather in the middle; otherwise they go back to the pack.
			slot.GlideTo(Tiles.On ? at : PackHome, 0, 0.3, true);
		}
		//  The top card waits on the ring's right side.
		if (top is not null) {
			var ring = _layout.RingRect;
			_aside = top;
			top.GlideTo(new Vector2(ring.End.X - ring.Size.X * 0.2f - PileSize.X / 2f, ring.GetCenter().Y - PileSize.Y / 2f), 0, 0.3, true);
		}
		Sound.Play("shuffle");
		await Seconds(0.4);
		// ToList takes a copy first, because _pile changes inside the loop.
		foreach (var gone in _pile.Where(slot => slot != top).ToList()) {
			gone.QueueFree();
			_pile.Remove(gone);
		}
		await Wash();
		_aside = null;
		// The top card may have been freed during the wash, so it is checked before it is moved
		// back.
		if (top is not null && GodotObject.IsInstanceValid(top)) {
			top.GlideTo(PileHome, 0, 0.3, true);
		}
		await Seconds(0.3);
		Settle(0.1);
	}

	/// After the draw for seats, each plate slides to its own place.
	private async Task Reseat() {
		_seated = true;
		//  They sit in their own seats, not where the deal left them.
		_reseating = true;
		for (int i = 0; i < Players; i++) {
			var plate = _plates[i]!;
			var at = _layout.Plate(Place(i));
			var tween = plate.CreateTween().SetParallel();
			tween.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
			tween.TweenProperty(plate, "position", at.Position, 0.7);
			tween.TweenProperty(plate, "size", at.Size, 0.7);
			_marks[i]!.Visible = false;
		}
		Sound.Play("shuffle");
		await Seconds(0.75);
		_reseating = false;
		foreach (var mark in _marks) {
			if (mark is not null) {
				mark.Visible = true;
			}
		}
		Wear();
		Settle();
	}

	/// The shuffle and deal, shown only with tiles on; a draw for seats reseats after it.
	private async Task Wash(bool draw = false) {
		if (!Tiles.On) {
			if (draw) {
				_seated = true;
			}
			return;
		}
		_washing = true;
		_needle.Visible = false;
		_arrows.Visible = false;
		Settle();
		// With two players, seats 0 and 1 are drawn as places 0 and 2, so they sit across the
		// table.
		var flips = draw ? Game.Flips.Select(flip => (Players == 2 ? flip.Seat * 2 : flip.Seat, flip.Card)).ToArray() : [];
		var times = _ceremony.Play(_layout, draw ? 0 : Place(Game.Dealer), flips, new Ceremony.Words("the cards are being shuffled", string.Empty, string.Empty, "dealing", 0, _ => { }, () => { }), null);
		await Seconds(times.Total + 0.15);
		if (draw) {
			await Reseat();
		}
		//  The ceremony's cards gather into the pack.
		var landed = new TaskCompletionSource();
		_ceremony.PutAway(PackHome, PileSize, 0.55, () => landed.TrySetResult());
		await landed.Task;
		//  The needle and the ring come back once the ceremony is done.
		_washing = false;
		_needle.Visible = true;
		_arrows.Visible = true;
		Settle();
	}

	/// A seat fined for a missed Tak: the seal cracks, then the cards come in red.
	private async void Fined(TakMissed fine) {
		_busy = true;
		await CrackedOn(fine.Seat, fine.Drawn.Count);
		if (fine.Reshuffled) {
			await Reshuffle();
		}
		await IntoHand(fine.Seat, fine.Drawn, red: true);
		_busy = false;
		Settle(0.15);
	}

	/// A Tak pressed when it was not due: the plate shakes and the cards come in red.
	private async void FalseTak(TakMissed press) {
		_busy = true;
		_plates[press.Seat]?.Shake();
		if (press.Reshuffled) {
			await Reshuffle();
		}
		await IntoHand(press.Seat, press.Drawn, red: true);
		_busy = false;
		Settle(0.15);
	}

	/// Once a tournament table is won, the sheet and the book show it, and play heads back to the tournament.
	private void WatchTheCup(double delta) {
		KeepBook();
		if (!_cupGoing && (_sheet is not null || _book is not null) && Game is KhabisWired { CupEnd: { Cup: not null } watching } && Game.Winner is not null) {
			if (_book is not null) {
				_book.Cup = true;
				if (watching.Said is { Length: > 0 } saidBook) {
					_book.Plaque = (saidBook, null);
				}
			}
			if (_sheet is not null) {
				_sheet.Cup = true;
			}
			if (_sheet is not null) {
				_sheet.CupSaid = watching.Said;
			}
			if (!watching.Onward) {
				return;
			}
			//  Four seconds to read the scores, then on to the tournament.
			_cupOverFor += delta;
			if (_cupOverFor >= 4) {
				ToTheCup();
			}
		}
	}

	/// A row of rings for the hands to win, gold for each one won.
	private void DrawMark(CanvasItem on, Vector2 size, int seat) {
		// Below four pixels tall there is nothing readable to draw.
		if (size.Y < 4f) {
			return;
		}
		//  With painted wins the rings are not drawn.
		int needed = PaintedWins ? 0 : Game.Rules.HandsToWin;
		float radius = size.Y * 0.14f;
		float step = radius * 2.7f;
		// The rings are centred. With 3 to win, a radius of 10 and a step of 27, they sit at
		// centre -27, centre and centre +27.
		float left = size.X / 2f - step * (needed - 1) / 2f;
		float y = size.Y * 0.25f;
		for (int ring = 0; ring < needed; ring++) {
			var at = new Vector2(left + ring * step, y);
			on.DrawCircle(at, radius + 1.5f, new Color(0, 0, 0, 0.35f));
			if (ring < _shownWins[seat]) {
				on.DrawCircle(at, radius, Look.GoldBright);
			}
			on.DrawArc(at, radius, 0, Mathf.Tau, 24, Tiles.Gold, 1.6f, true);
		}
	}

	/// The ring of arrows that shows the way of play.
	private void DrawArrows(CanvasItem on, Vector2 size) {
		var centre = Tiles.On ? NeedleCentre - _arrows.Position : size / 2f;
		float radius = H * 0.1f;
		//  The ring's own picture, mirrored when the way of play turns the other way.
		var ring = FlourishArt.Named("khabis-ring");
		if (ring is not null) {
			float box = radius * 2.6f;
			// A negative X scale mirrors the ring picture to show the other way of play; the
			// transform is reset afterwards so later drawing is not mirrored.
			on.DrawSetTransform(centre, 0, new Vector2(_shownDirection > 0 ? 1f : -1f, 1f));
			on.DrawTextureRect(ring[0], new Rect2(new Vector2(-box, -box) / 2, new Vector2(box, box)), false);
			on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
			return;
		}
		//  Without the picture, two arcs with arrowheads are drawn.
		var gold = Look.GoldBright;
		var navy = new Color(0.42f, 0.27f, 0.06f);
		var red = new Color(0.72f, 0.10f, 0.12f);
		float thick = H * 0.016f;
		// The arcs run against the angle for a positive direction; low and high put the ends in
		// order, because DrawArc is given them that way.
		float along = _shownDirection > 0 ? -1f : 1f;
		foreach (float from in new[] { -Mathf.Pi * 0.08f, Mathf.Pi * 0.92f }) {
			float to = from + along * Mathf.Pi * 0.72f;
			float low = Math.Min(from, to);
			float high = Math.Max(from, to);
			on.DrawArc(centre, radius, low, high, 40, navy, thick + 3f, true);
			on.DrawArc(centre, radius, low, high, 40, gold, thick, true);
			on.DrawArc(centre, radius, low, high, 40, red, thick * 0.45f, true);
			var head = centre + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * radius;
			var across = new Vector2(-Mathf.Sin(to), Mathf.Cos(to)) * along;
			var up = new Vector2(-across.Y, across.X);
			float big = H * 0.032f;
			var fletch = new[] { head + across * big, head - across * big * 0.25f + up * big * 0.7f, head - across * big * 0.25f - up * big * 0.7f };
			on.DrawColoredPolygon(fletch, navy);
			var under = fletch.Select(p => head + (p - head) * 0.78f + across * big * 0.08f).ToArray();
			on.DrawColoredPolygon(under, gold);
			//  The tail is a dot, no arrowhead of its own.
			var tail = centre + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * radius;
			on.DrawCircle(tail, thick * 0.9f, navy);
			on.DrawCircle(tail, thick * 0.7f, gold);
		}
	}

	/// The suit to follow, shown beside the pile when it differs from the top card's or a jack is on top.
	private void DrawSigns(CanvasItem on, Vector2 size) {
		if (_pile.Count == 0) {
			return;
		}
		var top = _pile[^1].Card;
		//  Nothing to show while the top card's own suit holds.
		if (top.Rank != Rank.Jack && _shownSuit == top.Suit) {
			return;
		}
		float dia = H * 0.11f;
		var centre = BesideThePile - _signs.Position;
		//  The suit's seal picture; a drawn disc is the fallback.
		var seal = SuitSeal(_shownSuit);
		if (seal is not null) {
			on.DrawTextureRect(seal, new Rect2(centre - new Vector2(dia, dia) / 2, new Vector2(dia, dia)), false);
			return;
		}
		on.DrawCircle(centre, dia * 0.45f, Kit.CardPaper);
		on.DrawArc(centre, dia * 0.45f, 0, Mathf.Tau, 32, Tiles.Gold, H * 0.005f, true);
		SuitArt.Draw(on, _shownSuit, centre, dia * 0.5f, SuitArt.ColourOf(_shownSuit));
	}

	/// The Tak button's face, coloured by whether Tak can be said.
	private void DrawTak(CanvasItem on, Vector2 size) {
		if (size.Y < 4f) {
			return;
		}
		var game = Game;
		float? last = Game.TakLeft(Game.Me);
		int held = game.MyHand.Count;
		bool pressed = game.View.SaidTak;
		bool blocked = game.View.TakBlocked;
		// Tak is ready while its window is open, or with exactly two cards held and Tak not yet
		// said, unless it is blocked.
		bool ready = !blocked && (last is not null || (held == 2 && !pressed));
		var word = Words.T("Tak");
		//  The seal picture, tinted by the state, with the word over it.
		var seal = EmptySeal;
		if (seal is not null) {
			var rendering = blocked ? new Color(0.35f, 0.35f, 0.38f, 0.85f) : (ready || pressed) ? Colors.White : new Color(0.78f, 0.78f, 0.78f, 0.95f);
			on.DrawTextureRect(seal, new Rect2(Vector2.Zero, size), false, rendering);
			DrawSealWord(on, size, word, ready ? Tiles.RankRed : pressed ? Kit.EnamelNavy : Kit.PaperInk with { A = 0.5f });
			return;
		}
		//  Bright gold when ready, gold once pressed, faded cream otherwise.
		var ink = ready ? Look.GoldBright : pressed ? Tiles.Gold : Tiles.Cream with { A = 0.45f };
		int fontSize = Mathf.RoundToInt(size.Y * 0.34f);
		fontSize = Look.Fits(Look.Bold, word, fontSize, size.X * 0.78f);
		//  Centred on the font's ascent and descent.
		float baseline = size.Y / 2 + (Look.Bold.GetAscent(fontSize) - Look.Bold.GetDescent(fontSize)) / 2;
		on.DrawString(Look.Bold, new Vector2(0, baseline), word, HorizontalAlignment.Center, size.X, fontSize, ink);
	}

	private bool StepBack() {
		WayOut();
		return true;
	}

	/// The special cards and the move that each one asks.
	private void OpenRules() {
		Action<CanvasItem, Rect2> Seal(Rank rank) {
			return (on, into) => DrawSeal(on, SealOf(rank), into);
		}
		void TakSeal(CanvasItem on, Rect2 into) {
			var seal = EmptySeal;
			if (seal is not null) {
				on.DrawTextureRect(seal, into, false);
			}
			DrawSealWord(on, into.Size, Words.T("Tak"), Tiles.RankRed);
		}
		var rules = Game.Rules;
		AddChild(new RulesSheet(Words.T("The special cards"), [
			new RulesSheet.Row(Seal(Rank.Seven), Words.N(7), Words.T("the next player draws {0}, and another seven passes it on", rules.SevenDraws)),
			new RulesSheet.Row(Seal(Rank.Eight), Words.N(8), Words.T("play one more card")),
			new RulesSheet.Row(Seal(Rank.Ten), Words.N(10), Words.T("the way of play turns round")),
			new RulesSheet.Row(Seal(Rank.Ace), Words.T("Ace"), Words.T("the next player is skipped")),
			new RulesSheet.Row(Seal(Rank.Jack), Words.T("Jack"), Words.T("goes on any card, and you name the suit")),
			new RulesSheet.Row(TakSeal, Words.T("Tak"), Words.T("with two cards left press it, or draw {0}", rules.TakPenalty))], Words.T("first to win {0} hands takes the game", rules.HandsToWin)));
	}

	private void WayOut() {
		if (Game.Winner is not null) {
			ToTheDoor();
			return;
		}
		_top.AddChild(new Choice("Leave this game?", Game.Online ? "the house plays your chair to the end" : "a game of haft khabis against the bots is not kept", [("stay", () => { }), ("leave", ToTheDoor)]) { Kinds = [Kit.Kind.Main, Kit.Kind.Danger] });
	}

	private void ToTheCup() {
		//  Idempotent, because the hand and the cup finishing the same moment fire both paths.
		if (_cupGoing) {
			return;
		}
		_cupGoing = true;
		GD.Print("to the tournament");
		Session.CupsOpen = (Game as KhabisWired)?.CupEnd.Cup;
		ToTheDoor();
	}

	/// The sheet after a hand: who went out and the wins so far. Next deals the next hand; once
	/// the match is decided it offers again, the door or the tournament. With tiles on, a decided
	/// match opens the book instead, as the hokm table does; the school's hand ends on the sheet,
	/// with its words.
	private void ShowSheet(HandResult hand) {
		if (Game.Winner is not null && TableLayout.Tiles && !_school) { ShowBook(); return; }
		_sheet = new KhabisSheet {
			Names = Enumerable.Range(0, Players).Select(Game.NameOf).ToArray(),
			Wins = Enumerable.Range(0, Players).Select(Game.Wins).ToArray(),
			HandsToWin = Game.Rules.HandsToWin,
			Hand = hand,
			Winner = Game.Winner,
			Me = Game.Me,
			Cup = Game is KhabisWired { CupEnd.Cup: not null },
		};
		_sheet.SetAnchorsPreset(LayoutPreset.FullRect);
		_sheet.Next += () => {
			_sheet?.QueueFree();
			_sheet = null;
			_busy = false;
			Game.NextHand();
		};
		_sheet.Again += () => {
			// The school's "another" is another hand against the teacher.
			if (_school) { KhabisSchool.PlayTheHand(GetTree()); return; }
			if (Game.Again() is not { } next) { ToTheDoor(); return; }
			Next = next;
			GetTree().ReloadCurrentScene();
		};
		_sheet.Door += ToTheDoor;
		_sheet.Cups += ToTheCup;
		if (_school && Game.Winner is { } winner) KhabisSchool.Ended(_sheet, winner == Game.Me);
		_top.AddChild(_sheet);
		Sound.Play("page");
	}

	private void ToTheDoor() {
		// When the game is not yet won and StepAway takes the table, the game is not left here.
		if (Game.Winner is null && LiveTables.StepAway(Game)) {
			//  On the stand; the match plays on there, back as dummy if we were at it.
		} else {
			Game.Leave();
		}
		GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
	}
}

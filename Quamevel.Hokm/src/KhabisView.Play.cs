using Godot;

using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;

namespace Quamevel.Hokm;

public partial class KhabisView {

	// where a hand ends when it rests: the slot for the last card of
	// the fan as it stands
	private Vector2 HandEnd(int seat) =>
		seat == Game.Me
			? HandHome(Math.Max(1, _mine.Count) - 1, Math.Max(1, _mine.Count))
			: TheirHome(seat, Math.Max(1, _theirs[seat].Count) - 1, Math.Max(1, _theirs[seat].Count));

	/// <summary>Where every resting card belongs. Safe to call any time
	/// after setup; moves what is idle and leaves the in-flight alone
	/// unless seconds is 0.</summary>
	private void Settle(double seconds = 0) {
		// Gestures are settled before any card is moved, so a drag that has just ended is no
		// longer counted as dragging when homes are handed out below.
		SettleGestures();
		var mine = MyShown;
		// The card sent to the server is dropped from the fan, so the others close up around the
		// gap while it waits on the pile for the answer.
		if (_sent is Card gone) mine.Remove(gone);

		var plays = Plays();
		for (int i = 0; i < mine.Count; i++) {
			var slot = _mine[mine[i]];
			// The jack whose suit is being named keeps the place and angle TryPlay gave it on the
			// pile, so the fan neither moves it nor counts it.
			if (_naming == mine[i]) continue;

			var home = HandHome(i, mine.Count);
			home.Y -= HandLift.Of(slot, _lifted == mine[i], plays.Contains(mine[i]));
			slot.Home = home;
			slot.HomeAngle = HandAngle(i, mine.Count);
			slot.ZIndex = i;
			// Home is always updated, but a card in a drag or still hidden at the pack keeps its
			// position; it goes home later by its own flight or throw.
			if (!slot.Dragging && !_waiting.Contains(slot)) Put(slot, home, slot.HomeAngle, seconds);
		}

		// last one in is last over, as in the hand's own fan
		foreach (var c in mine)
			if (_naming != c) _cards.MoveChild(_mine[c], -1);

		for (int seat = 0; seat < Players; seat++) {
			if (seat == Game.Me) continue;
			// Cards still waiting to be dealt are left out of the count, so each fan spreads only
			// over the cards that have landed and widens as the deal goes on.
			var fan = _theirs[seat].Where(slot => !_waiting.Contains(slot)).ToList();
			for (int i = 0; i < fan.Count; i++)
				Put(fan[i], TheirHome(seat, i, fan.Count), TheirAngle(seat, i, fan.Count), seconds);
		}

		for (int seat = 0; seat < Players; seat++) {
			var plate = _plates[seat];
			var home = _layout.Plate(Place(seat));
			// while reseating, the plates keep where they are
			if (!_reseating) {
				plate.Size = home.Size;
				plate.Position = home.Position;
			}
			// The turn light is shown only while nothing is animating and the hand is still on, so
			// it never points at a seat during the deal.
			plate.IsTurn = !_busy && !Game.HandOver && Game.Winner is null && Game.Turn == seat;
			plate.Seat = (Core.Seat)Place(seat);
			plate.IsHakem = _seated && seat == Starter;
			plate.Wears = _seated ? Houses[seat % Houses.Length] : null;
			plate.QueueRedraw();
			var mark = _marks[seat];
			var size = new Vector2(H * 0.16f, H * 0.075f);
			mark.Position = Place(seat) switch {
				// above the plate, centred on it
				0 => new(home.GetCenter().X - size.X / 2, home.Position.Y - size.Y - H * 0.01f),
				// to the outer side of the wins, beyond the plate
				3 => PaintedWins
					? new(WinsBounds(seat).End.X + H * 0.02f, home.GetCenter().Y - size.Y / 2)
					: new(home.End.X + H * 0.02f, home.GetCenter().Y - size.Y / 2),
				_ => PaintedWins
					? new(WinsBounds(seat).Position.X - H * 0.02f - size.X, home.GetCenter().Y - size.Y / 2)
					: new(home.Position.X - H * 0.02f - size.X, home.GetCenter().Y - size.Y / 2),
			};
			mark.Size = size;
			mark.QueueRedraw();
		}
		PlaceWins();

		// The ring is optional and only placed when it exists.
		if (_ring is not null) { _ring.Position = _layout.RingRect.Position; _ring.Size = _layout.RingRect.Size; _ring.QueueRedraw(); }

		_pack.Size = PileSize;
		_pack.PivotOffset = PileSize / 2;
		_pack.Home = PackHome;
		_pack.Position = PackHome;
		// The pack stays visible after the stock runs out while drawing is still on offer, so it
		// can still be tapped.
		_pack.Visible = (Game.Stock > 0 || PackLit) && !_washing;
		// the pack counts what is still to land: while dealing, the
		// cards not yet in a hand are counted with the stock
		int packCount = Game.Stock + (_dealingIn ? _waiting.Count + 1 : 0);
		_packCount.Text = packCount > 0 && !_washing ? Words.N(packCount) : string.Empty;
		// centred under the pack
		_packCount.Position = PackHome + new Vector2(-PileSize.X * 0.25f, PileSize.Y + H * 0.004f);
		_packCount.Size = new Vector2(PileSize.X * 1.5f, H * 0.05f);

		foreach (var slot in _pile) {
			// The card set aside is skipped here and keeps its place off the pile.
			if (slot == _aside) continue;
			slot.Home = PileHome;
			// A card still landing finishes its own flight, and only its home is moved.
			if (!slot.Landing) slot.Position = PileHome;
		}
		var signsRect = Tiles.On
			? _layout.RingRect
			: new(Middle - new Vector2(H * 0.6f, H * 0.32f), new Vector2(H * 1.2f, H * 0.64f));
		_signs.Position = signsRect.Position; _signs.Size = signsRect.Size;
		_signs.QueueRedraw();
		_arrows.Position = signsRect.Position; _arrows.Size = signsRect.Size;
		_arrows.PivotOffset = signsRect.Size / 2;
		_arrows.QueueRedraw();
		PlaceNeedle();

		for (int i = 0; i < _owed.Count; i++) {
			// Owed cards that are landing are left to their tweens, like the pile.
			if (_owed[i].Landing) continue;
			_owed[i].Position = OwedAt(i);
		}
		_owedGlow?.QueueRedraw();
		ShowOwedCount();

		var exitRect = TableLayout.Corners ? _layout.ExitButton : new(_layout.Safe + H * 0.03f, H * 0.03f, H * 0.085f, H * 0.085f);
		_exit.Position = exitRect.Position; _exit.Size = exitRect.Size;
		_rules.Position = _layout.ViewButton.Position;
		_rules.Size = _layout.ViewButton.Size;

		var takSize = new Vector2(H * 0.11f, H * 0.11f);
		_tak.Size = takSize;
		_takFace.Size = takSize;
		var selfPlate = _layout.Plate(Place(Game.Me));
		float takX = PaintedWins
			? WinsBounds(Game.Me).Position.X
			: selfPlate.End.X;
		// The button sits at the higher of two heights: above the top of my first card, or level
		// with the centre of my plate.
		float takY = Mathf.Min(_layout.MyCard(0, 1).Position.Y - 34 - takSize.Y - H * 0.015f, selfPlate.GetCenter().Y - takSize.Y);
		_tak.Position = new(takX, takY);

		var sortRect = _layout.SortButton;
		_sort.Size = sortRect.Size;
		_sortFace.Size = sortRect.Size;
		_sort.Position = sortRect.Position;
		_sort.Visible = _seated && !Game.HandOver;
		_sortFace.QueueRedraw();
		_tak.Visible = _seated && !Game.HandOver;
		_takFace.QueueRedraw();
		// Keep is offered only after a draw this turn, and not while a suit is being named.
		_keep.Visible = MyTurn && Game.Drawn is not null && _naming is null;
		_keep.Position = PackHome + new Vector2(PileSize.X / 2 - _keep.Size.X / 2, PileSize.Y + H * 0.06f);

		PlaceSuits();
		// Light runs last because it reads _lifted and the legal moves after everything above has
		// placed the cards.
		Light();
	}

	private static void Put(CardSlot slot, Vector2 to, float angle, double seconds) =>
		slot.MoveTo(to, angle, seconds);

	/// <summary>A slot for a card that is on the table, named and faced.</summary>
	private CardSlot NewCard(Card card, Vector2 size, bool faceDown, bool mine) {
		var slot = new CardSlot {
			Card = card,
			Size = size,
			PivotOffset = size / 2,
			FaceDown = faceDown,
			MouseFilter = mine ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore,
		};
		// Only my own cards take input and have handlers. Other seats' backs and the pile ignore
		// the mouse.
		if (mine) { slot.Tapped += OnTapped; slot.Thrown += OnThrown; slot.PickedUp += OnPickedUp; }
		_cards.AddChild(slot);
		return slot;
	}

	private void Shake(CardSlot slot) {
		var home = slot.Home;
		var tween = CreateTween();
		// The card shakes around Home rather than its current position, so even a card caught
		// mid-flight ends up at home.
		tween.TweenProperty(slot, "position", home + new Vector2(-6, 0), 0.05);
		tween.TweenProperty(slot, "position", home + new Vector2(6, 0), 0.05);
		tween.TweenProperty(slot, "position", home + new Vector2(-4, 0), 0.05);
		tween.TweenProperty(slot, "position", home, 0.05);
	}

	/// <summary>A pause of the given seconds.</summary>
	private SignalAwaiter Seconds(double seconds) => ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

	/// <summary>Clears the table and deals the hand out of the pack, one
	/// card at a time, round by round.</summary>
	/// <param name="caughtUp">The game is already under way: the table is
	/// laid as it stands instead of being dealt.</param>
	private async void DealIn(bool caughtUp = false) {
		// _busy holds back every input and the turn light until the deal is over. The caught-up
		// path clears it in LayAsItStands.
		_busy = true;
		_dealingIn = false;
		_sheet?.QueueFree();
		_sheet = null;
		foreach (var slot in
			_mine.Values.Concat(_pile).Concat(_theirs.SelectMany(fan => fan))) slot.QueueFree();
		_mine.Clear();
		_pile.Clear();
		foreach (var fan in _theirs) fan.Clear();
		_waiting.Clear();
		// The old slots are freed, so any card still held as lifted, naming or sent would point at
		// nothing.
		_lifted = null; _naming = null; _sent = null;

		var game = Game;
		_shownSuit = game.Top.Suit;
		_shownOwed = 0;
		// A fresh deal always starts clockwise. Only a game caught up over the wire takes the
		// direction it already has.
		_shownDirection = caughtUp && game is KhabisWired at ? at.Direction : 1;
		for (int s = 0; s < Players; s++) _shownWins[s] = game.Wins(s);
		PayOwed();
		EndAgain();
		GrowBack();

		PointNeedle(game.Rules.Next(game.Dealer, 1));
		Settle(0);
		if (caughtUp) { LayAsItStands(); return; }

		bool first = !_seated;
		if (Tiles.On) await Wash(first);
		else {
			_seated = true;
			// no wash here, only the sound of the pack going down
			Sound.Play("shuffle");
			await Seconds(0.35);
		}
		Wear();

		PointNeedle(Starter);
		_dealingIn = true;
		double next = 0, last = 0;
		var mine = game.MyHand;
		// There are as many rounds as the largest hand, and shorter hands are skipped in the later
		// rounds.
		int rounds = Enumerable.Range(0, Players).Max(game.Count);
		// dealt round by round rather than hand by hand, starting with
		// the seat after the dealer
		for (int round = 0; round < rounds; round++) {
			int seat = game.Rules.Next(game.Dealer, 1);
			bool any = false;
			for (int step = 0; step < Players; step++, seat = game.Rules.Next(seat, 1)) {
				CardSlot slot;
				if (seat == Game.Me) {
					if (round >= mine.Count) continue;
					slot = IntoMyHand(mine[round]);
				} else if (round >= game.Count(seat)) continue;
				else slot = IntoTheirHand(seat);
				Deal(slot, next, faceUp: seat == Game.Me);
				last = next;
				// Each card leaves after the one before it. After a full round a 0.3 s pause is
				// added, so the rounds can be told apart.
				next += DealFlight.After(false, false);
				any = true;
			}
			if (any) next += 0.3;
		}
		// The wait runs until the last card has left, then allows time for its flight and a small
		// margin, before the fans are settled.
		await Seconds(last + 0.42 + 0.1);
		_dealingIn = false;
		Settle(0.3);
		await Seconds(0.35);

		// The turned-up card comes from the pack, after the hands, with the pack count's extra one
		// now spent.
		var top = NewCard(game.Top.Card, PileSize, false, false);
		top.Position = PackHome;
		OntoThePile(top);
		await Seconds(0.45);

		_busy = false;
		Settle(0.2);
	}

	private void LayAsItStands() {
		var game = Game;
		_seated = true;
		Wear();
		PointNeedle(game.Turn);
		foreach (var card in game.MyHand) IntoMyHand(card);
		for (int seat = 0; seat < Players; seat++)
			if (seat != game.Me)
				for (int i = 0; i < game.Count(seat); i++) IntoTheirHand(seat);
		var top = NewCard(game.Top.Card, PileSize, false, false);
		// When caught up, the top card is placed straight on the pile with no flight, and its
		// badge is forced on.
		top.Position = PileHome;
		Badge(top, game.Top.Card, true);
		OntoThePile(top);
		if (game.Top.Owed > 0) { _shownOwed = game.Top.Owed; Owe(game.Top.Owed); }
		_busy = false;
		Settle(0);
	}

	private CardSlot IntoMyHand(Card card, bool faceDown = false) {
		var slot = NewCard(card, CardSize, faceDown, true);
		_mine[card] = slot;
		// a face-down card gets its badge a moment later, once it has turned
		if (faceDown) GetTree().CreateTimer(0.6).Timeout += () => { if (GodotObject.IsInstanceValid(slot)) Badge(slot, card); };
		else Badge(slot, card);
		return slot;
	}

	private CardSlot IntoTheirHand(int seat) {
		// Other seats' cards are never shown, so their slots carry the default card.
		var slot = NewCard(default, BackSize(seat), true, false);
		_theirs[seat].Add(slot);
		return slot;
	}

	/// <summary>Hidden at its start until its turn, then shown and carried
	/// to where it belongs, with the deal sound.</summary>
	private void Fly(CardSlot slot, double after, Vector2? from = null, double flight = 0.3) {
		slot.Position = from ?? PackHome;
		slot.Modulate = new(1, 1, 1, 0);
		_waiting.Add(slot);
		var tween = slot.CreateTween();
		tween.TweenInterval(after);
		// The slot leaves _waiting before the Settle call, so that Settle places it and flies it
		// from where it was shown.
		tween.TweenCallback(Callable.From(() => _waiting.Remove(slot)));
		tween.TweenProperty(slot, "modulate:a", 1f, 0.05);
		tween.TweenCallback(Callable.From(() => Settle(flight)));
		Sound.Later("deal", after);
	}

	/// <summary>A dealt card: hidden at the pack until its turn, then
	/// tossed out of the pack to its place.</summary>
	private void Deal(CardSlot slot, double after, bool faceUp) {
		slot.Position = PackHome;
		slot.Modulate = new(1, 1, 1, 0);
		_waiting.Add(slot);
		var tween = slot.CreateTween();
		tween.TweenInterval(after);
		tween.TweenCallback(Callable.From(() => {
			_waiting.Remove(slot);
			// The toss starts from the centre of the pack. Settle then moves the other cards in
			// that fan along to make room.
			DealFlight.Toss(slot, PackHome + PileSize / 2, PileSize, slot.Position, 0, faceUp);
			Settle(0.16);
		}));
	}

	/// <summary>A card onto the pile, at a slight random tilt.</summary>
	private void OntoThePile(CardSlot slot) {
		slot.MouseFilter = MouseFilterEnum.Ignore;
		slot.Playable = false;
		slot.Lifted = false;
		slot.Repaint();
		slot.Home = PileHome;
		slot.GlideTo(PileHome, Mathf.DegToRad((float)GD.RandRange(-9.0, 9.0)), 0.3, persist: true);
		// Only the top card shows a badge.
		if (_pile.Count > 0) Unbadge(_pile[^1]);
		_pile.Add(slot);
		// only the top of the pile is ever seen
		while (_pile.Count > 5) { _pile[0].QueueFree(); _pile.RemoveAt(0); }
		for (int i = 0; i < _pile.Count; i++) _pile[i].ZIndex = PileZ + i;
	}

	/// <summary>Whether this seat may act now: its turn, nothing pending,
	/// the hand still on and not on autoplay.</summary>
	private bool MyTurn => !_busy && !Game.Pending && !Game.HandOver && Game.Winner is null && Game.Turn == Game.Me && !Game.Autoplay;

	/// <summary>What playing this card will do. Each suit of the jack is
	/// a move of its own, so the list is per suit rather than per card.</summary>
	private List<HaftKhabis.Core.Move> PlaysOf(Card card) => Game.Legal()
		.Where(move => move.Kind == MoveKind.Play && move.Card == card).ToList();

	/// <summary>A tap on one of my cards: lifts it, or plays it when it
	/// is already lifted.</summary>
	private void OnTapped(int ordinal) {
		if (!MyTurn || _naming is not null) return;
		var card = Card.FromOrdinal(ordinal);
		if (!_mine.TryGetValue(card, out var slot)) return;
		// once lifted, a second tap plays it
		if (card == _lifted) { TryPlay(card); return; }
		// A card that cannot be played is never lifted; it shakes instead.
		if (PlaysOf(card).Count == 0) { Shake(slot); return; }
		_lifted = card;
		Sound.Play("lift");
		Settle(0.15);
	}

	private void OnPickedUp(int ordinal) {
		if (!MyTurn || _naming is not null) return;
		_lifted = Card.FromOrdinal(ordinal);
		Settle(0.12);
	}

	private void OnThrown(int ordinal, Vector2 carry, Vector2 velocity) {
		var card = Card.FromOrdinal(ordinal);
		if (!_mine.TryGetValue(card, out var slot)) return;
		var where = new Rect2(slot.Position, slot.Size);
		bool aimed = where.Intersects(PileZone) || carry.Y < -60 || velocity.Y < -650
			|| velocity.Length() > 900 && carry.Y < -15;
		if (MyTurn && aimed && _naming is null) TryPlay(card);
		else slot.FlyHome(0.18);
	}

	public override void _GuiInput(InputEvent @event) {
		if (@event is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } mouse) return;
		if (!MyTurn) return;
		// While a suit is being named, the click is swallowed so it cannot reach the table under
		// the buttons.
		if (_naming is not null) { AcceptEvent(); return; }
		// a click on the pile plays the lifted card
		if (!_ask.Spent && _lifted is Card held && PileZone.HasPoint(mouse.Position)) { AcceptEvent(); TryPlay(held); }
	}

	/// <summary>Play it, or wait out a choice the card still owes (the jack's),
	/// or shake when nothing can come of it.</summary>
	private void TryPlay(Card card) {
		var moves = PlaysOf(card);
		if (moves.Count == 0) {
			if (_mine.TryGetValue(card, out var slot)) { slot.FlyHome(0.18); Shake(slot); }
			return;
		}
		// A single legal move plays straight away. More than one means a jack, and each suit is a
		// separate move, so the player must name one.
		if (moves.Count == 1) { Act(moves[0]); return; }
		_naming = card;
		_lifted = null;
		var jack = _mine[card];
		jack.ZIndex = 25;
		jack.Settle();
		// The mouse is turned off on the next frame, so the current input event can finish on the
		// card.
		Callable.From(() => { if (GodotObject.IsInstanceValid(jack)) jack.MouseFilter = MouseFilterEnum.Ignore; }).CallDeferred();
		// the jack waits on the pile while its suit is named
		jack.Home = PileHome;
		jack.HomeAngle = 0;
		jack.GlideTo(PileHome, 0, 0.25, persist: true);
		Sound.Play("play");
		Settle(0.15);
	}

	private void NameSuit(Suit suit) {
		if (_naming is not Card card) return;
		_naming = null;
		Sound.Play("tap");
		Act(HaftKhabis.Core.Move.Play(card, suit));
	}

	/// <summary>The suit buttons stand on a ring round the jack on the
	/// pile, shown only while a suit is being named.</summary>
	private void PlaceSuits() {
		bool show = _naming is not null && MyTurn;
		var ring = PileHome + PileSize / 2;
		float reach = PileSize.Y * 0.78f;
		for (int i = 0; i < _suits.Count; i++) {
			var button = _suits[i];
			button.Visible = show;
			// The buttons go clockwise from the top, a quarter turn apart. The ring is widened by
			// 15% sideways to clear the card's longer height.
			float angle = -Mathf.Pi / 2 + i * Mathf.Pi / 2;
			var size = button.Size;
			button.Position = ring + new Vector2(Mathf.Cos(angle) * reach * 1.15f, Mathf.Sin(angle) * reach) - size / 2;
		}
	}

	private void DrawFromPack() {
		if (!MyTurn || _naming is not null) return;
		if (Game.Legal().Contains(HaftKhabis.Core.Move.Draw)) Act(HaftKhabis.Core.Move.Draw);
		else Shake(_pack);
	}

	/// <summary>The cards that can be played now.</summary>
	private HashSet<Card> Plays() => MyTurn
		? Game.Legal().Where(move => move.Kind == MoveKind.Play).Select(move => move.Card!.Value).ToHashSet()
		: [];

	private void Light() {
		var plays = Plays();
		foreach (var (card, slot) in _mine) {
			slot.Playable = plays.Contains(card);
			slot.Lifted = _lifted == card;
			slot.Repaint();
		}
		_pack.Playable = PackLit;
		_pack.Repaint();
	}

	/// <summary>The pack is lit when drawing is on offer and nothing has
	/// been drawn or is being named.</summary>
	private bool PackLit => MyTurn && _naming is null && Game.Drawn is null
		&& Game.Legal().Contains(HaftKhabis.Core.Move.Draw);

	private void Act(HaftKhabis.Core.Move move) {
		if (!MyTurn) return;
		_lifted = null;
		// the sent card stays out of interaction until the answer for it comes
		if (move.Kind == MoveKind.Play && move.Card is Card card && _mine.TryGetValue(card, out var slot)) {
			// _sent keeps the card out of the fan until Overtaken or Unsend releases it.
			_sent = card;
			slot.ZIndex = 25;
			slot.Home = PileHome;
			slot.HomeAngle = 0;
			if (!slot.Dragging) slot.GlideTo(PileHome, 0, 0.2, persist: true);
			Callable.From(() => { if (GodotObject.IsInstanceValid(slot)) slot.MouseFilter = MouseFilterEnum.Ignore; }).CallDeferred();
		}
		Game.Play(move);
		Settle(0.1);
	}

	/// <summary>A move came in other than the one held out: the cards
	/// being named or sent take input again.</summary>
	private void Overtaken(Card? played) {
		foreach (var pending in new Card?[] { _naming, _sent })
			if (pending is Card card && card != played && _mine.TryGetValue(card, out var slot))
				slot.MouseFilter = MouseFilterEnum.Stop;
		_naming = null;
		// If the move that came in is the sent card itself, it stays sent; it has been played, so
		// it does not return to the hand.
		if (_sent != played) _sent = null;
		PlaceSuits();
	}

	private void Unsend() {
		// A card is taken back only when it is again this seat's move and the card is still in the
		// hand, meaning the play did not go through.
		if (_sent is not Card card || !MyTurn || Game.Legal().Count == 0 || !Game.MyHand.Contains(card)) return;
		_sent = null;
		if (_mine.TryGetValue(card, out var slot)) slot.MouseFilter = MouseFilterEnum.Stop;
		Settle(0.2);
	}
}

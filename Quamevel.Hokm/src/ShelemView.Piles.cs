using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Shelem.Core;
using Quamevel.Cards;

namespace Quamevel.Hokm;

public partial class ShelemView : Control
{
	private void Jolt(double after, CardSlot cutter)
	{
		GetTree().CreateTimer(after).Timeout += () =>
		{
			// The timer can fire after this view has been freed, so it returns without doing
			// anything.
			if (!IsInstanceValid(this)) return;
			ShakeScreen([(0, 11), (-6, -7), (5, 4), (-3, -2), (1, 1)]);

			// The index logged is the last position in the trick, which is the cutter's place once
			// it has landed.
			GD.Print($"a cut knocks the table: {cutter.Card} lands on {_trick.Count - 1}");
			// Neighbouring cards shake in opposite directions, since the sign flips for each card
			// shaken.
			var sign = 1f;
			foreach (var slot in _trick)
				if (slot != cutter && IsInstanceValid(slot))
				{
					var at = slot.Position;
					var tw = slot.CreateTween();
					foreach (var (left, down) in new (float dx, float dy)[] { (4, -3), (-4, 2), (3, -1), (-1, 1) })
						tw.TweenProperty(slot, "position", at + new Vector2(left * sign, down), 0.04);
					tw.TweenProperty(slot, "position", at, 0.05);
					sign = -sign;
				}
		};
	}

	// the system's back gesture goes one step back
	public override void _Notification(int what)
	{
		if (what == NotificationWMGoBackRequest) { GoBack.Step(true); return; }
		// sent to the background: note when
		if (what == NotificationApplicationPaused) { _pausedAt = Time.GetTicksMsec(); return; }
		if (what != NotificationApplicationResumed) return;
		// back again: away too long means the table is dialled afresh, and the next try comes at once
		var gone = _pausedAt == 0 ? 0 : (Time.GetTicksMsec() - _pausedAt) / 1000.0;
		_pausedAt = 0;
		if (_table is ShelemWired wired && wired.Winner == null && gone >= AwayTooLong) _afresh = true;
		// Setting this to the hold length lets the next ComeBack try dial at once instead of
		// waiting.
		_sinceLetGo = 3;
	}

	// the seats: which are bots, which left mid-game
	private void ShowWire()
	{
		if (_table is not ShelemWired wired) return;
		ShowChairs(wired);
		ComeBack(wired);
		ShowSatOut(wired);
		ShowGestures(wired);
		ShowArranged(wired);
		if (wired.Lifting is { } lifting)
		{
			wired.Lifting = null;
			// Your own lift request is dropped; only another seat's is shown, and it is cleared
			// either way so it is handled once.
			if (lifting.Seat != _table.Me) { _theyLift = lifting; Sound.Play("tap"); Settle(0.12); }   // someone else asks to lift
		}
	}

	// the clock on the seat whose turn it is, and a tick in your own last seconds
	private void RunTheClock()
	{
		// The clock shows only while seated, when there is no sheet or the table is online, and
		// not while dealing, washing or with four cards on the trick.
		var clock = _seated && ((_sheet == null || _table.Online) && !_dealingOut && !_washing && _trick.Count < 4) ? _table.TurnClock : null;
		var turn = V.Turn;
		for (var i = 0; i < 4; ++i)
		{
			var plate = _plates[i];
			if (plate == null) continue;
			// Fraction of the turn left, clamped to 0..1; only the seat whose turn it is gets one,
			// the rest get null.
			var remains = clock is (var spent, var limit) && turn == i ? Mathf.Clamp(1f - (float)(spent / limit), 0f, 1f) : (float?)null;
			// A plate is redrawn only when it has a clock or had one, so idle plates are not
			// redrawn every frame.
			if (remains != null || plate.Clock != null)
			{
				plate.Clock = remains;
				plate.ClockSeconds = clock is (var s, var l) ? Mathf.Max(0, Mathf.CeilToInt((float)(l - s))) : 0;
				plate.QueueRedraw();
			}
		}
		// Your turn counts only when nobody plays for you: not on autoplay and not sat out.
		var mine = clock != null && turn == _table.Me && !_table.Autoplay && !(_table is ShelemWired me && me.SatOut(_table.Me));
		if (mine && !_myTurnHeard) { Sound.Play("clock"); Sound.Later("clock", 0.3); }
		_myTurnHeard = mine;
		var left = clock is (var used, var allowed) ? allowed - used : 0.0;
		// The last five seconds, rounded up: 4.2 seconds left gives tick 5. It plays once per
		// whole second as the value changes, and the final second is louder.
		var tick = mine && left > 0 && left <= 5 ? Mathf.CeilToInt((float)left) : 0;
		if (tick > 0 && tick != _tick) Sound.Play("clock", tick == 1 ? 3f : 0f);
		_tick = tick;
	}

	private void ShowChairs(ShelemWired wired)
	{
		for (var i = 0; i < 4; ++i)
		{
			var plate = _plates[i];
			if (plate == null) continue;
			var bot = wired.IsBot(i);
			var outside = wired.SatOut(i);
			if (plate.IsBot == bot && plate.SatOut == outside) continue;
			plate.IsBot = bot;
			plate.SatOut = outside;
			plate.QueueRedraw();
		}
	}

	// the connection went: the table stays and a stand-in plays the seat
	// then, the moment it is back, the client finds its own way home
	private void ComeBack(ShelemWired wired)
	{
		var gap = GetProcessDeltaTime();
		var lost = wired.Lost;
		ShowLost(lost);
		if (_comeback == null)
		{
			// Nothing to redo unless the connection is lost, or a fresh dial was asked for while
			// the game is still undecided.
			if (!lost && !(_afresh && wired.Winner == null)) return;
			// a short hold between one try and the next
			_sinceLetGo += gap;
			// Only after a first dial does the 3-second hold apply; the first try goes straight
			// away.
			if (_dialled && _sinceLetGo < 3) return;
			_dialled = true;
			_sinceLetGo = 0;
			try
			{
				_comeback = Keeper.Online(Session.Server, Session.Name, Session.Secret, null, null);
				_comeback.DialledToComeBack = true;
				if (wired.Cup is { } cup) _comeback.ForCup = cup;
				else if (wired.OfTheHouse) _comeback.ForOwn = true;
			}
			catch (Exception problem) { GD.PrintErr($"the shelem table could not be dialled back to: {problem.Message}"); }
			return;
		}
		_comeback.Update(gap);
		// their game is there again: it goes on the table, the hand already in it, nothing over it
		if (_comeback.ShelemSeated)
		{
			GD.Print("sat back at the shelem table");
			// The old table is left before the new one is taken, so two connections are not held
			// for the same seat.
			wired.Leave();
			Next = _comeback.TakeShelem();
			_comeback = null;
			GetTree().ChangeSceneToFile("res://scenes/Shelem.tscn");
			return;
		}
		// a newer version is required, or there is no game to come back to: to the door
		if (Newer.Must || _comeback.GreetedAtTheDoor)
		{
			_comeback.Leave();
			_comeback = null;
			_sinceLetGo = 0;
			_afresh = false;
			// Without a required update, a failed comeback only sends you to the door when the
			// connection really was lost; a fresh dial that finds nothing leaves this screen
			// alone.
			if (!Newer.Must && !lost) return;   // not told to go: this connection never lost this screen, so it stands still
			GD.Print("no shelem game is being kept: to the door");
			if (!Newer.Must) Session.DoorSays = "that game is over";
			ToTheDoor();
			return;
		}
		// gave up: this screen stays, and a later try starts over
		if (_comeback.HungUp) { _comeback.Leave(); _comeback = null; _sinceLetGo = 0; }
	}

	// the connection has gone: the table stays, a bot plays your seat meanwhile, and coming back is the client's job
	private void ShowLost(bool lost)
	{
		if (!lost)
		{
			_lostVeil?.QueueFree();
			_lostVeil = null;
			return;
		}
		// The veil is rebuilt only when the screen size changed; otherwise the one already shown
		// is kept.
		if (_lostVeil is { Size: var size } && size == Size) return;
		_lostVeil?.QueueFree();
		var height = Size.Y;
		_lostVeil = new Control { Size = Size, MouseFilter = MouseFilterEnum.Stop, ZIndex = 60 };
		_lostVeil.AddChild(new ColorRect { Size = Size, Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore });
		AddChild(_lostVeil);
		var width = Mathf.Min(Size.X * 0.56f, height * 0.8f);
		_lostVeil.AddChild(Look.Text("the connection went: coming back to your table. a stand-in plays your cards meanwhile",
			new Rect2((Size.X - width) / 2, height * 0.4f, width, height * 0.16f), Mathf.RoundToInt(height * 0.036f), Tiles.Cream,
			HorizontalAlignment.Center, VerticalAlignment.Center));
		var button = new Vector2(height * 0.26f, height * 0.07f);
		var quit = Kit.Button("the door", button, Mathf.RoundToInt(height * 0.03f), Kit.Kind.Plain);
		quit.Position = new Vector2((Size.X - button.X) / 2, height * 0.58f);
		quit.Pressed += () => { _comeback?.Leave(); _comeback = null; ToTheDoor(); };
		_lostVeil.AddChild(quit);
	}

	// sat out: the server plays every card, as the bot it set in; this veil announces it and takes sitting back in
	private void ShowSatOut(ShelemWired wired)
	{
		// While the lost veil is up, the sat-out veil stays hidden so only one veil covers the
		// table, and none shows once there is a winner.
		var satOut = _lostVeil == null && wired.Winner == null && wired.SatOut(wired.Me);
		if (!satOut)
		{
			_satOutVeil?.QueueFree();
			_satOutVeil = null;
			return;
		}
		if (_satOutVeil is { Size: var size } && size == Size) return;
		_satOutVeil?.QueueFree();
		var height = Size.Y;
		_satOutVeil = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 34 };
		AddChild(_satOutVeil);
		var top = height * 0.74f;
		var margin = Size.X * 0.22f;
		var sheet = new Rect2(margin, top, Size.X - 2 * margin, height - top);
		var paper = Kit.Paper;
		paper.A = 0.94f;
		var look = new StyleBoxFlat
		{
			BgColor = paper,
			BorderColor = Kit.Edge,
			BorderWidthTop = 2,
			BorderWidthLeft = 2,
			BorderWidthRight = 2,
			AntiAliasing = true,
		};
		var round = Mathf.RoundToInt(height * 0.03f);
		look.CornerRadiusTopLeft = round;
		look.CornerRadiusTopRight = round;
		var panel = new Panel { Position = sheet.Position, Size = sheet.Size, MouseFilter = MouseFilterEnum.Stop };
		panel.AddThemeStyleboxOverride("panel", look);
		_satOutVeil.AddChild(panel);
		_satOutVeil.AddChild(Look.Text("you are sitting out, and the table plays your cards",
			new Rect2(sheet.Position.X + sheet.Size.X * 0.06f, sheet.Position.Y + height * 0.015f, sheet.Size.X * 0.88f, height * 0.085f), Mathf.RoundToInt(height * 0.032f), Tiles.Ink,
			HorizontalAlignment.Center, VerticalAlignment.Center));
		var button = new Vector2(height * 0.3f, height * 0.075f);
		var back = Kit.Button("I am back", button, Mathf.RoundToInt(height * 0.032f), Kit.Kind.Main);
		back.Position = new Vector2((Size.X - button.X) / 2, sheet.Position.Y + height * 0.11f);
		back.Pressed += wired.SitIn;
		_satOutVeil.AddChild(back);
	}

	// the corner where a side's pile lies: its keeper's place on this screen
	private int PileCorner(int side) => Place(KeeperOf(side));

	// the piles on the table belong to the caller's seat and his partner's
	private void MarkPiles() { Array.Clear(_layout.PilesAt); if (_shownDeclarer != null) { _layout.PilesAt[PileCorner(0)] = _layout.PilesAt[PileCorner(1)] = true; } }

	// the buttons beside the piles: sort the hand, and see the last trick
	private void FurnishPiles()
	{
		_sort = Tiles.Piece("button-sort") != null
			? Tiles.RoundPiece("button-sort", _layout.SortButton.Size.X)
			: Tiles.RoundPiece("button", _layout.SortButton.Size.X, DrawSort);
		// a press sorts the hand, unless it was a hold
		_sort.Pressed += () => { if (_sortHeld) _sortHeld = false; else SortHand(); };
		_sort.GuiInput += OnSortInput;
		_top.AddChild(_sort);
		_last = Tiles.RoundPiece("button", _layout.LastTrickButton.Size.X, DrawLast);
		_last.Pressed += ToggleLast;
		_top.AddChild(_last);
	}

	// each pile settles at its corner, or where its keeper laid its cards
	private void SettlePiles(double seconds)
	{
		for (var i = 0; i < 2; ++i)
		{
			var pile = _piles[i];
			var corner = PileCorner(i);
			var keeper = corner;
			for (var j = 0; j < pile.Count; ++j)
			{
				var slot = pile[j];
				if (slot.Held) continue;
				var at = _layout.TrickPile(corner, j, pile.Count);
				var put = at.Position;
				var turn = TableLayout.PileTurned(j) ? Mathf.Pi / 2 : 0;
				// a card he laid down stays where he put it: a share of the table, and how far it was turned
				if (_kept.TryGetValue((i, j), out var kept))
				{
					turn = CardSlot.Clockwise(slot.Rotation, kept.Quarters);
					if (kept.At is { } place)
					{
						var spot = OnTable(place, keeper);
						// a pile at another corner: a clear spot near there, found once and kept
						if (keeper != 0 && !_lain.TryGetValue((i, j), out spot))
						{
							// An odd number of quarter turns swaps width and height of what the
							// card covers.
							var covers = kept.Quarters % 2 == 1 ? new Vector2(at.Size.Y, at.Size.X) : at.Size;
							spot = _lain[(i, j)] = CardSlot.Clear(OnTable(place, keeper), covers, TableWhole, Barred(), at.GetCenter());
						}
						put = spot - at.Size / 2;
					}
				}
				// Laid in pile order, each card moved to the end of the layer, so later cards draw
				// on top.
				slot.ZIndex = 0;
				_cards.MoveChild(slot, -1);
				Put(slot, put, turn, seconds);
			}
		}
		var sortAt = _layout.SortButton;
		_sort.Position = sortAt.Position; _sort.Size = sortAt.Size; _sort.Visible = _seated;
		var lastAt = _layout.LastTrickButton;
		_last.Position = lastAt.Position; _last.Size = lastAt.Size; _last.Visible = _lastTrick.Count == 4;
	}

	// a taken trick becomes one card on its side's pile, banded with the side's colour
	private void Pile(int taker)
	{
		var side = ShelemRules.TeamOf(taker);
		var slot = NewCard(default, _layout.PileSize, true, false);
		slot.Position = Middle - _layout.PileSize / 2;
		slot.PivotOffset = _layout.PileSize / 2;
		// The tag is the card's index in its pile, the same index used for _kept, _lain and the
		// wire.
		slot.Tag = _piles[side].Count;
		slot.Shadow = false;
		slot.Band = _seated ? Tiles.SideColour(side == ShelemRules.TeamOf(0)) : null;
		slot.Sand = Hourglass.ForAPile();
		// a pile you keep yourself: you may move and turn its cards on the table
		if (KeeperOf(side) == _table.Me && !_table.InSchool && !_table.Autoplay)
		{
			slot.MouseFilter = MouseFilterEnum.Stop;
			slot.Keep = TableWhole;
			slot.Barred = Barred;
			slot.Kept = kept => Remember(kept, side);
			slot.KeptTurned = kept => RememberTurn(kept, side);
			slot.Carried = SayCarried;
		}
		_piles[side].Add(slot);
	}

	// a new hand: the piles, where they were laid, and the tricks are cleared
	private void ClearPiles()
	{
		foreach (var pile in _piles)
		{
			foreach (var card in pile) card.QueueFree();
			pile.Clear();
		}
		_kept.Clear();
		_lain.Clear();
		_thisTrick.Clear();
		_lastTrick = [];
		HideLast();
	}

	// the screen is where the table can be put down right now
	private Rect2 TableWhole => new(Vector2.Zero, Size);

	// the part of the table where this slot's centre is, as fractions of it: one coordinate for the record and the wire alike
	private (Vector2 share, int acrossX, int downY, int quarters) PlaceOf(CardSlot slot)
	{
		var share = (slot.Position + slot.Size / 2) / TableWhole.Size;
		// The share is clamped to 1..1000 per axis, so a sent coordinate is never 0; 0,0 on the
		// wire is left to mean "back on the spot" (see ShowArranged). A centre at the far left
		// edge still goes as 1.
		return (share, Mathf.Clamp(Mathf.RoundToInt(share.X * 1000), 1, 1000), Mathf.Clamp(Mathf.RoundToInt(share.Y * 1000), 1, 1000), slot.Quarters);
	}

	// that share of the table, put as its keeper sees it: your own pile where it was put, and the other seat's the way it looks on its side
	private Vector2 OnTable(Vector2 share, int keeper)
	{
		var origin = share - Vector2.One * 0.5f;
		// Each step turns the offset from the centre a quarter turn, (x, y) to (y, -x); PosMod
		// keeps a negative keeper in 0..3. Keeper 1 puts share (0.9, 0.5) at (0.5, 0.1) of the
		// table.
		for (var step = 0; step < Mathf.PosMod(keeper, 4); ++step) origin = new Vector2(origin.Y, -origin.X);
		return (origin + Vector2.One * 0.5f) * TableWhole.Size;
	}

	// every card in front of the table, as one list a laid card keeps clear of
	private IReadOnlyList<Rect2> Barred()
	{
		// Cached per frame: a drag calls this on every move, and rebuilding every rect each time
		// would repeat the same work.
		var this_frame = Engine.GetProcessFrames();   // one answer for the whole frame, not one per move
		if (this_frame == _barredAt) return _barred;
		_barredAt = this_frame;
		_barred.Clear();
		var into = _cards.GetGlobalTransform().AffineInverse();
		var most = TableWhole.Size.X * TableWhole.Size.Y * 0.25f;
		// what a card covers, in the cards layer's own coordinates
		void add(CardSlot slot)
		{
			if (!GodotObject.IsInstanceValid(slot) || slot.IsQueuedForDeletion()) return;
			// Measured about the card's centre, which a turn about its middle leaves in place.
			var rect = new Rect2(into * slot.GetGlobalTransform() * (slot.Size / 2) - slot.Size * into.Scale / 2, slot.Size * into.Scale);
			// A card turned a quarter is grown by half the width/height difference on each side,
			// so its width and height end up swapped around the same centre. For 60x90 the left
			// and right grow by 15 and the top and bottom by -15, giving 90x60.
			if (rect.Size != Vector2.Zero && slot.Quarters % 2 == 1) rect = rect.GrowIndividual((rect.Size.Y - rect.Size.X) / 2, (rect.Size.X - rect.Size.Y) / 2, (rect.Size.Y - rect.Size.X) / 2, (rect.Size.X - rect.Size.Y) / 2);
			_barred.Add(rect);
		}
		// the plates and buttons on the screen, walked with the same layer and the same cap
		var barring = new Barring(into, most);
		BarUnder(this, ref barring);
		foreach (var slot in _mine.Values) add(slot);
		foreach (var pile in _theirs) foreach (var slot in pile) add(slot);
		return _barred;
	}

	// where it is now, at its share of the table: remembered here and told to the table
	private void Remember(CardSlot slot, int side)
	{
		var (share, acrossX, downY, quarters) = PlaceOf(slot);
		_kept[(side, slot.Tag)] = (share, quarters);
		if (_table is ShelemWired wired) wired.Arrange(slot.Tag, acrossX, downY, quarters);
	}

	// turned where it lies: the turn is kept with whatever place was kept, and told to the table
	private void RememberTurn(CardSlot slot, int side)
	{
		var at = _kept.TryGetValue((side, slot.Tag), out var had) ? had.At : null;
		_kept[(side, slot.Tag)] = (at, slot.Quarters);
		if (_table is ShelemWired wired) wired.ArrangeTurn(slot.Tag, slot.Quarters);
	}

	// what he has put down in a pile so far: every move, one gesture a step, never more often than that, and never the same place twice
	private void SayCarried(CardSlot slot)
	{
		if (_table is not ShelemWired wired) return;
		var now = Time.GetTicksMsec();
		// Sent at most once every ShoveEvery milliseconds, and skipped when the card has not moved
		// to a new thousandth.
		if (now - _shovedAt < ShoveEvery) return;
		var (_, acrossX, downY, quarters) = PlaceOf(slot);
		if (_shovedTo is { } to && to.Index == slot.Tag && to.Across == acrossX && to.Down == downY) return;
		_shovedAt = now;
		_shovedTo = (slot.Tag, acrossX, downY);
		wired.Shove(slot.Tag, acrossX, downY, quarters);
	}

	// someone else moved a card of their pile: it goes there, and is remembered like your own
	private void ShowArranged(ShelemWired wired)
	{
		while (wired.TryArranged(out var arranged))
		{
			// Your own arrangements are already applied locally.
			if (arranged.Keeper == _table.Me) continue;
			var side = ShelemRules.TeamOf(arranged.Keeper);
			var key = (side, arranged.Index);
			// placed back on the spot: forget it; moved without a spot, it keeps the place it had
			var share = arranged.Placed && arranged.Across == 0 && arranged.Down == 0 ? null
				: arranged.Placed ? (Vector2?)new Vector2(arranged.Across, arranged.Down) / 1000
				: _kept.TryGetValue(key, out var had) ? had.At : (Vector2?)null;
			// Forgotten only when both the spot is cleared and the turn matches the pile's resting
			// turn, so a card put back but left turned is still remembered.
			if (arranged.Placed && arranged.Across == 0 && arranged.Down == 0 && arranged.Turns == (TableLayout.PileTurned(arranged.Index) ? 1 : 0)) _kept.Remove(key);
			else _kept[key] = (share, arranged.Turns);
			// A newly placed card needs a fresh clear spot, so the cached one is dropped before it
			// is looked up again below.
			if (arranged.Placed) _lain.Remove(key);
			// Arrangements can arrive for cards not yet piled here; the record is kept above and
			// applied when SettlePiles lays that card.
			if (arranged.Index >= _piles[side].Count) continue;
			var slot = _piles[side][arranged.Index];
			if (!IsInstanceValid(slot) || slot.IsQueuedForDeletion()) continue;
			var corner = PileCorner(side);
			var at = _layout.TrickPile(corner, arranged.Index, _piles[side].Count).Position;
			if (share is { } place)
			{
				var covers = arranged.Turns % 2 == 1 ? new Vector2(slot.Size.Y, slot.Size.X) : slot.Size;
				if (!_lain.TryGetValue(key, out var spot)) spot = _lain[key] = CardSlot.Clear(OnTable(place, corner), covers, TableWhole, Barred(), slot.Position + slot.Size / 2);
				at = spot - slot.Size / 2;
			}
			slot.ZIndex = arranged.Carried ? 2 : 0;   // while carried it sits above the rest
			slot.GlideTo(at, CardSlot.Clockwise(slot.Rotation, arranged.Turns), arranged.Carried ? 0.1 : 0.14);
		}
	}

	// the last trick, shown in a small frame by its button; a second press or a click closes it
	private void ToggleLast()
	{
		Sound.Play("tap");
		if (_lastFrame != null) { HideLast(); return; }
		if (_lastTrick.Count != 4) return;
		var slots = _lastTrick.Select(play => _layout.TrickCard(Place(play.Player))).ToArray();
		// One rect covering all four trick places; the frame scales it to 32% of the screen
		// height.
		var box = slots.Aggregate((one, other) => one.Merge(other));
		var height = Size.Y;
		var scale = height * 0.32f / box.Size.Y;
		var frame = height * 0.022f;
		var size = box.Size * scale + new Vector2(frame, frame) * 2;
		var rest = ((Control)_last).GetRect();
		var gap = height * 0.01f;
		var at = TableLayout.Corners ? _layout.CornerOpens - new Vector2(0, size.Y) : new Vector2(rest.End.X - size.X, rest.Position.Y - height * 0.012f - size.Y);
		// The frame is clamped inside the screen, clear of the safe margin on the left.
		at.X = Mathf.Clamp(at.X, _layout.Safe + gap, Size.X - size.X - gap);
		at.Y = Mathf.Clamp(at.Y, gap, Size.Y - size.Y - gap);
		var box2 = Kit.Slip(Mathf.Max(8f, height * 0.016f));
		var frameView = new Drawn { Position = at, Size = size, MouseFilter = MouseFilterEnum.Stop, ZIndex = 12, Paint = (on, a) => on.DrawStyleBox(box2, new Rect2(Vector2.Zero, a)) };
		frameView.GuiInput += on => { if (on is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) HideLast(); };
		_top.AddChild(frameView);
		_lastFrame = frameView;
		var call = _shownCall.GetValueOrDefault();
		var led = Tricks.Led(_lastTrick.Select(play => new Play(play.Player, play.Card)).ToArray(), _shownTrump);
		// The winner is the strongest card for the led suit, trump and call; it is raised to the
		// top below so its mark is not covered.
		var won = _lastTrick.MaxBy(play => Tricks.Strength(play.Card, led, _shownTrump, call)).Card;
		CardSlot? highlight = null;
		for (var i = 0; i < _lastTrick.Count; ++i)
		{
			var rest2 = slots[i];
			var slot = new CardSlot
			{
				Card = _lastTrick[i].Card,
				Size = rest2.Size * scale,
				Position = (rest2.Position - box.Position) * scale + new Vector2(frame, frame),
				MouseFilter = MouseFilterEnum.Ignore,
				Won = _lastTrick[i].Card == won,
			};
			frameView.AddChild(slot);
			if (slot.Won) highlight = slot;
		}
		if (highlight != null) frameView.MoveChild(highlight, -1);
		GD.Print($"I look at the last trick: {string.Join(" ", _lastTrick.Select(play => play.Card))}, in a frame at {at.X:0},{at.Y:0}");
	}

	private void HideLast() { _lastFrame?.QueueFree(); _lastFrame = null; }

}

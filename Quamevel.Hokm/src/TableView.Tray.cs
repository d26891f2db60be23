/*
 * Refreshes the seat plates and the table's dressing from the source's view, chooses the status
 * line and the end-of-game account, and carries a hand card from tap, drag or throw through to
 * play. A tap or throw finds its slot by ordinal through HandSlot and checks it against the view's
 * legal or early-legal cards. Fly then takes the slot out of _hand, plays it on the source and
 * tweens it to the first trick place. The tray's "ten more" exchange is polled: MoreOf sets
 * _moreOf, _moreBuying and _moreSince and asks a wired source, and each HearMore call settles it
 * by a bought stock, a trouble, a price or a timeout. Command-line flags schedule timed samples of
 * speech, piles, cards and the tray.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>The table itself: four hands laid out, cards that can be picked up,
/// rehearsed, thrown, carried, or tidied away, and the pile at the centre
/// gathering as tricks are won.</summary>
public partial class TableView : Control
{
	/// <summary>
	/// While waiting, or while the hakem is hidden, the card back falls back to "banner" with
	/// number 0 and the table drops the hakem's own choice; otherwise both follow the hakem's seat.
	/// </summary>
	void UpdatePlates(SeatView view, bool waiting)
	{
		bool showBack = waiting || _hidingHakem;
		var seat = _source.BackOf(view.Hakem);
		Backs.Dress(showBack ? "banner" : Backs.Worn(seat), showBack ? 0 : Backs.WornNo(seat, _source.BackNoOf(view.Hakem)));
		// A deck is handed to CardArt only for a wired source outside school with the hakem shown;
		// every other case passes null.
		CardArt.Deal(showBack || InSchool || _source is not WiredTable ? null : _source.DeckOf(view.Hakem));
		if (TableLayout.Tiles)
		{
			bool vague = waiting || _hidingHakem;
			// School forces one table; a vague view passes an empty name in place of the hakem's
			// table, so the table stays neutral.
			string east = Tables.Worn(InSchool ? "turquoise" : vague ? "" : _source.TableOf(view.Hakem), _source.Place);
			int smoke = Tables.Drawn(east, vague ? -1 : _source.SmokeOf(view.Hakem));
			int number = InSchool | vague
				? Tables.WornNo("", 0, _source.Place)
				: Tables.WornNo(_source.TableOf(view.Hakem), _source.TableNoOf(view.Hakem), _source.Place);
			// Only a change of table name redresses the whole table; with the same name, a number
			// differing from Tables.OnTheTableNo redresses it and redraws the hokm and ring, and
			// the glass is laid again with the current smoke.
			if (east != _dressed) DressTable(east, smoke, number, true);
			else
			{
				if (number != Tables.OnTheTableNo) { Tables.Dress(east, number); _hokm?.QueueRedraw(); _ring?.QueueRedraw(); }
				_glass?.Lay(east, smoke);
			}
		}
		foreach (Seat seatKey in Seats.All)
		{
			var plate = _plates[(int)seatKey];
			// The seat's place counted round from me in the view's direction; it picks plate
			// rectangles and, at place 2, a smaller face.
			int place = TableLayout.PlaceFromMe(seatKey, view.Me, view.Direction);
			string? playerName = _source.NameOf(seatKey);
			plate.Seat = seatKey;
			plate.IsMe = seatKey == view.Me;
			plate.IsEmpty = playerName is null;
			plate.PlayerName = playerName ?? "an empty chair";
			plate.IsBot = _source.IsBot(seatKey);
			// The sat-out mark shows only in play, never while waiting or after the game; the
			// launch flag forces it on every seat.
			plate.SatOut = !waiting && !_source.GameOver
				&& (_source.SatOut(seatKey) || Launch.Said.Contains("--sat-out-plates"));
			// A tiles portrait stands in only when the source has no face, the chair is filled and
			// the player is not a bot.
			plate.Avatar = FaceArt.Of(_source.FaceOf(seatKey))
				?? ((TableLayout.Tiles && playerName is not null && !plate.IsBot)
					? FaceArt.Of(Tiles.PortraitFor(playerName))
					: null);
			plate.IsHakem = !waiting && !_hidingHakem && view.Hakem == seatKey;
			// A turn glow needs a live deal in Playing or NamingTrump, with no game over and no
			// hand just finished.
			plate.IsTurn = !waiting && !_source.GameOver && _source.HandJustOver is null
				&& view.Turn == seatKey
				&& view.Phase is DealPhase.Playing or DealPhase.NamingTrump;
			plate.Visible = seatKey != view.Me || waiting;
			plate.OnTiles = TableLayout.Tiles;
			plate.PlaqueGrown = TableLayout.Corners ? 1.35f : 1f;
			// Houses show only on tiles with the hakem shown, counted from the first hakem of the
			// flips.
			plate.House = TableLayout.Tiles && !waiting && !_hidingHakem ? Tiles.House(seatKey, Tiles.FirstHakem(_source.Flips), view.Direction) : null;
			plate.Wears = plate.House;
			plate.Court = Thrones.Worn(InSchool ? "mace" : _source.ThroneOf(view.Hakem));
			plate.CourtNo = InSchool ? Thrones.WornNo("", 0) : Thrones.WornNo(_source.ThroneOf(view.Hakem), _source.ThroneNoOf(view.Hakem));
			plate.Seals = _source.SealsOf(seatKey);
			// && binds before ||, so the face is 0.9 only off corners for my own plate or the seat
			// at place 2; for example, place 2 without corners gives 0.9 times Thrones.Fits.
			plate.FaceKept = (TableLayout.Corners || seatKey != view.Me && place != 2 ? 1f : 0.9f)
				* Thrones.Fits(plate.Court);
			plate.Upright = TableLayout.Corners;
			// My own chair is 0, others their place; the lambda captures this per-seat copy.
			int chair = seatKey == view.Me ? 0 : place;
			plate.SaidAt = TableLayout.Corners ? size => _layout.Said(chair, size) : null;
			plate.SaidLetters = _layout.SaidSize;
			// a plate reading its own house's name simply is the name
			if (plate.House == plate.PlayerName) plate.House = null;
			// My plate is hidden, and its layout skipped, when the cloth is off; on the cloth it
			// is shown even during play.
			if (seatKey == view.Me)
			{
				_myName.Text = playerName ?? "";
				_myName.Visible = TableLayout.Cloth && !TableLayout.Tiles && !waiting && playerName is not null;
				if (!TableLayout.Cloth)
				{
					plate.Visible = false;
					continue;
				}
				plate.Visible = true;
			}
			plate.OnCloth = TableLayout.Cloth;
			if (TableLayout.Cloth)
			{
				// On the cloth the layout gives a whole rectangle; off it the plate is measured
				// first and only its position is taken from the seat.
				var r = _layout.Plate(seatKey == view.Me ? 0 : place);
				plate.Size = r.Size;
				plate.Position = r.Position;
			}
			else
			{
				plate.Size = plate.Measure();
				plate.Position = _layout.SeatPlate(place, plate.Size).Position;
			}
			// Seals move left once the plate's centre passes 60% of the width: width 1000, x 550
			// and size 200 give a centre of 650, past 600.
			plate.SealsOnLeft = plate.Position.X + plate.Size.X / 2 > _layout.Width * 0.6f;
			plate.QueueRedraw();
		}
	}

	void ToTheDoor()
	{
		// A wired table started from a circle leaves its id in the session before the scene
		// changes.
		if (_source is WiredTable { StartedFor: { } circleId } table)
			Session.BackToCircle = circleId;
		GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
	}

	string StatusLine(SeatView view)
	{
		// A dropped wired table shows its own status, or nothing once Lost.
		if (_source is WiredTable { Dropped: true })
			return Lost ? "" : _source.Status;

		if (_source.WaitingOnMyCard)
			return view.LedSuit is { } led && view.Hand.Any(card => card.Suit == led)
				? Words.T("your turn  ·  follow {0}", Words.Suit(led))
				: "your turn";
		if (_source.WaitingOnMyHokm)
			return "name the hokm";
		if (_source.GameOver || _source.HandJustOver is not null)
			return _source.Status;

		var turnName = _source.NameOf(view.Turn);
		// Only another seat's turn is narrated, and naming the hokm only when that seat is the
		// hakem; anything else falls to the source's status.
		if (turnName is not null && view.Turn != view.Me)
		{
			if (view.Phase == DealPhase.Playing)
				return Words.T("{0} is thinking", turnName);
			if (view.Phase == DealPhase.NamingTrump && view.Hakem == view.Turn)
				return Words.T("{0} is naming the hokm", turnName);
		}

		return _source.Status;
	}

	void ShowAccount(SeatView view)
	{
		// a school has nothing to account for
		if (_source is SoloTable { InSchool: true })
			return;

		if (TableLayout.Tiles)
		{
			ShowBook(view);
			return;
		}

		// The panel is built once and reused; Again restarts a solo game with a fresh source and
		// reloads the scene, and a wired game goes to the door.
		if (_account is null)
		{
			_account = new Account
			{
				Size = new Vector2(640, 400),
				ToWin = _source.GameTo
			};
			_account.Again += () =>
			{
				if (_source is SoloTable) { Session.Source = Keeper.Alone(null); GetTree().ReloadCurrentScene(); }
				else ToTheDoor();
			};
			_account.Door += ToTheDoor;
			_top.AddChild(_account);
		}

		// A called-off game keeps only the note: the cup, flame and badge lines below all need it
		// not called off.
		var called = _source is WiredTable { CalledOff: true };
		_account.Title = called ? "the game is called off" : (_source.WeWon ? "the game is ours" : "the game is theirs");
		_account.Sub = called
			? Words.T("called off at {0} to {1}: nothing of it is written down", _source.ScoreUs, _source.ScoreThem)
			: Words.T("{0} rounds to {1}", _source.ScoreUs, _source.ScoreThem);
		_account.HandsUs = _source.ScoreUs;
		_account.HandsThem = _source.ScoreThem;
		_account.Lines.Clear();
		if (_source.Note.Length > 0) _account.Lines.Add(_source.Note);
		if (!called && _source is WiredTable { CupTook: { Length: > 0 } cupLine })
			_account.Lines.Add(cupLine);
		if (!called && _source is WiredTable { CupWon: { Length: > 0 } cupWon })
			_account.Lines.Add(cupWon);
		if (!called && _source is WiredTable { CupTicket: { Length: > 0 } cupTicket })
			_account.Lines.Add(cupTicket);
		// The flames line needs a gain above zero, and the lantern line is offered only with it.
		if (!called && _source is WiredTable { FlamesAfterGame: (var total, var gained, var gifted) } && gained > 0)
		{
			_account.Lines.Add(Words.T("{0} · {1}", Words.T("{0} flames", LadderView.Signed(gained)), Words.T("{0} in all", Words.N(total))));
			if (gifted > 0) _account.Lines.Add(Words.T("a lantern's gift waits at the door"));
		}
		// Server badges come first; failing them, sample badges need both looking and the launch
		// flag, else the list is empty.
		IReadOnlyList<(string, int)> earned = !called && _source is WiredTable { EarnedAfterGame: { Count: > 0 } fromServer }
			? fromServer
			: _looking && Launch.Said.Contains("--badges-sample") ? SampleEarned : Array.Empty<(string, int)>();
		foreach (var entry in earned)
		{
			var (name, deed) = entry;
			_account.Lines.Add(Words.T("a new badge: {0}, {1}", BadgeArt.Name(name), BadgeArt.Metal(deed)));
		}
		_account.Coins = _source is { Purse: { } purse } ? Words.T("{0} in your purse", purse) : null;
		// Centred on the table, nudged 20 down.
		_account.Position = _layout.TableCentre - _account.Size / 2 + new Vector2(0, 20);
		ShowFarr(called);
		_account.QueueRedraw();
	}

	/// <summary>
	/// A linear scan by ordinal; null once the card has left the hand, as after a flight.
	/// </summary>
	CardSlot? HandSlot(int ordinal)
	{
		foreach (var slot in _hand)
		{
			if (slot.Card.Ordinal == ordinal) return slot;
		}
		return null;
	}

	// Called on the frames a card received drag input.
	void OnPickedUp(int ordinal) => _dragged = HandSlot(ordinal);

	void OnTapped(int ordinal)
	{
		// Keys and the pad tap cards, not the table: a card's tap collects the last deal as well.
		if (_source.AwaitingLastTap) { _source.CollectLast(); return; }
		var slot = HandSlot(ordinal);
		if (slot is null) return;
		if (PickRun(slot)) return;

		var view = _source.View;
		// Outside my turn a card may still go early when the view allows it, and it is then
		// checked against EarlyLegal instead of Legal.
		bool early = !_source.WaitingOnMyCard && view.CanPlayEarly;
		if (!_source.WaitingOnMyCard && !early) return;
		if (!(early ? view.EarlyLegal : view.Legal).Contains(slot.Card))
		{
			Shake(slot);
			return;
		}
		// The first tap lifts the card; tapping the lifted card again, or any tap with
		// Reach.Quick, plays it.
		if (_lifted == slot.Card || Reach.Quick)
		{
			if (early) LayEarly(slot, Vector2.Zero);
			else Fly(slot, Vector2.Zero);
		}
		else
		{
			_lifted = slot.Card;
			// Only the tapped card stays lifted, and the fan is laid again to show it.
			foreach (var other in _hand) other.Lifted = other == slot;
			LayHand(false);
		}
	}

	void OnThrown(int ordinal, Vector2 carry, Vector2 velocity)
	{
		// The drag is over whatever follows, so the dragged slot is cleared first.
		_dragged = null;
		var slot = HandSlot(ordinal);
		if (slot is null) return;

		var view = _source.View;
		// Unlike a tap, an early throw must already be in EarlyLegal to count.
		bool early = !_source.WaitingOnMyCard && view.CanPlayEarly && view.EarlyLegal.Contains(slot.Card);
		bool playable = early || (_source.WaitingOnMyCard && view.Legal.Contains(slot.Card));
		// lifted into the air, or flicked, counts as a throw
		bool thrown = carry.Y < -60f || velocity.Y < -650f || (velocity.Length() > 900f && carry.Y < -15f);

		if (!playable || !thrown)
		{
			Return(slot);
			// A short drag just goes home; only a thrown card that cannot be played also shakes.
			if (!playable && thrown) Shake(slot);
			return;
		}
		if (early) LayEarly(slot, velocity);
		else Fly(slot, velocity);
	}

	void Fly(CardSlot slot, Vector2 velocity)
	{
		// Removed first so the LayHand at the end fans the hand without it.
		_hand.Remove(slot);
		Reach.Leave(slot);
		_flying = slot.Card;
		_lifted = null;
		// raised for the whole of the flight: the hand's cards carry a z-index
		// of their own and would otherwise hide this.
		slot.Playable = false;
		slot.Lifted = false;
		slot.ZIndex = 20;
		slot.Repaint();

		// A led suit exists only with one to three cards down; an empty or full table means this
		// card leads and the trick is this play alone.
		var ledTrick = _source.OnTable.Count is > 0 and < 4
			? (Suit?)_source.OnTable[0].Card.Suit : null;
		var view = _source.View;
		var play = new CardPlay(view.Me, slot.Card);
		var trick = (ledTrick is null ? Array.Empty<CardPlay>() : _source.OnTable.ToArray()).Append(play).ToArray();
		// A cut is trump played onto a non-trump lead that TrickRules.Best says now wins.
		bool cutting = view.Trump is { } trump && slot.Card.Suit == trump && ledTrick is { } led && led != trump
			&& TrickRules.Best(trick, trump, view.Call) == play;
		CloseGlance();
		_source.Play(slot.Card);
		if (CardThrow.Side(velocity) is { } side) _thrown = (slot.Card, side);

		var home = _layout.TrickCard(0);
		var (press, turn) = Lie(play, 0, home);

		var (flight, seconds) = CardThrow.Fly(this, slot, _layout, velocity, home, press, turn);
		// The sound waits until 55% of the flight, near landing.
		Sound.Later(cutting ? "cut" : "play", seconds * 0.55f, 0f);
		if (cutting) Jolt(seconds * 0.55f, play);

		// With no trump named, the first card's suit stands in for Best; the reckoning is marked
		// uncounted.
		var (mine, theirs) = Reckon(view, TrickRules.Best(trick, view.Trump ?? trick[0].Card.Suit, view.Call), counted: false);
		Flourishing().Landed(trick, play, view.Trump, mine, theirs, seconds);
		// After the flight the slot is freed, the flying card forgotten and _drawn reset to -1.
		flight.TweenCallback(Callable.From(() =>
		{
			slot.QueueFree();
			_flying = null;
			_drawn = -1;
		}));
		LayHand(false);
	}

	void Return(CardSlot slot)
	{
		// a rehearsal stops where the finger left it, sideways or upside down:
		// this puts it back where the fan holds it rather than snapping to it
		var back = CreateTween();
		// Position and rotation ease back together over 0.18 seconds, with the Back transition's
		// overshoot.
		back.TweenProperty(slot, "position", slot.Home, 0.18).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		back.Parallel().TweenProperty(slot, "rotation", slot.HomeAngle, 0.18)
			.SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
	}

	void Shake(CardSlot slot)
	{
		var home = slot.Home;
		// Four 0.05-second steps in turn, left 6, right 6, left 4, home, take 0.2 seconds and end
		// exactly on Home.
		var shake = CreateTween();
		shake.TweenProperty(slot, "position", home + new Vector2(-6, 0), 0.05);
		shake.TweenProperty(slot, "position", home + new Vector2(6, 0), 0.05);
		shake.TweenProperty(slot, "position", home + new Vector2(-4, 0), 0.05);
		shake.TweenProperty(slot, "position", home, 0.05);
	}

	/// <summary>Open the picker over the table. What the picker leaves the tray
	/// holding is kept for the rounds to come and put to the server for this one;
	/// a sample tray keeps it for itself.</summary>
	void PickTheTray()
	{
		// The node name "Picker" keeps a second picker from opening over the first.
		if (GetNodeOrNull<TrayPicker>("Picker") is not null) return;
		// The tray is disarmed before picking so no armed stock survives a change of tray.
		_tray.Disarm();
		_armed = null;
		var picker = new TrayPicker(_tray.Mode, _tray.Places, kept =>
		{
			if (_tray.Sample is not null) _tray.Sample = kept;
			else { Session.Tray = kept; (_source as WiredTable)?.TellTray(); }
		})
		{
			Name = "Picker",
			ZIndex = 50
		};
		// the tray does not draw over the picker while it is open
		bool open = _tray.Visible;
		_tray.Visible = false;
		picker.Closed += () => { _tray.Visible = open; };
		AddChild(picker);
	}

	/// <summary>A tap of a stock's name in the tray: ask what ten more would
	/// cost, or, on a sample tray, offer them at a sample price.</summary>
	void MoreOf(string thing)
	{
		// one ask at a time
		if (_moreSure is { } asking && GodotObject.IsInstanceValid(asking) && !asking.IsQueuedForDeletion()) return;
		if (_tray.Sample is not null)
		{
			// A sample tray asks a fixed 200 against a purse of 1250, so the question always
			// opens, and buying adds 10 to the stock.
			SureOfMore(thing, 200, 1250, () =>
			{
				Session.StockSaid(thing, Session.StockOf(thing) + 10);
			});
			return;
		}
		if (_source is not WiredTable wired) return;

		// These fields are what HearMore reads on each call until the ask settles.
		_moreOf = thing;
		_moreBuying = false;
		_moreSince = Time.GetTicksMsec();
		wired.AskMore(thing);
	}

	/// <summary>What the server said about the ask or the buy since it went:
	/// a bought stock, a trouble, a price to be asked over, or a wait run out.</summary>
	void HearMore()
	{
		// Checks run in order: a bought stock, a trouble, a price for this thing, then the
		// timeout.
		if (_moreOf is not { } thing || _source is not WiredTable wired) return;

		if (_moreBuying && Session.StockOf(thing) > 0)
		{
			_moreOf = null;
			Sound.Play(Sound.Has("bought") ? "bought" : "coins");
			_tray.Say(Words.T("bought: you have {0} now", Words.N(Session.StockOf(thing))));
			return;
		}

		if (wired.TakeMoreTrouble() is { } trouble) { _moreOf = null; _tray.Say(Words.T(trouble)); return; }

		if (wired.TakeMore() is (var asked, var price) && asked == thing)
		{
			_moreOf = null;
			// A price of zero or less is read as nothing to buy.
			if (price <= 0)
			{
				_tray.Say(Words.T("you have none: buy some in the bazaar after the game"));
				return;
			}
			SureOfMore(thing, price, Session.Purse, () =>
			{
				// Confirming re-arms the ask as a buy with a fresh clock, so later calls wait for
				// the stock to rise.
				_moreOf = thing; _moreBuying = true; _moreSince = Time.GetTicksMsec();
				wired.BuyMore(thing, price);
			});
			return;
		}

		// On timeout the message depends on the stage: a buy that did not land, or an ask that got
		// no price.
		if (Time.GetTicksMsec() - _moreSince > MoreWaitMsec)
		{
			_moreOf = null;
			_tray.Say(Words.T(_moreBuying
				? "that could not be done just now: try again in a moment"
				: "you have none: buy some in the bazaar after the game"));
		}
	}

	/// <summary>The sure question over a buy: the coins and, when the purse is
	/// known, what a tap asks out of it against what the purse holds.</summary>
	void SureOfMore(string thing, long coins, long? purse, Action buy)
	{
		// A known purse short of the price stops here without a question: 200 asked of 150 held
		// says not enough; an unknown purse skips the check.
		if (purse is { } held && held < coins)
		{
			_tray.Say(Words.T("not enough coins: a pack of ten is {0} and you have {1}", Words.N(coins), Words.N(held)));
			return;
		}
		var title = Throwables.Called(thing);
		// Kept in _moreSure so MoreOf refuses a second ask while this one is open; "not now" does
		// nothing.
		_moreSure = new Choice(Words.T("Buy ten more: {0}?", title),
			purse is { } held2
				? Words.T("a pack of ten costs {0} coins and you have {1}. it is yours at once, and the game goes on", Words.N(coins), Words.N(held2))
				: Words.T("a pack of ten costs {0} coins. it is yours at once, and the game goes on", Words.N(coins)),
			(Words.T("buy for {0} coins", Words.N(coins)), buy),
			("not now", () => { }))
		{ ZIndex = 80 };
		AddChild(_moreSure);
	}

	void TrayFromTheCommandLine(string[] args)
	{
		if (args.Contains("--said-sample"))
		{
			GetTree().CreateTimer(3.0).Timeout += () => SampleSaid(0);
		}
		if (args.Contains("--say-sample"))
		{
			GetTree().CreateTimer(2.0).Timeout += () =>
			{
				_phrases.Hold(_source.Sayings);
				_phrases.Visible = true;
			};
		}
		int squareAt = Array.IndexOf(args, "--square");
		// Each timed flag reads the next argument as seconds, "--square 4.5" firing after 4.5; a
		// missing or unreadable number skips it.
		if (squareAt >= 0 && double.TryParse(args.ElementAtOrDefault(squareAt + 1), out var at))
			GetTree().CreateTimer(at).Timeout += () => SquareTheTrick();
		int carryAt = Array.IndexOf(args, "--carry-pile");
		if (carryAt >= 0 && double.TryParse(args.ElementAtOrDefault(carryAt + 1), out var carryAfter))
			GetTree().CreateTimer(carryAfter).Timeout += CarryAPile;
		int homeAt = Array.IndexOf(args, "--piles-home");
		if (homeAt >= 0 && double.TryParse(args.ElementAtOrDefault(homeAt + 1), out var homeAfter))
			GetTree().CreateTimer(homeAfter).Timeout += () => { GD.Print(_pilesHome.Visible ? "piles sent home" : "piles none to send home"); if (_pilesHome.Visible) PilesHome(); };
		int turnAt = Array.IndexOf(args, "--turn-pile");
		if (turnAt >= 0 && double.TryParse(args.ElementAtOrDefault(turnAt + 1), out var turnAfter))
			GetTree().CreateTimer(turnAfter).Timeout += TurnAPile;
		int throwAt = Array.IndexOf(args, "--carry-card");
		if (throwAt >= 0 && double.TryParse(args.ElementAtOrDefault(throwAt + 1), out var throwAfter))
			GetTree().CreateTimer(throwAfter).Timeout += () => _hand.LastOrDefault()?.Rehearse(new Vector2(0, -_layout.Card.Y * 1.1f));

		int sampleAt = Array.IndexOf(args, "--tray-sample");
		int pick = Array.IndexOf(args, "--tray-pick");
		// The tray sample runs only with --tray-sample or --tray-pick.
		if (sampleAt < 0 && pick < 0) return;

		var mode = pick < 0 ? null : args.ElementAtOrDefault(pick + 1);
		// No pick, or an unknown mode, falls to Counted.
		_tray.Mode = mode switch
		{
			"free" => Tray.Counting.Free,
			"guest" => Tray.Counting.Guest,
			_ => Tray.Counting.Counted
		};
		_tray.Sample = ["slipper", "tomato", "tea", "ladle", "bouquet", "soda"];
		// Only the counted mode seeds stocks, so its counts show.
		if (_tray.Mode == Tray.Counting.Counted)
			foreach (var (name, stock) in new (string, int)[] { ("slipper", 12), ("tea", 3), ("ladle", 10), ("soda", 7), ("egg", 4), ("pomegranate", 20), ("coffee", 2), ("jasmine", 5), ("remote", 1), ("coins", 8), ("felt-hat", 30) })
				Session.StockSaid(name, stock);
		// Two seconds in, the tray replaces the phrases, the picker opens if asked, and a named
		// tap follows one second later.
		GetTree().CreateTimer(2.0).Timeout += () =>
		{
			_tray.Visible = true;
			_phrases.Visible = false;
			if (pick >= 0) PickTheTray();
			int tapAt = Array.IndexOf(args, "--tray-tap");
			if (tapAt >= 0 && args.ElementAtOrDefault(tapAt + 1) is { } thing)
				GetTree().CreateTimer(1.0).Timeout += () => _tray.TapFor(thing);
		};
	}

	void TurnAPile()
	{
		// The next turn is booked before anything else, so it repeats every three seconds even
		// when no pile is found.
		GetTree().CreateTimer(3.0).Timeout += TurnAPile;
		// The last pile with Keep set whose node is still valid.
		var pile = _piles.LastOrDefault(pile => pile.Keep.HasValue && GodotObject.IsInstanceValid(pile));
		if (pile is null) { GD.Print("pile none to turn"); return; }
		pile.RehearseTap();
		GD.Print($"pile {pile.Tag} turned to {pile.Quarters}");
	}

	void SampleSaid(int turn)
	{
		string[] phrases = ["nice", "e-party", "e-laugh", "kot-coming", "next-ours"];
		foreach (var seat in Seats.All)
		{
			var plate = _plates[(int)seat];
			if (plate is not null && GodotObject.IsInstanceValid(plate))
				plate.Say(Phrases.TextOf(phrases[(turn + (int)seat) % phrases.Length]), 2.6);
		}
		// The round repeats every 3.4 seconds, past the 2.6 each saying lasts.
		GetTree().CreateTimer(3.4).Timeout += () => SampleSaid(turn + 1);
	}
}

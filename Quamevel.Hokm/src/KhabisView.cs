/*
 * Builds parts of a Godot card-table view. It shows the end-of-game book of standings, hands and
 * money, and the speech and throwing gestures of networked games. It also animates seal stamps, a
 * turn needle and a dragon head rising from the pile. ShowBook fills a Book from the game's wins
 * and results, and KeepBook refills its money lines whenever the purse, farr or board version
 * moves away from the snapshot in _bookSaid. Gestures exist only for KhabisWired games: a
 * throwable armed in the tray waits in _armed until a plate is picked, and ShowGestures plays out
 * whatever the game has queued.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.Hokm;

/// <summary>
/// Khabis on a felt table.
/// </summary>
public partial class KhabisView : Control
{
	/// <summary>
	/// The book on screen, or null before ShowBook; KeepBook does nothing while it is null.
	/// </summary>
	private Book? _book;
	/// <summary>
	/// Purse, farr and board version as they stood when the ledger was last filled; KeepBook
	/// compares the live values against this whole tuple.
	/// </summary>
	private (long? Purse, (int Won, int Lost)? Farr, int Tally) _bookSaid;

	private Button? _say;
	private Button? _throw;
	private Tray? _tray;
	private Phrases? _phrases;
	/// <summary>
	/// The throwable chosen in the tray and waiting for a target plate, or null when nothing is
	/// armed.
	/// </summary>
	private string? _armed;
	/// <summary>
	/// The view's resting position, taken on the first shake, so a shake that starts in the middle
	/// of another still comes back to the true spot and not to a shifted one.
	/// </summary>
	private Vector2? _still;
	/// <summary>
	/// The running shake, killed before a new shake starts so two tweens never fight over position.
	/// </summary>
	private Tween? _shaking;

	private TableLayout _layout = null!;
	private Control _ground = null!;
	private Control _cards = null!;
	private Control _top = null!;
	private CardAsk _ask = null!;
	private CardSlot _pack = null!;
	private Label _packCount = null!;
	private Drawn _needle = null!;
	private Drawn _signs = null!;
	private Drawn _arrows = null!;
	private Button _tak = null!;
	private Drawn _takFace = null!;
	private Button _keep = null!;
	private Button _sort = null!;
	private Drawn _sortFace = null!;
	private Button _exit = null!;
	private Button _rules = null!;

	private Suit _shownSuit;
	private int _shownOwed;
	/// <summary>
	/// Needle angle in radians; a sweep can briefly push it outside 0..Tau before it is normalised
	/// again.
	/// </summary>
	private float _needleAt;
	private bool _busy;
	private Card? _lifted;
	private Card? _naming;
	private Card? _sent;
	private CardSlot? _aside;
	private const int PileShown = 5;
	/// <summary>
	/// The dragon head is drawn one step below this, so it sits behind the pile.
	/// </summary>
	private const int PileZ = 20;
	private Ceremony _ceremony = null!;
	private bool _wasOwed;
	private Drawn _owedGlow = null!;
	private Label _owedCount = null!;
	private int? _againSeat;
	private Drawn _knot = null!;
	private int? _shrunk;
	private KhabisSheet _sheet = null!;
	private Drawn? _ring;
	private Control? _dressing;
	private const float SocketMiddle = 0.498f;
	private const double AwayTooLong = 10.0;
	private WiredTable? _comeback;
	private double _sinceLetGo;
	private bool _dialled;
	private bool _afresh;
	private bool _seated;
	private bool _dealingIn;
	private bool _myTurnHeard;
	private ulong _pausedAt;
	private Control? _lostVeil;
	private Control? _satOutVeil;
	private bool _pressedFalsely;
	private bool _school;
	private bool _reseating;
	private bool _washing;
	private int _tick;
	private const double CupAfterTheGame = 4.0;
	private double _cupOverFor;
	private bool _cupGoing;
	private IKhabisTable _table = null!;

	private void ShowBook()
	{
		var won = Game.Winner == Game.Me;
		// Seats ordered by wins, most first; LINQ ordering is stable, so ties keep seat order,
		// e.g. wins [2,3,2] give order [1,0,2].
		var order = Enumerable.Range(0, Players).OrderByDescending(Game.Wins).ToArray();
		var book = new Book()
		{
			Title = won ? Words.T("You won") : Words.T("{0} won", Game.NameOf(Game.Winner!.Value)),
			Under = Words.T("first to win {0} hands", Game.Rules.HandsToWin),
			Lost = !won,
			Lanes = order.Select(Game.NameOf).ToArray(),
			ToWin = Game.Rules.HandsToWin,
			OffersAgain = Game is KhabisSolo,
			Cup = Game is KhabisWired { CupEnd: { Cup: not null } },
		};
		foreach (var seat in order)
		{
			book.Standings.Add(new Book.Standing(Game.NameOf(seat), Game.Wins(seat)));
			// Seats without a plate still get a standing, but no person entry; the winner's person
			// is flagged true.
			if (_plates[seat] is { } plate)
				book.People.Add((plate, seat == Game.Winner));
		}
		foreach (var hand in Game.Results)
			book.Rounds.Add(new Book.Tile(Array.IndexOf(order, hand.Winner), Words.T("OUT"), null, null, order.Select(seat => seat == hand.Winner ? "" : Words.N(hand.CardsLeft[seat])).ToArray()));
		FillBookLedger(book);

		book.Again += () =>
		{
			// When Again gives nothing the player leaves by the door; otherwise the next game is
			// stored in Next before the scene reloads.
			if (Game.Again() is not { } next) { ToTheDoor(); return; }
			Next = next;
			GetTree().ReloadCurrentScene();
		};
		book.Door += ToTheDoor;
		book.Cups += ToTheCup;
		_book = book;
		_top.AddChild(book);
		Sound.Play("page");
	}

	/// <summary>What the book shows in money - the coins paid, or else what is in the purse.</summary>
	private void FillBookLedger(Book book)
	{
		// Cleared first because KeepBook calls this again on the same book, and lines would
		// otherwise pile up twice.
		book.Ledger.Clear();
		book.Notes.Clear();
		if (Game is not KhabisWired wired)
		{
			TableView.FarrInBook(book, null, null);
			return;
		}
		// A non-null paid amount becomes a signed coin line, marked as a loss when below zero;
		// failing that, a known purse becomes a note; with neither, no money is shown.
		switch (Book.PaidBy(wired.Purse))
		{
			case { } paid:
				book.Ledger.Add(new Book.Line(Words.T("coins"), LadderView.Signed((int)paid), Book.Sign.Coin, paid < 0));
				break;
			case null when wired.Purse is { } kept:
				book.Notes.Add(Words.T("{0} in your purse", kept));
				break;
		}
		TableView.FarrInBook(book, wired.Board, wired.Farr);
		// Snapshot taken after filling, so KeepBook stays quiet until one of the three values
		// changes.
		_bookSaid = (wired.Purse, wired.Farr, wired.Board.Version);
	}

	/// <summary>Keeps what the book says about the money and the score in step with the game.</summary>
	private void KeepBook()
	{
		// Tuple equality compares purse, farr and version together, so a change in any one of them
		// triggers a refill and redraw.
		if (_book is null || Game is not KhabisWired wired || _bookSaid == (wired.Purse, wired.Farr, wired.Board.Version)) return;
		{
			FillBookLedger(_book);
			_book.QueueRedraw();
		}
	}

	private void DrawSayings()
	{
		_sayings = Phrases.Drawn();
		if (_phrases is { Visible: true }) _phrases.Hold(_sayings);
	}

	private void FurnishGestures()
	{
		// Solo games leave the gesture fields null, and SettleGestures then returns early.
		if (Game is not KhabisWired wired) return;
		_say = TableLayout.Tiles ? Tiles.RoundPiece("button-speech", _layout.RoundButton, null) : Look.Round(_layout.RoundButton, (on, at) => Look.DrawSpeech(on, at, 26f, Look.Gold));
		// Opening the phrases hides the tray and drops any armed throw, so only one panel is ever
		// open.
		_say.Pressed += () => { _phrases!.Hold(_sayings!); _phrases.Visible = !_phrases.Visible; _tray!.Visible = false; Disarm(); };
		_top.AddChild(_say);
		_throw = TableLayout.Tiles ? Tiles.RoundPiece("button-throw", _layout.RoundButton, null) : Look.Round(_layout.RoundButton, (on, at) => Tray.DrawThing(on, "tomato", at, 30f));
		_throw.Pressed += () => { _tray!.Visible = !_tray.Visible; _phrases!.Visible = false; if (!_tray.Visible) Disarm(); };
		_top.AddChild(_throw);
		// Counted throws are Counted for signed-in players and Guest otherwise; uncounted throws
		// are Free.
		_tray = new Tray { Visible = false, Mode = wired.ThrowsCounted ? (Session.SignedIn ? Tray.Counting.Counted : Tray.Counting.Guest) : Tray.Counting.Free };
		_tray.Armed += thing =>
		{
			// With two players there is only one possible target, so the throw goes at once;
			// otherwise the thing waits for a plate to be picked.
			if (Players == 2) Throw(Game.Rules.Next(Game.Me, 1), thing);
			else _armed = thing;
		};
		_tray.ChangeAsked += PickTheTray;
		_top.AddChild(_tray);
		_phrases = new Phrases { Visible = false };
		_phrases.Chosen += token => { wired.Say(token); _phrases.Visible = false; };
		_top.AddChild(_phrases);
		for (var seat = 0; seat < Players; seat++)
		{
			if (seat == Game.Me || _plates[seat] is null) continue;
			// A copy of the loop counter: C# for-loop variables are shared by every closure, so
			// without it each handler would see the final seat value.
			var at = seat;
			_plates[seat]!.MouseFilter = MouseFilterEnum.Stop;
			_plates[seat]!.Picked += _ =>
			{
				if (_armed is not { } thing) return;
				Throw(at, thing);
			};
			_plates[seat]!.CrownPicked += _ =>
			{
				if (_armed is not { } thing) return;
				Throw(at, thing);
			};
		}
		// A launch flag that, after four seconds, says a phrase, throws a tomato at the next seat
		// and opens the tray.
		if (Launch.Said.Contains("--khabis-gestures"))
			GetTree().CreateTimer(4f).Timeout += () => { wired.Say("gg"); wired.Throw(Game.Rules.Next(Game.Me, 1), "tomato"); _tray.Visible = true; };
	}

	private void Throw(int at, string thing)
	{
		// Hides the tray and disarms before sending; in a non-wired game nothing is sent.
		Disarm();
		_tray!.Visible = false;
		(Game as KhabisWired)?.Throw(at, thing);
	}

	private void Disarm()
	{
		_armed = null;
		_tray?.Disarm();
	}

	/// <summary>The faces are only aimed at while something is in hand.</summary>
	private void AimTheFaces()
	{
		// Drops _armed once the tray no longer holds anything, so the plates stop being aimed at.
		if (_armed is not null && _tray?.Holding is null) _armed = null;
		SeatPlate.Aim(_plates, Game.Me, _armed is not null);
	}

	private void PickTheTray()
	{
		// At most one picker at a time, found by its "Picker" name; when it closes, the tray
		// returns to whatever visibility it had before.
		if (_tray is null || GetNodeOrNull<TrayPicker>("Picker") is not null) return;
		Disarm();
		var picker = new TrayPicker(_tray.Mode, _tray.Places, kept => Session.Tray = kept) { Name = "Picker", ZIndex = 50 };
		var open = _tray.Visible;
		_tray.Visible = false;
		picker.Closed += () => _tray.Visible = open;
		AddChild(picker);
	}

	private void SettleGestures()
	{
		if (_say is null || _throw is null || _tray is null || _phrases is null) return;
		_say.Position = _layout.SayButton.Position;
		_say.Size = _layout.SayButton.Size;
		_throw.Position = _layout.ThrowButton.Position;
		_throw.Size = _layout.ThrowButton.Size;
		if (TableLayout.Corners)
		{
			var o = _layout.CornerOpens;
			// In the corner layout the tray stands one tray width right of the opening, and no
			// lower than just above the hand's home row. Phrases sit above the opening, at least 8
			// px from the top.
			_tray.Stand(new Vector2(o.X + Tray.Extent.X, Mathf.Min(o.Y, HandHome(0, 1).Y - (H * 0.02f))));
			_phrases.Position = new Vector2(o.X, Mathf.Max(8, o.Y - Phrases.Extent.Y));
			return;
		}
		// Otherwise both panels sit 12 px above the say button, and the phrases' x is clamped to
		// keep the panel 8 px inside the width.
		var top = _layout.SayButton.Position.Y - 12f;
		_tray.Stand(new Vector2(_layout.ThrowButton.End.X, top));
		_phrases.Position = new Vector2(Mathf.Clamp(_layout.SayButton.Position.X, 8, Mathf.Max(8, W - Phrases.Extent.X - 8)), Mathf.Max(8, top - Phrases.Extent.Y));
	}

	private void ShowGestures(KhabisWired wired)
	{
		// Drains every queued gesture. A phrase shows only when its token is known and the seat is
		// in range; a throw plays only when its target seat is in range.
		while (wired.TryGesture(out var gesture))
		{
			if (gesture.Token is { } token && Phrases.Knows(token) && gesture.Seat >= 0 && gesture.Seat < Players)
				_plates[gesture.Seat]?.Say(Phrases.TextOf(token), 2.6);
			if (gesture.Thing is not { } thing) continue;
			if (gesture.At < 0) continue;
			if (gesture.At >= Players) continue;
			ThrowThing(Throwables.Shown(thing), gesture.At);
		}
	}

	/// <summary>A thing thrown at a seat - at our own hand, or at another player's plate.</summary>
	private void ThrowThing(string thing, int at)
	{
		// A throw at our own seat becomes a Glass over the hand; any other seat gets a Toss at its
		// plate, or nothing if it has no plate.
		if (at == Game.Me)
		{
			_top.AddChild(new Glass { Thing = thing, Middle = Middle, HandTop = HandHome(0, 4).Y - 12f, MyTurn = () => MyTurn, Thump = ShakeScreen, Size = Size });
			return;
		}
		if (_plates[at] is not { } plate) return;
		var half = plate.Size / 2f;
		// Size unit from the plate's smaller half, clamped: a 100×60 plate gives 30×1.2 = 36,
		// which is raised to 48.
		_top.AddChild(new Toss { Thing = thing, Middle = Middle, Target = plate.Position + half, Half = half, Unit = Mathf.Clamp(Mathf.Min(half.X, half.Y) * 1.2f, 48f, 110f), Size = Size });
	}

	/// <summary>
	/// Decaying offsets at 0.045 s each plus a 0.06 s return, about 0.24 s in all.
	/// </summary>
	private void ShakeScreen() => ShakeScreen([(9f, -6f), (-7f, 5f), (5f, -3f), (-2f, 2f)]);

	private void ShakeScreen((float, float)[] steps)
	{
		_still ??= Position;
		_shaking?.Kill();
		_shaking = CreateTween();
		var at = _still!.Value;
		foreach (var (dx, dy) in steps) _shaking.TweenProperty(this, "position", at + new Vector2(dx, dy), 0.045);
		_shaking.TweenProperty(this, "position", at, 0.06);
	}

	private static Texture2D[]? Seals => FlourishArt.Named("khabis-seals");
	private static Texture2D[]? More => FlourishArt.Named("khabis-more");
	private static Texture2D[]? Div => FlourishArt.Named("khabis-div");

	private static Texture2D[]? Suits => FlourishArt.Named("khabis-suits");
	private static Texture2D[]? Turn => FlourishArt.Named("khabis-turn");

	/// <summary>
	/// Ranks without a seal give null, which DrawSeal renders as a plain gold disc.
	/// </summary>
	private static Texture2D? SealOf(Rank rank) => rank switch { Rank.Seven => Seals?[0], Rank.Eight => Turn?[3], Rank.Ten => Seals?[2], Rank.Ace => Turn?[0], Rank.Jack => More?[0], _ => null };

	/// <summary>
	/// Any suit not named here takes the last index, 3.
	/// </summary>
	private static Texture2D? SuitSeal(Suit suit) => Suits is { } s ? s[suit switch { Suit.Clubs => 0, Suit.Diamonds => 1, Suit.Hearts => 2, _ => 3 }] : null;

	private static Texture2D? EmptySeal => More?[1];

	private static Texture2D? CrackedSeal => More?[2];

	private static void DrawSeal(CanvasItem on, Texture2D? seal, Rect2 into)
	{
		if (seal is null)
		{
			on.DrawCircle(into.GetCenter(), into.Size.X * 0.46f, Look.GoldBright);
			on.DrawArc(into.GetCenter(), into.Size.X * 0.46f, 0, Mathf.Tau, 40, Tiles.Gold, into.Size.X * 0.04f, true);
			return;
		}
		// Two turn frames are drawn larger: Grow adds the amount on every side, so a 100-wide rect
		// becomes 117 or 134 wide.
		if (Turn is { } turn && seal == turn[0]) into = into.Grow(into.Size.X * 0.085f);
		if (Turn is { } turn2 && seal == turn2[3]) into = into.Grow(into.Size.X * 0.17f);
		on.DrawTextureRect(seal, into, false);
	}

	private Rect2 PlateOf(int seat) => _layout.Plate(Place(seat));

	/// <summary>
	/// A seal stamped across the felt - blown up, then settling, then fading away.
	/// </summary>
	private async Task Stamp(Texture2D seal, Vector2 centre, float radius, Action<CanvasItem, Vector2>? over = null, double stays = 0.6)
	{
		// Starts at 2.2× scale and fully transparent, then shrinks to normal over 0.16 s while
		// fading in.
		var stamp = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(radius, radius) * 2f, Position = centre - new Vector2(radius, radius), PivotOffset = new Vector2(radius, radius), Scale = Vector2.One * 2.2f, Modulate = new Color(1f, 1f, 1f, 0f), ZIndex = 5 };
		stamp.Paint = (on, s) => { DrawSeal(on, seal, new Rect2(Vector2.Zero, s)); over?.Invoke(on, s); };
		_top.AddChild(stamp);
		var tween = stamp.CreateTween().SetParallel();
		tween.TweenProperty(stamp, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
		tween.TweenProperty(stamp, "modulate:a", 1f, 0.10);
		// The task finishes at the moment of impact, so callers that await it carry on while the
		// stamp is still settling and fading. The stamp frees itself at the end of its own tween.
		await Seconds(0.16);
		Sound.Play("cut");
		var settle = stamp.CreateTween();
		settle.TweenProperty(stamp, "scale", Vector2.One * 1.07f, 0.07);
		settle.TweenProperty(stamp, "scale", Vector2.One, 0.08);
		settle.TweenInterval(stays);
		settle.TweenProperty(stamp, "modulate:a", 0f, 0.30);
		settle.Parallel().TweenProperty(stamp, "scale", Vector2.One * 1.12f, 0.30);
		settle.TweenCallback(Callable.From(stamp.QueueFree));
	}

	/// <summary>
	/// Beside the pile, a little to its right and down.
	/// </summary>
	private Vector2 BesideThePile => PileHome + new Vector2(PileSize.X + (H * 0.07f), PileSize.Y * 0.32f);

	/// <summary>
	/// The needle is a square 19% of the height on each side, centred 12% of the height below the
	/// middle.
	/// </summary>
	private Vector2 NeedleSize => new Vector2(H, H) * 0.19f;
	private Vector2 NeedleCentre => Middle + new Vector2(0f, H * 0.12f);

	private void FurnishNeedle()
	{
		_needle = new Drawn { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 1 };
		_needle.Paint = (on, s) =>
		{
			if (Turn is { } frames)
				on.DrawTextureRect(frames[1], new Rect2(Vector2.Zero, s), false);
			else
			{
				var hub = s * NeedleHub;
				on.DrawLine(hub, new Vector2(hub.X, s.Y * 0.06f), Look.GoldBright, s.X * 0.025f, true);
				on.DrawCircle(hub, s.X * 0.04f, Tiles.Gold);
			}
		};
		_cards.AddChild(_needle);
	}

	private void PlaceNeedle()
	{
		_needle.Size = NeedleSize;
		// The pivot sits on the hub, so the needle turns about its hub rather than its corner.
		_needle.PivotOffset = NeedleSize * NeedleHub;
		_needle.Position = NeedleCentre - _needle.PivotOffset;
		_needle.Rotation = _needleAt;
	}

	/// <summary>
	/// The needle's angle when it points at the given seat's plate.
	/// </summary>
	private float AngleTo(int seat)
	{
		var v = PlateOf(seat).GetCenter() - NeedleCentre;
		// Rotation 0 points straight up (screen −Y), while Atan2 measures from +X, which gives
		// −π/2 for up; adding π/2 brings up to 0.
		return Mathf.Atan2(v.Y, v.X) + (MathF.PI / 2f);
	}

	private void PointNeedle(int seat)
	{
		_needleAt = AngleTo(seat);
		_needle.Rotation = _needleAt;
	}

	/// <summary>
	/// The needle turns round to the one named next, the way the play goes.
	/// </summary>
	private async Task SweepNeedle(int seat, int direction)
	{
		// The arc is the clockwise span in 0..Tau. A positive direction turns it into the
		// anticlockwise span, e.g. from 0 to π/2 it becomes −3π/2.
		var arc = Mathf.PosMod(AngleTo(seat) - _needleAt, Mathf.Tau);
		if (direction > 0) arc -= Mathf.Tau;
		if (Mathf.Abs(arc) < 0.05f || Mathf.Abs(Mathf.Abs(arc) - Mathf.Tau) < 0.05f) arc = direction > 0 ? -Mathf.Tau : Mathf.Tau; // named to itself is a full turn its own way - never standing still
		_needleAt += arc;
		// A quarter turn takes about 0.25 + 0.16 × 1.57 ≈ 0.50 s; a full turn takes about 1.26 s.
		var seconds = 0.25 + (0.16 * Mathf.Abs(arc));
		var tween = _needle.CreateTween();
		tween.TweenProperty(_needle, "rotation", _needleAt, seconds).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
		// The tween ends by snapping rotation back into 0..Tau, and _needleAt is normalised after
		// 80% of the time. Until then _needleAt holds the unwrapped target.
		var settle = Mathf.PosMod(_needleAt, Mathf.Tau);
		tween.TweenCallback(Callable.From(() => _needle.Rotation = settle));
		await Seconds(seconds * 0.8);
		_needleAt = settle;
	}

	private void NodNeedle()
	{
		// A small wobble of about 0.38 s around the current angle, ending exactly where it began.
		var tween = _needle.CreateTween();
		tween.TweenProperty(_needle, "rotation", _needleAt + 0.18f, 0.12);
		tween.TweenProperty(_needle, "rotation", _needleAt - 0.10f, 0.12);
		tween.TweenProperty(_needle, "rotation", _needleAt, 0.14);
	}

	/// <summary>
	/// Whose turn comes next, read off what just happened - or no one at all, when the hand ended on this move.
	/// </summary>
	private int? TurnAfter(Moved moved)
	{
		// A play that skipped someone must be matched before a plain play. A draw passes the turn
		// only when the player passed, or drew while owing and the rules end the turn on a seven
		// draw.
		if (moved.HandOver is not null || moved.Again) return null;
		var rules = Game.Rules;
		return moved.Move.Kind switch
		{
			MoveKind.Play when moved.Skipped is { } over => rules.Next(over, _shownDirection),
			MoveKind.Pass => rules.Next(moved.Seat, _shownDirection),
			MoveKind.Draw when moved.Passed || (moved.Drawn.Count > 0 && _wasOwed && rules.SevenDrawEndsTurn) => rules.Next(moved.Seat, _shownDirection),
			MoveKind.Play => rules.Next(moved.Seat, _shownDirection),
			_ => null,
		};
	}

	/// <summary>One sampled cue from the khabis bank, or the plain one standing in for it.</summary>
	private static void Cue(string khabis, string otherwise) => Sound.Play(Sound.Has(khabis) ? khabis : otherwise);

	/// <summary>The dragon head rising out of the pile and sinking back.</summary>
	private void DivRises(int victim)
	{
		if (Div is not { } frames) return;
		var side = PileSize.X * 1.9f;
		// The dragon's height follows a 615:448 width-to-height ratio, with the width set at 1.9
		// pile widths.
		var size = new Vector2(side, side * 448f / 615f);
		var step = 0;
		var div = new Drawn { MouseFilter = MouseFilterEnum.Ignore, ZIndex = PileZ - 1, Size = size, Position = new Vector2(PileHome.X + (PileSize.X / 2f) - (size.X / 2f), PileHome.Y + (PileSize.Y * 0.22f) - size.Y) };
		// Mirrored when the victim's plate centre lies left of the pile's centre.
		var left = PlateOf(victim).GetCenter().X < PileHome.X + (PileSize.X / 2f);
		div.Paint = (on, s) =>
		{
			if (left) on.DrawSetTransform(new Vector2(s.X, 0), 0f, new Vector2(-1, 1));
			on.DrawTextureRect(frames[step], new Rect2(Vector2.Zero, s), false);
			on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
		};
		_cards.AddChild(div);
		if (Sound.Has("khabis-laugh")) Sound.Play("khabis-laugh");
		var tween = div.CreateTween();
		// Frames 0 to 3 run over 0.45 s, hold for 1 s, reverse over 0.3 s, then the node frees
		// itself; 3.99 keeps the floor at 3 or below.
		tween.TweenMethod(Callable.From<float>(f => { step = Math.Min(3, (int)f); div.QueueRedraw(); }), 0f, 3.99f, 0.45);
		tween.TweenInterval(1.0);
		tween.TweenMethod(Callable.From<float>(f => { step = Math.Min(3, (int)f); div.QueueRedraw(); }), 3.99f, 0f, 0.3);
		tween.TweenCallback(Callable.From(div.QueueFree));
	}

	/// <summary>Where the n-th owed card sits, stacked upward from the owed spot.</summary>
	private Vector2 OwedAt(int n) => OwedSpot - new Vector2(0f, n * Mathf.Max(2f, PileSize.Y * 0.012f));

	/// <summary>Owed cards wait to the left of the pack.</summary>
	private Vector2 OwedSpot => PackHome + new Vector2(-PileSize.X * 0.8f - (H * 0.025f), PileSize.Y * 0.12f);

	private Vector2 OwedSize => PileSize * 0.8f;
}

using Godot;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The school, played on a real table. All four chairs stay where
/// they are, my own hand works exactly as it does in play — lift a
/// card, throw it on the pile; thrown back, it comes home — and what
/// changes is only what is possible: the other cards will not fly,
/// and the voice stops each hand as it lays it, deals its cards
/// before it asks them to be played, and checks every move against
/// the real game before it counts.
/// </summary>
public partial class KhabisSchoolView : Control
{
	public static int Opening { get; set; }
	int _lesson;          // 1..8, 0 = out of the school
	int _at;              // the step on
	List<Step> _steps = new();

	readonly SeatPlate[] _plates = new SeatPlate[4];
	readonly List<CardSlot> _hand = new();
	readonly List<CardSlot> _pile = new();
	readonly List<CardSlot>[] _theirs = Enumerable.Range(0, 4).Select(_ => new List<CardSlot>()).ToArray();
	readonly List<Control> _laid = new();

	int _direction = 1;          // +1 the school's way, -1 against it
	readonly Queue<Card> _coming = new();   // the cards the lesson deals me, one at a time

	float W => Size.X; float H => Size.Y;
	TableLayout _layout;
	Vector2 CardSize => _layout.Card;
	Vector2 PileSize => _layout.Card * 0.95f;

	Control _cards, _top;
	Drawn _ink;
	Button _key;

	CardSlot _pack;
	Button _tak;
	Drawn _takFace;
	Button _keep, _again, _skip;
	List<Button> _suits = new();
	Card _topCard;
	Suit _suit;
	int _owed;
	int _turn;
	int? _nextPlace;     // who gets the turn, once a lesson has said who
	bool _four;
	CardSlot _lifted;   // the card I last touched, for telling a tap from a throw
	Card? _drawn;     // the card on the table from the pack, not yet staying
	bool _naming;
	bool _said;
	bool _blocked;     // Tak after the fine
	double? _takClock;
	string _aside;      // a sentence of my own, past the lesson's
	bool _asideGood;
	double _asideLeft;

	bool _resting;
	double _banner;   // the school's name, told again, for a moment
	int _demo;      // the lesson answering itself, ignored once superseded

	readonly record struct Act(Doing What, Card? Card = null, Suit? Suit = null);

	/// <summary>One moment of a lesson: what the school will do, and
	/// either the one touch that counts or the words that do not.</summary>
	sealed class Step
	{
		public string Line = string.Empty; public string Coming = string.Empty;
		public System.Action Lay;
		public System.Func<Act, Verdict> Judge; public System.Action After;
		public bool PackLit; public Act? Answer;
	}

	/// <summary>What one touch did: it counts, it does not and why,
	/// or it was a step along — a card seen, or a hand answering
	/// itself — and does nothing.</summary>
	readonly record struct Verdict(bool Right, bool Wait, string Line = null)
	{
		/// <summary>
		/// Right and not waiting: the act is done, and after a rest the lesson moves to its next
		/// step.
		/// </summary>
		public static Verdict Yes => new Verdict(true, false);
		/// <summary>
		/// Waiting with no line: Try still does the act, but the step stays. This is how lesson 8
		/// takes Tak before the play that ends the step.
		/// </summary>
		public static Verdict Hold => new Verdict(false, true);
		/// <summary>
		/// Waiting with a line: Try returns before doing anything. The "-" only has to be non-null,
		/// because Try never shows it.
		/// </summary>
		public static Verdict Ignore => new Verdict(false, true, "-");
		/// <summary>
		/// Neither right nor waiting: the line is said aside and the card flies home. A null line
		/// is treated as an empty one.
		/// </summary>
		public static Verdict No(string line) => new Verdict(false, false, line);
	}

	enum Doing { Play, Draw, Keep, Name, Tak }
	static Quamevel.Cards.Card C(string text) => Quamevel.Cards.Card.Parse(text);

	public override void _Ready()
	{
		SetAnchorsPreset(LayoutPreset.FullRect);
		// The school wears the table the game is set on, like every
		// other place that is not a hand being played.
		TableLayout.Tiles = Tiles.On; TableLayout.Cloth = true; TableLayout.Corners = false;
		TableLayout.Seated = false; TableLayout.FromChair = false;
		_layout = TableLayout.Of(this);
		Dress();
		_cards = Layer();
		_top = Layer();
		// The game floats its hand above everything; the school
		// floats its cards, the pile beneath and the panel above.
		_top.ZIndex = 30;

		_ink = new Drawn { MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, _) => DrawOver(on) };
		_ink.SetAnchorsPreset(LayoutPreset.FullRect);
		_top.AddChild(_ink);
		// The key forms as the school speaks, not as the game does.
		_key = KhabisVoice.Of.Key(); _top.AddChild(_key);

		Furnish();
		// The key forms above whatever it would cover, always.
		_top.MoveChild(_key, -1);
		int opening = Opening;
		int said = System.Array.IndexOf(Launch.Said, "--khabis-school");
		// A number after "--khabis-school" on the command line overrides Opening. A missing or
		// non-numeric value is ignored.
		if (said >= 0 && said + 1 < Launch.Said.Length && int.TryParse(Launch.Said[said + 1], out int asked))
			opening = asked;
		// Opening is used once. It is cleared so that the next visit does not land on the same
		// lesson again.
		Opening = 0;
		// One past the lessons is the hand itself.
		if (opening == KhabisSchool.Lessons.Length)
		{
			Callable.From(() => KhabisSchool.PlayTheHand(GetTree())).CallDeferred();
			return;
		}
		// With no valid lesson asked for, it opens at the next unfinished lesson. That is capped
		// at 8, so a finished school reopens on the last lesson rather than running past it.
		Begin(opening is >= 1 and <= 8 ? opening : System.Math.Min(KhabisSchool.Next(), 8));
		// Test hooks: a lesson begun from the command line moves on
		// its own, to a step of the test's choosing, and may answer
		// itself once.
		int skip = System.Array.IndexOf(Launch.Said, "--step");
		if (skip >= 0 && skip + 1 < Launch.Said.Length && int.TryParse(Launch.Said[skip + 1], out int step)
			&& step >= 1 && step <= _steps.Count)
		{
			// Each earlier step is shown, given its scripted answer if it has one, and then its
			// After is run, so the table reaches the chosen step as if it had been played.
			for (int s = 0; s < step - 1; s++)
			{
				_at = s; ShowStep();
				if (_steps[s].Answer is Act owed) Do(owed);
				_steps[s].After?.Invoke();
			}
			// The banner is zeroed so it does not cover the step the test asked for.
			_at = step - 1; _banner = 0; ShowStep();
		}
		int rehearse = System.Array.IndexOf(Launch.Said, "--try");
		if (rehearse >= 0 && rehearse + 1 < Launch.Said.Length)
		{
			var what = Launch.Said[rehearse + 1];
			// The move is tried after 1.4 seconds, so the deal and its tweens have landed before
			// it is tried.
			GetTree().CreateTimer(1.4).Timeout += () => Rehearse(what);
		}

		Resized += () => { _layout = TableLayout.Of(this); LayOut(); };
		GoBack.On(this, () => { Leave(); return true; });
		Shot.Take(this, Launch.Said);
		Sound.Wake();
		Sound.Music(null);
		TreeExiting += KhabisVoice.Hush;
	}

	Control Layer()
	{
		var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
		layer.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(layer);
		return layer;
	}

	/// <summary>The table under the school: the cloth the game is set
	/// on, and the ringed square at its middle, where the pile rests.</summary>
	void Dress()
	{
		var under = Layer();
		if (Tiles.On)
		{
			var cloth = Tables.Ground("tile");
			if (cloth != null)
				under.AddChild(new TextureRect { Texture = cloth, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
					StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
					MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 });
			_ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore,
				Paint = (canvas, size) => Tables.DrawRing(canvas, "tile", new Rect2(Vector2.Zero, size), null) };
			under.AddChild(_ring);
		}
		// The direction the cards are going, for as long as they go.
		_arrows = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false,
			Paint = DrawArrows };
		under.AddChild(_arrows);
	}

	Drawn _ring, _arrows;

	// The cloth corner rests behind the dress, as it does beside the
	// backdrop, where there are no tiles.
	public override void _Draw()
	{
		if (Tiles.On) return;
		Look.DrawCloth(this, Size);
		Look.DrawVignette(this, Size);
	}

	/// <summary>
	/// The ring is grown by 15% around its own centre, 7.5% on each side. A 200-pixel ring becomes
	/// 230 pixels, moved back by 15.
	/// </summary>
	Rect2 RingRect => new Rect2(_layout.RingRect.Position - _layout.RingRect.Size * 0.075f, _layout.RingRect.Size * 1.15f);

	/// <summary>The middle of the ring.</summary>
	Vector2 Middle => RingRect.GetCenter();

	/// <summary>Where the pile rests, above the middle.</summary>
	Vector2 PileHome => Middle + new Vector2(CardSize.X * 0.24f, -PileSize.Y / 2f - H * 0.06f);

	/// <summary>Where the pack rests, beside the pile the other way.</summary>
	Vector2 PackHome => Middle - new Vector2(CardSize.X * 0.24f + PileSize.X, PileSize.Y / 2f + H * 0.06f);

	/// <summary>Where a card counts as thrown onto the pile, in my own hand.</summary>
	Rect2 PileZone => new Rect2(PileHome, PileSize).Grow(PileSize.X * 0.5f);

	/// <summary>Beside the pile, a little way out — the pass, and after a draw.</summary>
	Vector2 BesideThePile => PileHome + new Vector2(PileSize.X + H * 0.07f, PileSize.Y * 0.32f);

	/// <summary>Between the chairs, where the thrower's arrow turns.</summary>
	Vector2 Hub => Middle + new Vector2(0, H * 0.12f);

	// ----- Woodwork -----

	void Furnish()
	{
		var exit = Tiles.RoundPiece("button", H * 0.085f, Tiles.DrawExit);
		exit.Position = new Vector2(_layout.Safe + H * 0.03f, H * 0.03f);
		exit.Pressed += Leave;
		_top.AddChild(exit);

		_again = Enamel("start over", Kit.Kind.Plain);
		// Starting over is refused during a rest, so the timer already running cannot advance the
		// fresh start.
		_again.Pressed += () => { if (!_resting) Begin(_lesson); };
		_top.AddChild(_again);
		_skip = Enamel("next lesson", Kit.Kind.Main);
		_skip.Pressed += () => Next(false);
		_top.AddChild(_skip);

		string[] others = { "Iraj", "Tur", "Fereydun", "Salm" };
		var kings = School.Kings;
		for (int place = 0; place < 4; place++)
		{
			_plates[place] = new SeatPlate
			{
				Seat = (Seat)place, IsMe = place == 0,
				PlayerName = others[place], OnTiles = TableLayout.Tiles, OnCloth = TableLayout.Cloth,
				MouseFilter = MouseFilterEnum.Ignore, Avatar = FaceArt.Of(School.KingName(kings[place])),
				SaidLetters = _layout.SaidSize, PivotOffset = Vector2.Zero,
			};
			_top.AddChild(_plates[place]);
		}

		_pack = new CardSlot { Size = PileSize, PivotOffset = PileSize / 2f,
			FaceDown = true, MouseFilter = MouseFilterEnum.Stop, Thick = 2f, ZIndex = 2 };
		_pack.Tapped += _ => OnPack();
		_cards.AddChild(_pack);

		_takFace = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Paint = DrawTak };
		_tak = Tiles.RoundPiece("button", H * 0.11f);
		_tak.AddChild(_takFace);
		_tak.Pressed += () => Try(new Act(Doing.Tak));
		_top.AddChild(_tak);
		// The keep button's act reaches the step's judge like any other move. Each step decides
		// whether keeping counts.
		_keep = Kit.Button("keep it", new Vector2(H * 0.22f, H * 0.07f), Mathf.RoundToInt(H * 0.03f), Kit.Kind.Plain);
		_keep.Pressed += () => Try(new Act(Doing.Keep));
		_top.AddChild(_keep);
		// Four suits, tried in the game's own order. A hand's own
		// seal is the face, where there is one; a solid in the suit's
		// own colour otherwise.
		foreach (Suit s in System.Enum.GetValues<Suit>())
		{
			Suit picked = s;
			var face = Tiles.RoundPiece("button", H * 0.1f, (on, size) =>
			{
				var seal = SuitSeal(picked);
				if (seal != null) on.DrawTextureRect(seal, new Rect2(Vector2.Zero, size).Grow(size.X * 0.06f), false);
				else SuitArt.Draw(on, picked, size / 2f, size.Y * 0.46f, SuitArt.ColourOf(picked));
			});
			face.Visible = false;
			face.Pressed += () => Try(new Act(Doing.Name, Suit: picked));
			_suits.Add(face);
			_top.AddChild(face);
		}
		LayOut();
	}

	/// <summary>A panel button in the room's gilt enamel, the same one
	/// the train and Nowruz are pressed with — the ornamental edge,
	/// the jewels, the raised shadow. Sized by hand, since the game's
	/// own buttons are laid out for the game.</summary>
	Button Enamel(string line, Kit.Kind kind)
	{
		int size = Mathf.RoundToInt(H * 0.03f);
		// Wide enough for whatever this one says, not for the longest
		// of them all: the strip is modest, and all of it is tappable.
		float width = Look.Bold.GetStringSize(Words.T(line), HorizontalAlignment.Left, -1, size).X;
		return Kit.Button(line, new Vector2(Mathf.Max(H * 0.2f, width + H * 0.14f), H * 0.072f), size, kind);
	}

	/// <summary>Where every card stands, for where each is.</summary>
	void LayOut()
	{
		if (_ring != null) { _ring.Position = RingRect.Position; _ring.Size = RingRect.Size; _ring.QueueRedraw(); }
		var spinning = new Vector2(H * 0.3f, H * 0.3f);
		_arrows.Position = Hub - spinning / 2f;
		_arrows.Size = spinning;
		_arrows.PivotOffset = spinning / 2f;
		_arrows.QueueRedraw();

		var left = _layout.Safe + H * 0.03f;
		var top = H * 0.135f;
		_again.Position = new Vector2(left, top);
		_skip.Position = _again.Position + new Vector2(_again.Size.X + H * 0.02f, 0);
		// The chairs, the pack beside the pile, Tak by my own chair and keep under the pack, as the
		// game lays them.
		for (int place = 0; place < 4; place++)
		{
			_plates[place].Position = _layout.Plate(place).Position;
			_plates[place].Size = _layout.Plate(place).Size;
		}
		_pack.Size = PileSize; _pack.PivotOffset = PileSize / 2f;
		_pack.Home = PackHome; _pack.Position = PackHome;
		var mine = _layout.Plate(0);
		_takFace.Size = _tak.Size;
		_tak.Position = new Vector2(mine.End.X, Mathf.Min(_layout.MyCard(0, 1).Position.Y - 34 - _tak.Size.Y - H * 0.015f, mine.GetCenter().Y - _tak.Size.Y));
		_keep.Position = PackHome + new Vector2(PileSize.X / 2 - _keep.Size.X / 2, PileSize.Y + H * 0.06f);
		Settle(0);
		_ink.QueueRedraw();
	}

	// ----- Cards -----

	Vector2 HandHome(int i, int count) => _layout.MyCard(i, count).Position;

	float HandAngle(int i, int count) => _layout.MyCardAngle(i, count);

	/// <summary>A card back in the shape of a card: taller than it is
	/// wide, and tall enough that its picture holds.</summary>
	Vector2 BackSize(int place) => _layout.TheirCard(place, 0, 1).Size;

	Vector2 TheirHome(int place, int i, int count)
	{
		var size = BackSize(place);
		var plate = _layout.Plate(place);
		float overlap = size.X * 0.32f;
		// Each back overlaps the one before by 32% of its width. Five 40-pixel backs: overlap
		// 12.8, width 40 + 4 × 12.8 = 91.2.
		float width = size.X + overlap * (count - 1);
		switch (place)
		{
			case 1: return new Vector2(plate.Position.X - H * 0.02f - width + i * overlap, plate.GetCenter().Y - size.Y / 2);
			case 2: return new Vector2(plate.GetCenter().X - width / 2 + i * overlap, plate.End.Y + H * 0.005f);
			default: return new Vector2(plate.End.X + H * 0.02f + i * overlap, plate.GetCenter().Y - size.Y / 2);
		}
	}

	void Settle(double seconds = 0.28)
	{
		// The suits stand round the pile while my jack waits for one to be named; keep only after a draw.
		for (int i = 0; i < _suits.Count; i++)
		{
			float angle = -Mathf.Pi / 2 + i * Mathf.Pi / 2;
			_suits[i].Visible = _naming;
			_suits[i].Position = PileHome + PileSize / 2 + new Vector2(Mathf.Cos(angle) * PileSize.Y * 0.78f * 1.15f, Mathf.Sin(angle) * PileSize.Y * 0.78f) - _suits[i].Size / 2;
		}
		_keep.Visible = _drawn != null && !_naming;
		for (int i = 0; i < _hand.Count; i++)
		{
			// The card I last touched stands raised and marked, as at the table.
			_hand[i].Lifted = _hand[i] == _lifted; _hand[i].Repaint();
			Glide(_hand[i], HandHome(i, _hand.Count) - new Vector2(0, HandLift.Of(_hand[i])), seconds, HandAngle(i, _hand.Count));
		}
		for (int place = 0; place < 4; place++) { _plates[place].IsTurn = place == _turn; _plates[place].QueueRedraw(); }
		_pack.Playable = Current?.PackLit == true; _pack.Repaint();
		for (int place = 0; place < 4; place++)
			for (int i = 0; i < _theirs[place].Count; i++)
				Glide(_theirs[place][i], TheirHome(place, i, _theirs[place].Count), seconds);
	}

	static void Glide(CardSlot slot, Vector2 to, double seconds, float angle = 0)
	{
		// The place is kept as the card's home, where a wrong or short throw flies it back. A zero
		// time stops any glide still running before the card is placed, so a stale tween cannot
		// drag it back.
		slot.Home = to; slot.HomeAngle = angle;
		if (seconds <= 0) { slot.Settle(); slot.Position = to; slot.Rotation = angle; }
		else slot.GlideTo(to, angle, seconds);
	}

	// ----- The school -----

	Step Current => _at < _steps.Count ? _steps[_at] : null;
	PileTop Top => new PileTop(_topCard, _suit, _owed);
	bool Fits(Card card) => Plays.Fits(card, Top, KhabisRules.House);

	/// <summary>The cards are in place; now the scene is.</summary>
	void Begin(int lesson)
	{
		_lesson = lesson;
		_steps = Lesson(lesson);
		_at = 0;
		_banner = 2.2; Sound.Play("page");
		ShowStep();
	}

	/// <summary>Shows the current step: sets the hand down in this
	/// place's order and speaks; a move's own sentences come when it
	/// is made, not when it is laid.</summary>
	void ShowStep()
	{
		_aside = null; // the last one's is said aside
		_resting = false;
		// Each new showing bumps the token, so every Later, Rest and fine timer set for the step
		// before now finds a stale token and does nothing.
		_demo++;
		_coming.Clear();
		if (Current != null)
		{
			// The cards the pack will deal in this step are queued in order, one per draw. Spaces
			// between them do not matter.
			foreach (var text in Current.Coming.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
				_coming.Enqueue(C(text));
			if (Current.Lay != null) { _lifted = null; Current.Lay(); }
			else if (_drawn is Card fresh) _lifted = _hand.FirstOrDefault(slot => slot.Card == fresh);
			KhabisVoice.Say(Current.Line);
		}
		Settle(0.25);
	}

	void Advance()
	{
		_at++;
		// Running past the last step counts as finishing the lesson.
		if (_at >= _steps.Count) Next();
		else ShowStep();
	}

	/// <summary>Finishing the lesson unlocks the next one; the last
	/// is where the school passes on to the hand.</summary>
	void Next(bool finish = true)
	{
		if (finish) KhabisSchool.Finish(_lesson);
		// Lesson 8 is the last, so finishing it, or skipping past it, goes straight to the hand.
		if (_lesson >= 8) KhabisSchool.PlayTheHand(GetTree());
		else Begin(_lesson + 1);
	}

	/// <summary>Out of the school: the door, which the lesson that
	/// has just been finished now reads as finished.</summary>
	void Leave()
	{
		GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
	}

	// ----- Dealing a hand -----

	/// <summary>Sets a hand down: mine in the given order, the top of
	/// the pile, and the others'. `sides' is how many cards each of
	/// the two others holds.</summary>
	void Deal(string hand, string top, int his, int sides = 0, int owed = 0)
	{
		Clear();
		// Side seats get cards only in a four-chair hand. That alone turns on the arrows, and the
		// ten and ace effects in Landed.
		_four = sides > 0;
		_topCard = C(top);
		_suit = _topCard.Suit;
		_owed = owed;
		_direction = 1; _turn = 0; _nextPlace = null; _drawn = null;
		_naming = false; _said = false; _blocked = false; _takClock = null;
		_arrows.Visible = _four; _arrows.Scale = Vector2.One;
		foreach (var plate in _plates) { plate.Scale = Vector2.One; plate.Modulate = Colors.White; }

		var first = NewCard(_topCard, PileSize, false); first.Position = PileHome;
		first.Rotation = Mathf.DegToRad(-4); Badge(first, _topCard, true); _pile.Add(first);
		first.ZIndex = 20;

		foreach (var text in hand.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
		{
			var card = C(text);
			var slot = NewCard(card, CardSize, mine: true);
			Badge(slot, card);
			_hand.Add(slot);
		}
		for (int i = 0; i < his; i++) _theirs[2].Add(Back(2));
		for (int i = 0; i < sides; i++) { _theirs[1].Add(Back(1)); _theirs[3].Add(Back(3)); }
		Settle(0);
		foreach (var slot in _hand.Concat(_pile).Concat(_theirs.SelectMany(fan => fan)))
		{
			var to = slot.Position;
			slot.Position = to + new Vector2(0, H * 0.04f);
			slot.Modulate = new Color(1, 1, 1, 0);
			var fly = slot.CreateTween();
			fly.TweenProperty(slot, "modulate:a", 1.0, 0.2);
			fly.Parallel().TweenProperty(slot, "position", to, 0.25).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		}
		Sound.Play("deal");
	}

	void Clear()
	{
		foreach (var slot in _hand.Concat(_pile).Concat(_theirs.SelectMany(fan => fan))) slot.QueueFree();
		_hand.Clear();
		_pile.Clear();
		foreach (var fan in _theirs) fan.Clear();
		foreach (var laid in _laid) laid.QueueFree();
		_laid.Clear();
	}

	CardSlot NewCard(Card card, Vector2 size, bool mine, bool faceDown = false)
	{
		var slot = new CardSlot
		{
			Card = card, Size = size, PivotOffset = size / 2f, FaceDown = faceDown,
			MouseFilter = mine ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore,
		};
		if (mine)
		{
			slot.Tapped += _ => OnTapped(slot);
			slot.Thrown += (_, carry, velocity) => OnThrown(slot, carry, velocity);
		}
		_cards.AddChild(slot);
		return slot;
	}

	CardSlot Back(int place) => NewCard(default, BackSize(place), false, faceDown: true);

	// ----- What a lesson is -----

	List<Step> Lesson(int lesson) => lesson switch
	{
		1 => new()
		{
			new()
			{
				Line = "Iraj, my son, in haft khabis everyone wants to get rid of their cards. Whoever runs out first wins the hand.",
				Lay = () => Deal("3H KS 6C 9D 2S", "6D", his: 5)
			},
			new()
			{
				Line = "You play on the pile in the middle. Your card has to match the top one: the same suit, or the same rank.",
				Lay = () => { Deal("3H KS 6C 9D 2S", "6D", his: 5); LightLater("6C 9D"); }
			},
			new()
			{
				Line = "The top card is the nine of spades. Which of yours goes on it? Tap it, then tap the pile.",
				Lay = () => Deal("4H 9D KC 2H", "9S", his: 5), Judge = FitJudge("It has to be a spade, or a nine.")
			},
			new()
			{
				Line = "Now it's the four of clubs. Find the card that goes on it.",
				Lay = () => Deal("3H QC 6D 9S", "4C", his: 5), Judge = FitJudge("It has to be a club, or a four.")
			},
		},
		2 => new()
		{
			new()
			{
				Line = "When nothing in your hand fits, you draw a card from the pack.",
				Lay = () => Deal("9H KD 2S", "5C", his: 5), PackLit = true,
			},
			new()
			{
				Line = "None of yours fits the five of clubs. Tap the pack to draw.",
				PackLit = true, Answer = new Act(Doing.Draw), Coming = "QC",
				Judge = act => act.What == Doing.Draw ? Verdict.Yes : act.What == Doing.Play ? Verdict.No("That one doesn't fit. Draw from the pack.") : Verdict.Ignore,
			},
			new()
			{
				Line = "The card you drew fits, so you may play it now. Or keep it, and your turn passes. Play it this time.",
				Judge = act => act.What == Doing.Play ? (act.Card == _drawn ? Verdict.Yes : Verdict.No("After a draw, only the card you drew can be played.")) : act.What == Doing.Keep ? Verdict.No("Keeping it is allowed too, but play it this time.") : Verdict.Ignore,
				After = () => PassTo(2, 0.9)
			},
			new()
			{
				Line = "And if the card you draw doesn't fit either, you keep it, and it's the next player's turn.",
				Lay = () => { Deal("9H KD 2S", "5C", his: 5); Later(1.4, () => IDraw()); Later(2.4, () => PassTo(2)); },
				Coming = "4D",
			},
		},
		3 => new()
		{
			new()
			{
				Line = "Now the khabis, the wicked cards. The first is the seven: play it, and the next player has to draw two.",
				Lay = () => { Deal("7H 4C KS", "3H", his: 5); LightLater("7H"); Later(2.0, () => IPlay(C("7H"))); Later(3.2, () => TheyDraw(2, _owed, red: true)); }
			},
			new()
			{
				Line = "Unless he has a seven too. Then he plays it, and the one after draws four. Then six, and so on.",
				Lay = () => { Deal("4C KS 9D", "7H", his: 5, owed: 2); _turn = 2; Later(1.6, () => TheyPlay(2, C("7S"))); }
			},
			new()
			{
				Line = "I've played a seven on you, so you owe two. But you have a seven: pass it on.", PackLit = true,
				Lay = () => Deal("7D KC 3C 9H", "7C", his: 4, owed: 2),
				Answer = new Act(Doing.Play, Card: C("7D")),
				Judge = act => act.What == Doing.Play ? (act.Card is Card card && card.Rank == Rank.Seven ? Verdict.Yes : Verdict.No("While a seven is owed, only another seven goes on it.")) : act.What == Doing.Draw ? Verdict.No("You could draw the two, but you have a seven. Pass it on.") : Verdict.Ignore,
				After = () => _turn = 2,
			},
			new()
			{
				Line = "Now I have to draw four. My own seven came back to me.",
				Lay = () => { _turn = 2; Later(0.8, () => TheyDraw(2, _owed, red: true)); },
			},
		},
		4 => new()
		{
			new()
			{
				Line = "The eight lets you play again. Play an eight, and it's your turn once more.",
				Lay = () => Deal("8S 2S KH 5D", "3S", his: 5),
			},
			new()
			{
				Line = "Play your eight.",
				Answer = new Act(Doing.Play, Card: C("8S")),
				Judge = FitJudge("It has to be a spade, or a three.", "8S", "That fits too, but play your eight first, and see."),
			},
			new()
			{
				Line = "Your turn again. Play another card on your eight.",
				Answer = new Act(Doing.Play, Card: C("2S")),
				Judge = FitJudge("It has to be a spade, or an eight."), After = () => PassTo(2, 0.9),
			},
			new()
			{
				Line = "One eight, two cards in a row. Two eights, three.",
			},
		},
		5 => new()
		{
			new()
			{
				Line = "With three or four at the table, the turn goes round, one after another. Now it would go from you to Tur.",
				Lay = () => { Deal("10H 4S KC 6D", "2H", his: 5, sides: 5); Later(1.0, () => _nextPlace = 1); }
			},
			new()
			{
				Line = "The ten turns the way round. Play your ten, and see.",
				Lay = () => _nextPlace = 1,
				Answer = new Act(Doing.Play, Card: C("10H")), Judge = FitJudge("It has to be a heart, or a two."),
			},
			new()
			{
				Line = "Now it goes to Salm, not to Tur. With just two of us, a ten changes nothing.",
				Lay = () => Later(0.6, () => PassTo(3)),
			},
		},
		6 => new()
		{
			new()
			{
				Line = "The ace skips the next player: he loses his turn, and it goes to the one after him.",
				Lay = () => { Deal("AS 9H 3D QC", "6S", his: 5, sides: 5); Later(1.0, () => _nextPlace = 1); }
			},
			new()
			{
				Line = "Play your ace, and Tur loses his turn.",
				Lay = () => _nextPlace = 1,
				Answer = new Act(Doing.Play, Card: C("AS")), Judge = FitJudge("It has to be a spade, or an ace."),
			},
			new()
			{
				Line = "Tur was skipped, so it's my turn. With just two of us, an ace means you play again.",
				Lay = () => Later(0.6, () => PassTo(2)),
			},
		},
		7 => new()
		{
			new()
			{
				Line = "The jack goes on any card. And whoever plays it names the suit the next card must be.",
				Lay = () => { Deal("JC 4S KS 2H", "9D", his: 5); LightLater("JC"); },
			},
			new()
			{
				Line = "Nothing else of yours fits the nine of diamonds. Play your jack.",
				Answer = new Act(Doing.Play, Card: C("JC")), Judge = FitJudge("Only your jack fits the nine of diamonds."),
			},
			new()
			{
				Line = "Now name a suit. Spades would be good: you hold two.",
				Answer = new Act(Doing.Name, Suit: Suit.Spades),
				Judge = act => act.What != Doing.Name ? Verdict.Ignore : act.Suit != Suit.Spades ? Verdict.No("Any suit is allowed, but you hold two spades. Name spades.") : Verdict.Yes,
			},
			new()
			{
				Line = "Now the next card has to be a spade, whatever is on the pile.",
				Lay = () => Later(0.8, () => PassTo(2)),
			},
		},
		_ => new()
		{
			new()
			{
				Line = "When you're down to one card, press Tak so everyone knows. You may press it while you still hold two, just before you play.",
				Lay = () => Deal("5H KC", "5S", his: 4)
			},
			new()
			{
				Line = "Forget it, and three seconds later the game itself deals you two cards.", Coming = "2D 9C",
				Lay = () => { Deal("5H KC", "5S", his: 4); LightLater("5H"); Later(1.8, () => IPlay(C("5H"))); }
			},
			new()
			{
				Line = "You hold two cards. Press Tak, then play your five.", Coming = "2D 9C",
				Lay = () => Deal("5H KC", "5S", his: 4),
				Judge = act => act.What == Doing.Play ? (act.Card is Card card && !Fits(card) ? Verdict.No("It has to be a spade, or a five.") : _said ? Verdict.Yes : Verdict.Hold) : act.What == Doing.Tak ? (_said ? Verdict.Ignore : _takClock != null ? Verdict.Yes : Verdict.Hold) : Verdict.Ignore,
				After = () => PassTo(2, 0.9),
			},
			new()
			{
				Line = "Press Tak for nothing, and you draw a card, and the button rests till your turn comes round. Try it now.", Coming = "6S",
				Lay = () => Deal("3D 9C KH QS", "9H", his: 4),
				Answer = new Act(Doing.Tak), Judge = act => act.What == Doing.Tak ? Verdict.Yes : act.What == Doing.Play ? Verdict.No("Press Tak this time, to see what happens.") : Verdict.Ignore,
			},
			new()
			{
				Line = "See? One card for nothing. Press it only when it counts.",
			},
		},
	};

	/// <summary>
	/// A play must fit the pile. When a card is given, only that card counts, and any other fitting
	/// card gets `notYet'. A draw is always refused with the `wrong' line. Any other touch is
	/// ignored.
	/// </summary>
	System.Func<Act, Verdict> FitJudge(string wrong, string card = null, string notYet = null)
		=> act => act.What switch
		{
			Doing.Play when act.Card is Card played => !Fits(played) ? Verdict.No(wrong)
				: card != null && played != C(card) ? Verdict.No(notYet ?? wrong) : Verdict.Yes,
			Doing.Draw => Verdict.No(wrong),
			_ => Verdict.Ignore,
		};

	/// <summary>Acts a little later, unless this lesson has by then
	/// been superseded, or left.</summary>
	void Later(double seconds, System.Action then)
	{
		var token = _demo;
		GetTree().CreateTimer(seconds).Timeout += () =>
		{
			// A timer that outlives its step, or fires after the scene has left the tree, must not
			// touch cards that have been cleared or freed.
			if (token != _demo || !IsInsideTree()) return;
			then();
			Settle(0.2);
		};
	}

	/// <summary>Picks out the named cards for a moment, the way a
	/// learner is shown which ones to look at.</summary>
	void LightLater(string cards)
	{
		// The pile's top card is lit along with the named ones, so the learner sees what they are
		// matching against.
		var wanted = cards.Split(' ').Select(C).ToHashSet();
		Later(0.9, () =>
		{
			foreach (var slot in _hand.Where(slot => wanted.Contains(slot.Card)).Concat(_pile.TakeLast(1)))
			{
				slot.Won = true; slot.Repaint();
			}
			Sound.Play("lift");
		});
	}

	/// <summary>Gives the turn to a place, after a moment if asked.</summary>
	void PassTo(int place, double after = 0)
	{
		if (after > 0) { Later(after, () => PassTo(place)); return; }
		// Once the turn has actually moved, the "next" outline is dropped.
		_turn = place;
		_nextPlace = null;
		Settle(0.2);
	}

	/// <summary>Plays one card, as the deal or a turn says to:
	/// out of the hand, onto the pile.</summary>
	void IPlay(Quamevel.Cards.Card card)
	{
		var slot = _hand.FirstOrDefault(slot => slot.Card == card);
		if (slot == null) return;
		_hand.Remove(slot);
		slot.MouseFilter = MouseFilterEnum.Ignore;
		slot.Won = false;
		slot.Size = PileSize; slot.PivotOffset = PileSize / 2f;
		Unbadge(slot); Badge(slot, card, true);
		OntoThePile(slot);
		_lifted = null;
		_drawn = null;
		Landed(card, 0);
		// Only lesson 8 starts the clock. It starts when a play leaves one card and Tak has not
		// yet been said, and _Process counts it down to Fined.
		if (_lesson == 8 && _hand.Count == 1 && !_said) _takClock = 3.0;
		Sound.Play("play");
		Settle(0.25);
	}

	void TheyPlay(int place, Card card)
	{
		var fan = _theirs[place];
		var from = fan.Count > 0 ? fan[fan.Count - 1] : null;
		if (from != null) fan.RemoveAt(fan.Count - 1);
		var slot = NewCard(card, PileSize, false);
		slot.Position = from?.Position ?? _layout.Plate(place).GetCenter();
		from?.QueueFree();
		Badge(slot, card, onPile: true);
		OntoThePile(slot);
		Landed(card, place);
		Sound.Play("play");
	}

	/// <summary>What a play does to the school beyond the pile: a
	/// seal stamped where the pile lies, and whatever the khabis do.</summary>
	void Landed(Card card, int place)
	{
		_topCard = card;
		_suit = card.Suit;
		if (!KhabisRules.House.IsKhabis(card.Rank)) return;
		Stamp(SealOf(card.Rank));
		switch (card.Rank)
		{
			case Rank.Seven:
				// Each seven adds the house's draw count on top of what is already owed, so sevens
				// stack.
				_owed += KhabisRules.House.SevenDraws;
				break;
			case Rank.Ten when _four:
			{
				var aside = _arrows.CreateTween();
				aside.TweenProperty(_arrows, "scale:x", 0.0, 0.2).SetTrans(Tween.TransitionType.Sine);
				aside.TweenCallback(Callable.From(() => { _direction = -_direction;
					// The direction is flipped at the midpoint of the squash, while the arrows are
					// flat, so the mirrored drawing appears as they open up again.
					_nextPlace = Along(place, 1); _arrows.QueueRedraw(); }));
				aside.TweenProperty(_arrows, "scale:x", 1.0, 0.2).SetTrans(Tween.TransitionType.Sine);
				Sound.Play("shuffle");
				break;
			}
			case Rank.Ace:
				if (_four)
				{
					int skipped = Along(place, 1);
					var plate = _plates[skipped];
					plate.PivotOffset = plate.Size / 2f;
					var out_ = plate.CreateTween().SetParallel();
					out_.TweenProperty(plate, "scale", Vector2.One * 0.6f, 0.3).SetTrans(Tween.TransitionType.Cubic);
					out_.TweenProperty(plate, "modulate", new Color(0.5f, 0.5f, 0.55f), 0.3);
					// The ace moves the turn two chairs along from the one who played, past the
					// seat it greys out.
					_nextPlace = Along(place, 2);
					Sound.Play("cut");
				}
				break;
			case Rank.Jack:
				// Only my own jack waits for a suit to be named. A jack from another seat names
				// nothing here.
				if (place == 0) _naming = true;
				break;
		}
	}

	/// <summary>Around the table from a place, a number of chairs in
	/// the current direction; an empty one is passed over.</summary>
	int Along(int place, int chairs)
	{
		int i = place;
		// `done' goes up only on a visible plate, so `chairs' is a count of seated chairs, not of
		// indices.
		for (int done = 0; done < chairs; )
		{
			// The double modulo keeps the index in 0..3 when the direction is -1. From place 0: (0
			// - 1) % 4 is -1, plus 4 is 3, and % 4 leaves 3.
			i = ((i + _direction) % 4 + 4) % 4;
			// Only a visible plate counts as a chair, so a hidden one is stepped over and not
			// counted.
			if (_plates[i].Visible) done++;
		}
		return i;
	}

	void OntoThePile(CardSlot slot)
	{
		slot.Playable = false; slot.Lifted = false; slot.Repaint();
		slot.Home = PileHome;
		slot.GlideTo(PileHome, Mathf.DegToRad((float)GD.RandRange(-9.0, 9.0)), 0.3);
		foreach (var other in _pile.Concat(_hand).Where(one => one.Won))
		{ other.Won = false; other.Repaint(); }   // the one just picked out goes off the board too
		// Only the top of the pile wears a seal. The card beneath loses its seal as the new one
		// lands.
		if (_pile.Count > 0) Unbadge(_pile[_pile.Count - 1]);
		_pile.Add(slot);
		// The pile keeps at most four cards. Older ones are freed from the bottom, and the z-order
		// is renumbered from 20 so the newest lies on top.
		while (_pile.Count > 4)
		{
			_pile[0].QueueFree();
			_pile.RemoveAt(0);
		}
		for (int i = 0; i < _pile.Count; i++) _pile[i].ZIndex = 20 + i;
	}

	/// <summary>A card dealt from the pack, sliding out; the step's
	/// queue supplies what it brings, or nothing beyond.</summary>
	CardSlot IDraw(bool red = false, double after = 0)
	{
		// When the step's queue is empty no card is dealt and null is returned. Callers that use
		// the result check for this.
		if (!_coming.TryDequeue(out var next)) return null;
		var slot = NewCard(next, CardSize, true);
		Badge(slot, next);
		slot.Position = PackHome;
		slot.Modulate = red ? new Color(1, 0.55f, 0.55f, 0) : new Color(1, 1, 1, 0);
		_hand.Add(slot);
		var fly = slot.CreateTween();
		fly.TweenInterval(after);
		fly.TweenProperty(slot, "modulate:a", 1.0, 0.05);
		fly.TweenCallback(Callable.From(() => Settle(0.3)));
		if (red) fly.TweenProperty(slot, "modulate", Colors.White, 0.6);
		Sound.Later("deal", after);
		return slot;
	}

	void TheyDraw(int place, int count, bool red = false)
	{
		for (int i = 0; i < count; i++)
		{
			var slot = Back(place); slot.Position = PackHome;
			slot.Modulate = red ? new Color(1, 0.5f, 0.5f, 0) : new Color(1, 1, 1, 0);
			_theirs[place].Add(slot);
			var fly = slot.CreateTween();
			fly.TweenInterval(i * 0.2);
			fly.TweenProperty(slot, "modulate:a", 1.0, 0.05);
			fly.TweenCallback(Callable.From(() => Settle(0.3)));
			if (red) fly.TweenProperty(slot, "modulate", Colors.White, 0.6);
			Sound.Later("deal", i * 0.2);
		}
		if (red) _plates[place].Shake();
		// Any draw by another seat settles the whole debt, however many sevens had stacked up.
		_owed = 0;
	}

	// ----- Touches -----

	void OnTapped(CardSlot slot)
	{
		if (_resting || Current is not Step step) return;
		// A step without a judge is words only: any touch at all moves the lesson on.
		if (step.Judge == null) { Advance(); return; }
		// While a suit is being named, and for cards no longer in the hand, taps do nothing.
		if (_naming || !_hand.Contains(slot)) return;
		// The first tap lifts a card and a second tap on the same card plays it, so one tap alone
		// never plays.
		if (_lifted == slot) Try(new Act(Doing.Play, slot.Card));
		else { _lifted = slot; Sound.Play("lift"); Settle(0.15); }
	}

	void OnThrown(CardSlot slot, Vector2 carry, Vector2 velocity)
	{
		// A card counts as thrown if it overlaps the pile zone, was carried up more than 60
		// pixels, or was flicked upward faster than 650 pixels a second. Anything less flies home.
		bool thrown = new Rect2(slot.Position, slot.Size).Intersects(PileZone)
			|| carry.Y < -60 || velocity.Y < -650;
		// A card is refused while resting, during a step that only speaks, or while a suit is
		// being named.
		if (_resting || Current?.Judge == null || _naming || !thrown) { slot.FlyHome(); return; }
		_lifted = slot;
		Try(new Act(Doing.Play, slot.Card));
	}

	void OnPack()
	{
		if (_resting || Current is not Step step) return;
		if (step.Judge == null) { Advance(); return; }
		if (!_naming && _drawn == null) Try(new Act(Doing.Draw));
	}

	/// <summary>A lesson's own set is in a ring too, with the turn's:
	/// touching one beside the pile counts as playing it there.</summary>
	public override void _GuiInput(InputEvent @event)
	{
		// It acts only on a left-button release. The press is left to the cards, which tell a tap
		// from a throw.
		if (@event is not InputEventMouseButton click || click.Pressed || click.ButtonIndex != MouseButton.Left) return;
		AcceptEvent();
		if (_resting || Current is not Step step) return;
		if (step.Judge == null) { Advance(); return; }
		// A tap inside the pile zone plays whichever card was lifted, as if it had been thrown.
		if (_lifted is CardSlot slot && PileZone.HasPoint(click.Position))
			Try(new Act(Doing.Play, slot.Card));
	}

	void Try(Act act)
	{
		if (_resting || Current?.Judge is not System.Func<Act, Verdict> judge) return;
		if (act.What == Doing.Tak && _blocked) return;
		var verdict = judge(act);
		// Ignore carries both Wait and a line, so it stops here and nothing changes. Hold carries
		// Wait but no line, so it falls through: the act is done, but the step does not end.
		if (verdict.Wait && verdict.Line != null) return; // a card seen, not yet a move
		if (!verdict.Right && !verdict.Wait)
		{
			var slot = act.Card is Card c
				? _hand.FirstOrDefault(one => one.Card == c)
				: (act.What == Doing.Draw ? _pack : null);
			Wrong(slot, verdict.Line ?? string.Empty);
			if (slot != null && slot != _pack) slot.FlyHome();
			_lifted = null;
			// After a wrong move, a card that has just been drawn stays lifted, since it is the
			// only card allowed to be played.
			if (_drawn is Card fresh) _lifted = _hand.FirstOrDefault(one => one.Card == fresh);
			Settle(0.15);
			return;
		}
		Do(act);
		if (verdict.Wait) { Settle(0.15); return; }
		// The move is said and left; what it said is rested in, and the
		// lesson moves on, all within the one hand who will play.
		Rest(act.What == Doing.Draw ? 1.4 : 1.6);
		Current?.After?.Invoke();
		Settle(0.25);
	}

	void Do(Act act)
	{
		switch (act.What)
		{
			case Doing.Play: IPlay(act.Card.Value); break;
			case Doing.Draw:
			{
				var drawn = IDraw();
				// Only a drawn card that fits is remembered and lifted. One that does not fit
				// simply joins the hand.
				if (drawn != null && Fits(drawn.Card)) { _drawn = drawn.Card; _lifted = drawn; }
				break;
			}
			case Doing.Keep: _drawn = null; _lifted = null; break;
			// Naming replaces only the suit to follow. The top card stays the jack.
			case Doing.Name: _suit = act.Suit.Value; _naming = false; Sound.Play("tap"); break;
			case Doing.Tak:
				// The fine applies with more than two cards in hand or once Tak has been said, but
				// never while the three-second clock is running. Pressing Tak then is always the
				// timely call.
				if ((_hand.Count > 2 || _said) && _takClock == null)
				{
					// Too soon, or a second time: a fine, and a card.
					_plates[0].Shake(); _blocked = true;
					IDraw(red: true);
					break;
				}
				// Said in time; praised when the clock was running.
				if (_takClock != null) Praise("Just in time!");
				// Saying Tak stops the clock, so _Process can no longer reach the fine.
				_said = true; _takClock = null;
				_plates[0].Say(Words.T("Tak!"), 1.8); Sound.Play("tap");
				break;
		}
	}

	/// <summary>A move named from the command line, tried as if it
	/// had been touched, for a test to see.</summary>
	void Rehearse(string what)
	{
		if (what == "draw") Try(new Act(Doing.Draw));
		else if (what == "keep") Try(new Act(Doing.Keep));
		else if (what == "tak") Try(new Act(Doing.Tak));
		else if (what.StartsWith("suit-") && System.Enum.TryParse<Suit>(what.Substring(5), true, out var s)) Try(new Act(Doing.Name, Suit: s));
		else if (what.StartsWith("suit-")) Try(new Act(Doing.Name, Suit: what.Substring(5).ToUpperInvariant() switch
		{
			"S" => Suit.Spades, "H" => Suit.Hearts, "C" => Suit.Clubs, _ => Suit.Diamonds,
		}));
		else Try(new Act(Doing.Play, C(what)));
	}

	/// <summary>A wrong move: said, and the card taken back to the hand.</summary>
	void Wrong(CardSlot slot, string line)
	{
		KhabisVoice.Say(line);
		_aside = Words.T(line);
		_asideGood = false; _asideLeft = 2.8;
		if (slot != null)
		{
			var home = slot.Home;
			var shake = CreateTween();
			shake.TweenProperty(slot, "position", home + new Vector2(-6, 0), 0.05);
			shake.TweenProperty(slot, "position", home + new Vector2(6, 0), 0.05);
			shake.TweenProperty(slot, "position", home, 0.05);
		}
		_ink.QueueRedraw();
	}

	/// <summary>A right thing said beyond the lesson's own words.</summary>
	void Praise(string line)
	{
		KhabisVoice.Say(line);
		_aside = Words.T(line);
		_asideGood = true; _asideLeft = 2.2;
		_ink.QueueRedraw();
	}

	/// <summary>After a move goes through: a rest, longer when words
	/// were said aside, and then the lesson's next step.</summary>
	void Rest(double seconds = 1.3)
	{
		_resting = true;
		// Words said aside are given time to be read.
		double wait = _aside != null ? System.Math.Max(2.2, seconds) : seconds;
		var token = _demo;
		GetTree().CreateTimer(wait).Timeout += () =>
		{
			if (token != _demo || !IsInsideTree()) return;
			Advance();
		};
	}

	public override void _Process(double delta)
	{
		foreach (var plate in _plates) plate.Tick(delta);
		KhabisVoice.Tick();
		_ink.QueueRedraw();
		if (_takClock is double left)
		{
			left -= delta;
			_takClock = left;
			_takFace.QueueRedraw();
			// The clock is cleared inside Fined, so the fine comes once per run of the clock.
			if (left <= 0) Fined();
		}
		if (_banner > 0) { _banner -= delta; _ink.QueueRedraw(); }
		// Beside the bubble: its own words and the lesson's both.
		if (_aside != null)
		{
			_asideLeft -= delta;
			// The aside is cleared only once its time has run out and the voice has stopped, so a
			// long sentence is never cut off.
			if (_asideLeft <= 0 && !KhabisVoice.Of.Speaking)
			{
				_aside = null;
				// The step's own line is brought back afterwards, but not during a rest, when the
				// step is about to change.
				if (!_resting && Current is Step step) KhabisVoice.Of.Rest(step.Line);
			}
			_ink.QueueRedraw();
		}
		// The key sits where the step's own words stand: off the ring,
		// beside the bubble — or, as a wrong answer is said, beside it,
		// saying that instead.
		KhabisVoice.Of.Place(_key, _lesson == 0 || Current == null ? default
			: BubbleBox(_aside ?? Words.T(Current.Line), Current.Judge == null && _aside == null).box,
			Mathf.RoundToInt(H * 0.03f), _lesson != 0 && Current != null);
	}

	/// <summary>Forgetting is a fine, for all to hear — two cards,
	/// from the bank, as the game deals them on its own.</summary>
	void Fined()
	{
		_takClock = null;
		IDraw(red: true);
		IDraw(red: true, after: 0.2);
		_plates[0].Shake();
		Sound.Play("cut");
		// With no judge, the step is only being shown, so the cards are dealt but there is no
		// rebuke and no retry.
		if (Current?.Judge == null) return;
		Wrong(null, "You forgot Tak, so the game gave you two cards. Let's try again.");
		// The wrong move has been said; now it is set aside and the
		// lesson goes again, so what was wrong may be tried again, right.
		_resting = true;
		var token = _demo;
		GetTree().CreateTimer(3.0).Timeout += () =>
		{
			if (token != _demo || !IsInsideTree()) return;
			ShowStep();
		};
	}

	// ----- The seals -----

	/// <summary>The seal a khabis card is stamped with, by its rank;
	/// none for the rest.</summary>
	static Texture2D SealOf(Rank rank) => rank switch
	{
		Rank.Seven => FlourishArt.Named("khabis-seals")?[0],
		Rank.Eight => FlourishArt.Named("khabis-turn")?[3],
		Rank.Ten => FlourishArt.Named("khabis-seals")?[2],
		Rank.Ace => FlourishArt.Named("khabis-turn")?[0],
		Rank.Jack => FlourishArt.Named("khabis-more")?[0],
		_ => null,
	};

	/// <summary>One of a suit's own seals, for the naming buttons and
	/// the named suit.</summary>
	static Texture2D SuitSeal(Suit suit)
	{
		// Diamonds, clubs, hearts, spades: the order of the sheet.
		var all = FlourishArt.Named("khabis-suits");
		// The sheet runs diamonds, clubs, hearts, spades. Any suit not listed falls to the spades
		// frame.
		return all != null ? all[suit switch { Suit.Diamonds => 0, Suit.Clubs => 1, Suit.Hearts => 2, _ => 3 }] : null;
	}

	/// <summary>A seal drawn into a square, a gold disc where there is
	/// none; the turn seals a little larger.</summary>
	static void DrawSeal(CanvasItem on, Texture2D seal, Rect2 into)
	{
		if (seal == null) { on.DrawCircle(into.GetCenter(), into.Size.X * 0.46f, Look.GoldBright);
			on.DrawArc(into.GetCenter(), into.Size.X * 0.46f, 0, Mathf.Tau, 40, Tiles.Gold, into.Size.X * 0.04f, true); return; }
		var turn = FlourishArt.Named("khabis-turn");
		// The seals from the turn sheet get a margin beyond the square, 8.5% for one and 17% for
		// the other, so they match the others by eye.
		if (turn != null && seal == turn[0]) into = into.Grow(into.Size.X * 0.085f);
		if (turn != null && seal == turn[3]) into = into.Grow(into.Size.X * 0.17f);
		on.DrawTextureRect(seal, into, false);
	}

	void Badge(CardSlot slot, Card card, bool onPile = false)
	{
		if (!KhabisRules.House.IsKhabis(card.Rank)) return;
		var size = onPile ? PileSize : CardSize;
		float side = size.X * 0.3f;
		var badge = new Drawn { Name = "KhabisBadge", MouseFilter = MouseFilterEnum.Ignore,
			Size = new Vector2(side, side), Position = new Vector2(size.X * 0.03f, size.Y * 0.22f),
			Paint = (on, s) => DrawSeal(on, SealOf(card.Rank), new Rect2(Vector2.Zero, s)) };
		slot.AddChild(badge);
	}

	static void Unbadge(CardSlot slot)
	{
		if (slot.GetNodeOrNull("KhabisBadge") is Godot.Node badge)
		{ badge.Name = "KhabisBadgeGone"; badge.QueueFree(); }
	}

	/// <summary>A played seal stamped beside the pile: it lands from
	/// large, holds a moment, and fades.</summary>
	void Stamp(Texture2D seal)
	{
		float side = H * 0.065f;
		var mark = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(side, side) * 2,
			Position = BesideThePile - new Vector2(side, side), PivotOffset = new Vector2(side, side),
			Scale = Vector2.One * 2.2f, Modulate = new Color(1, 1, 1, 0), ZIndex = 5,
			Paint = (on, s) => DrawSeal(on, seal, new Rect2(Vector2.Zero, s)) };
		_top.AddChild(mark);
		_laid.Add(mark);
		var seen = mark.CreateTween();
		seen.TweenProperty(mark, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
		seen.Parallel().TweenProperty(mark, "modulate:a", 1.0, 0.1);
		seen.TweenCallback(Callable.From(() => Sound.Play("cut")));
		seen.TweenInterval(0.9);
		seen.TweenProperty(mark, "modulate:a", 0.0, 0.3);
	}

	// ----- The page -----

	void DrawOver(CanvasItem on)
	{
		if (_lesson == 0) return;
		if (Current != null)
		{
			// A wrong answer is said beside, for as long as it shows,
			// and the lesson's own words all the while.
			bool wrong = _aside != null;
			DrawBubble(on, _aside ?? Words.T(Current.Line), Current.Judge == null && !wrong);
		}
		DrawNext(on);
		DrawOwed(on);
		DrawNamed(on);
		DrawTitle(on);
		if (_banner > 0) DrawBanner(on);
	}

	/// <summary>Where the turn goes next, for as long as it matters.</summary>
	void DrawNext(CanvasItem on)
	{
		// The outline is drawn only once a lesson has named the next seat, and only if that seat
		// is visible.
		if (_nextPlace is not int next || !_plates[next].Visible) return;
		var plate = _plates[next];
		var around = new Rect2(plate.Position, plate.Size * plate.Scale).Grow(H * 0.012f);
		var edge = new StyleBoxFlat { DrawCenter = false, BorderColor = Look.GoldBright, AntiAliasing = true };
		edge.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(H * 0.006f)));
		edge.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.02f));
		on.DrawStyleBox(edge, around);
	}

	void DrawOwed(CanvasItem on)
	{
		// The owed tag shows only while draws are owed, and is cleared by TheyDraw.
		if (_owed <= 0) return;
		int size = Mathf.RoundToInt(H * 0.05f);
		string amount = Words.T("+{0}", _owed);
		float width = Look.Bold.GetStringSize(amount, HorizontalAlignment.Left, -1, size).X + size;
		var where = PackHome + new Vector2(-width - H * 0.03f, PileSize.Y * 0.35f);
		var tag = new Rect2(where, new Vector2(width, size * 1.4f));
		var ribbon = new StyleBoxFlat { BgColor = new Color(0.45f, 0.04f, 0.06f, 0.9f), BorderColor = Look.GoldBright, AntiAliasing = true };
		ribbon.SetBorderWidthAll(2); ribbon.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.6f));
		on.DrawStyleBox(ribbon, tag);
		on.DrawString(Look.Bold, new Vector2(tag.Position.X, tag.Position.Y + size * 1.05f), amount,
			HorizontalAlignment.Center, width, size, Tiles.Cream);
	}

	/// <summary>Which suit the jack named, on a seal of its own, beside
	/// the pile for as long as it holds.</summary>
	void DrawNamed(CanvasItem on)
	{
		// A seal is shown only after a jack is on top and the naming is over.
		if (_naming || _topCard.Rank != Rank.Jack || _pile.Count == 0) return;
		// A suit equal to the jack's own, under a card that is no jack, is the pile's plain suit
		// and needs no seal.
		if (_suit == _topCard.Suit && _pile[_pile.Count - 1].Card.Rank != Rank.Jack) return;
		float side = H * 0.11f;
		var at = BesideThePile;
		var got = SuitSeal(_suit);
		if (got != null) on.DrawTextureRect(got, new Rect2(at - new Vector2(side, side) / 2, new Vector2(side, side)), false);
		else
		{
			on.DrawCircle(at, side * 0.45f, Kit.CardPaper);
			on.DrawArc(at, side * 0.45f, 0, Mathf.Tau, 32, Tiles.Gold, H * 0.005f, true);
			SuitArt.Draw(on, _suit, at, side * 0.5f, SuitArt.ColourOf(_suit));
		}
	}

	/// <summary>The arrows the thrower's card turns around — the
	/// school's, for as long as a hand has four.</summary>
	void DrawArrows(CanvasItem on, Vector2 size)
	{
		var middle = size / 2f;
		float reach = H * 0.08f;
		var ring = FlourishArt.Named("khabis-ring");
		if (ring != null)
		{
			float width = reach * 2.6f;
			// The ring picture is mirrored across its vertical axis when the direction runs
			// against the school's way.
			on.DrawSetTransform(middle, 0, new Vector2(_direction > 0 ? 1 : -1, 1));
			on.DrawTextureRect(ring[0], new Rect2(new Vector2(-width, -width) / 2, new Vector2(width, width)), false);
			on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
			return;
		}
		var gold = Look.GoldBright;
		// The drawn arrows sweep the other way when the direction is reversed.
		float sweep = _direction > 0 ? -1 : 1;
		foreach (float start in new[] { -Mathf.Pi * 0.08f, Mathf.Pi * 0.92f })
		{
			float finish = start + sweep * Mathf.Pi * 0.72f;
			on.DrawArc(middle, reach, Mathf.Min(start, finish), Mathf.Max(start, finish), 40, gold, H * 0.014f, true);
			var tip = middle + new Vector2(Mathf.Cos(finish), Mathf.Sin(finish)) * reach;
			var ahead = new Vector2(-Mathf.Sin(finish), Mathf.Cos(finish)) * sweep;
			var across = new Vector2(-ahead.Y, ahead.X);
			float head = H * 0.03f;
			on.DrawColoredPolygon(new[] { tip + ahead * head, tip - ahead * head * 0.25f + across * head * 0.7f,
				tip - ahead * head * 0.25f - across * head * 0.7f }, gold);
		}
	}

	/// <summary>Tak's face: red while it may be pressed, navy once it
	/// has been said, faint otherwise, and grey while it is blocked.</summary>
	void DrawTak(CanvasItem on, Vector2 size)
	{
		if (size.Y < 4) return;
		// Tak is live once the hand is down to two cards and nothing has been said yet, or while
		// the clock runs. It is never live after the fine has blocked it.
		bool now = !_blocked && (_takClock != null || (_hand.Count <= 2 && !_said));
		var words = Words.T("Tak");
		// Without the picture, gold and cream replace navy and faded ink below, so the word still
		// shows on the plain button.
		var ink = !now ? (_said ? Kit.EnamelNavy : Kit.PaperInk with { A = 0.5f }) : Tiles.RankRed;
		var tak = FlourishArt.Named("khabis-more")?[1];
		if (tak != null)
			on.DrawTextureRect(tak, new Rect2(Vector2.Zero, size), false,
				_blocked ? new Color(0.35f, 0.35f, 0.38f, 0.85f) : now || _said ? Colors.White : new Color(0.78f, 0.78f, 0.78f, 0.95f));
		else
			ink = !now ? (_said ? Tiles.Gold : Tiles.Cream with { A = 0.45f }) : Look.GoldBright;
		int stuck = Look.Fits(Look.Bold, words, Mathf.RoundToInt(size.Y * 0.3f), size.X * 0.5f);
		var baseline = size.Y / 2 + (Look.Bold.GetAscent(stuck) - Look.Bold.GetDescent(stuck)) / 2;
		on.DrawString(Look.Bold, new Vector2(0, baseline), words,
			HorizontalAlignment.Center, size.X, stuck, ink);
	}

	/// <summary>Which lesson this is, at the top left, with a row of
	/// dots below for the lessons done and the one being worked on.</summary>
	void DrawTitle(CanvasItem on)
	{
		float left = _layout.Safe + H * 0.14f;
		float gap = H * 0.07f;
		int size = Mathf.RoundToInt(H * 0.03f);
		on.DrawString(Look.Bold, new Vector2(left, gap),
			Words.T(KhabisSchool.Lessons[_lesson - 1]), HorizontalAlignment.Left, W * 0.3f,
			size, Tiles.Cream);
		// How far along the lessons the learner is.
		float dot = H * 0.011f;
		for (int index = 1; index <= KhabisSchool.Lessons.Length; index++)
		{
			var at = new Vector2(left + dot + (index - 1) * dot * 3, gap + H * 0.03f);
			on.DrawCircle(at, dot, KhabisSchool.Done(index) ? Tiles.Gold : new Color(0, 0, 0, 0.3f), true, -1f, true);
			on.DrawArc(at, dot, 0, Mathf.Tau, 20, Tiles.Cream, index == _lesson ? 2.5f : 1f, true);
		}
	}

	/// <summary>The school's name, once on arriving and again each
	/// lesson, lifting off into the table.</summary>
	void DrawBanner(CanvasItem on)
	{
		// Alpha stays at 1 until the last 0.4 seconds. From a 2.2 start it is solid for 1.8
		// seconds, then fades linearly to 0.
		float a = (float)Mathf.Clamp(_banner / 0.4, 0, 1);
		var size = new Vector2(Mathf.Min(W * 0.6f, H * 1.0f), H * 0.2f);
		var at = new Rect2(RingRect.GetCenter() - size / 2, size);
		// The panel is drawn in its own local space, and the transform is reset before the text.
		on.DrawSetTransform(at.Position, 0, default);
		Tiles.DrawPanel(on, size);
		on.DrawSetTransform(Vector2.Zero, 0, default);
		on.DrawString(Look.Serif, new Vector2(at.Position.X, at.Position.Y + size.Y * 0.3f),
			Words.T("The school"), HorizontalAlignment.Center, size.X, Mathf.RoundToInt(H * 0.028f),
			new Color(Tiles.InkSoft, a));
		on.DrawString(Look.Bold, new Vector2(at.Position.X, at.Position.Y + size.Y * 0.68f),
			Words.T(KhabisSchool.Lessons[_lesson - 1]), HorizontalAlignment.Center, size.X,
			Mathf.RoundToInt(H * 0.052f), new Color(Tiles.Cobalt, a));
	}

	/// <summary>The bubble the school's own words sit in, its tail
	/// pointing at the teacher's plate.</summary>
	void DrawBubble(CanvasItem on, string text, bool waits)
	{
		var table = _layout.Plate(2);
		var (rect, pad) = BubbleBox(text, waits);

		var skin = new Vector2(table.End.X - pad * 0.2f, table.Position.Y + table.Size.Y * 0.35f);
		var mouth = new Vector2(rect.Position.X + pad, rect.Position.Y + pad * 1.4f);
		on.DrawColoredPolygon(new[] { mouth + new Vector2(0, -pad * 0.55f), mouth + new Vector2(0, pad * 0.55f), skin },
			Tiles.Plaque, null);
		var panel = new StyleBoxFlat { BgColor = Tiles.Plaque, BorderColor = _aside != null && !_asideGood ? Tiles.RankRed : Tiles.Cobalt,
			ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 10, ShadowOffset = new Vector2(0, 4), AntiAliasing = true };
		panel.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(pad * 0.12f)));
		panel.SetCornerRadiusAll(Mathf.RoundToInt(pad * 0.5f));
		on.DrawStyleBox(panel, rect);

		float x = rect.Position.X + pad * 0.8f;
		float y = rect.Position.Y + pad * 0.8f;
		on.DrawString(Look.Bold, new Vector2(x, y + pad * 0.8f), Words.T(School.Speaker),
			Words.Along(HorizontalAlignment.Left), rect.Size.X - pad * 1.6f, Mathf.RoundToInt(pad * 0.8f), Tiles.RedInk);
		y += pad * 1.1f;
		KhabisVoice.Of.DrawSaid(on, Look.Serif, new Vector2(x, y + pad * 0.9f), text,
			Words.Along(HorizontalAlignment.Left), rect.Size.X - pad * 1.6f, pad, Tiles.Ink);
		if (waits)
			on.DrawString(Look.Serif, new Vector2(rect.Position.X, rect.End.Y - pad * 0.5f), Words.T("tap to go on"),
				Words.Along(HorizontalAlignment.Right), rect.Size.X - pad * 0.8f, Mathf.RoundToInt(pad * 0.7f), Tiles.InkSoft);
	}

	(Rect2 box, int pad) BubbleBox(string text, bool waits)
	{
		int pad = Mathf.RoundToInt(H * 0.03f);
		var table = _layout.Plate(2);
		float left = table.End.X + pad * 1.2f;
		// The bubble fills the space right of the teacher's plate, up to the safe edge, but never
		// grows wider than 0.95 of the height.
		float width = Mathf.Min(W - _layout.Safe - pad - left, H * 0.95f);
		float height = Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, width - pad * 1.6f, pad).Y
			+ pad * 2.9f + (waits ? pad * 1.1f : 0);
		return (new Rect2(left, Mathf.Max(H * 0.025f, table.Position.Y), width, height), pad);
	}
}

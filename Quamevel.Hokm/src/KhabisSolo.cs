using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Godot;

namespace Quamevel.Hokm;

/// You and the rest of the table at once. The rules live in Quamevel.HaftKhabis.Core,
/// entirely testable; this class is only what the table in the scene says.
public sealed class KhabisSolo : IKhabisTable
{
	public enum Level { Easy, Hard }

	public const double TakSeconds = 3.0;
	public const double TurnSeconds = 25.0;
	double turnFor;

	readonly Queue<KhabisEvent> _happened = new();
	readonly KhabisGame _game;
	readonly KhabisDraw _draw;
	readonly IKhabisBrain?[] _brains;
	// Null unless this is autoplay: it stands in for you so the hand is played by
	// the strongest brain.
	readonly IKhabisBrain? _myBrain;
	readonly double?[] _takClock;   // seconds left in which each seat may say it
	readonly double?[] _botSays;    // and when, if a bot has one in mind
	static readonly string[] BotNames = { "Bolt", "Gear", "Chip" };
// Seconds left before the current bot acts, so the rounds arrive at a pace
	// instead of one after another while the felt moves underneath you.
	double _wait;

	public KhabisSolo(int players, Level level, ulong seed, bool autoplay = false,
		bool inSchool = false)
	{
		Players = players;
		Strength = level;
		Seed = seed;
		InSchool = inSchool;
		// The draw is open, so who won the draw is on the table.
		_draw = KhabisDraw.Open(players, new SeededRandom(seed ^ 0x0aceUL));
		// Draw position zero is the human, so Me is whatever seat that draw landed on.
		Me = _draw.SeatOf(0);

		// A goal of one is only for people still learning the deal; anywhere else
		// the house goal stands.
		var rules = KhabisRules.House with { Players = players, HandsToWin = inSchool ? 1 : KhabisRules.House.HandsToWin };
		_game = new KhabisGame(rules, new SeededRandom(seed), players - 1);

		_brains = new IKhabisBrain?[players];
		for (int s = 0; s < players; s++)
			if (s != Me)
				_brains[s] = level == Level.Hard
					? new HardBrain()
					: new EasyBrain(new SeededRandom(seed ^ 0xb07UL + (ulong)s));
		// Autoplay plays your seat with the same brain the hard bots use.
		_myBrain = autoplay ? new HardBrain() : null;

		_takClock = new double?[players];
		_botSays = new double?[players];
		_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Dealt));
		_wait = Thinks();
	}

	public KhabisGame Game => _game;
	public KhabisDraw Draw => _draw;
	public int Players { get; }
	public Level Strength { get; }

	/// The seed the hand was dealt from.
	public ulong Seed { get; }

	public bool Autoplay => _myBrain is not null;
	public bool InSchool { get; }
	public int Me { get; }

	public int ChairOf(int seat) => _draw.Order[seat];
	public string NameOf(int seat) =>
		ChairOf(seat) == 0 ? (InSchool ? "Iraj" : Session.Name)
		: InSchool ? "Fereydun"
		: BotNames[(ChairOf(seat) - 1) % BotNames.Length];
	public string FaceOf(int seat) =>
		!InSchool ? (seat != Me ? FaceArt.ForBot(NameOf(seat)) : FaceArt.Mine)
		: School.KingName(seat == Me ? Suit.Hearts : Suit.Diamonds);
	public bool IsBot(int seat) => seat != Me && !InSchool;

	public SeatView View => _game.ViewFor(Me);
	public KhabisRules Rules => _game.Rules;
	public IReadOnlyList<(int Seat, Card Card)> Flips => _draw.Flips;
	public int Dealer => _game.Dealer;
	public int Turn => _game.Turn;
	public PileTop Top => _game.Top;
	public int Stock => _game.Stock;
	public Card? Drawn => _game.Drawn;
	public int Count(int seat) => _game.Hand(seat).Count;
	public int Wins(int seat) => _game.Wins(seat);
	public IReadOnlyList<HandResult> Results => _game.Results;
	public IReadOnlyList<Card> MyHand => _game.Hand(Me);
	public bool HandOver => _game.HandOver;
	public int? Winner => _game.Winner;

	/// The same faces sat down again, dealt from a fresh seed.
	public IKhabisTable Again() => new KhabisSolo(Players, Strength, (ulong)GD.Randi() << 32 | GD.Randi(), Autoplay, InSchool);

	public IReadOnlyList<HaftKhabis.Core.Move> Legal() => _game.Legal(Me);

	/// Events still waiting for the scene to show them.
	public bool Pending => _happened.Count > 0;
	public bool TryNext(out KhabisEvent happened) => _happened.TryDequeue(out happened!);

	/// A bot's pause before it moves.
	public static double Thinks() => 0.9 + GD.Randf() * 0.7;

	/// The red bar under a name while they owe Tak, or null when they do not. The seconds run
	/// in Clocks.
	public float? TakLeft(int seat) => _takClock[seat] is { } left ? (float)(left / TakSeconds) : null;

	/// The bar that empties on your own turn, and which school turns off.
	public (double Left, double Of)? TurnClock => InSchool || HandOver || Winner is not null
		? null : (turnFor, TurnSeconds);

	/// You say Tak by pressing it. Pressing it when it is not owed counts as false.
	public bool SayTak()
	{
		var press = _game.PressTak(Me);
		if (press.Saying)
			Said(Me);
		// A false press is fined with the card it drew.
		else if (press.False)
			_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.FalseTak, Me,
				Fine: new TakMissed(Me, press.Drawn, press.Reshuffled)));
		return press.Saying;
	}

	public void Play(HaftKhabis.Core.Move move) => Played(Me, move);

	public void Clocks(double seconds)
	{
		for (int s = 0; s < Players; s++)
		{
			if (_takClock[s] is not { } left) continue;
			// A bot says it when the clock has spent that much of its time, and nobody
			// else has said it first.
			if (_botSays[s] is { } botSays && TakSeconds - left >= botSays)
			{
				// If the game refuses, someone else said it first; the clock for this seat is
				// taken down.
				if (!_game.SayTak(s))
				{
					_takClock[s] = null;
					_botSays[s] = null;
					continue;
				}
				Said(s);
				continue;
			}
			left -= seconds;
			_takClock[s] = left;
			// Only reaching zero or below ends the window; a clock at exactly zero counts as
			// missed.
			if (left > 0) continue;
			_takClock[s] = null;
			_botSays[s] = null;
			// MissTak may give nothing back, in which case the clock simply ends with no event.
			if (_game.MissTak(s) is { } fined)
				_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Fined, s, Fine: fined));
		}
	}

	public void Update(double seconds)
	{
		// Queued events must be shown first, so moves never run ahead of what the scene has
		// displayed.
		if (Pending || _game.HandOver || _game.Winner is not null) return;
		// Nobody plays while any badge is timing a Tak.
		if (_takClock.Any(clock => clock is not null)) return;
		// On your own turn the hard brain plays for you once the turn clock runs out.
		turnFor += seconds;
		if (_game.Turn == Me && _myBrain is null)
		{
			if (InSchool || turnFor < TurnSeconds) return;
			// A fresh HardBrain is made here, so this timed-out move works even when _myBrain is
			// null.
			Played(Me, new HardBrain().Choose(_game.ViewFor(Me)));
			return;
		}
		_wait -= seconds;
		if (_wait > 0) return;
		int t = _game.Turn;
		// Your own seat is played by the autoplay brain.
		var brain = t == Me ? _myBrain! : _brains[t]!;
		Played(t, brain.Choose(_game.ViewFor(t)));
	}

	/// A move for the table to show. The clock of whoever owed Tak is taken down with
	/// it.
	void Played(int seat, HaftKhabis.Core.Move move)
	{
		turnFor = 0;
		var moved = _game.Play(seat, move);
		_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Moved, seat, Moved: moved));
		// A missed Tak caught by this move has its own event.
		if (moved.Fined is { } missed)
		{
			// The fined seat may differ from the seat moving, so its clock is cleared by its own
			// seat number.
			_takClock[missed.Seat] = null;
			_botSays[missed.Seat] = null;
			_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Fined, missed.Seat, Fine: missed));
		}

		// Someone who owes Tak has three seconds to give it. A bot that means to say
		// it does so between half a second and a second and a half in.
		if (moved.OwesTak)
		{
			// The clock belongs to the seat that just moved, not the next one to play.
			_takClock[seat] = TakSeconds;
			var brain = seat == Me ? _myBrain : _brains[seat];
			// Your own seat has a brain only under autoplay; otherwise the pressed button is the
			// only way to say it.
			_botSays[seat] = brain is not null && brain.SaysTak(_game.ViewFor(seat))
				? 0.5 + GD.Randf() * 1.0
				: null;
		}
		// A drawn card awaiting the same seat's follow-up gets a short fixed 0.6 second pause
		// instead of a full think.
		_wait = _game.Drawn is not null ? 0.6 : Thinks();
	}

	void Said(int seat)
	{
		_takClock[seat] = null;
		_botSays[seat] = null;
		_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.SaidTak, seat));
	}

	public void NextHand()
	{
		turnFor = 0;
		_game.NextHand();
		// Clearing sets every slot to null, so no clock from the last hand carries into the new
		// deal.
		Array.Clear(_takClock);
		Array.Clear(_botSays);
		_happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Dealt));
		_wait = Thinks();
	}

	public static KhabisSolo Deal(int players, Level level)
	{
		string[] said = Launch.Said;
		int at = Array.IndexOf(said, "--seed");
		// A seed given on the command line deals the same hand again.
		ulong seed = at >= 0 && at + 1 < said.Length && ulong.TryParse(said[at + 1], out ulong s)
			? s
			: (ulong)GD.Randi() << 32 | GD.Randi();
		return new KhabisSolo(players, level, seed, said.Contains("--autoplay"));
	}
}

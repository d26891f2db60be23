using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Godot;

namespace Quamevel.Hokm;

/// The table the score scene speaks to.
public interface IKhabisTable
{
	/// <summary>
	/// The seat count always follows the rules in play.
	/// </summary>
	public int Players => Rules.Players;
	public KhabisRules Rules { get; }
	/// <summary>
	/// The seat this device plays from; views and the hand are seen from it.
	/// </summary>
	public int Me { get; }
	public int ChairOf(int seat);

	public string NameOf(int seat);
	public string FaceOf(int seat);
	public bool IsBot(int seat);

	public IReadOnlyList<(int Seat, Card Card)> Flips { get; }
	public int Dealer { get; }
	public int Turn { get; }
	public PileTop Top { get; }
	public int Stock { get; }
	public Card? Drawn { get; }
	public int Count(int seat);
	public int Wins(int seat);
	public IReadOnlyList<Card> MyHand { get; }
	public bool HandOver { get; }
	public int? Winner { get; }

	public SeatView View { get; }
	public IReadOnlyList<HaftKhabis.Core.Move> Legal();

	public IReadOnlyList<HandResult> Results { get; }

	/// Another round of the same seats, or null where there is none.
	public IKhabisTable? Again() => null;

	public void Leave()
	{
	}

	/// <summary>
	/// True while events wait to be taken with TryNext.
	/// </summary>
	public bool Pending { get; }
	public bool TryNext(out KhabisEvent happened);
	public void Update(double seconds);

	/// The clocks that run whatever the prompt is waiting on.
	public void Clocks(double seconds);

	/// How much of the three seconds is left for this seat, or none if they owe
	/// nothing.
	public float? TakLeft(int seat);

	public bool SayTak();

	/// The clock that expires on its own.
	public (double Left, double Of)? TurnClock => null;
	/// <summary>
	/// Local tables are never online unless they say so.
	/// </summary>
	public bool Online => false;
	public void Play(HaftKhabis.Core.Move move);
	public void NextHand();

	public bool Autoplay { get; }
}

/// An event the table has stowed, for whenever the scene is ready to say it.
public sealed record KhabisEvent(
	KhabisEvent.Kind What,
	int Seat = -1,
	Moved? Moved = null,
	TakMissed? Fine = null,
	bool CaughtUp = false)
{
	public enum Kind { Dealt, Moved, SaidTak, Fined, FalseTak }
}

/// The lesson voice of the Khabis school.
public static class KhabisVoice
{
	public static readonly LessonVoice Of = new("khabis", typeof(KhabisSchool));

	public static void Say(string line, params object[] args) => Of.Say(line, args);
	public static void Then(string line, params object[] args) => Of.Then(line, args);

	public static void Hush() => Of.Hush();
	public static void Tick() => Of.Tick();
}

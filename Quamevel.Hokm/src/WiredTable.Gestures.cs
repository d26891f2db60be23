using System.Collections.Generic;
using System.Linq;
using Quamevel.Accounts.Contract;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A table that lives on the other end of a Cord. The reply is a message on
/// the wire instead of a method call.
/// </summary>
public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
	/// <summary>Sends a card thrown at a seat over the wire.</summary>
	public void Throw(string thing, Seat at) => _cord?.Tell(Lines.Throw(thing, at));

	/// <summary>What the player says: sent over the wire and shown on her own balloon.</summary>
	public void Say(string phrase)
	{
		_cord?.Tell(Lines.Say(phrase));
		// The player's own balloon is queued locally and is not waited for from the wire; the null
		// fields leave the gesture as speech only.
		_gestures.Enqueue(new Gesture(Me, null, null, phrase));
	}

	/// <summary>The lines the player may say. The cord's list while it has one; SayLines.Old otherwise.</summary>
	public IReadOnlyList<string> Sayings => _sayings ?? SayLines.Old;

	private const string AccountsTrouble = " (the accounts service said ";

	/// <summary>Behind the bracket are the accounts service's own words; this keeps the sentence before it.</summary>
	public static string Plain(string why)
	{
		int i = why.LastIndexOf(AccountsTrouble, System.StringComparison.Ordinal);
		// An index of 0 or less means the bracket is missing or the whole text is the bracket;
		// both keep the full text. Example: "Too soon (the accounts service said busy)" becomes
		// "Too soon".
		return i <= 0 || !why.EndsWith(')') ? why : why[..i];
	}

	/// <summary>What the accounts service answered the report with, or null while it has not.</summary>
	public string ReportSaid { get; private set; }

	/// <summary>Only a bot may be reported - never the player herself, and only by a signed-in, named player.</summary>
	public bool CanReport(Seat seat) => _secret != null && _named && !string.IsNullOrEmpty(Session.SignedInAs)
		&& _mirror.Me is { } me && seat != me && !IsBot(seat);

	/// <summary>Ask the service to file the case.</summary>
	public void Report(Seat seat)
	{
		// The report is marked as pending and the old answer cleared before sending, so a stale
		// ReportSaid cannot stand for this report.
		_reporting = true;
		ReportSaid = null;
		_cord?.Tell(Lines.Report(seat));
	}

	/// <summary>One request to render, if any are waiting. Polled, not pushed: the sender is an object Godot never calls.</summary>
	public bool TryTakeGesture(out Gesture gesture) => _gestures.TryDequeue(out gesture);

	public bool TryTakeMood(out Mood mood) => _moods.TryDequeue(out mood);

	/// <summary>How long a turn may run before the table gives up on it.</summary>
	public double TurnSeconds => _turnSeconds;

	/// <summary>How long the current turn has run, or -1 while the clock is not running or a hold is on.</summary>
	public double TurnElapsed => _clockRunning && _hold <= 0 ? Time.GetTicksMsec() / 1000.0 - _turnSince : -1;

	/// <summary>Whether the seat is out of this hand.</summary>
	public bool SatOut(Seat seat) => _satOut[(int)seat];

	/// <summary>The player, sat out, takes up her seat again.</summary>
	public void SitIn()
	{
		// Asks only when the player has a seat, is still connected and is actually sat out;
		// otherwise it does nothing.
		if (_cord is null || Dropped || _mirror.Me is not { } me || !_satOut[(int)me]) return;
		_cord.Tell("sitin");
	}

	/// <summary>Where to lay one.</summary>
	public void Arrange(int index, int across, int down, int turns) => _cord?.Tell(Lines.Pile(index, across, down, turns));

	/// <summary>Which way to face one, where it stays.</summary>
	public void ArrangeTurn(int index, int turns) => _cord?.Tell(Lines.PileTurn(index, turns));

	/// <summary>Lay a card off the pile's grid.</summary>
	public void Shove(int index, int across, int down, int turns) => _cord?.Tell(Lines.Shove(index, across, down, turns));

	/// <summary>What the table arranged for the player, once.</summary>
	public bool TryTakeArranged(out Arranged arranged) => _arranged.TryDequeue(out arranged);

	/// <summary>Asks the wire to square the hand.</summary>
	public void Square() => _cord?.Tell("square");

	/// <summary>The answer to the square request, once.</summary>
	public bool TryTakeSquared()
	{
		// Read-and-clear, so each squared answer is handed out once.
		bool squared = _squared;
		_squared = false;
		return squared;
	}

	internal void Overhear(string line)
	{
		// Marks that wire lines were fed in directly rather than arriving on the cord, then
		// handles them the same way.
		_sample = true;
		Take(line);
	}

	/// <summary>The number of teas each team gets.</summary>
	public int TeaEach => _mirror.TeaEach;

	/// <summary>The team's teas left.</summary>
	public int TeasLeft(Team team) => _mirror.TeasLeft(team);

	/// <summary>The player's own glasses once the wire has said them, her team's teas before that; 0 without a seat.</summary>
	public int MyGlasses => _mirror.Me is { } me ? _glassesSaid ? _mirror.GlassesLeft(me) : TeasLeft(me.TeamOf()) : 0;

	/// <summary>The seat that asked for tea, and the seat whose break is on.</summary>
	public Seat? TeaAsked => _mirror.TeaAsked;
	/// <summary>
	/// Break holds the asking seat as its first item.
	/// </summary>
	public Seat? TeaAsker => _mirror.Break is { } b ? b.Item1 : null;

	/// <summary>What the break has left, in seconds.</summary>
	public double TeaLeft => _mirror.Break is { } ? Mathf.Max(0, _teaEnds - Time.GetTicksMsec() / 1000.0) : 0;

	/// <summary>The length of the current break, and how many breaks have been poured.</summary>
	public double TeaLength { get; private set; }
	public int TeaPoured { get; private set; }

	/// <summary>Why the player's own ask was refused, in plain words.</summary>
	public string TeaTrouble { get; private set; }

	/// <summary>Whether the player may ask for tea now.</summary>
	public bool MayAskForTea => TeaEach > 0 && MyGlasses > 0 && _mirror.Phase == DealPhase.Playing && !_teaAsking
		&& _mirror.Kettle is null && _mirror.TeaAsked is null && _mirror.Break is null && _mirror.Winner is null
		&& !_catchingUp && _teaRefusedInHand != _mirror.HandsPlayed;

	public void AskForTea()
	{
		if (!MayAskForTea) return;
		// Holds further asks off until the wire answers with a tea or a no.
		_teaAsking = true;
		TeaTrouble = null;
		_cord?.Tell("tea");
	}

	/// <summary>The wire's tea words: teatime, refusals, glasses, asked, break and resume.</summary>
	private bool TakeTea(string line, string[] words)
	{
		switch (words[0])
		{
			case "teatime": if (Lines.IsTeatime(line, out int teatime, out int whose)) { Teahouse.Heard(teatime, whose); return true; } break;
			case "teawait": if (Lines.IsTeaWait(line, out int waiting)) { Teahouse.Waits(waiting); return true; } break;
			// A refusal counts only while the player's own ask is pending, and line[3..] drops the
			// "no " before the reason.
			case "no": if (_teaAsking && words.Length > 1) { _teaAsking = false; TeaTrouble = Plain(line[3..]); return true; } break;
			case "glasses": if (Lines.IsGlasses(line, out _)) { _glassesSaid = true; return true; } break;
			// Any seat's tea ask ends the player's pending ask, since only one ask may be open at
			// a time.
			case "tea": if (Lines.IsTeaAsked(line, out Seat asked)) { _teaAsking = false; return true; } break;
			case "break":
			{
				if (!Lines.IsBreak(line, out int length, out _)) break;
				_clockRunning = false;
				// While catching up, old break lines stop the clock but set no countdown, so a
				// replayed break does not start a fresh timer.
				if (_catchingUp) return true;
				// A break that has run out opens the count afresh.
				double now = Time.GetTicksMsec() / 1000.0;
				// Only a break heard after the last one ran out, or with no length set, counts as
				// a new pour; a repeated break line while one is on just resets the end time
				// without adding to TeaPoured.
				if (_teaEnds <= now || TeaLength <= 0) { TeaLength = length; TeaPoured++; }
				_teaEnds = now + length;
				_clockRunning = false;
				return true;
			}
			// Zeroing both lets the next break line open a new count.
			case "resume": _teaEnds = 0; TeaLength = 0; return true;
			// These words are taken with nothing to do, so the caller does not treat them as
			// unknown.
			case "ready" or "teas": return true;
		}
		return false;
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Cards;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;
using Quamevel.Pasur.Bots;

namespace Quamevel.Hokm;

/// <summary>The Pasur seat at the real table, hearing the same public lines any
/// PasurTable hears over a Cord. Exposes Mirror so the scene can paint.</summary>
public sealed class PasurWired : IPasurTable {
	public PasurMirror Mirror { get; } = new();
	public GameBoard Board { get; } = GameBoard.AtTable("pasur");
	readonly Cord _cord;
	readonly Queue<PasurEvent> _happened = new();
	readonly Queue<string> _lines = new();
	readonly Queue<PasurGesture> _gestures = new();
	readonly IReadOnlyList<WornCard>[] _worn = new[] {
		Array.Empty<WornCard>(), Array.Empty<WornCard>(),
	};
	bool _roundDealt;
	readonly IPasurBrain? _myBrain;
	double _wait;
	bool _answered;
	bool _caughtUp;
	bool _behind;
	public PasurWired(
		Cord cord, IEnumerable<string> heard, bool autoplay = false, bool counted = false,
		long? cup = null
	) {
		ThrowsCounted = counted;
		CupEnd = new CupTableEnd(cup, false);
		_cord = cord;
		_myBrain = autoplay ? new GreedyBrain() : null;
		foreach (var b in heard) Hear(b);
	}
	void Hear(string line) {
		if (CupLines.IsWaits(line, out var waitsCup, out var waitsRound)) {
			CupWaits = (waitsCup, waitsRound);
			return;
		}
		if (CupLines.IsSoon(line, out var soonCup, out var soonMinutes)) {
			CupSoon = (soonCup, soonMinutes);
			return;
		}
		if (PasurLines.IsWorn(line, out var ws, out var flaps)) {
			// Only seats 0 and 1 are kept. Any other seat number is read and then ignored.
			if (ws is >= 0 and <= 1) {
				var cards = flaps.Select(FlourishLines.Read).OfType<WornCard>().ToArray();
				_worn[ws] = cards;
				foreach (var fam in cards.SelectMany(card => card.Families).Distinct())
					FlourishArt.Warm(fam);
			}
			return;
		}
		if (PasurLines.IsThrew(line, out var ts, out var tkind)) {
			_gestures.Enqueue(new PasurGesture(ts, tkind, null));
			return;
		}
		if (PasurLines.IsSaid(line, out var ss, out var token)) {
			_gestures.Enqueue(new PasurGesture(ss, null, token));
			return;
		}
		if (ThrowLines.IsStock(line, out var thing, out var left)) {
			Session.StockSaid(thing, left);
			return;
		}
		if (GameLines.IsIn(line, out var kind, out var name)) {
			if (kind == Board.Game) Board.Take(name);
			return;
		}
		if (Lines.IsPurse(line, out var coins)) { Purse = coins; return; }
		var farrWords = PasurLines.Words(line);
		if (farrWords is ["pfarr", var fn, var fd]
			&& PasurLines.Int(fn, out var farrN) && PasurLines.Int(fd, out var farrD)) {
			Farr = (farrN, farrD); return;
		}
		if (CupEnd.Hear(line)) return;
		// While catching up, lines go straight to the mirror instead of the queue, and only when
		// nothing is queued, so order is kept. When the catch-up ends, the next hand counts as a
		// fresh deal and is flagged as caught up.
		if (_lines.Count == 0 && (Mirror.CatchingUp || line.StartsWith("pcatchup ", StringComparison.Ordinal))) {
			Take(line);
			if (!Mirror.CatchingUp) {
				_roundDealt = false;
				_caughtUp = true;
			}
			return;
		}
		// Before the first deal, lines are applied at once so names and rules exist before
		// anything animates. A "pdeal" always waits in the queue so the deal can be staged.
		if (_lines.Count == 0 && !Mirror.Started && !line.StartsWith("pdeal ", StringComparison.Ordinal)) {
			Take(line);
			return;
		}
		_lines.Enqueue(line);
	}

	/// <summary>The finish of this table's game, once it has one.</summary>
	public CupTableEnd CupEnd { get; }

	/// <summary>What this game is worth, once the table has said.</summary>
	public long? Purse { get; private set; }

	/// <summary>"farr a+b": a/b farr both ways. Null until the table says one.</summary>
	public (int Numerator, int Denominator)? Farr { get; private set; }
	public PasurRules Rules => Mirror.Rules;
	/// <summary>
	/// A negative seat from the mirror is clamped to 0, so Me can always be used as an index.
	/// </summary>
	public int Me => Math.Max(0, Mirror.Me);
	public string NameOf(int seat) => seat < Mirror.Names.Length ? Mirror.Names[seat] : string.Empty;

	/// <summary>A picture only for the human at this table — their own device decides
	/// what "yours" looks like.</summary>
	public string FaceOf(int seat) => seat == Me ? FaceArt.Mine : Mirror.FaceOf(seat);
	public bool IsBot(int seat) => seat < Mirror.Gone.Length && Mirror.Gone[seat];
	public bool SatOut(int seat) => seat < Mirror.SatOut.Length && Mirror.SatOut[seat] && !Mirror.Winner.HasValue;

	/// <summary>Sit yourself back in — your seat is waiting. Only reaches the table
	/// while your link is alive, which is what distinguishes leaving on purpose from
	/// a line that dropped.</summary>
	public void SitIn() {
		// A broken link sends nothing, so a dropped line is never taken as a request to sit back
		// in.
		if (_cord.Broke == null && SatOut(Me)) _cord.Tell("psitin");
	}

	/// <summary>True once the server has said "pcatchup".</summary>
	public bool TakenBack { get; private set; }
	public IReadOnlyList<Card> MyHand => Mirror.Hand;
	/// <summary>
	/// The other seat is 1 - Me. If the counts list is short, this gives 0.
	/// </summary>
	public int TheirCount => Mirror.View().HandCounts.ElementAtOrDefault(1 - Me);
	public IReadOnlyList<Card> Floor => Mirror.Floor;
	public IReadOnlyList<Card> Taken(int side) => Mirror.Taken(side);
	public int Surs(int side) => Mirror.Surs(side);
	public int Score(int side) => Mirror.Score(side);
	public IReadOnlyList<RoundResult> Rounds => Mirror.Rounds;
	public int Stock => Mirror.Stock;
	public int Dealer => Mirror.Dealer;
	public int Opener => Mirror.Opener;
	public PasurDraw Draw => Mirror.Draw;
	public int Turn => Mirror.Turn;
	public int DealNumber => Mirror.DealNumber;
	public int RoundNumber => Mirror.Round;
	public bool LastDeal => Mirror.Stock == 0;
	public bool RoundOver => Mirror.RoundOver;
	public int? Winner => Mirror.Winner;
	public bool DealsItself => false;
	public bool InSchool => false;
	public bool Autoplay => _myBrain != null;
	public Card? Hint() => null;
	public bool Pending => _happened.Count > 0 || _lines.Count > 0;
	public IReadOnlyList<WornCard> FlourishesOf(int seat) =>
		seat is >= 0 and <= 1 ? _worn[seat] : [];
	public bool TryGesture(out PasurGesture gesture) => _gestures.TryDequeue(out gesture);
	public void Throw(string thing) => _cord.Tell(PasurLines.Throw(thing));
	public void Say(string token) => _cord.Tell(PasurLines.Say(token));
	public bool ThrowsCounted { get; }

	/// <summary>A named deal sitting unhandled: NextRound has something to act on.</summary>
	public bool DealWaiting => _lines.Any(line => line.StartsWith("pdeal ", StringComparison.Ordinal));

	/// <summary>The line to the table is gone with nothing left to play.</summary>
	public bool Lost => _cord.Broke != null && _lines.Count == 0 && !Mirror.Winner.HasValue;
	public IReadOnlyList<Pasur.Core.Move> Legal() =>
		Mirror.MyTurn ? Takes.Moves(Mirror.Hand, Mirror.Floor, Rules) : [];
	public bool TryNext(out PasurEvent happened) {
		while (_happened.Count == 0 && _lines.TryPeek(out var line) && Whole(line)) {
			_lines.Dequeue();
			Take(line);
		}
		return _happened.TryDequeue(out happened);
	}

	/// <summary>False while the lines that end the round with this play have not arrived yet.</summary>
	bool Whole(string line) {
		// Only the round's last card is held: until the host's count and the opened numbers are
		// queued behind it, and, when that count settles the game, its end too.
		if (!line.StartsWith("pplay ", StringComparison.Ordinal) || Mirror.Stock > 0 || Mirror.View().HandCounts.Sum() != 1) return true;
		var rest = _lines.Skip(1).ToArray();
		// Nothing more comes down a broken line, and a game's end already queued (a game ended
		// without a count) is the last word: the play is let go with what is there.
		if (_cord.Broke != null || rest.Any(next => next.StartsWith("pover ", StringComparison.Ordinal))) return true;
		var round = Array.Find(rest, next => next.StartsWith("pround ", StringComparison.Ordinal));
		if (round is null || !rest.Any(next => next.StartsWith("popen ", StringComparison.Ordinal))) return false;
		// A game is settled only when the top score reaches the target and the two differ; a tie
		// plays another round. A settled game waits for its end.
		var settled = PasurLines.Words(round) is [_, _, var us, var them] && PasurLines.Int(us, out var ours)
			&& PasurLines.Int(them, out var theirs) && Math.Max(ours, theirs) >= Mirror.Rules.Target && ours != theirs;
		return !settled;
	}

	public void Play(Pasur.Core.Move move) {
		// Set before sending, so the bot does not send a second move while the server's reply is
		// still on its way. "pturn" clears it again.
		_answered = true;
		_cord.Tell(PasurLines.Take(move));
	}

	/// <summary>A restart names the next deal, and that deal comes down the Cord like
	/// any other.</summary>
	public void NextRound() { }
	public void Update(double seconds) {
		while (_cord.TryTake(out var b)) Hear(b);
		// The bot only answers its own live turn, once per "pturn", and only after every queued
		// line and event has played out. This keeps it from choosing against a stale mirror.
		if (_myBrain is null || _answered || Pending || !Mirror.MyTurn || Mirror.CatchingUp || Mirror.Hand.Count == 0) return;
		// Counts down the delay set by "pturn". For example, at 60 frames a second, 0.7 seconds
		// lasts about 42 updates before the bot plays.
		_wait -= seconds;
		if (_wait > 0) return;
		Play(_myBrain.Choose(Mirror.View()));
	}
	public void Leave() { LeftIt = true; _cord.Dispose(); }
	public bool LeftIt { get; private set; }

	public long? Cup { get; set; }
	public (long Id, int Round)? CupWaits { get; private set; }
	public (long Id, int Minutes)? CupSoon { get; private set; }
	public void Behind() {
		_behind = true;
		// Drains every pending line and event without showing them, so the mirror reaches the
		// table's current state at once. Gestures heard in the meantime are dropped too.
		while (TryNext(out _)) { }
		while (_gestures.TryDequeue(out _)) { }
	}

	/// <summary>Ahead again: hold up the deal the table is sitting in.</summary>
	public void Relay() {
		if (!_behind) return;
		_behind = false;
		while (TryNext(out _)) { }
		// Whatever events the drain left behind are discarded. One redeal event then repaints the
		// current hand and floor, but only if a game is under way with cards in play and no winner
		// yet.
		_happened.Clear();
		if (Mirror.Started && Mirror.Hand.Count + Mirror.Floor.Count > 0 && !Mirror.Winner.HasValue)
			_happened.Enqueue(PasurEvent.Dealt(true, true));
	}
	void Take(string line) {
		// Lines the mirror rejects produce no event and leave the turn and deal state unchanged.
		if (!Mirror.Take(line)) return;
		var head = PasurLines.Words(line)[0];
		if (head == "pcatchup") TakenBack = true;
		// Nothing is animated during a catch-up. The state is only mirrored.
		if (Mirror.CatchingUp) return;
		switch (head) {
			case "pdeal":
				_roundDealt = false;
				break;
			case "phand":
				// The first hand after a "pdeal" opens a round and the later ones are redeals. The
				// caught-up flag goes with only the first hand after a catch-up.
				_happened.Enqueue(PasurEvent.Dealt(!_roundDealt, _caughtUp));
				_roundDealt = true;
				_caughtUp = false;
				break;
			case "pturn":
				_answered = false;
				_wait = 0.7;
				break;
			// A play seen during the hand right after a catch-up is not animated, since it is
			// already part of the restored state.
			case "pplay" when Mirror.LastPlay is var (by, move, forced) && !_caughtUp:
				// The round's last card: its count, its numbers and the game's end (Whole held the
				// place for them) are heard with it, so the sheet knows the winner.
				while (Mirror.RoundOver && _lines.TryPeek(out var next) && (next.StartsWith("pround ", StringComparison.Ordinal)
					|| next.StartsWith("popen ", StringComparison.Ordinal) || next.StartsWith("pover ", StringComparison.Ordinal)))
					Take(_lines.Dequeue());
				_happened.Enqueue(PasurEvent.Played(by, move, forced,
					Mirror.RoundOver ? Mirror.LastRound : null));
				break;
		}
	}
}

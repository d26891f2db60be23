using System.Security.Cryptography;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Net;

/// <summary>Something a person said at a chair — the chair, then the line as words.</summary>
public readonly record struct KhabisSaid(int Chair, string Line);

/// <summary>
/// One game, played over a table the host sat down and a <see cref="IKhabisCord"/> each
/// chair talks through.
/// </summary>
/// <remarks>
/// The host draws the seating order, seals a number per player before each hand and deals from
/// the seed those numbers decide, plays the hand out, opens the numbers afterwards, and returns
/// the winner when the game is over. A cover brain plays for seats that are gone or whose clock
/// ran out.
/// </remarks>
public sealed class KhabisHost
{
	private readonly IKhabisCord _cord;
	private readonly IReadOnlyList<string> _names;
	private readonly IKhabisBrain _cover;
	/// <summary>
	/// Starts on a fixed seed; Seal swaps in the seed from the sealed numbers before every deal, so
	/// no hand is ever dealt from this placeholder.
	/// </summary>
	private readonly AgreedRandom _random = new(new SeededRandom(1));

	// The seating draw. Null until <see cref="Play"/> has run it.
	private KhabisDraw? _draw;

	// Per seat how many turns in a row the clock ran out; a move in time resets it, and a long
	// enough run sits the seat out.
	private readonly int[] _ranOut;
	private readonly bool[] _satOut;

	/// <summary>
	/// How many gestures a seat may make per turn of the game; any beyond that are dropped.
	/// </summary>
	public const int GesturesPerTurn = 3;

	/// <summary>
	/// Gesture counts are keyed by seat and by the running turn count, so a seat's allowance starts
	/// again at zero each turn without the dictionary ever being cleared.
	/// </summary>
	private readonly Dictionary<(int Seat, int Turn), int> _gestures = [];
	private int _turns;

	// The seats the room has been told are gone, and has not yet heard come back.
	private readonly HashSet<int> _toldGone = [];

	// Per chair the last reconnect count the cord reported.
	private readonly int[] _returns;

	public KhabisHost(KhabisRules rules, IKhabisCord cord, IReadOnlyList<string> names, IKhabisBrain cover)
	{
		rules.Validate();
		if (names.Count != rules.Players) throw new KhabisRuleException($"{names.Count} names for {rules.Players} chairs");
		Rules = rules;
		_cord = cord;
		_names = names;
		_cover = cover;
		_returns = new int[rules.Players];
		_ranOut = new int[rules.Players];
		_satOut = new bool[rules.Players];
	}

	public KhabisRules Rules { get; }

	/// <summary>
	/// How each chair's room is dressed — init-only; read once, at the start of <see cref="Play"/>.
	/// </summary>
	public IReadOnlyList<KhabisDress>? Dress { get; init; }

	/// <summary>
	/// Each chair's face name — init-only; read once, at the start of <see cref="Play"/>, the same
	/// as <see cref="Dress"/>. Only valid face names are announced.
	/// </summary>
	public IReadOnlyList<string>? Faces { get; init; }

	/// <summary>
	/// Which chair is at each seat — the game's turn order. Only available once <see cref="Play"/> has drawn.
	/// </summary>
	public IReadOnlyList<int> Order => _draw!.Order;

	/// <summary>Whether the seat is currently sitting out.</summary>
	public bool SatOut(int seat) => _satOut[seat];

	private int ChairOf(int seat) => _draw!.Order[seat];
	private int SeatOf(int chair) => _draw!.SeatOf(chair);
	private void Tell(int seat, string line) => _cord.Tell(ChairOf(seat), line);

	/// <summary>The game in play. Null until <see cref="Play"/> has dealt one.</summary>
	public KhabisGame? Game { get; private set; }

	/// <summary>How long a chair has to decide — init.</summary>
	public TimeSpan TurnClock { get; init; } = TimeSpan.FromSeconds(25);

	/// <summary>How long a seat that owes tak has to say it — init.</summary>
	public TimeSpan TakClock { get; init; } = TimeSpan.FromSeconds(3);

	/// <summary>
	/// How long the host waits before the cover takes a seat's move — init.
	/// </summary>
	public TimeSpan CoverPause { get; init; } = TimeSpan.FromSeconds(1.2);

	/// <summary>
	/// How long the room rests between hands — init.
	/// </summary>
	public TimeSpan HandPause { get; init; } = TimeSpan.FromSeconds(7);

	/// <summary>
	/// After how many timed-out turns in a row a seat is sat out — init. Zero or less never sits a seat out.
	/// </summary>
	/// <remarks>
	/// A seat that moves on its own, or asks to sit in, gets its seat back.
	/// </remarks>
	public int SitOutAfter { get; init; } = 2;

	/// <summary>
	/// How long a sat-out seat gets for its turn before the cover plays — init.
	/// </summary>
	/// <remarks>
	/// Used only when shorter than <see cref="TurnClock"/>. A seat that asks to sit in during its
	/// own turn gets the full <see cref="TurnClock"/> for that turn.
	/// </remarks>
	public TimeSpan SitOutClock { get; init; } = TimeSpan.FromSeconds(2);

	/// <summary>
	/// How long the host listens at most between looks at whether a chair came back or left — init.
	/// </summary>
	public TimeSpan BackEar { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>The sealed numbers of each finished hand, in order.</summary>
	public List<string[]> Numbers { get; } = new();

	/// <summary>Draw the seats, then play the game hand by hand until somebody wins.</summary>
	/// <remarks>
	/// Before each hand every player's number is sealed and its fingerprint announced; the deal is
	/// seeded from those numbers, and they are opened when the hand is over.
	///
	/// <c>stop</c> ends the turn loop and every wait in it.
	/// </remarks>
	public async Task<int> Play(CancellationToken stop = default)
	{
		for (var seat = 0; seat < Rules.Players; seat++) _cord.Tell(seat, KhabisLines.Chair(seat));
		_cord.TellAll(KhabisLines.Game(Rules));
		_draw = KhabisDraw.Open(Rules.Players, new SystemDice(), 0);
		_cord.TellAll(KhabisLines.Draw(_draw));
		_cord.TellAll(KhabisLines.Order(_draw));
		for (var seat = 0; seat < Rules.Players; seat++) Tell(seat, KhabisLines.Seat(seat));
		_cord.TellAll(KhabisLines.Names(Enumerable.Range(0, Rules.Players).Select(seat => _names[ChairOf(seat)])));
		// Only rooms that are not everybody's are announced.
		var dress = Dress;
		if (dress != null)
			for (var seat = 0; seat < Rules.Players; seat++)
				if (ChairOf(seat) < dress.Count && !dress[ChairOf(seat)].IsEverybodys)
					_cord.TellAll(KhabisLines.Dress(seat, dress[ChairOf(seat)]));
		var faces = Faces;
		if (faces != null)
			for (var seat = 0; seat < Rules.Players; seat++)
				if (ChairOf(seat) < faces.Count && KhabisLines.IsFaceName(faces[ChairOf(seat)]))
					_cord.TellAll(KhabisLines.Face(seat, faces[ChairOf(seat)]));
		// Each hand is dealt from the seed the sealed numbers decide.
		var hand = 1;
		var numbers = Seal(hand);
		Game = new KhabisGame(Rules, _random, Rules.Players - 1);
		// Seal runs before the game is built so that the first deal already draws from the sealed
		// seed.
		Dealt(hand);

		while (true)
		{
			stop.ThrowIfCancellationRequested();
			var game = Game;
			var turn = game.Turn;
			// Bumped before Ask, so every gesture heard during this turn, and in any tak window
			// after it, counts against this turn's number.
			_turns++;
			var move = await Ask(turn, stop);
			// The move was checked against Legal, or else chosen by the cover, before it reaches
			// the game.
			var moved = game.Play(turn, move);
			Told(turn, moved);

			// The tak window opens only after the move is told, so the room sees the play before
			// the clock for the call-out starts.
			if (moved.OwesTak)
				await TakWindow(turn, stop);

			var handOver = moved.HandOver;
			if (handOver is not null)
			{
				_cord.TellAll(KhabisLines.Over(handOver));
				// The numbers are opened only when the hand ends, after play could no longer
				// depend on them.
				_cord.TellAll(KhabisLines.Open(handOver.Number, numbers));
				Numbers.Add(numbers);
				if (game.Winner is { } winner)
				{
					_cord.TellAll(KhabisLines.End(winner, Enumerable.Range(0, Rules.Players).Select(game.Wins)));
					return winner;
				}
				// Waiting uses the stop token, so cancelling during the rest between hands also
				// ends the game.
				if (HandPause > TimeSpan.Zero) await Task.Delay(HandPause, stop);
				hand++;
				// Sealing comes before NextHand so that the new deal draws from the freshly sealed
				// seed.
				numbers = Seal(hand);
				game.NextHand();
				Dealt(hand);
			}
		}
	}

	private void Told(int seat, Moved moved)
	{
		switch (moved.Move.Kind)
		{
			case MoveKind.Play:
				_cord.TellAll(KhabisLines.Play(seat, moved.Move.Card.Value, moved.Move.Names));
				break;
			case MoveKind.Draw:
				_cord.TellAll(KhabisLines.Drew(seat, moved.Drawn.Count, moved.Reshuffled, moved.Passed));
				Tell(seat, KhabisLines.Got(moved.Drawn));
				break;
			case MoveKind.Pass:
				_cord.TellAll(KhabisLines.Pass(seat));
				break;
		}
		if (moved.Fined is { } fined) Fined(fined);
	}

	private void Fined(TakMissed fine)
	{
		_cord.TellAll(KhabisLines.Fine(fine.Seat, fine.Drawn.Count, fine.Reshuffled));
		Tell(fine.Seat, KhabisLines.Got(fine.Drawn));
	}

	/// <summary>Draw a number per player, announce their fingerprints, and seed the deal from them.</summary>
	private string[] Seal(int hand)
	{
		// One number per player, drawn fresh each hand; only their fingerprints go out until the
		// hand is over.
		var numbers = Enumerable.Range(0, Rules.Players).Select(_ => Ritual.NewNumber()).ToArray();
		_cord.TellAll(KhabisLines.Seal(hand, numbers.Select(Ritual.Fingerprint)));
		// The hand is dealt on whatever the numbers say, and on nothing else.
		_random.Use(new SeededRandom(Ritual.Seed(numbers)));
		return numbers;
	}

	/// <summary>Tell the room what was dealt, now <see cref="Game"/> is in a new hand.</summary>
	private void Dealt(int hand)
	{
		var game = Game!;
		_cord.TellAll(KhabisLines.Deal(hand, game.Dealer, game.Top.Card));
		if (game.Returned.Count > 0) _cord.TellAll(KhabisLines.Returned(game.Returned));
		for (var at = 0; at < Rules.Players; at++) Tell(at, KhabisLines.Hand(game.Hand(at)));
	}

	/// <summary>
	/// A sat-out seat gets the shorter of the two clocks, so a SitOutClock longer than TurnClock is
	/// never used.
	/// </summary>
	private TimeSpan ClockOf(int seat) =>
		_satOut[seat] && SitOutClock < TurnClock ? SitOutClock : TurnClock;

	private async Task<Move> Ask(int seat, CancellationToken stop)
	{
		var game = Game!;
		var heard = default(KhabisSaid);
		var clock = ClockOf(seat);
		// The announced seconds are rounded, so 2.5 s shows as 2 (rounding to even) while the real
		// deadline stays exact.
		_cord.TellAll(KhabisLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
		var until = DateTime.UtcNow + clock;
		var gone = false;

		while (true)
		{
			// Reconnects are checked on every pass, and the wait is capped at BackEar so that a
			// returning or leaving chair is noticed within about that long.
			TakeBack(); // bring any reconnected chair up to date
			if (IsGone(seat))
			{
				gone = true;
				break; // nobody to wait on — the turn goes straight to the cover
			}
			var left = until - DateTime.UtcNow;
			if (left <= TimeSpan.Zero) break;
			// Each wait lasts no longer than the time left, so the deadline is never overshot by
			// more than one call to Hear.
			var said = await _cord.Hear(left < BackEar ? left : BackEar);
			stop.ThrowIfCancellationRequested();
			if (said is not { } word) continue; // nothing came — look at the chairs again and keep going

			// Lines from every chair arrive here, so presses, gestures and sit-in requests from
			// other seats are handled during this seat's turn too.
			var from = SeatOf(word.Chair);
			if (Gesture(from, word.Line)) continue; // a gesture is not a move — the seat keeps the same clock
			var line = word.Line;
			if (line == "ktak")
			{
				Pressed(from);
				continue;
			}
			if (line == "ksitin")
			{
				// A seat asking to sit in during its own turn gets the full turn clock; for any
				// other seat the current turn's clock stays as it was.
				if (SitIn(from) && from == seat)
				{
					clock = TurnClock;
					until = DateTime.UtcNow + clock;
					_cord.TellAll(KhabisLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
				}
				continue;
			}
			if (from != seat || !KhabisLines.IsMove(line, out var move)) continue; // somebody else's move, or not a move at all
			// An illegal move does not stop the clock; the seat keeps the time it had left.
			if (game.Legal(seat).Contains(move))
			{
				InTime(seat);
				return move;
			}
			Tell(seat, KhabisLines.No("not a move on this pile"));
			heard = default;
		}

		// The clock ran out, or the seat is gone.
		if (!gone) RanOut(seat);
		if (CoverPause > TimeSpan.Zero) await Task.Delay(CoverPause, stop);
		var view = game.ViewFor(seat);
		// With two cards left the cover may say tak before it plays.
		if (view.Hand.Count == 2 && _cover.SaysTak(view) && game.SayTak(seat))
			_cord.TellAll(KhabisLines.Tak(seat));
		// The view is taken again because saying tak may have changed the game's state.
		return _cover.Choose(game.ViewFor(seat));
	}

	/// <summary>Handle a tak press from a seat: announce a saying, or a false press and the cards it drew.</summary>
	private void Pressed(int seat)
	{
		var pressed = Game!.PressTak(seat);
		if (pressed.Saying)
			_cord.TellAll(KhabisLines.Tak(seat));
		else if (pressed.False)
		{
			_cord.TellAll(KhabisLines.False(seat, pressed.Drawn.Count, pressed.Reshuffled));
			Tell(seat, KhabisLines.Got(pressed.Drawn));
		}
	}

	/// <summary>
	/// Give a seat that owes tak <see cref="TakClock"/> to say it once its move is done. If it does
	/// not, <see cref="KhabisGame.MissTak"/> fines it.
	/// </summary>
	private async Task TakWindow(int seat, CancellationToken stop)
	{
		var heard = default(KhabisSaid);
		var game = Game!;
		_cord.TellAll(KhabisLines.Owes(seat, (int)Math.Round(TakClock.TotalSeconds)));
		// A sat-out or gone seat has the cover decide whether to say tak; if it does not, the
		// clock runs as usual.
		if ((_satOut[seat] || IsGone(seat)) && _cover.SaysTak(game.ViewFor(seat)) && game.SayTak(seat))
		{
			_cord.TellAll(KhabisLines.Tak(seat));
			return;
		}
		var until = DateTime.UtcNow + TakClock;
		// The loop ends early as soon as the seat is no longer owing, so a tak said in time closes
		// the window.
		while (game.OwesTak.Contains(seat))
		{
			var left = until - DateTime.UtcNow;
			if (left <= TimeSpan.Zero) break;
			var said = await _cord.Hear(left < BackEar ? left : BackEar);
			stop.ThrowIfCancellationRequested();
			if (said is not { } word) continue;
			var from = SeatOf(word.Chair);
			if (Gesture(from, word.Line)) continue;
			if (word.Line == "ktak") Pressed(from);
			heard = default;
		}
		// MissTak is always called once the loop ends; it yields a fine only when the seat still
		// owes.
		if (game.MissTak(seat) is { } fine) Fined(fine);
	}

	/// <summary>Reset a seat's run of timeouts after a move in time, and sit it back in.</summary>
	private void InTime(int seat)
	{
		_ranOut[seat] = 0;
		SitIn(seat, true);
	}

	/// <summary>Count a timed-out turn, and sit the seat out once the run reaches <see cref="SitOutAfter"/>.</summary>
	private void RanOut(int seat)
	{
		if (SitOutAfter <= 0 || _satOut[seat]) return;
		// With SitOutAfter 2, a first timeout leaves the count at 1 and a second in a row sits the
		// seat out.
		if (++_ranOut[seat] < SitOutAfter) return;
		_satOut[seat] = true;
		_cord.TellAll(KhabisLines.SatOut(seat));
	}

	/// <summary>Sit a seat back in. False if it was not sitting out.</summary>
	private bool SitIn(int seat, bool played = false)
	{
		// Seat numbers come from the cord, so they are range-checked here before the arrays are
		// read.
		if (seat < 0 || seat >= _satOut.Length || !_satOut[seat]) return false;
		_satOut[seat] = false;
		// A seat that played starts a fresh run; one that only asked to sit in is one
		// timeout away from sitting out again.
		_ranOut[seat] = played ? 0 : Math.Max(0, SitOutAfter - 1);
		_cord.TellAll(KhabisLines.SatIn(seat));
		return true;
	}

	/// <summary>
	/// Pass on a gesture a seat made — a card it said, or a throw at another seat — at most
	/// <see cref="GesturesPerTurn"/> times per turn.
	/// </summary>
	/// <remarks>True when the line was a gesture, so the caller reads the line as anything else
	/// only when it was not one.</remarks>
	private bool Gesture(int seat, string line)
	{
		string sound;
		// A throw at a valid other seat is passed on; any other throw is still taken as a gesture,
		// so it is never read as a move.
		if (KhabisLines.IsThrow(line, out var throwAt, out var throwCard) && throwAt >= 0 && throwAt < Rules.Players && throwAt != seat)
			sound = KhabisLines.Threw(seat, throwAt, throwCard);
		else if (KhabisLines.IsSay(line, out var sayCard))
			sound = KhabisLines.Said(seat, sayCard);
		else if (KhabisLines.IsThrow(line, out _, out _))
			return true; // a throw at a seat out of range, or at themselves — nothing happens
		else
			return false;
		var key = (seat, _turns);
		var said = _gestures.GetValueOrDefault(key);
		// Lines past the limit still return true, so the caller drops them rather than reading
		// them as moves.
		if (said >= GesturesPerTurn) return true; // enough said already this turn
		_gestures[key] = said + 1;
		_cord.TellAll(sound);
		return true;
	}

	/// <summary>Whether a seat's chair is gone; the room is told once.</summary>
	private bool IsGone(int seat)
	{
		if (!_cord.Gone(ChairOf(seat))) return false;
		// HashSet.Add is false if the seat is already in the set, so the room hears of each
		// absence once until TakeBack clears it.
		if (_toldGone.Add(seat)) _cord.TellAll(KhabisLines.Gone(seat));
		return true;
	}

	/// <summary>Send each reconnected chair its chair, seat and hand again, and tell the room it is back.</summary>
	private void TakeBack()
	{
		for (var chair = 0; chair < Rules.Players; chair++)
		{
			var current = _cord.Returns(chair);
			// The cord's count only changes on a reconnect, so an unchanged count means nothing
			// needs sending again.
			if (current == _returns[chair]) continue;
			_returns[chair] = current;
			var seat = SeatOf(chair);
			_cord.Tell(chair, KhabisLines.Chair(chair));
			_cord.Tell(chair, KhabisLines.Seat(seat));
			_cord.Tell(chair, KhabisLines.Hand(Game!.Hand(seat)));
			// Clearing the entry lets a later disconnect be announced again.
			_toldGone.Remove(seat);
			_cord.TellAll(KhabisLines.Back(seat));
		}
	}
}

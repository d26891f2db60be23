using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Bots;

namespace Quamevel.Pasur.Net;

/// <summary>A line heard from a seat: the seat and what it said</summary>
public readonly record struct PasurSaid(int Seat, string Line);

/// <summary>What a seat shows at the table: throne, back, deck, table and smoke, each with an optional number</summary>
public readonly record struct PasurDress(
    string Throne, string Back, int? BackNo, string Deck, string Table, int? Smoke,
    int? ThroneNo = null, int? TableNo = null) {
    /// <summary>The default dress, which is not announced</summary>
    public static readonly PasurDress Everybodys = new(string.Empty, string.Empty, null,
        string.Empty, string.Empty, null);
    /// <summary>
    /// Record equality compares every field, so any non-empty field or any number makes the dress
    /// worth announcing.
    /// </summary>
    public bool IsEverybodys => this == Everybodys;
}

/// <summary>
/// The host of a pasur match: drives <seealso cref="PasurGame"/>, tells every seat
/// what comes of it, sends each seat only its own hand, and asks the seat whose turn it is
/// for a move. A seat that doesn't answer in time gets its cover's move, and after enough
/// timeouts sits out on a shorter clock until it comes back. The numbers each round was
/// dealt under are sealed before the round and opened after it (<see cref="Numbers"/>).
/// </summary>
public sealed class PasurHost
{
    private readonly IPasurCord _cord;
    private readonly IReadOnlyList<string> _names;
    /// <summary>What plays for a seat that doesn't</summary>
    private readonly IPasurBrain _cover;
    /// <summary>The return count last seen for each seat</summary>
    private readonly int[] _returns;
    /// <summary>Turns each seat has run out of time on in a row</summary>
    private readonly int[] _ranOut;
    /// <summary>Seats that are sitting out</summary>
    private readonly bool[] _satOut;
    /// <summary>Seats every seat has been told are gone, until they come back</summary>
    private readonly bool[] _toldGone;
    /// <summary>Gestures one seat may make per turn.</summary>
    public const int GesturesPerTurn = 3;
    /// <summary>Turns taken so far in this match</summary>
    private int _turns;
    /// <summary>The game's random source, reseeded from the sealed numbers each round</summary>
    private readonly AgreedRandom _random = new AgreedRandom(new SeededRandom(1));

    public TimeSpan TurnClock { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan CoverPause { get; init; } = TimeSpan.FromSeconds(1.2);
    public TimeSpan RoundPause { get; init; } = TimeSpan.FromSeconds(8);
    public int SitOutAfter { get; init; } = 2;
    public TimeSpan SitOutClock { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan BackEar { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>The numbers each round was played under, in order, in the clear.</summary>
    public List<string[]> Numbers { get; } = new();
    /// <summary>Gestures made per seat and turn</summary>
    private readonly Dictionary<(int, int), int> _gestures = new();

    public PasurHost(PasurRules rules, IPasurCord cord, IReadOnlyList<string> names, IPasurBrain cover)
    {
        rules.Validate();
        if (names.Count != rules.Players) throw new PasurRuleException($"{names.Count} names for {rules.Players} chairs");
        Rules = rules; _cord = cord; _names = names; _cover = cover;
        _returns = new int[rules.Players]; _ranOut = new int[rules.Players]; _satOut = new bool[rules.Players];
        _toldGone = new bool[rules.Players];
    }
    public PasurRules Rules { get; }
    public IReadOnlyList<IReadOnlyList<string>> Worn { get; init; }
    public IReadOnlyList<PasurDress> Dress { get; init; }
    public IReadOnlyList<string> Faces { get; init; }
    /// <summary>Whether a seat is sitting out right now.</summary>
    public bool SatOut(int seat) => _satOut[seat];

    public PasurGame Game { get; private set; }

    public async Task<int> Play(CancellationToken stop = default)
    {
        var draw = PasurDraw.Open(Rules, new SystemDice());
        int dealer = draw.Dealer(Rules);
        _cord.TellAll(PasurLines.Game(Rules, dealer));
        _cord.TellAll(PasurLines.Draw(draw));
        _cord.TellAll(PasurLines.Names(_names));
        // Entries beyond the number of seats are ignored.
        if (Worn is { } worn) for (int n = 0; n < Math.Min(worn.Count, Rules.Players); n++)
            if (worn[n].Count > 0) _cord.TellAll(PasurLines.Worn(n, worn[n]));
        if (Dress is { } dress) for (int n = 0; n < Math.Min(dress.Count, Rules.Players); n++)
            if (!dress[n].IsEverybodys) _cord.TellAll(PasurLines.Dress(n, dress[n]));
        if (Faces is { } faces) for (int n = 0; n < Math.Min(faces.Count, Rules.Players); n++)
            if (PasurLines.IsFaceName(faces[n])) _cord.TellAll(PasurLines.Face(n, faces[n]));
        for (int n = 0; n < Rules.Players; n++) _cord.Tell(n, PasurLines.Seat(n));

        int round = 1;
        // The round is sealed before the game is built, so the round's cards are drawn from the
        // sealed numbers.
        var numbers = Seal(round);
        Game = new PasurGame(Rules, _random, dealer);
        Dealt(round);

        while (true)
        {
            stop.ThrowIfCancellationRequested();
            var game = Game;
            int seat = game.Turn;
            _turns++;
            var move = await Ask(seat, stop);
            var played = game.Play(seat, move);
            _cord.TellAll(PasurLines.Play(seat, move));
            // A new deal during the round changes every hand, so all hands are sent again.
            if (played.NewDeal) Hands();
            if (played.RoundOver is { } over)
            {
                _cord.TellAll(PasurLines.Round(over.Number, game.Score(0), game.Score(1)));
                // The round's numbers are opened once the round is over.
                _cord.TellAll(PasurLines.Open(over.Number, numbers));
                Numbers.Add(numbers);
                if (game.Winner is { } victor) { _cord.TellAll(PasurLines.Over(victor, game.Score(0), game.Score(1))); return victor; }
                if (RoundPause > TimeSpan.Zero) await Task.Delay(RoundPause, stop);
                // Sealing comes before NextRound for the same reason: the next deal has to use the
                // freshly sealed seed.
                numbers = Seal(++round);
                game.NextRound();
                Dealt(round);
            }
        }
    }

    /// <summary>Draws one number per seat, announces their fingerprints, and seeds the game with them.</summary>
    private string[] Seal(int round)
    {
        // Each seat gets one number. Only their fingerprints are announced until the round is
        // over.
        var numbers = Enumerable.Range(0, Rules.Players).Select(_ => Ritual.NewNumber()).ToArray();
        _cord.TellAll(PasurLines.Seal(round, numbers.Select(Ritual.Fingerprint)));
        _random.Use(new SeededRandom(Ritual.Seed(numbers)));
        return numbers;
    }

    private void Dealt(int round)
    {
        var game = Game;
        _cord.TellAll(PasurLines.Deal(round, game.Dealer, game.OpeningFloor));
        if (game.Returned.Count > 0) _cord.TellAll(PasurLines.Jacks(game.Returned));
        Hands();
    }

    /// <summary>Tells every seat its own hand.</summary>
    private void Hands()
    {
        for (int n = 0; n < Rules.Players; n++) _cord.Tell(n, PasurLines.Hand(Game.Hand(n)));
    }

    /// <summary>The seat's clock this turn; a sat-out seat gets the shorter one.</summary>
    private TimeSpan ClockOf(int seat) => _satOut[seat] && SitOutClock < TurnClock ? SitOutClock : TurnClock;

    /// <summary>Waits for the seat's move; on timeout or when the seat is gone, the cover plays for it.</summary>
    private async Task<Move> Ask(int seat, CancellationToken stop)
    {
        var game = Game;
        var clock = ClockOf(seat);
        // The announced clock is in whole seconds, so 1.2 s is shown as 1.
        _cord.TellAll(PasurLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
        var until = DateTime.UtcNow + clock;
        bool gone = false;
        while (true)
        {
            TakeBack();
            if (_cord.Gone(seat))
            {
                if (!_toldGone[seat]) { _toldGone[seat] = true; _cord.TellAll(PasurLines.Gone(seat)); }
                gone = true; break;
            }
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) break;
            // Waits are cut to at most BackEar, so returns and departures are checked at least
            // that often even while nothing is heard.
            var slice = left < BackEar ? left : BackEar;
            var heard = await _cord.Hear(slice);
            stop.ThrowIfCancellationRequested();
            if (heard is not { } said) continue;
            if (Gesture(said)) continue;
            switch (said.Line)
            {
                case "psitin":
                    // Any seat may ask to sit back in at any time. Only the seat whose turn it is
                    // gets a fresh full clock, and the turn is announced again with it.
                    if (SitIn(said.Seat) && said.Seat == seat)
                    {
                        clock = TurnClock; until = DateTime.UtcNow + clock;
                        _cord.TellAll(PasurLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
                    }
                    break;
                case var line when said.Seat == seat && PasurLines.IsTake(line, out var move):
                    // Only a move that is legal on the current floor is accepted. Anything else
                    // leaves the clock running.
                    if (game.Legal(seat).Contains(move)) { InTime(seat); return move; }
                    _cord.Tell(seat, PasurLines.No("not a move on this floor"));
                    break;
            }
        }
        // A seat that has gone is not counted as having run out of time. Only a seat that stayed
        // silent moves toward sitting out.
        if (!gone) RanOut(seat);
        if (CoverPause > TimeSpan.Zero) await Task.Delay(CoverPause, stop);
        return _cover.Choose(game.ViewFor(seat));
    }

    private void InTime(int seat) { _ranOut[seat] = 0; SitIn(seat, played: true); }
    /// <summary>Counts a timeout; enough in a row and the seat sits out.</summary>
    private void RanOut(int seat)
    {
        // A SitOutAfter of zero or less means no seat ever sits out. A seat already sitting out
        // isn't counted any further.
        if (SitOutAfter <= 0 || _satOut[seat]) return;
        if (++_ranOut[seat] < SitOutAfter) return;
        _satOut[seat] = true;
        _cord.TellAll(PasurLines.SatOut(seat));
    }

    /// <summary>Brings a sat-out seat back in.</summary>
    private bool SitIn(int seat, bool played = false)
    {
        if (seat < 0 || seat >= _satOut.Length || !_satOut[seat]) return false;
        // Coming back by asking leaves the seat one timeout short of sitting out again. With
        // SitOutAfter at 2 the count becomes 1, so the next timeout sits it out at once. Playing a
        // move in time clears the count to 0.
        _satOut[seat] = false; _ranOut[seat] = played ? 0 : Math.Max(0, SitOutAfter - 1);
        _cord.TellAll(PasurLines.SatIn(seat));
        return true;
    }

    /// <summary>Announces a throw or a say, up to the limit per seat and turn.</summary>
    private bool Gesture(PasurSaid said)
    {
        string announce;
        if (PasurLines.IsThrow(said.Line, out var kind)) announce = PasurLines.Threw(said.Seat, kind);
        else if (PasurLines.IsSay(said.Line, out var word)) announce = PasurLines.Said(said.Seat, word);
        else return false;
        // The count is keyed by seat and turn, so each seat gets a fresh allowance of gestures on
        // every turn, including turns that are not its own.
        var key = (said.Seat, _turns);
        var used = _gestures.GetValueOrDefault(key);
        // A gesture over the limit is still reported as handled, so it is dropped quietly rather
        // than read as a move.
        if (used >= GesturesPerTurn) return true;
        _gestures[key] = used + 1;
        _cord.TellAll(announce);
        return true;
    }

    /// <summary>Resends seat and hand to each seat that has come back.</summary>
    private void TakeBack()
    {
        for (int n = 0; n < Rules.Players; n++)
        {
            int back = _cord.Returns(n);
            // Returns acts as a counter that changes whenever a seat reconnects. Any change
            // resends that seat its seat and its hand.
            if (back != _returns[n])
            {
                _returns[n] = back; _toldGone[n] = false;
                _cord.Tell(n, PasurLines.Seat(n)); _cord.Tell(n, PasurLines.Hand(Game.Hand(n)));
                _cord.TellAll(PasurLines.Back(n));
            }
        }
    }

}

/// <summary>Cryptographic randomness for the draw.</summary>
internal sealed class SystemDice : IRandomSource
{
    /// <summary>
    /// GetInt32 throws when maxExclusive is zero or less.
    /// </summary>
    public int Next(int maxExclusive) => RandomNumberGenerator.GetInt32(maxExclusive);
}

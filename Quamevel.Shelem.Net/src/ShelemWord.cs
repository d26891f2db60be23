using System.Diagnostics;
using Quamevel.Cards;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

/// <summary>One sentence spoken at the table, with the chair that said it.</summary>
public readonly record struct ShelemSaid(int Chair, string Line);

/// <summary>Hosts one game between four chairs. It draws the seats, deals, and asks each seat for
/// its move on a clock. A bot plays for a seat that is gone or has run out of time, and gestures
/// are passed on to the table within their bounds.</summary>
public sealed partial class ShelemHost
{
    private readonly IShelemCord _cord;
    private readonly IReadOnlyList<string> _names;
    private readonly IShelemBrain _cover;
    private int _deal;
    private int _turns;

    /// <summary>The most gestures a seat may have passed on in one turn.</summary>
    public const int GesturesPerTurn = 3;

    public ShelemHost(ShelemRules rules, IShelemCord cord, IReadOnlyList<string> names, IShelemBrain cover)
    {
        rules.Validate();
        // Names are indexed by chair, so exactly four are needed.
        if (names.Count != 4) throw new ShelemRuleException($"{names.Count} names");
        Rules = rules;
        _cord = cord;
        _names = names;
        _cover = cover;
    }

    public ShelemRules Rules { get; }

    /// <summary>Whether the seats are drawn for the dealer rather than openly.</summary>
    public bool PairsStand { get; init; }

    /// <summary>What each chair is sitting to play (<see cref="ShelemDress"/>), keyed by the chair,
    /// announced at the start of the game.</summary>
    public IReadOnlyList<ShelemDress> Dress { get; init; }

    /// <summary>A chair&apos;s face, keyed by the chair, announced at the start of the game.</summary>
    public IReadOnlyList<string> Faces { get; init; }

    /// <summary>The charms a chair wears, keyed by the chair, announced at the start of the
    /// game.</summary>
    public IReadOnlyList<IReadOnlyList<string>> Worn {
        get;
        init;
    }

    public ShelemGame Game { get; private set; }

    /// <summary>The chairs, in the seats they drew.</summary>
    public IReadOnlyList<int> Order => _draw.Order;
    /// <summary>
    /// This seed is replaced by every Seal before any deal draws from it.
    /// </summary>
    private readonly AgreedRandom _random = new(new SeededRandom(1));

    /// <summary>The draw of the seats (null until the draw).</summary>
    private ShelemDrawing _draw = null;

    /// <summary>The last count of returns seen from each chair.</summary>
    private readonly int[] _returns = new int[4];

    /// <summary>The seats already announced as gone, so each is told of once.</summary>
    private readonly HashSet<int> _toldGone = [];

    /// <summary>How many gestures have been passed on, by the seat that made them and the
    /// turn.</summary>
    private readonly Dictionary<(int Seat, int Turn), int> _gestures = [];

    /// <summary>The time a move is given in each phase.</summary>
    public TimeSpan BidClock { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan LayClock { get; init; } = TimeSpan.FromSeconds(45);
    public TimeSpan PlayClock { get; init; } = TimeSpan.FromSeconds(25);

    /// <summary>How long the table waits before the cover makes a move for a seat that is gone
    /// or has run out of time. Zero, it is gone.</summary>
    public TimeSpan CoverPause { get; init; } = TimeSpan.FromSeconds(1.2);

    /// <summary>How long the table reads the round score before the next deal. Zero, it is
    /// gone.</summary>
    public TimeSpan RoundPause { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>How long the table waits after a deal. Zero, it is gone.</summary>
    public TimeSpan DealPause { get; init; } = TimeSpan.Zero;

    /// <summary>How long the table waits after a trick is taken. Zero, it is gone.</summary>
    public TimeSpan TrickPause { get; init; } = TimeSpan.Zero;

    /// <summary>How long the table waits after the draw, on top of the first deal&apos;s pause.
    /// Zero, it is gone.</summary>
    public TimeSpan DrawPause { get; init; } = TimeSpan.Zero;

    public TimeSpan EarlyTurned { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan RunNextLed { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>The most squares a seat may have passed on in one spell.</summary>
    public int SquaresPerSpell {
        get;
        init;
    } = 3;

    /// <summary>How many lapses in a row sit a seat out. Zero never does.</summary>
    public int SitOutAfter {
        get;
        init;
    } = 2;

    /// <summary>The clock a seat sitting out is given, where it is shorter than the
    /// phase&apos;s.</summary>
    public TimeSpan SitOutClock {
        get;
        init;
    } = TimeSpan.FromSeconds(2);

    /// <summary>The longest single wait for a line, so that returning chairs are noticed while a
    /// seat is thinking.</summary>
    public TimeSpan BackEar {
        get;
        init;
    } = TimeSpan.FromSeconds(1);

    /// <summary>The numbers of every finished deal of the match, in order, so the match can be
    /// replayed.</summary>
    public List<string[]> Numbers { get; } = [];

    /// <summary>The most lifts a seat may have passed on in one spell.</summary>
    public int LiftsPerSpell {
        get;
        init;
    } = 12;

    /// <summary>The most piles and pile turns a seat may have passed on in one spell.</summary>
    public int PilesPerSpell {
        get;
        init;
    } = 12;

    /// <summary>The most shoves a seat may have passed on in one spell.</summary>
    public int ShovesPerSpell {
        get;
        init;
    } = 100;

    /// <summary>The length of a spell, for all of the <c>*PerSpell</c> bounds.</summary>
    public TimeSpan ChatterSpell {
        get;
        init;
    } = TimeSpan.FromSeconds(5);

    /// <summary>The clock the rate bounds are measured on.</summary>
    private readonly Stopwatch _chatterClock = Stopwatch.StartNew();

    /// <summary>When each seat&apos;s last lifts, piles, shoves and squares were passed
    /// on.</summary>
    private readonly Queue<TimeSpan>[] _liftedLately = [
            new(), new(), new(), new(),
        ];
    private readonly Queue<TimeSpan>[] _piledLately = [
            new(), new(), new(), new(),
        ];
    private readonly Queue<TimeSpan>[] _shovedLately = [
            new(), new(), new(), new(),
        ];
    private readonly Queue<TimeSpan>[] _squaredLately = [
            new(), new(), new(), new(),
        ];

    /// <summary>Whether a seat sits out now.</summary>
    public bool SatOut(int seat) => _satOut[seat];

    /// <summary>The seats sitting out now.</summary>
    private readonly bool[] _satOut = new bool[4];

    /// <summary>How many of a seat&apos;s moves in a row have lapsed; a move made in time counts
    /// back to zero (see <see cref="InTime"/>).</summary>
    private readonly int[] _ranOut = new int[4];

    /// <summary>The chair sitting in a seat now.</summary>
    private int ChairOf(int seat) => _draw.Order[seat];

    /// <summary>The seat the chair sits in now.</summary>
    private int SeatOf(int chair) => _draw.SeatOf(chair);

    /// <summary>Says a line to the chair in a seat.</summary>
    private void Tell(int seat, string line) => _cord.Tell(ChairOf(seat), line);

    public async Task<int> Play(CancellationToken stop = default)
    {
        var winner = 0;
        // Each chair learns its own number before the seats are drawn.
        for (var chair = 0; chair < 4; chair++) _cord.Tell(chair, ShelemLines.Chair(chair));
        _cord.TellAll(ShelemLines.Game(Rules));
        if (Rules.EarlyPlay) _cord.TellAll(ShelemLines.EarlyRule(Rules.EarlyCooldown));
        var dice = new SystemDice();
        _draw = PairsStand
            ? ShelemDraw.ForDealer(dice, dice.Next(4))
            : ShelemDraw.Open(dice, dice.Next(4));
        _cord.TellAll(ShelemLines.Draw(_draw));
        _cord.TellAll(ShelemLines.Order(_draw.Order));
        for (var seat = 0; seat < 4; seat++) Tell(seat, ShelemLines.Seat(seat));
        _cord.TellAll(ShelemLines.Names(Enumerable.Range(0, 4).Select(seat => _names[ChairOf(seat)])));
        // Lists shorter than four are allowed; a chair past the end gets no announcement.
        if (Dress is { } dress)
            for (var seat = 0; seat < 4; seat++)
                if (ChairOf(seat) < dress.Count && !dress[ChairOf(seat)].IsEverybodys)
                    _cord.TellAll(ShelemLines.Dress(seat, dress[ChairOf(seat)]));
        if (Faces is { } faces)
            for (var seat = 0; seat < 4; seat++)
                if (ChairOf(seat) < faces.Count && ShelemLines.IsFaceName(faces[ChairOf(seat)]))
                    _cord.TellAll(ShelemLines.Face(seat, faces[ChairOf(seat)]));
        if (Worn is { } worn)
            for (var seat = 0; seat < 4; seat++)
                if (ChairOf(seat) < worn.Count && worn[ChairOf(seat)].Count > 0)
                    _cord.TellAll(ShelemLines.Worn(seat, worn[ChairOf(seat)]));
        // The first seal must come before the game is built, because the game draws from _random.
        // Until then _random holds only its fixed starting seed.
        var numbers = Seal();
        Game = new ShelemGame(Rules, _random, ShelemRules.Before(_draw.SeatOf(_draw.First)));
        Dealt();
        // Only the first deal waits for DrawPause on top of DealPause.
        await Hold(DealPause + DrawPause, stop);
        while (true)
        {
            stop.ThrowIfCancellationRequested();
            var game = Game;
            var seat = game.Turn;
            // Counted before asking, so gestures during this turn fall under the new count.
            _turns++;
            var move = await Ask(seat, stop);
            switch (move.Kind)
            {
                case WordKind.Bid:
                {
                    var bid = game.Bid(seat, move.Amount);
                    _cord.TellAll(ShelemLines.Bid(seat, move.Amount));
                    if (bid.AuctionOver) Won();
                    break;
                }
                // A fourth pass with no bid ends the auction with nobody bidding. The sealed
                // numbers are opened and kept, and fresh ones are sealed before game.Pass, so
                // anything the game draws for the redeal comes from the new seed rather than the
                // one just revealed.
                case WordKind.Pass when game.HighBidder is null && game.Passes == 3:
                    _cord.TellAll(ShelemLines.Pass(seat));
                    _cord.TellAll("shredeal");
                    _cord.TellAll(ShelemLines.Open(_deal, numbers));
                    Numbers.Add(numbers);
                    numbers = Seal();
                    game.Pass(seat);
                    Dealt();
                    await Hold(DealPause, stop);
                    break;
                case WordKind.Pass:
                {
                    var pass = game.Pass(seat);
                    _cord.TellAll(ShelemLines.Pass(seat));
                    if (pass.AuctionOver) Won();
                    break;
                }
                case WordKind.Lay:
                    game.Lay(seat, move.Cards, move.Call);
                    Tell(seat, ShelemLines.LaidDown(move.Cards));
                    _cord.TellAll(ShelemLines.Laid(seat, move.Call));
                    break;
                default:
                {
                    var played = game.Play(seat, move.Card);
                    _cord.TellAll(ShelemLines.Play(seat, move.Card));
                    if (played.RoundOver is { } over)
                    {
                        _cord.TellAll(ShelemLines.Over(over));
                        _cord.TellAll(ShelemLines.Open(_deal, numbers));
                        Numbers.Add(numbers);
                        // When the game has a winner it ends at once, without the round pause or a
                        // new seal.
                        if (game.Winner is { } thesooner)
                        {
                            winner = thesooner;
                            _cord.TellAll(ShelemLines.End(winner, over.Scores));
                            return winner;
                        }
                        // The round pause is skipped when it is zero.
                        if (RoundPause > TimeSpan.Zero) await Task.Delay(RoundPause, stop);
                        // Sealing comes before NextRound for the same reason: the next deal must
                        // be drawn from numbers whose fingerprints the table already holds.
                        numbers = Seal();
                        game.NextRound();
                        Dealt();
                        await Hold(DealPause, stop);
                    }
                    else if (played.TrickTakenBy is not null)
                        await Hold(TrickPause, stop);
                    break;
                }
            }
        }
    }

    private static async Task Hold(TimeSpan pause, CancellationToken stop)
    {
        // Zero or negative pauses are skipped without a delay.
        if (pause > TimeSpan.Zero) await Task.Delay(pause, stop);
    }

    private string[] Seal()
    {
        _deal++;
        // Four fresh numbers per deal. Only their fingerprints are told before the deal, and the
        // numbers themselves are told after it, so the table can check that the deal came from
        // what was committed.
        var s = Enumerable.Range(0, 4).Select(_ => Ritual.NewNumber()).ToArray();
        _cord.TellAll(ShelemLines.Seal(_deal, s.Select(Ritual.Fingerprint)));
        _random.Use(new SeededRandom(Ritual.Seed(s)));
        return s;
    }

    private void Dealt()
    {
        var game = Game;
        _cord.TellAll(ShelemLines.Deal(_deal, game.Dealer, game.RoundNumber));
        for (var seat = 0; seat < 4; seat++)
            Tell(seat, ShelemLines.Hand(game.Hand(seat)));
    }

    private void Won()
    {
        var game = Game;
        var seat = game.Declarer!.Value;
        _cord.TellAll(ShelemLines.Won(seat));
        Tell(seat, ShelemLines.Widow(game.TakenWidow));
    }

    /// <summary>The clock the move in hand is given: the phase&apos;s, or the sit-out clock for a
    /// seat sitting out where that is shorter.</summary>
    private TimeSpan ClockOf(int seat)
    {
        var clock = Game.Phase switch
        {
            Phase.Bidding => BidClock,
            Phase.Laying => LayClock,
            _ => PlayClock,
        };
        // The sit-out clock applies only when it is shorter. With PlayClock of 25 s and
        // SitOutClock of 2 s, a sat-out seat gets 2 s.
        return _satOut[seat] && SitOutClock < clock ? SitOutClock : clock;
    }

    /// <summary>Asks a seat for its move. The turn and its clock are told to the table. In play,
    /// an early card or the next card of a run is played at once. Otherwise lines are heard until
    /// the clock runs out or the seat is gone, and gestures, sit-ins, runs and moves are judged
    /// as they come. A move that does not fit is said back to the seat. When no move comes, the
    /// cover makes one.</summary>
    private async Task<ShelemMove> Ask(int seat, CancellationToken stop)
    {
        var game = Game;
        var clock = ClockOf(seat);
        // The clock is announced in whole seconds, rounded.
        _cord.TellAll(ShelemLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
        // An early card is played before a run's next card. Either one is played without hearing
        // the seat, so it counts neither as in time nor as a lapse.
        if (game.Phase == Phase.Playing && (game.EarlyOf(seat) ?? game.RunNext(seat)) is { } chosen)
        {
            // EarlyOf is asked again only to choose the pause; the card itself was already chosen
            // above.
            await Hold(game.EarlyOf(seat) is not null ? EarlyTurned : RunNextLed, stop);
            return ShelemMove.Play(chosen);
        }
        // The deadline is fixed here, so lines heard that do not count as a move do not lengthen
        // the turn.
        var until = DateTime.UtcNow + clock;
        var gone = false;
        while (true)
        {
            TakeBack();
            if (IsGone(seat))
            {
                gone = true;
                break;
            }
            var left = until - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) break;
            // Waits at most BackEar at a time, so returns and departures are checked at least that
            // often. With 7 s left and BackEar of 1 s, it waits 1 s, then checks again.
            var said = await _cord.Hear(left < BackEar ? left : BackEar);
            stop.ThrowIfCancellationRequested();
            // Nothing was heard within the wait; loop back to check returns, departures and the
            // deadline.
            if (said is not { } heard) continue;
            var from = SeatOf(heard.Chair);
            // Gestures are taken from any seat, even off turn, and are handled before any move is
            // judged.
            if (Gesture(from, heard.Line)) continue;
            if (heard.Line == "shsitin")
            {
                // Only a seat on turn that really was sitting out gets a new clock. It now gets
                // the full phase clock rather than the shorter sit-out one, and the table is told
                // the new turn time.
                if (SitIn(from) && from == seat)
                {
                    clock = ClockOf(seat);
                    until = DateTime.UtcNow + clock;
                    _cord.TellAll(ShelemLines.Turn(seat, (int)Math.Round(clock.TotalSeconds)));
                }
                continue;
            }
            if (from == seat && ShelemLines.IsRun(heard.Line, out var run))
            {
                try { game.LeadRun(seat, run); }
                catch (ShelemRuleException)
                {
                    Tell(seat, ShelemLines.No("that is not a run you may lead"));
                    continue;
                }
                _cord.TellAll(ShelemLines.RunLed(seat, run));
                InTime(seat);
                return ShelemMove.Play(run[0]);
            }
            // Lines from seats not on turn, and lines that are not moves, are dropped without
            // reply.
            if (from != seat || !ShelemLines.IsMove(heard.Line, out var hit)) continue;
            if (Fits(hit, seat))
            {
                InTime(seat);
                return hit;
            }
            Tell(seat, ShelemLines.No("not a move now"));
        }
        // A seat that left is covered but not counted as lapsing; only a seat still present that
        // let the clock run out is counted.
        if (!gone) RanOut(seat);
        // The cover's pause runs after the lapse is counted, whether the seat ran out or left.
        if (CoverPause > TimeSpan.Zero) await Task.Delay(CoverPause, stop);
        return Covered(seat);
    }

    /// <summary>The move the cover makes for a seat.</summary>
    private ShelemMove Covered(int seat)
    {
        var game = Game;
        var view = game.ViewFor(seat);
        switch (game.Phase)
        {
            case Phase.Bidding:
                return _cover.Bids(view) is { } amount ? ShelemMove.Bid(amount) : ShelemMove.Pass;
            case Phase.Laying:
                var laying = _cover.Lays(view);
                return ShelemMove.Lay(laying.Cards, laying.Call);
            default:
                return ShelemMove.Play(_cover.Plays(view));
        }
    }

    /// <summary>Whether a move fits the game for the seat now: a bid or a pass while bidding, the
    /// declarer's laying of the widow, or a card it may play.</summary>
    private bool Fits(ShelemMove move, int seat)
    {
        var game = Game;
        return move.Kind switch
        {
            WordKind.Bid => game.Phase == Phase.Bidding && Rules.IsBid(move.Amount) && move.Amount >= game.NextBid,
            WordKind.Pass => game.Phase == Phase.Bidding,
            WordKind.Lay => game.Phase == Phase.Laying && seat == game.Declarer && move.Cards is { } cards
                && cards.Count == Rules.WidowSize && cards.Distinct().Count() == cards.Count
                && cards.All(game.Hand(seat).Contains) && (move.Call == Call.Hokm || Rules.NoHokmCalls),
            _ => game.Legal(seat).Contains(move.Card),
        };
    }

    /// <summary>A move made in time: the seat&apos;s lapses are cleared and it sits back in.</summary>
    private void InTime(int seat)
    {
        _ranOut[seat] = 0;
        SitIn(seat, true);
    }

    /// <summary>Counts a lapse against a seat; enough of them in a row sit the seat out, which is
    /// told to the table.</summary>
    private void RanOut(int seat)
    {
        // When SitOutAfter is zero or less, no seat is ever sat out. A seat already sitting out
        // gains no further lapses.
        if (SitOutAfter <= 0 || _satOut[seat]) return;
        // With SitOutAfter of 2, the first lapse leaves the count at 1 and returns; the second
        // sits the seat out.
        if (++_ranOut[seat] < SitOutAfter) return;
        _satOut[seat] = true;
        _cord.TellAll(ShelemLines.SatOut(seat));
    }

    /// <summary>Sits a seat back in, told to the table; false if it was not sitting out.</summary>
    private bool SitIn(int seat, bool played = false)
    {
        // The seat comes from a chair that spoke, so it is range checked before indexing.
        if (!(seat >= 0 && seat < _satOut.Length) || !_satOut[seat]) return false;
        _satOut[seat] = false;
        // a move made clears the lapses; a seat only coming back stays one lapse from sitting out
        _ranOut[seat] = played ? 0 : Math.Max(0, SitOutAfter - 1);
        _cord.TellAll(ShelemLines.SatIn(seat));
        return true;
    }

    /// <summary>An early card put down by a seat. The table is told that one is down and the seat
    /// which card. One the game refuses is said back as taken up, unless the seat already has an
    /// early card.</summary>
    private void ComeEarly(int seat, Card card)
    {
        var game = Game;
        if (game is null) return; // no deal yet
        try { game.PlayEarly(seat, card); }
        catch (ShelemRuleException)
        {
            // A refused card is said back as taken up only when the seat holds no early card, so a
            // refusal does not appear to lift one already down.
            if (game.EarlyOf(seat) is null) Tell(seat, ShelemLines.EarlyUp(seat));
            return;
        }
        _cord.TellAll(ShelemLines.EarlyDown(seat));
        Tell(seat, ShelemLines.EarlyMine(seat, card));
        InTime(seat);
    }

    /// <summary>Whether the seat has already been heard <paramref name="most"/> times in the
    /// spell; if not, this time is counted.</summary>
    private bool TooMuch(Queue<TimeSpan> lately, int most)
    {
        var now = _chatterClock.Elapsed;
        while (lately.Count > 0 && now - lately.Peek() >= ChatterSpell) lately.Dequeue();
        if (lately.Count >= most) return true;
        lately.Enqueue(now);
        return false;
    }

    /// <summary>Whether the seat may show piles and shoves: the declarer on its own side, or the
    /// seat after the declarer on the other.</summary>
    private bool Keeps(int seat)
    {
        var game = Game;
        // Only once a declarer is known and play has begun or ended. On the declarer's side, only
        // the declarer keeps; on the other side, only the seat after the declarer does.
        return game is { Phase: Phase.Playing or Phase.RoundOver, Declarer: int person }
            && seat == (ShelemRules.TeamOf(seat) == ShelemRules.TeamOf(person) ? person : ShelemRules.Next(person));
    }

    /// <summary>Says a line to every other seat.</summary>
    private void TellOthers(int seat, string line)
    {
        for (var other = 0; other < 4; other++)
            if (other != seat)
                Tell(other, line);
    }

    /// <summary>Passes on a lift, a pile, a pile turn or a shove within its bounds; false if the
    /// line is none of them.</summary>
    private bool Shown(int seat, string line)
    {
        if (ShelemLines.IsLift(line, out var cards))
        {
            var game = Game;
            // Only the declarer may show lifted cards, and only while laying out. The cards go to
            // the other seats, not back to the declarer.
            if (game is { Phase: Phase.Laying, Declarer: int person } && person == seat &&
                !TooMuch(_liftedLately[seat], LiftsPerSpell))
                TellOthers(seat, ShelemLines.Lifted(seat, cards));
            // Each of these returns true even when the line is not passed on, so a refused gesture
            // is never judged as a move.
            return true;
        }
        if (ShelemLines.IsPile(line, out var c, out var u, out var r, out var b))
        {
            if (Keeps(seat) && !TooMuch(_piledLately[seat], PilesPerSpell))
                _cord.TellAll(ShelemLines.Piled(seat, c, u, r, b));
            return true;
        }
        if (ShelemLines.IsPileTurn(line, out var from, out var to))
        {
            if (Keeps(seat) && !TooMuch(_piledLately[seat], PilesPerSpell))
                _cord.TellAll(ShelemLines.PiledTurn(seat, from, to));
            return true;
        }
        if (ShelemLines.IsShove(line, out var second, out var third, out var fourth, out var fifth))
        {
            if (Keeps(seat) && !TooMuch(_shovedLately[seat], ShovesPerSpell))
                TellOthers(seat, ShelemLines.Shoved(seat, second, third, fourth, fifth));
            return true;
        }
        return false;
    }

    /// <summary>Whether the line is a gesture, passing it on within its bounds: shown cards, an
    /// early card put down or taken back, a square, a card thrown at another seat, or something
    /// said.</summary>
    private bool Gesture(int seat, string line)
    {
        if (Shown(seat, line)) return true;
        if (ShelemLines.IsEarly(line, out var cards))
        {
            ComeEarly(seat, cards);
            return true;
        }
        if (line == "shearly back")
        {
            if (Game?.TakeBackEarly(seat) == true) _cord.TellAll(ShelemLines.EarlyUp(seat));
            return true;
        }
        if (line == "shsquare")
        {
            if (Game is { Phase: Phase.Playing } &&
                !TooMuch(_squaredLately[seat], SquaresPerSpell))
                _cord.TellAll(ShelemLines.Squared(seat));
            return true;
        }
        string spoken;
        // A throw is passed on only when aimed at another seat in range 0 to 3.
        if (ShelemLines.IsThrow(line, out var s, out var c) && s >= 0 && s < 4 && s != seat)
            spoken = ShelemLines.Threw(seat, s, c);
        else if (ShelemLines.IsSay(line, out var heard))
            spoken = ShelemLines.Said(seat, heard);
        else if (ShelemLines.IsThrow(line, out _, out _))
            return true; // a card thrown at its own seat, or at one that does not play, is heard and passed over
        else return false;
        // The bound is keyed by the turn count. It grows on every Ask, so each seat may pass on up
        // to GesturesPerTurn throws and sayings in each turn, whoever is on turn.
        var gesture = (seat, _turns);
        var sent = _gestures.GetValueOrDefault(gesture);
        if (sent >= GesturesPerTurn) return true; // enough for this turn
        _gestures[gesture] = sent + 1;
        _cord.TellAll(spoken);
        return true;
    }

    /// <summary>Whether a seat&apos;s chair is gone, told to the table once.</summary>
    private bool IsGone(int seat)
    {
        // Departure is checked each time, but told to the table only on the first time since the
        // last return.
        if (!_cord.Gone(ChairOf(seat))) return false;
        if (_toldGone.Add(seat)) _cord.TellAll(ShelemLines.Gone(seat));
        return true;
    }

    /// <summary>Brings each chair that has come back up to date with its chair, seat, hand, laid
    /// down cards and early card, and tells the table it is back.</summary>
    private void TakeBack()
    {
        for (var chair = 0; chair < 4; chair++)
        {
            var back = _cord.Returns(chair);
            // Returns counts a chair's comebacks. A change from the last value seen means the
            // chair came back and must be brought up to date.
            if (back == _returns[chair]) continue;
            _returns[chair] = back;
            var seat = SeatOf(chair);
            var game = Game;
            _cord.Tell(chair, ShelemLines.Chair(chair));
            _cord.Tell(chair, ShelemLines.Seat(seat));
            _cord.Tell(chair, ShelemLines.Hand(game.Hand(seat)));
            // The laid-down cards are retold only to the declarer's chair, and only once some are
            // laid.
            if (seat == game.Declarer && game.LaidDown.Count > 0)
                _cord.Tell(chair, ShelemLines.LaidDown(game.LaidDown));
            if (game.EarlyOf(seat) is { } card)
                _cord.Tell(chair, ShelemLines.EarlyMine(seat, card));
            // Removing the seat lets a later departure be announced again.
            _toldGone.Remove(seat);
            _cord.TellAll(ShelemLines.Back(seat));
        }
    }
}

/// <summary>Dice drawn from the system&apos;s cryptographic random source.</summary>
internal sealed class SystemDice : IRandomSource
{
    /// <summary>
    /// GetInt32 returns a value from 0 to maxExclusive - 1.
    /// </summary>
    public int Next(int maxExclusive) => System.Security.Cryptography.RandomNumberGenerator.GetInt32(maxExclusive);
}

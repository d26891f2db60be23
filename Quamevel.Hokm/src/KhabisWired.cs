/*
 * Mirrors a server's text lines for one online khabis seat and turns them into events for the
 * screen. Lines from the constructor and from the cord in Update pass through Hear. Side lines
 * such as gestures, stock, cup, purse, farr and board tokens are handled at once. Catch-up lines,
 * and lines before the game starts, go straight into the mirror; the rest wait in a queue. TryNext
 * lets a queued line into the mirror only when Whole finds the lines it needs behind it, and Take
 * turns it into KhabisEvents. Clocks runs the toll and turn timers, and an optional HardBrain
 * plays the seat in Update once nothing is pending.
 */
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>
/// A khabis seat at an online table: the server's lines are mirrored here and held
/// back until the screen has shown the play before them, and a bot can play the seat.
/// </summary>
public sealed class KhabisWired : IKhabisTable
{
    public KhabisMirror Mirror { get; } = new KhabisMirror();

    public GameBoard Board { get; } = GameBoard.AtTable("khabis");

    private readonly Cord _cord;
    private readonly IKhabisBrain? _myBrain;
    /// <summary>
    /// Seconds the bot waits before playing: set by a kturn for this seat and counted down in
    /// Update.
    /// </summary>
    private double _wait;
    /// <summary>
    /// _answered runs from Play until this seat's next kturn. _saidItself stops the bot saying tak
    /// twice for one two-card hand. _caughtUp marks the first khand after a catch-up.
    /// </summary>
    private bool _answered, _saidItself, _handDealt, _caughtUp;
    /// <summary>
    /// _turnFor counts up from zero at each kturn; _turnOf takes Mirror.Clock at that kturn and
    /// gates TurnClock.
    /// </summary>
    private double _turnFor, _turnOf;
    private bool _behind;
    /// <summary>
    /// Events ready for the screen. The queue below holds lines kept back until TryNext lets them
    /// in.
    /// </summary>
    private readonly Queue<KhabisEvent> _happened = new Queue<KhabisEvent>();
    private readonly Queue<string> _lines = new Queue<string>();
    private readonly Queue<KhabisGesture> _gestures = new Queue<KhabisGesture>();
    /// <summary>
    /// Seconds left on each seat's tak toll, keyed by seat. _owesFrom is the full wait from the
    /// latest kowes, with a floor of 1, so TakLeft yields a fraction.
    /// </summary>
    private readonly Dictionary<int, double> _owes = new Dictionary<int, double>();
    private double _owesFrom = 3;

    public KhabisWired(Cord cord, IEnumerable<string> heard, bool autoplay = false, bool counted = false, long? cup = null)
    {
        ThrowsCounted = counted;
        CupEnd = new CupTableEnd(cup, true);
        _cord = cord;
        _myBrain = autoplay ? new HardBrain() : null;
        // CupEnd is built above because Hear hands lines to it; these replayed lines are routed
        // exactly like live ones.
        foreach (var line in heard) Hear(line);
    }

    public CupTableEnd CupEnd { get; }
    public long? Purse { get; private set; }
    public (int, int)? Farr { get; private set; }

    public bool ThrowsCounted { get; }

    public bool TakenBack { get; private set; }

    public bool Online => true;
    public KhabisRules Rules => Mirror.Rules;
    /// <summary>
    /// A Mirror.Me below zero reads as seat 0.
    /// </summary>
    public int Me => Math.Max(0, Mirror.Me);

    /// <summary>
    /// A seat past the end of Mirror.Order is its own chair.
    /// </summary>
    public int ChairOf(int seat) => seat < Mirror.Order.Count ? Mirror.Order[seat] : seat;
    public string NameOf(int seat) => seat < Mirror.Names.Length ? Mirror.Names[seat] : "";
    public string FaceOf(int seat) => seat == Me ? FaceArt.Mine : Mirror.FaceOf(seat);
    public bool IsBot(int seat) => seat < Mirror.Gone.Length && Mirror.Gone[seat];
    public bool SatOut(int seat)
    {
        // A seat sitting out stops counting once a winner is set.
        if (seat < Mirror.SatOut.Length && Mirror.SatOut[seat]) return !Mirror.Winner.HasValue;
        return false;
    }
    public KhabisDress DressOf(int seat) => Mirror.DressOf(seat);

    public IReadOnlyList<(int Seat, Card Card)> Flips => Mirror.DrawFlips;
    public int Dealer => Mirror.Dealer;
    public int Turn => Mirror.Turn;
    public PileTop Top => Mirror.Top;
    public int Direction => Mirror.Direction;
    public int Stock => Mirror.Stock;
    public Card? Drawn => Mirror.Drawn;
    public int Count(int seat) => Mirror.Count(seat);
    public int Wins(int seat) => Mirror.Wins(seat);
    public IReadOnlyList<HandResult> Results => Mirror.Results;

    public IReadOnlyList<Card> MyHand => Mirror.Hand;
    public bool HandOver => Mirror.HandOver;
    public int? Winner => Mirror.Winner;
    public SeatView View => Mirror.View();
    public bool Autoplay => _myBrain is not null;

    /// <summary>
    /// Update's bot waits on this, so it never acts on state the screen has not shown yet.
    /// </summary>
    public bool Pending => _happened.Count > 0 || _lines.Count > 0;

    /// <summary>A dealt hand the dress has not gotten to (Quamevel.Hokm.Net.TableEnd).</summary>
    public bool DealWaiting => _lines.Any(line => line.StartsWith("kdeal ", StringComparison.Ordinal));

    /// <summary>
    /// Lost only once the cord has broken, every held line has been let go, and no winner was
    /// reached.
    /// </summary>
    public bool Lost => _cord.Broke is not null && _lines.Count == 0 && !Mirror.Winner.HasValue;

    /// <summary>
    /// Empty after Play until this seat's next kturn, so a second move cannot be offered.
    /// </summary>
    public IReadOnlyList<HaftKhabis.Core.Move> Legal() => _answered ? Array.Empty<HaftKhabis.Core.Move>() : Mirror.Legal();

    /// <summary>The share of this seat's wait left, for the toll ring (Quamevel.Hokm.Net.TableEnd).</summary>
    public float? TakLeft(int seat) => _owes.TryGetValue(seat, out var owes) ? (float)(owes / _owesFrom) : (float?)null;

    /// <summary>The turn clock, when one is running (Quamevel.Hokm.Net.TableEnd's contract).</summary>
    public (double Left, double Of)? TurnClock =>
        _turnOf > 0 && Mirror.Started && !Mirror.HandOver && !Mirror.Winner.HasValue ? (_turnFor, _turnOf) : null;

    /// <summary>
    /// Says tak. True when it counts: tak is not blocked and this seat owes it, or
    /// holds two cards and has not said it yet.
    /// </summary>
    public bool SayTak()
    {
        if (_cord.Broke is not null) return false;
        _cord.Tell("ktak");
        var view = Mirror.View();
        // The line is sent in every case. The result is judged from the local mirror, not from a
        // server reply.
        return !view.TakBlocked && (Mirror.Owing.Contains(Mirror.Me) || (view.Hand.Count == 2 && !view.SaidTak));
    }

    public void Play(HaftKhabis.Core.Move move)
    {
        // Set before sending, so Legal and the bot stop at once.
        _answered = true;
        _cord.Tell(KhabisLines.MoveLine(move));
    }

    /// <summary>The next hand comes by itself; there is nothing to ask for.</summary>
    public void NextHand() { }

    public void SitIn()
    {
        // Sent only on a live cord, and only when this seat is counted as sitting out.
        if (_cord.Broke is null && SatOut(Me)) _cord.Tell("ksitin");
    }

    public bool TryGesture(out KhabisGesture gesture) => _gestures.TryDequeue(out gesture);

    public void Throw(int at, string thing) => _cord.Tell(KhabisLines.Throw(at, thing));
    public void Say(string token) => _cord.Tell(KhabisLines.Say(token));

    /// <summary>The seat given up of its own will, not lost (Quamevel.Hokm.Net.TableEnd).</summary>
    public bool LeftIt { get; private set; }

    public void Leave()
    {
        LeftIt = true;
        // LeftIt is set before the cord is closed, which keeps a chosen leave apart from Lost.
        _cord.Dispose();
    }

    public bool OfTheHouse { get; init; }
    public long? Cup { get; init; }
    public (long Id, int Round)? CupWaits { get; private set; }
    public (long Id, int Minutes)? CupSoon { get; private set; }

    /// <summary>Tweens pause while the table is not on screen (Quamevel.Hokm.Net.TableEnd).</summary>
    public void Behind(double seconds)
    {
        // While the table is off screen, every line that is Whole goes into the mirror. Its events
        // and the gestures are thrown away, and the clocks still run.
        _behind = true;
        Clocks(seconds);
        while (TryNext(out _)) { }
        while (_gestures.TryDequeue(out _)) { }
    }

    /// <summary>
    /// The screen is here again: the waiting lines are taken, and a hand in progress
    /// gets its frame redealt.
    /// </summary>
    public void Relay()
    {
        // Runs only after Behind. Lines still ready are applied, and leftover events give way to
        // one Dealt event with CaughtUp, so the screen redraws the hand.
        if (!_behind) return;
        _behind = false;
        while (TryNext(out _)) { }
        _happened.Clear();
        if (Mirror.Started && !Mirror.Winner.HasValue && Mirror.Hand.Count > 0)
            _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Dealt, -1, null, null, CaughtUp: true));
    }

    /// <summary>Counts the toll's wait down and the turn up.</summary>
    public void Clocks(double seconds)
    {
        // The keys are copied because the loop writes to the dictionary. Tolls stop at zero.
        foreach (var seat in _owes.Keys.ToArray())
            _owes[seat] = Math.Max(0, _owes[seat] - seconds);
        _turnFor += seconds;
    }

    public void Update(double seconds)
    {
        while (_cord.TryTake(out var line)) Hear(line);
        // The bot moves only when the screen is caught up, no catch-up is running and the game has
        // started.
        if (_myBrain is null || Pending || Mirror.CatchingUp || !Mirror.Started) return;
        var view = Mirror.View();
        // At two cards the bot may say tak once; a hand above two cards clears that mark.
        if (view.Hand.Count == 2 && !view.SaidTak && !view.TakBlocked && !_saidItself && _myBrain.SaysTak(view))
        {
            _saidItself = true;
            SayTak();
        }
        if (view.Hand.Count > 2) _saidItself = false;
        if (_answered || !view.MyTurn) return;
        // Choose gets a fresh view, since SayTak above may already have sent a line.
        _wait -= seconds;
        if (_wait > 0) return;
        Play(_myBrain.Choose(Mirror.View()));
    }

    private void Hear(string line)
    {
        // Side lines come first: each is used up here and never reaches the queue or the mirror.
        if (KhabisLines.IsThrew(line, out var thrower, out var thrown, out var said))
        {
            _gestures.Enqueue(new KhabisGesture(thrower, thrown, said, null));
            return;
        }
        if (KhabisLines.IsSaid(line, out var speaker, out var question))
        {
            _gestures.Enqueue(new KhabisGesture(speaker, -1, null, question));
            return;
        }
        if (ThrowLines.IsStock(line, out var thing, out var left))
        {
            Session.StockSaid(thing, left);
            return;
        }
        if (CupLines.IsWaits(line, out var waitsCup, out var waitsRound))
        {
            CupWaits = (waitsCup, waitsRound);
            return;
        }
        if (CupLines.IsSoon(line, out var soonCup, out var soonMinutes))
        {
            CupSoon = (soonCup, soonMinutes);
            return;
        }
        if (GameLines.IsIn(line, out var game, out var token))
        {
            if (game == Board.Game) Board.Take(token);
            return;
        }
        if (CupEnd.Hear(line)) return;
        if (Lines.IsPurse(line, out var coins))
        {
            Purse = coins;
            return;
        }
        var farring = KhabisLines.Words(line);
        // A kfarr line must have exactly two whole numbers after the word.
        if (farring is ["kfarr", var a, var b]
            && KhabisLines.Int(a, out var firstFar) && KhabisLines.Int(b, out var secondFar))
        {
            Farr = (firstFar, secondFar);
            return;
        }
        // Catch-up lines are applied at once only when nothing is held, which keeps the order.
        // When catch-up ends, the next khand is marked as coming after it.
        if (_lines.Count == 0 && (Mirror.CatchingUp || line.StartsWith("kcatchup ", StringComparison.Ordinal)))
        {
            Take(line);
            if (!Mirror.CatchingUp) { _handDealt = false; _caughtUp = true; }
            return;
        }
        // Before the start, lines other than kdeal are applied directly. kdeal is always queued,
        // so DealWaiting can see it.
        if (_lines.Count == 0 && !Mirror.Started && !line.StartsWith("kdeal ", StringComparison.Ordinal))
        {
            Take(line);
            return;
        }
        _lines.Enqueue(line);
    }

    public bool TryNext(out KhabisEvent happened)
    {
        // Lines are applied only while no event is ready, so each line's events come out before
        // the next line changes the mirror. The first line that is not Whole holds back everything
        // behind it.
        while (_happened.Count == 0 && _lines.TryPeek(out var line) && Whole(line))
        {
            _lines.Dequeue();
            Take(line);
        }
        return _happened.TryDequeue(out happened);
    }

    /// <summary>False while the lines that belong with this one have not arrived yet.</summary>
    private bool Whole(string line)
    {
        // Nothing more comes down a broken line: whatever is held is let go with what is there.
        if (_cord.Broke is not null) return true;
        var words = KhabisLines.Words(line);
        // Lines with no seat number as their second word never wait.
        if (words.Length < 2 || !KhabisLines.Int(words[1], out var seat)) return true;
        switch (words[0])
        {
            // This seat's draw, fine or false tak waits for a following kgot, because CardsDrawn
            // reads that line. Skip(1) passes over the line itself, which is still at the head.
            case "kdrew" or "kfine" or "kfalse" when seat == Mirror.Me:
                return _lines.Skip(1).Any(next => next.StartsWith("kgot", StringComparison.Ordinal));
            // Playing the last card waits for kover and then kopen. It also waits for kend when
            // this win ends the game: with HandsToWin 3, a seat on 2 wins gives 2 + 1 >= 3.
            case "kplay" when Mirror.Count(seat) == 1:
            {
                var rest = _lines.Skip(1).ToArray();
                var over = Array.FindIndex(rest, next => next.StartsWith("kover ", StringComparison.Ordinal));
                if (over < 0) return false;
                var ended = Mirror.Wins(seat) + 1 >= Mirror.Rules.HandsToWin;
                return rest.Skip(over + 1).Any(next => next.StartsWith("kopen ", StringComparison.Ordinal)) && (!ended
                    || rest.Skip(over + 1).Any(next => next.StartsWith("kend ", StringComparison.Ordinal)));
            }
            default: return true;
        }
    }

    private void Take(string line)
    {
        var heard = KhabisLines.Words(line);
        var say = heard.Length > 0 ? heard[0] : "";
        var seat = heard.Length > 1 && KhabisLines.Int(heard[1], out var whose) ? whose : -1;
        // The count is read before the mirror takes the line; Played uses it to tell a last card
        // from any other.
        var before = seat >= 0 ? Mirror.Count(seat) : 0;
        // A line the mirror rejects makes no event.
        if (!Mirror.Hear(line)) return;
        if (say is "kcatchup") TakenBack = true;
        // During catch-up only the mirror changes; no events or timers are set.
        if (Mirror.CatchingUp) return;
        switch (say)
        {
            case "kdeal":
                _handDealt = false;
                _owes.Clear();
                break;
            case "kturn":
                _turnFor = 0;
                _turnOf = Mirror.Clock;
                if (seat == Mirror.Me)
                {
                    _answered = false;
                    // The wait is shorter when a card is already drawn.
                    _wait = Mirror.Drawn.HasValue ? 0.6 : 0.9;
                }
                break;
            case "khand":
                // CaughtUp is set only when a catch-up just ended and HandStarted finds a hand
                // under way.
                _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Dealt, -1, null, null, CaughtUp: _caughtUp && HandStarted()));
                _handDealt = true;
                _caughtUp = false;
                break;
            case "kplay":
                Played(seat, before);
                break;
            case "kdrew":
                Drew(seat, heard);
                break;
            case "kpass":
                _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Moved, seat, Moved(seat, HaftKhabis.Core.Move.Pass), null));
                break;
            case "kowes" when heard.Length == 3 && KhabisLines.Int(heard[2], out var afterFor):
                _owesFrom = Math.Max(1, afterFor);
                _owes[seat] = afterFor;
                break;
            case "ktak":
                _owes.Remove(seat);
                _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.SaidTak, seat, null, null));
                break;
            case "kfine" or "kfalse":
                _owes.Remove(seat);
                // A fourth word of "1" sets TakMissed's flag, and a kgot after it is read for this
                // seat's cards.
                var toll = new TakMissed(seat, CardsDrawn(seat, heard), heard.Length > 3 && heard[3] == "1");
                _happened.Enqueue(new KhabisEvent(say is "kfine" ? KhabisEvent.Kind.Fined : KhabisEvent.Kind.FalseTak, seat, null, toll));
                break;
        }
    }

    /// <summary>
    /// With a HandSize of 7, any seat holding other than 7 cards, or a pile above one card, counts
    /// as started.
    /// </summary>
    private bool HandStarted()
    {
        // A catch-up "khand" redeals only a hand under way: somebody's count is off
        // the deal, or cards lie on the pile.
        return Enumerable.Range(0, Rules.Players).Any(seat => Mirror.Count(seat) != Rules.HandSize) || Mirror.Pile.Count > 1;
    }

    private void Played(int seat, int held)
    {
        // The move is rebuilt from the pile top once the mirror has taken it; a jack carries the
        // suit it named.
        var top = Mirror.Top;
        var backed = top.Card.Rank == Rank.Jack ? top.Suit : (Suit?)null;
        var move = HaftKhabis.Core.Move.Play(top.Card, backed);
        if (held > 1)
        {
            var rules = Mirror.Rules;
            var rank = top.Card.Rank;
            // The skipped seat is the next one from the player, in the current direction.
            var skipped = rank == Rank.Ace && rules.AceSkips ? rules.Next(seat, Mirror.Direction) : (int?)null;
            _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Moved, seat, Moved(seat, move) with
            {
                Skipped = skipped,
                Reversed = rank == Rank.Ten && rules.TenReverses,
                Again = rank == Rank.Eight && rules.EightPlaysAgain
            }, null));
            return;
        }
        // Last card: the hand's own words (Whole held the place for them) are heard with it.
        while (_lines.TryPeek(out var next)
            && (next.StartsWith("kover ", StringComparison.Ordinal)
                || next.StartsWith("kopen ", StringComparison.Ordinal)
                || next.StartsWith("kend ", StringComparison.Ordinal)))
            Mirror.Hear(_lines.Dequeue());
        // Tolls end with the hand.
        _owes.Clear();
        _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Moved, seat, Moved(seat, move) with { HandOver = Mirror.LastHand }, null));
    }

    private void Drew(int seat, string[] words)
    {
        // The fifth word flags a pass after the draw, and the fourth flags a reshuffle.
        var passes = words.Length > 4 && words[4] == "1";
        var result = Moved(seat, HaftKhabis.Core.Move.Draw) with
        {
            Drawn = CardsDrawn(seat, words),
            Reshuffled = words.Length > 3 && words[3] == "1",
            Passed = passes
        };
        _happened.Enqueue(new KhabisEvent(KhabisEvent.Kind.Moved, seat, result, null));
    }

    /// <summary>
    /// The cards one player took: this seat's own from the kgot line that follows,
    /// another seat's as blank cards of the count the line gives.
    /// </summary>
    private IReadOnlyList<Card> CardsDrawn(int seat, string[] words)
    {
        // For this seat, kgot is heard here, and the cards past the old hand length are taken as
        // the new ones.
        if (seat == Mirror.Me && _lines.TryPeek(out var next) && next.StartsWith("kgot", StringComparison.Ordinal))
        {
            _lines.Dequeue();
            var before = Mirror.Hand.ToArray();
            Mirror.Hear(next);
            return Mirror.Hand.Skip(before.Length).ToArray();
        }
        // A missing or unreadable count gives an empty list.
        return Enumerable.Repeat(default(Card), words.Length > 2 && KhabisLines.Int(words[2], out var drawn) ? drawn : 0).ToArray();
    }

    /// <summary>
    /// Every flag and extra starts empty or false; callers set what applies with a with expression.
    /// </summary>
    private static Moved Moved(int seat, HaftKhabis.Core.Move move)
        => new(seat, move, Array.Empty<Card>(), false, false, null, false, false, false, null, null);
}

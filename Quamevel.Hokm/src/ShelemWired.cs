/*
 * Mirrors a Shelem game that a remote room runs, and sends this seat's moves back to it. Update
 * reads every line off the cord into Hear. Hear handles gestures, pile moves, purse, cup and farr
 * notices at once; other lines go straight to the mirror during a catch-up or before play starts,
 * and are queued otherwise. TryNext feeds queued lines through Take only while no event is waiting
 * and Whole says the line is complete, so callers get one ShelemEvent at a time, in order. Behind
 * and Relay let a caller that lagged skip the backlog and get a single caught-up deal instead.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;

namespace Quamevel.Hokm;

/// <summary>Shelem played against a room over a cord: what the room says is mirrored here, and the moves are told back.</summary>
public sealed partial class ShelemWired : IShelemTable
{
    /// <summary>
    /// Carries lines both ways; once Broke is set, PlayEarly and SitIn stop sending, and Whole
    /// stops holding lines back.
    /// </summary>
    private readonly Cord _cord;
    /// <summary>
    /// Set only when autoplay is on; Update asks it for this seat's bid, lay or play.
    /// </summary>
    private readonly IShelemBrain? _myBrain;
    /// <summary>
    /// Seconds before the bot may act; a shturn naming this seat sets it to 0.9, and Update counts
    /// it down.
    /// </summary>
    private double _wait;
    /// <summary>
    /// True once a move has gone out for this turn, so the bot and LeadRun do not send twice; a
    /// shturn naming this seat clears it.
    /// </summary>
    private bool _answered;
    private bool _caughtUp;
    /// <summary>
    /// _turnFor is the seconds counted since the last shturn (Clocks adds to it), and _turnOf is
    /// the budget read from Mirror.Clock at that shturn.
    /// </summary>
    private double _turnFor, _turnOf;
    /// <summary>
    /// An early card this seat sent but the mirror has not yet shown; View overlays it until Take
    /// clears it.
    /// </summary>
    private Card? _earlyAsked;
    private Card[]? _runAsked;
    /// <summary>
    /// Set when another seat squares while this table is not behind; TryTakeSquared reports it
    /// once.
    /// </summary>
    private bool _squared;
    /// <summary>
    /// True between Behind and Relay; while it is set, squares and shoves from the room are
    /// dropped.
    /// </summary>
    private bool _behind;
    /// <summary>
    /// Events waiting for TryNext, lines held back until they can be taken, and throws or words for
    /// TryGesture.
    /// </summary>
    private readonly Queue<ShelemEvent> _happened = new();
    private readonly Queue<string> _lines = new();
    private readonly Queue<ShelemGesture> _gestures = new();

    /// <summary>
    /// The lines in heard were received before this table existed. Each one goes through Hear in
    /// order, so it is sorted exactly as a live line would be.
    /// </summary>
    public ShelemWired(Cord cord, IEnumerable<string> heard, bool autoplay = false, bool counted = false, long? cup = null)
    {
        ThrowsCounted = counted;
        CupEnd = new CupTableEnd(cup);
        _cord = cord;
        _myBrain = autoplay ? new HardBrain(new SeededRandom((ulong)System.Random.Shared.NextInt64()), 24) : null;
        foreach (var line in heard) Hear(line);
    }
    public CupTableEnd CupEnd { get; }
    public bool ThrowsCounted { get; }
    public long? Purse { get; private set; }
    public (int Ace, int Jack)? Farr { get; private set; }
    public bool TakenBack { get; private set; }
    public bool Online => true;
    public bool OfTheHouse { get; init; }
    public long? Cup { get; init; }
    public (long Cup, int Round)? CupWaits { get; private set; }
    public (long Cup, int Minutes)? CupSoon { get; private set; }
    public ShelemMirror Mirror { get; } = new();
    public GameBoard Board { get; } = GameBoard.AtTable("shelem");
    public string Place { get; init; } = string.Empty;
    /// <summary>
    /// Per seat, the last list Mirror.WornOf returned and the cards parsed from it, so parsing runs
    /// again only when the mirror hands over a different list.
    /// </summary>
    private readonly IReadOnlyList<string>?[] _wornSaid = new IReadOnlyList<string>?[4];
    private readonly IReadOnlyList<WornCard>[] _worn = [.. Enumerable.Repeat<IReadOnlyList<WornCard>>([], 4)];
    /// <summary>The rounds played so far, in order.</summary>
    public List<RoundResult> Rounds { get; } = [];
    public ShelemRules Rules => Mirror.Rules;
    /// <summary>
    /// Mirror.Me can be negative; it is clamped to 0 so it can index seats.
    /// </summary>
    public int Me => System.Math.Max(0, Mirror.Me);
    /// <summary>
    /// Falls back to the seat number itself when the mirror's order is shorter than the seat.
    /// </summary>
    public int ChairOf(int seat) => seat < Mirror.Order.Count ? Mirror.Order[seat] : seat;
    public string NameOf(int seat) => seat < Mirror.Names.Length ? Mirror.Names[seat] ?? string.Empty : string.Empty;
    public string FaceOf(int seat) => seat == Me ? FaceArt.Mine : Mirror.FaceOf(seat);
    public bool IsBot(int seat) => seat != Me && Mirror.Gone[seat];
    public IReadOnlyList<WornCard> FlourishesOf(int seat)
    {
        if (seat is < 0 or >= 4) return [];
        var said = Mirror.WornOf(seat);
        // This compares references, not contents: if the same list object comes back, parsing is
        // skipped. Lines that FlourishLines.Read cannot turn into a WornCard are dropped by
        // OfType.
        if (!ReferenceEquals(said, _wornSaid[seat]))
        {
            _wornSaid[seat] = said;
            _worn[seat] = [.. said.Select(FlourishLines.Read).OfType<WornCard>()];
            foreach (var family in _worn[seat].SelectMany(card => card.Families).Distinct()) FlourishArt.Warm(family);
        }
        return _worn[seat];
    }
    /// <summary>
    /// Sitting out counts only while no winner is known.
    /// </summary>
    public bool SatOut(int seat) => Mirror.SatOut[seat] && Mirror.Winner is null;
    public IReadOnlyList<(int Seat, Card Card)> Flips => Mirror.DrawFlips;
    public SeatView View
    {
        get
        {
            var mine = Mirror.View();
            // If the mirror has not yet shown this seat's early card, the requested one is laid
            // over the view so it appears at once. Distinct keeps this seat from being listed
            // twice in EarlyDown.
            if (_earlyAsked is { } asked && mine.Early is null)
                mine = mine with { Early = asked, EarlyDown = [.. mine.EarlyDown.Append(mine.Seat).Distinct()] };
            return mine;
        }
    }
    public void PlayEarly(Card card)
    {
        var mine = View;
        // The card is sent only while the cord is alive and the current view allows it as a legal
        // early play.
        if (_cord.Broke is null && mine.CanPlayEarly && mine.EarlyLegal.Contains(card))
        {
            _cord.Tell(ShelemLines.Early(card));
            // The card is kept until the room settles it: this seat's shcame or shplay, or a new deal (Take).
            _earlyAsked = card;
        }
    }
    public void TakeBackEarly()
    {
        // This checks View, not the mirror, so an early card that is still unconfirmed can also be
        // taken back.
        if (View.Early is null) return;
        _cord.Tell("shearly back");
        _earlyAsked = null;
    }
    public void LeadRun(IReadOnlyList<Card> cards)
    {
        // Does nothing if a move was already sent this turn, if no cards are given, or if the
        // mirror's view offers no runs.
        if (_answered || cards.Count == 0 || Mirror.View().Runs.Count == 0) return;
        _cord.Tell(ShelemLines.Run(cards));
        _runAsked = [.. cards];
        _answered = true;
    }
    public void Square()
    {
        _cord.Tell("shsquare");
    }
    public bool TryTakeSquared()
    {
        // Read-and-clear: one square from the room makes this return true once.
        var was = _squared;
        _squared = false;
        return was;
    }
    public int? Winner => Mirror.Winner;
    public ShelemDress DressOf(int seat) => Mirror.DressOf(seat);
    /// <summary>
    /// Between rounds, when no declarer is set, falls back to the declarer of the last round.
    /// </summary>
    public int? Hakem => Mirror.Declarer ?? Mirror.LastRound?.Declarer;
    public bool Autoplay => _myBrain is not null;
    public bool Answered => _answered;
    /// <summary>
    /// While events or held lines remain, Update keeps the bot still, so it acts only on the table
    /// the caller has already seen.
    /// </summary>
    public bool Pending => _happened.Count > 0 || _lines.Count > 0;
    public bool DealWaiting => _lines.Any(line => line.StartsWith("shdeal ", System.StringComparison.Ordinal));
    /// <summary>
    /// Lost only when the cord is broken, no held line is left to play out, and the game has no
    /// winner.
    /// </summary>
    public bool Lost => _cord.Broke is not null && _lines.Count == 0 && Mirror.Winner is null;
    public (double Clock, double Budget)? TurnClock => _turnOf > 0 && Mirror.Started && Mirror.Phase != Phase.RoundOver && Mirror.Winner is null
        ? (_turnFor, _turnOf)
        : null;

    /// <summary>
    /// A null amount is sent as a pass.
    /// </summary>
    public void Say(int? amount) => Answer(amount is { } bid ? ShelemMove.Bid(bid) : ShelemMove.Pass);
    public void Lay(IReadOnlyList<Card> cards, Call call) => Answer(ShelemMove.Lay(cards, call));
    public void Play(Card card) => Answer(ShelemMove.Play(card));

    private void Answer(ShelemMove move)
    {
        _answered = true;
        _cord.Tell(ShelemLines.MoveLine(move));
    }

    public void NextRound() { }

    public bool TryGesture(out ShelemGesture gesture) => _gestures.TryDequeue(out gesture);

    public void Throw(int at, string thing)
    {
        _cord.Tell(ShelemLines.Throw(at, thing));
    }

    public void Say(string token)
    {
        _cord.Tell(ShelemLines.Say(token));
    }

    public void Lift(IReadOnlyList<int> at) => _cord.Tell(ShelemLines.Lift(at));
    public void Arrange(int index, int across, int down, int turns) => _cord.Tell(ShelemLines.Pile(index, across, down, turns));
    public void ArrangeTurn(int index, int turns) => _cord.Tell(ShelemLines.PileTurn(index, turns));
    public void Shove(int index, int across, int down, int turns) => _cord.Tell(ShelemLines.Shove(index, across, down, turns));
    public bool TryArranged(out ShelemArranged arranged) => _arranged.TryDequeue(out arranged);
    private readonly Queue<ShelemArranged> _arranged = new();
    public (int Seat, int[] At)? Lifting { get; set; }

    public void SitIn()
    {
        // Asks to sit back in only while the cord is alive and this seat is sitting out.
        if (_cord.Broke is null && SatOut(Me)) _cord.Tell("shsitin");
    }
    public void Leave()
    {
        // LeftIt is set before the cord is disposed.
        LeftIt = true;
        _cord.Dispose();
    }
    public bool LeftIt { get; private set; }

    /// <summary>
    /// Advances the turn clock, drops any pending square, then drains every event and gesture.
    /// Because TryNext feeds each complete line to the mirror, the mirror still reaches the latest
    /// state.
    /// </summary>
    public void Behind(double seconds)
    {
        _behind = true;
        _squared = false;
        Clocks(seconds);
        while (TryNext(out _)) { }
        while (_gestures.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Does something only after Behind. It drains again, discards every event, and queues one
    /// caught-up Dealt, but only while a game is running and the hand holds cards.
    /// </summary>
    public void Relay()
    {
        if (!_behind)
            return;
        _behind = false;
        while (TryNext(out _)) { }
        // Once caught up, one caught-up deal is queued, so the view lays the table as it stands
        // when a game is in progress and the hand is not empty.
        _happened.Clear();
        if (Mirror.Started && Mirror.Winner is null && Mirror.Hand.Count > 0)
            _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt, -1, null, default, default, null, null, null, true, null));
    }

    public void Clocks(double seconds) => _turnFor += seconds;

    /// <summary>
    /// All waiting lines are read before the bot is considered. The bot acts only when nothing is
    /// pending, the mirror is started and not catching up, no answer was sent, it is this seat's
    /// turn outside RoundOver, and the wait has run out.
    /// </summary>
    public void Update(double seconds)
    {
        while (_cord.TryTake(out var line))
            Hear(line);
        if (_myBrain is null || Pending || Mirror.CatchingUp || !Mirror.Started || _answered)
            return;
        if (Mirror.Turn != Mirror.Me || Mirror.Phase == Phase.RoundOver)
            return;
        _wait -= seconds;
        if (_wait > 0)
            return;
        var before = Mirror.View();
        // While an early card or a run is pending in play, the bot holds off.
        if (before.Phase == Phase.Playing && (before.Early is not null || before.RunNext is not null))
            return;
        switch (Mirror.Phase)
        {
            case Phase.Bidding: Say(_myBrain.Bids(before)); break;
            case Phase.Laying: { var sold = _myBrain.Lays(before); Lay(sold.Cards, sold.Call); break; }
            default: Play(_myBrain.Plays(before)); break;
        }
    }

    /// <summary>
    /// The checks run in this order. Gestures, squares, lifts, piles, stock, cup, board, purse and
    /// farr lines are consumed here and never reach the mirror.
    /// </summary>
    private void Hear(string line)
    {
        if (ShelemLines.IsThrew(line, out var chair, out var chosen, out var skin))
        {
            _gestures.Enqueue(new ShelemGesture(chair, chosen, skin, null));
            return;
        }
        if (ShelemLines.IsSaid(line, out chair, out var token))
        {
            _gestures.Enqueue(new ShelemGesture(chair, -1, null, token));
            return;
        }
        if (ShelemLines.IsSquared(line, out chair))
        {
            // A square from this seat itself is ignored.
            if (!_behind && chair != Mirror.Me) _squared = true;
            return;
        }
        if (ShelemLines.IsLifted(line, out chair, out var at))
        {
            Lifting = (chair, at);
            return;
        }
        if (ShelemLines.IsPiled(line, out var index, out var across, out var down, out var withTurn, out var turns))
        {
            _arranged.Enqueue(new ShelemArranged(index, across, down, withTurn, turns, true, false));
            return;
        }
        if (ShelemLines.IsPiledTurn(line, out index, out across, out turns))
        {
            _arranged.Enqueue(new ShelemArranged(index, across, 0, 0, turns, false, false));
            return;
        }
        if (ShelemLines.IsShoved(line, out index, out across, out down, out withTurn, out turns))
        {
            // Unlike piles and pile turns, shoves are dropped while behind.
            if (!_behind) _arranged.Enqueue(new ShelemArranged(index, across, down, withTurn, turns, true, true));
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
        if (GameLines.IsIn(line, out var there, out var only))
        {
            if (there == Board.Game) Board.Take(only);
            return;
        }
        if (CupEnd.Hear(line)) return;
        if (Lines.IsPurse(line, out var coins))
        {
            Purse = coins;
            return;
        }
        if (ShelemLines.Words(line) is ["shfarr", var a, var b] && ShelemLines.Int(a, out var before) && ShelemLines.Int(b, out var after))
        {
            Farr = (before, after);
            return;
        }
        // Catch-up lines go straight to the mirror, but only when nothing is queued, so they never
        // jump ahead of held lines. The line that ends the catch-up sets _caughtUp.
        if (_lines.Count == 0 && (Mirror.CatchingUp || line.StartsWith("shcatchup ", System.StringComparison.Ordinal)))
        {
            Take(line);
            if (!Mirror.CatchingUp) _caughtUp = true;
            return;
        }
        // Before the game starts, lines go straight to the mirror, except shdeal, which is queued
        // so the deal reaches the caller through TryNext.
        if (_lines.Count == 0 && !Mirror.Started && !line.StartsWith("shdeal ", System.StringComparison.Ordinal))
        {
            Take(line);
            return;
        }
        // Everything else is queued, as is any line that arrives while the queue is not empty, so
        // order is kept.
        _lines.Enqueue(line);
    }

    /// <summary>
    /// Takes lines only until one yields an event, and stops at a line Whole rejects, leaving it at
    /// the head of the queue.
    /// </summary>
    public bool TryNext(out ShelemEvent happened)
    {
        while (_happened.Count == 0 && _lines.TryPeek(out var line) && Whole(line))
        {
            _lines.Dequeue();
            Take(line);
        }
        return _happened.TryDequeue(out happened!);
    }

    /// <summary>
    /// One line told to the mirror, and what it did handed on as events: the deal once my hand is
    /// in, each word, the win (with my widow), the call, a run, each card and the round's verdict.
    /// </summary>
    private void Take(string line)
    {
        var heard = ShelemLines.Words(line);
        var say = heard.Length > 0 ? heard[0] : "";
        // seat is the second word when it parses as an integer, otherwise -1.
        var seat = heard.Length > 1 && ShelemLines.Int(heard[1], out var whose) ? whose : -1;
        // The trump and the trick are read before the mirror hears a card, so the event can say
        // whether the card named the hokm and who took the trick it ended.
        var trumpBefore = Mirror.Trump;
        var trickBefore = Mirror.View().Trick;
        // A line the mirror does not accept makes no events and changes no local state.
        if (!Mirror.Hear(line)) return;
        // The early request is settled by this seat's own shcame or shplay, or by any new deal.
        if (say is "shcame" or "shplay" && seat == Mirror.Me || say is "shdeal") _earlyAsked = null;
        if (say is "shcatchup") TakenBack = true;
        // During a catch-up no events are made; once it is over the table is laid as it stands.
        if (Mirror.CatchingUp) return;
        switch (say)
        {
            case "shcaughtup" when Mirror.Started && Mirror.Hand.Count > 0:
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt, CaughtUp: true));
                break;
            // Started is false only in bidding with no high bid and no pass yet, so the hand
            // yields Dealt only before anyone has spoken.
            case "shhand" when !Started():
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt));
                break;
            case "shturn":
                _turnFor = 0;
                _turnOf = Mirror.Clock;
                if (seat == Mirror.Me)
                {
                    _answered = false;
                    // This also restarts the bot's 0.9-second delay for the new turn.
                    _wait = 0.9;
                }
                break;
            case "shbid":
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Spoke, seat, Mirror.HighBid));
                break;
            case "shpass":
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Spoke, seat));
                break;
            case "shredeal":
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.AllPassed));
                break;
            case "shwon":
                // My win came with the widow behind it (Whole held it back for that).
                while (_lines.TryPeek(out var widow) && widow.StartsWith("shwidow ", System.StringComparison.Ordinal))
                    Mirror.Hear(_lines.Dequeue());
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Won, seat));
                break;
            case "shlaid":
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Laid, seat, Call: Mirror.Call));
                break;
            case "shran":
                if (seat == Mirror.Me) _runAsked = null;
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Ran, seat, Run: [.. Mirror.Run]));
                break;
            case "shplay" when heard.Length > 2 && Card.TryParse(heard[2], out var card):
                // With three cards already down, this card completes the trick. For example, with
                // trickBefore holding seats 1, 2 and 3, adding seat 0's card lets Tricks.Best name
                // whichever seat takes the four cards.
                int? taker = trickBefore.Count == 3
                    ? Tricks.Best([.. trickBefore, new Play(seat, card)], Mirror.Trump, Mirror.Call).Seat
                    : null;
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Played, seat, Card: card,
                    HokmNamed: trumpBefore is null ? Mirror.Trump : null, TrickTakenBy: taker));
                break;
            case "shover" when Mirror.LastRound is { } round:
                // The verdict came with the opening of its deal, and the end when it settles the
                // game (Whole held it back for them).
                while (_lines.TryPeek(out var next) && (next.StartsWith("shopen ", System.StringComparison.Ordinal)
                    || next.StartsWith("shend ", System.StringComparison.Ordinal)))
                    Mirror.Hear(_lines.Dequeue());
                Rounds.Add(round);
                _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.RoundOver, Round: round));
                break;
        }
    }

    /// <summary>Whether a line can be taken now, or has to wait for the lines that complete it.</summary>
    private bool Whole(string line)
    {
        // Nothing more comes down a broken line: whatever is held is let go with what is there.
        if (_cord.Broke is not null) return true;
        // A win naming this seat waits until a shwidow line appears further back in the queue.
        // Skip(1) passes over the head of the queue, which is this line itself, since TryNext only
        // peeked it.
        if (line.StartsWith("shwon ", System.StringComparison.Ordinal)
            && ShelemLines.Words(line) is { Length: 2 } won && won[1] is { } who
            && ShelemLines.Int(who, out var winner) && winner == Mirror.Me)
            return _lines.Skip(1).Any(next => next.StartsWith("shwidow ", System.StringComparison.Ordinal));
        // A verdict waits for the next opening behind it; when it settles the game, it also waits for the end.
        if (!ShelemLines.IsOver(line, out var over))
            return true;
        var rest = _lines.Skip(1).ToArray();
        // The game is settled when the top score reaches GameTo and the two scores differ. With
        // GameTo 1000, scores 1100 and 900 are settled, so the verdict also waits for shend;
        // scores of 1000 and 1000 are not.
        var settled = System.Linq.Enumerable.Max(over.Scores) >= Mirror.Rules.GameTo && over.Scores[0] != over.Scores[1];
        if (!rest.Any(next => next.StartsWith("shopen ", System.StringComparison.Ordinal)))
            return false;
        return !settled || rest.Any(next => next.StartsWith("shend ", System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns false only in bidding while no one has bid or passed; every other view counts as
    /// started.
    /// </summary>
    private bool Started() => Mirror.View() switch
    {
        { Phase: Phase.Bidding, HighBidder: null } view => view.Passed.Any(passed => passed),
        _ => true,
    };
}

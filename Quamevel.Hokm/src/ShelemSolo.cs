using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
namespace Quamevel.Hokm;
/// a Shelem table against bots — or, in School, four bots watched
public sealed class ShelemSolo : IShelemTable
{
    public enum Level
    {
        Easy,
        Hard
    }

    public const int OneRound = 1;

    public ShelemSolo(int gameTo, Level level, ulong seed, bool autoplay = false, bool inSchool = false,
        bool jokers = false)
    {
        GameTo = gameTo;
        Strength = level;
        Seed = seed;
        InSchool = inSchool;
        Draw = ShelemDraw.Open(new SeededRandom(seed ^ 0xACEu));
        // Only a real table honours the draw's swap. Both maps are kept: _seatOf is swapped in
        // place, and _chairOf is then rebuilt as its inverse, so ChairOf(_seatOf[s]) == s.
        if (!inSchool && Draw.Swap is { } swap)
        {
            (_seatOf[swap.Item1], _seatOf[swap.Item2]) = (_seatOf[swap.Item2], _seatOf[swap.Item1]);
            for (var seat = 0; seat < 4; seat++) _chairOf[_seatOf[seat]] = seat;
        }

        // The human sits in chair 0, so after a swap Me may be any seat.
        Me = _seatOf[0];
        Game = new ShelemGame(ShelemRules.HouseOf(jokers) with { GameTo = gameTo }, new SeededRandom(seed),
            inSchool ? 3 : ShelemRules.Before(_seatOf[Draw.First]));
        for (var seat = 0; seat < 4; seat++)
            if (seat != Me)
                _brains[seat] = Brain(level, seed ^ 0xB07UL + (ulong)seat);
        // The human's own brain exists only with autoplay, and it is always Hard whatever the
        // table level.
        _myBrain = autoplay ? Brain(Level.Hard, seed ^ 0xC0DEUL) : null;
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt));
        _wait = Thinks();
    }

    public static ShelemSolo Deal(int gameTo, Level level, bool autoplay = false, ulong? seed = null,
        bool jokers = false) =>
        new(gameTo, level, seed ?? (ulong)System.Random.Shared.NextInt64(), autoplay, false, jokers);

    public ShelemGame Game { get; }
    public ShelemDrawing Draw { get; }
    public int GameTo { get; }
    public ShelemRules Rules => Game.Rules;
    public SeatView View => Game.ViewFor(Me);
    public int? Winner => Game.Winner;
    public IReadOnlyList<(int Seat, Card Card)> Flips =>
        InSchool ? [] : Draw.Flips.Select(flip => (flip.Seat, flip.Card)).ToArray();

    public IShelemTable Again() => Deal(GameTo, Strength, false, null, Rules.Jokers);

    public Level Strength { get; }
    public ulong Seed { get; }
    public bool InSchool { get; }
    /// always who you are: the human, or — in School — one watched king
    public int Me { get; }
    public int MyTeam => ShelemRules.TeamOf(Me);
    public bool Autoplay => _myBrain is not null;

    /// <summary>The seat's chair around the table.</summary>
    public int ChairOf(int seat) => _chairOf[seat];

    public string NameOf(int seat) =>
        InSchool ? Kings[seat] : seat == Me ? string.IsNullOrEmpty(Session.Name) ? Words.T("You") : Session.Name : BotNames[ChairOf(seat) - 1];

    public string FaceOf(int seat) =>
        InSchool ? School.KingName(KingsFaces[seat]) : seat == Me ? FaceArt.Mine : FaceArt.ForBot(NameOf(seat));

    public IReadOnlyList<WornCard> FlourishesOf(int seat) =>
        seat == Me && !InSchool ? Flourishes.MyWorn : [];

    /// <summary>
    /// In School no seat counts as a bot, even though bots play every seat.
    /// </summary>
    public bool IsBot(int seat) => seat != Me && !InSchool;

    /// every event, one at a time, in the order it happened
    public bool TryNext(out ShelemEvent happened) => _happened.TryDequeue(out happened);
    public bool Pending => _happened.Count > 0;

    public void Update(double seconds)
    {
        // Nothing moves while events wait in the queue, so the display always shows one event
        // before the next move is made. Nothing moves after a round ends either, until NextRound
        // is called.
        if (Pending || Game.Phase == Phase.RoundOver) return;
        var seat = Game.Turn;
        // an early card or a started run plays itself, one beat apart
        if (seat == Me && Game.Phase == Phase.Playing && (Game.EarlyOf(Me) ?? Game.RunNext(Me)) is { } runCard)
        {
            _beat += seconds;
            if (_beat < Beat) return;
            _beat = 0;
            Play(Me, runCard);
            return;
        }

        // holding run cards the spot nobody has *started* yet — leave the pause on the
        // screen, so the player gets the moment to pick which order the run goes in
        _beat = 0;
        // These launch flags are the only thing that makes the table wait for the human's run
        // choice. Without them, the autoplay brain plays on.
        if (seat == Me && Game.Phase == Phase.Playing && Game.RunsOf(Me).Count > 0 &&
            (Launch.Said.Contains("--run") || Launch.Said.Contains("--run-pick")))
            return;
        var brain = seat == Me ? _myBrain : _brains[seat];
        // With no brain, for the human without autoplay, the turn waits for Say, Lay or Play.
        if (brain is null) return;
        _wait -= seconds;
        if (_wait > 0) return;
        // The think delay resets only after a move is actually made. The first bot move after
        // construction therefore also waits 0.55 s.
        _wait = Thinks();
        var view = Game.ViewFor(seat);
        switch (Game.Phase)
        {
            case Phase.Bidding:
                Say(seat, brain.Bids(view));
                break;
            case Phase.Laying:
                var laying = brain.Lays(view);
                Lay(seat, laying.Cards, laying.Call);
                break;
            default:
                Play(seat, brain.Plays(view));
                break;
        }
    }

    public void Say(int? amount) => Say(Me, amount);
    public void Lay(IReadOnlyList<Card> cards, Call call) => Lay(Me, cards, call);
    public void Play(Card card) => Play(Me, card);

    /// <summary>only cards still on the table may be drawn — the rule
    /// (<see cref="ShelemGame.PlayEarly"/>) would refuse anything else, so honour the table, not the claim</summary>
    public void PlayEarly(Card card)
    {
        var view = View;
        // The view is checked first, and any rule exception is still swallowed. A refused early
        // card changes nothing and queues no event.
        if (!view.CanPlayEarly || !view.EarlyLegal.Contains(card)) return;
        try { Game.PlayEarly(Me, card); }
        catch (ShelemRuleException) { }
    }

    public void TakeBackEarly() => Game.TakeBackEarly(Me);

    /// <summary>you lead your own run — only your turn, only with cards, and only if the rule accepts it;
    /// the run is announced and its first card played</summary>
    public void LeadRun(IReadOnlyList<Card> cards)
    {
        // On a refused run, nothing is queued and no card is played.
        if (Game.Turn != Me || cards.Count == 0) return;
        try { Game.LeadRun(Me, cards); }
        catch (ShelemRuleException) { return; }
        _beat = 0;
        // Ran is queued before the first Played, so the display sees the run announced before its
        // opening card.
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Ran, Me, Run: [.. cards]));
        Play(Me, cards[0]);
    }

    public void NextRound()
    {
        Game.NextRound();
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt));
    }

    private void Say(int seat, int? amount)
    {
        var spoke = amount is { } bid ? Game.Bid(seat, bid) : Game.Pass(seat);
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Spoke, seat, amount));
        if (spoke.AuctionOver)
            _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Won, Game.Declarer!.Value));
        if (!spoke.AllPassed) return;
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.AllPassed));
        // When everyone passes, the game redeals. A second Dealt event follows AllPassed so the
        // display shows the new hands.
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Dealt));
    }

    private void Lay(int seat, IReadOnlyList<Card> cards, Call call)
    {
        Game.Lay(seat, cards, call);
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Laid, seat, Call: call));
    }

    private void Play(int seat, Card card)
    {
        var played = Game.Play(seat, card);
        _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.Played, seat, Card: card, HokmNamed: played.HokmNamed,
            TrickTakenBy: played.TrickTakenBy));
        if (played.RoundOver is { } round)
            _happened.Enqueue(new ShelemEvent(ShelemEvent.Kind.RoundOver, Round: round));
    }

    private IShelemBrain Brain(Level level, ulong seed) =>
        level == Level.Hard
            ? new HardBrain(new SeededRandom(seed), 24, 10, Beat)
            : new EasyBrain();

    private static double Thinks() => 0.55;

    // the same cast as Hokm — naming only, the brain is unchanged
    private static readonly string[] BotNames = ["Bolt", "Gear", "Chip"];
    // and the same four kings School always used
    private static readonly string[] Kings = ["Iraj", "Fereydun", "Tur", "Salm"];
    private static readonly Suit[] KingsFaces = [Suit.Spades, Suit.Hearts, Suit.Diamonds, Suit.Clubs];
    private readonly IShelemBrain _myBrain;
    private readonly IShelemBrain[] _brains = new IShelemBrain[4];
    private readonly Queue<ShelemEvent> _happened = new();
    private readonly int[] _seatOf = [0, 1, 2, 3];
    private readonly int[] _chairOf = [0, 1, 2, 3];
    private double _wait;

    // the pause between the cards of your own early card or run
    private const double Beat = 0.5;
    private double _beat;
}

/// what happened at a Shelem table
public sealed record ShelemEvent(ShelemEvent.Kind What, int Seat = -1, int? Bid = null,
    Call Call = Call.Hokm, Card Card = default, Suit? HokmNamed = null, int? TrickTakenBy = null,
    RoundResult? Round = null, bool CaughtUp = false, IReadOnlyList<Card>? Run = null)
{
    public enum Kind
    {
        Dealt,
        Spoke,
        AllPassed,
        Won,
        Laid,
        /// <summary>someone leads a run — Seat is who leads it; <c>Run</c> is its cards</summary>
        Ran,
        Played,
        /// <summary>A round is over; <c>Round</c> is its result.</summary>
        RoundOver,
        /// <summary>The turn moved on with nothing else to tell: the hand is drawn again.</summary>
        TurnChanged,
    }
}

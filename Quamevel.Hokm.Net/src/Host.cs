/*
 * Runs one four-seat Hokm game over a line-based cord. It seats the players, agrees each hand's
 * shuffle by commit and reveal, and then loops naming trump and playing cards until a team wins;
 * the cover brain answers for any seat that is gone or runs out of time. Every wait reads through
 * Listen, which wraps Hear and also closes tea and call-off votes whose time has run out. Any line
 * that is not the awaited move goes to Chatter, which handles gestures, sayings, tea, call-offs
 * and early cards under per-seat rate limits. Slow lookups run off the loop and queue their
 * answers, which only the hearing loop sends. Resume replays a recorded line log against the kept
 * shuffles to rebuild the game and carry it on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// The game that happens when the room is full.
///
/// It holds the one shared <see cref="HokmGame"/>, seats the players, agrees every shuffle with
/// them by commit and reveal, and lets the cover brain answer for a seat that is gone or too slow.
/// </summary>
public sealed partial class Host
{
    /// <summary>
    /// Not readonly: VoteOnNaras and TakeUp replace it with a copy that has Naras turned on, and
    /// every later rule check reads the replaced value.
    /// </summary>
    HokmRules _rules;
    /// <summary>
    /// Every line to or from a seat goes through the cord, which also reports whether a seat is
    /// gone, counts its returns and moves connections when seats are swapped.
    /// </summary>
    readonly ITableCord _cord;
    /// <summary>
    /// Asked for the trump, call, middle and card ahead of time or in place of a seat, so a hand
    /// can always go on when a seat stays silent.
    /// </summary>
    readonly IPlayerBrain _cover;

    /// <summary>
    /// Compared against the count of true votes only, so with four seats two yeses are enough even
    /// if the other two voted no.
    /// </summary>
    public const int VotesToTurnOn = 2;

    (Seat Asking, HashSet<Seat> Waiting, Stopwatch Clock)? _kettle;
    /// <summary>
    /// _kettle is a tea vote in progress (asker, seats still to answer, its clock), _teaAsked an
    /// agreed break waiting for the next pause in play, _break the break now running, and _calling
    /// a call-off vote in progress; TakeBack replays whichever are set to a returning seat.
    /// </summary>
    Seat? _teaAsked;
    (Seat Asker, Stopwatch Clock)? _break;
    (Seat Asking, HashSet<Seat> Waiting, Stopwatch Clock)? _calling;

    /// <summary>The longest line a seat may send, bar the kinds below that carry more.</summary>
    public const int LongestSaid = 512;
    /// <summary>
    /// TooLong lets lines starting "write " or "help " run to this length, "push " lines to
    /// LongestPush and "vouch " or "vouch-tie " lines to LongestVouch; every other line stops at
    /// LongestSaid.
    /// </summary>
    public const int LongestWritten = 8256;
    public const int LongestPush = 2048;
    public const int LongestVouch = 8192;
    public const int MostBeforeHello = 40;

    /// <summary>
    /// Started when the hakem is announced. Pacing measures the cut's arrival against it, and
    /// OpeningShown subtracts its elapsed time from the pause still owed.
    /// </summary>
    Stopwatch? _sinceHakem;
    /// <summary>
    /// Tells OpeningShown whether this hand had a cut, which picks between the cut-based pause and
    /// the plain shuffle or draw pause.
    /// </summary>
    bool _cutMade;
    /// <summary>
    /// Count of off-loop answers still being worked on, changed only through Interlocked and read
    /// through Volatile, because the answering tasks may finish on other threads.
    /// </summary>
    int _reportsOut;
    /// <summary>
    /// Set by TakeUp when a cut was asked for and never made before the log ended, so Resume can
    /// make it and deal the first cards.
    /// </summary>
    Seat? _cutLeftOpen;

    /// <summary>
    /// One AgreedRandom is handed to the HokmGame once; before each deal Use swaps in a
    /// SeededRandom built from that hand's agreed seed, so every deal follows the shuffle the seats
    /// agreed.
    /// </summary>
    readonly AgreedRandom _agreed = new AgreedRandom(new SeededRandom(1UL));
    /// <summary>
    /// Per-seat presentation, indexed by (int)Seat and filled during Seating; an empty string means
    /// the seat has none, and TellFaces announces a kind only when some seat has it.
    /// </summary>
    readonly string[] _names = new[] { "player", "player", "player", "player" };
    readonly string[] _faces = new[] { "", "", "", "" };
    readonly string[] _thrones = new[] { "", "", "", "" };
    readonly int[] _throneNos = new int[4];
    readonly string[] _backs = new[] { "", "", "", "" };
    readonly int[] _backNos = new int[4];
    readonly string[] _tables = new[] { "", "", "", "" };
    readonly string[] _decks = new[] { "", "", "", "" };
    /// <summary>
    /// -1 is the "no smoke" value that TellFaces checks when deciding whether any dress line needs
    /// to be sent.
    /// </summary>
    readonly int[] _smokes = new[] { -1, -1, -1, -1 };
    readonly int[] _tableNos = new int[4];
    /// <summary>
    /// Every seat starts bare; TellFaces announces seals only when some seat's list is not empty.
    /// </summary>
    readonly IReadOnlyList<(string Name, int No)>[] _seals = new[]
        { HonourLines.Bare, HonourLines.Bare, HonourLines.Bare, HonourLines.Bare };
    /// <summary>
    /// Each seat's worn cards. Wears keeps at most one entry per card and moment, and TellTheDraw
    /// swaps whole lists between seats.
    /// </summary>
    readonly List<WornCard>[] _flourishes = new[]
        { new List<WornCard>(), new List<WornCard>(), new List<WornCard>(), new List<WornCard>() };

    /// <summary>
    /// _toldTheyWereGone lets Missing announce a departure once until TakeBack sees the seat
    /// return. _coverTheNumber marks seats whose number the table makes in the current shuffle
    /// attempt. _brokeTheShuffle marks seats that failed to reveal and stays set for the rest of
    /// that hand's attempts. _toldTheyWereCovered limits the covering notice to one per hand.
    /// </summary>
    readonly bool[] _toldTheyWereGone = new bool[4];
    readonly bool[] _coverTheNumber = new bool[4];
    readonly bool[] _brokeTheShuffle = new bool[4];
    readonly bool[] _toldTheyWereCovered = new bool[4];

    /// <summary>The last return each seat was seen to make, in this sitting.</summary>
    readonly int[] _returnsSeen = new int[4];

    /// <summary>
    /// One opening is added per agreed shuffle. The last one supplies the table's cut and the
    /// numbers and seed revealed at the hand's end, and TakeUp trims the list to the hands actually
    /// dealt.
    /// </summary>
    readonly List<Opening> _openings = new();

    /// <summary>
    /// VoteClock bounds the naras vote, JoinClock the whole of seating, ShuffleClock each of the
    /// commit and reveal phases separately, and TurnClock each naming or card turn.
    /// </summary>
    public TimeSpan VoteClock { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan JoinClock { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan ShuffleClock { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan TurnClock { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How many turns running a seat may time out before it is sat out.</summary>
    public int SitOutAfter { get; init; } = 2;

    /// <summary>The turn clock of a seat that has sat out.</summary>
    public TimeSpan SitOutClock { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// _ranOut counts timeouts in a row and resets when the seat answers in time; _satOut is set
    /// once that count reaches SitOutAfter and switches the seat to SitOutClock.
    /// </summary>
    readonly int[] _ranOut = new int[4];
    readonly bool[] _satOut = new bool[4];

    /// <summary>
    /// Only matters under Paced: NameHokm then lingers for the opening before asking and for
    /// RestShown after the rest of the deal.
    /// </summary>
    public bool WaitsForTheDeal { get; init; } = true;

    /// <summary>
    /// The most times a seat throws in one trick: null for no limit.
    /// </summary>
    public int? ThrowsPerTrick { get; init; } = 3;

    /// <summary>The pause before an early card is played on its seat's turn.</summary>
    public TimeSpan EarlyTurned { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>The pause before the next card of a led run is played.</summary>
    public TimeSpan RunNextLed { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Used only when it holds exactly three positive, strictly increasing values; otherwise throws
    /// never raise a mood.
    /// </summary>
    public int[] MoodAt { get; init; } = new[] { 3, 5, 7 };

    /// <summary>How many throws already left each seat this trick.</summary>
    readonly int[] _thrown = new int[4];

    /// <summary>The throws counted between one seat and one target this hand.</summary>
    readonly Dictionary<(Seat From, string To), int> _thrownThisHand = new();

    /// <summary>
    /// The most sayings a seat may send in one <see cref="ChatterSpell"/>. <c>null</c> is no limit.
    /// </summary>
    public int? SaysPerSpell { get; init; } = 5;

    /// <summary>
    /// The most piles a seat may send in one <see cref="ChatterSpell"/>. <c>null</c> is no limit.
    /// </summary>
    public int? PilesPerSpell { get; init; } = 12;

    /// <summary>The most shoves a seat may send in one spell.</summary>
    public int? ShovesPerSpell { get; init; } = 100;

    /// <summary>The most squares a seat may send in one spell.</summary>
    public int? SquaresPerSpell { get; init; } = 3;

    /// <summary>The most glances a seat may send in one spell.</summary>
    public int? GlancesPerSpell { get; init; } = 6;

    /// <summary>The most questions about other seats a seat may send in one spell.</summary>
    public int? AsksPerSpell { get; init; } = 8;

    /// <summary>The most asides a seat may send in one spell.</summary>
    public int? AsidesPerSpell { get; init; } = 12;

    /// <summary>The rolling window the limits above are counted over.</summary>
    public TimeSpan ChatterSpell { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Rolling windows of timestamps, one queue per seat for each chatter kind, all taken from the
    /// one _chatterClock and pruned by TooMuch. _askedLately is shared by sash, profile and
    /// handover questions.
    /// </summary>
    readonly Queue<TimeSpan>[] _askedLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Queue<TimeSpan>[] _asidesLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Stopwatch _chatterClock = Stopwatch.StartNew();
    readonly Queue<TimeSpan>[] _saidLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Queue<TimeSpan>[] _piledLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Queue<TimeSpan>[] _shovedLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Queue<TimeSpan>[] _squaredLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };
    readonly Queue<TimeSpan>[] _glancedLately = new[] { new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>(), new Queue<TimeSpan>() };

    /// <summary>
    /// SayingsTurn deals each seat a freshly drawn set per hand instead of the full list;
    /// SayingsWait holds sayings back while a trick is partly played.
    /// </summary>
    public bool SayingsTurn { get; init; } = true;
    public bool SayingsWait { get; init; } = true;

    /// <summary>
    /// Draws the sayings dealt when SayingsTurn is on; _thinking below only adds jitter to
    /// CoverThinks.
    /// </summary>
    readonly Random _sayings = new();

    /// <summary>Which seats have asked to be dealt sayings.</summary>
    readonly bool[] _knowsSayings = new bool[4];

    /// <summary>The sayings each seat holds.</summary>
    readonly IReadOnlyList<string>[] _held = new[] { SayLines.Old, SayLines.Old, SayLines.Old, SayLines.Old };

    /// <summary>The sayings held back until the trick in play is over.</summary>
    readonly List<(Seat From, string Word)> _keptSaid = new();

    readonly Random _thinking = new();

    /// <summary>
    /// TeaLength is how long an agreed break lasts; TeaWait is how long a tea vote waits before it
    /// is agreed without the missing answers.
    /// </summary>
    public TimeSpan TeaLength { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan TeaWait { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Breaks each seat has left, filled with TeaBreaks at the start of Play and restored from the
    /// log by TakeUp; each break the seat asked for spends one.
    /// </summary>
    readonly int[] _glasses = new int[4];

    /// <summary>
    /// Set on the asker when its tea vote gets a no, blocking another request from that seat until
    /// StartHand clears it.
    /// </summary>
    readonly bool[] _teaRefused = new bool[4];

    public TimeSpan CallOffWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Allows one call-off request per seat per hand; StartHand clears it.
    /// </summary>
    readonly bool[] _askedThisHand = new bool[4];

    /// <summary>
    /// A null entry means the seat's hello carried no token.
    /// </summary>
    readonly string?[] _tokens = new string?[4];

    /// <summary>
    /// Set when a seat sends "cuts". Only such seats are asked to cut; for the others the table
    /// cuts.
    /// </summary>
    readonly bool[] _knowsCut = new bool[4];

    public TimeSpan CutClock { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Pairs already reported in this game, so each seat reports each other seat at most once.
    /// </summary>
    readonly HashSet<(Seat From, Seat Reported)> _reported = new();

    /// <summary>
    /// Concurrent because the off-loop answer tasks enqueue from wherever they finish; SendAnswers
    /// drains it on the loop.
    /// </summary>
    readonly ConcurrentQueue<(Seat Seat, string Line)> _answers = new();

    /// <summary>
    /// How long a resumed game waits for the seats that were present to come back.
    /// </summary>
    public TimeSpan ReturnClock { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Only stores its arguments; nothing is heard or told until Play or Resume runs.
    /// </summary>
    public Host(HokmRules rules, ITableCord cord, IPlayerBrain cover)
    {
        _rules = rules;
        _cord = cord;
        _cover = cover;
    }

    public bool NarasVote { get; init; }

    /// <summary>
    /// Turns on the pacing pauses (Linger calls) that keep the host's timing in step with the
    /// animations shown at the seats.
    /// </summary>
    public bool Paced { get; init; }

    /// <summary>
    /// Called after each throw that got past the per-trick limit, with the thrower, the target and
    /// the prop.
    /// </summary>
    public Action<Seat, string, Seat>? Thrown { get; init; }

    bool Holds(Seat seat, string word) => _held[(int)seat].Contains(word);

    /// <summary>
    /// Only seats that have asked for sayings with the "sayings" line are dealt them.
    /// </summary>
    void DealSayings()
    {
        foreach (var seat in Seats.All) if (_knowsSayings[(int)seat]) DealSayings(seat);
    }

    /// <summary>
    /// With SayingsTurn the seat's set is drawn anew each hand; otherwise it holds every phrase and
    /// face. The seat is told its new set either way.
    /// </summary>
    void DealSayings(Seat seat)
    {
        _held[(int)seat] = SayingsTurn
            ? SayLines.Draw(_sayings)
            : SayLines.Phrases.Concat(SayLines.Faces).ToArray();
        _cord.Tell(seat, SayLines.Held(_held[(int)seat]));
    }

    /// <summary>
    /// A saying must be one the seat holds and within SaysPerSpell. TooMuch counts it before the
    /// hold check, so one dropped because two are already kept still uses up the spell.
    /// </summary>
    void Say(Seat from, string word)
    {
        if (!Holds(from, word)) return;
        if (TooMuch(_saidLately[(int)from], SaysPerSpell)) return;
        // The hold applies only while a trick has at least one card and is not complete; between
        // tricks and outside play sayings go out at once.
        if (SayingsWait && Game?.Deal is { Phase: DealPhase.Playing, CurrentTrick: { Count: > 0 } trick }
            && !trick.IsComplete)
        {
            // At most two sayings per seat wait for the trick's end; any more are dropped.
            if (_keptSaid.Count(kept => kept.From == from) < 2) _keptSaid.Add((from, word));
        }
        else _cord.TellAll(Lines.Said(from, word));
    }

    /// <summary>
    /// Called by OneCard once a trick completes, releasing kept sayings in the order they were
    /// kept.
    /// </summary>
    void LetTheSaidGo()
    {
        foreach (var (from, word) in _keptSaid) _cord.TellAll(Lines.Said(from, word));
        _keptSaid.Clear();
    }

    /// <summary>
    /// 1500 to 2499 ms, since Next(1000) returns 0 to 999; Ask waits this long for a gone seat
    /// under pacing so the cover's move does not come at once.
    /// </summary>
    TimeSpan CoverThinks => TimeSpan.FromMilliseconds(1500 + _thinking.Next(1000));

    public int TeaBreaks { get; init; }

    public bool MayCallOff { get; init; }

    public bool CalledOff { get; private set; }

    /// <summary>Whether a line is longer than its kind may be.</summary>
    public static bool TooLong(string line)
        => line.Length > LongestSaid
           && (line.Length > LongestWritten || !line.StartsWith("write ", StringComparison.Ordinal) && !line.StartsWith("help ", StringComparison.Ordinal))
           && (line.Length > LongestPush || !line.StartsWith("push ", StringComparison.Ordinal))
           && (line.Length > LongestVouch || !line.StartsWith("vouch ", StringComparison.Ordinal) && !line.StartsWith("vouch-tie ", StringComparison.Ordinal));

    /// <summary>
    /// Whether a line is one a seat may send before its <see cref="Lines.IsHello"/>.
    /// </summary>
    public static bool ComesBeforeHello(string line)
    {
        // These are the presentation kinds Seating reads before a seat's hello; after the hello
        // Seating ignores all of a seat's lines.
        return Lines.IsFace(line, out _) || Lines.IsThrone(line, out _) || Lines.IsCardBack(line, out _)
            || Lines.IsDress(line, out _) || DeckLines.IsWear(line, out _)
            || FlourishLines.IsMine(line, out _) || HonourLines.IsSeal(line, out _);
    }

    public string? TokenOf(Seat seat) => _tokens[(int)seat];

    /// <summary>
    /// Null until the first shuffle is agreed, or after Resume until TakeUp replays a "hakem" line.
    /// </summary>
    public HokmGame? Game { get; private set; }

    /// <summary>The shuffles the table agreed, one per hand.</summary>
    public IReadOnlyList<Opening> Openings => _openings;

    /// <summary>
    /// Seats, announces tea glasses and the vote and rules, then plays. CalledOffNow, thrown by
    /// CallItOff from inside any waiting loop, unwinds to here and ends play quietly, with
    /// CalledOff left set.
    /// </summary>
    public async Task Play()
    {
        await Seating();
        if (TeaBreaks > 0) { Array.Fill(_glasses, TeaBreaks); _cord.TellAll(TeasLine()); _cord.TellAll(Lines.Glasses(_glasses)); }
        await VoteOnNaras();
        if (_rules.Naras) _cord.TellAll("rule naras");
        if (_rules.MiddleOffered) _cord.TellAll("rule middle");
        // Seven hands is the default and goes unannounced; only another target is told.
        if (_rules.HandsToWinGame != 7) _cord.TellAll(Lines.RoundsRule(_rules.HandsToWinGame));
        if (_rules.EarlyPlay) _cord.TellAll(Lines.EarlyRule(_rules.EarlyCooldown));
        if (_rules.PairsStand) _cord.TellAll("rule pairs");
        try
        {
            await PlayTheGame();
        }
        catch (CalledOffNow)
        {
        }
    }

    /// <summary>
    /// When the table lets it, the seats vote on playing naras and saras; enough yeses turn it on
    /// for the whole game.
    /// </summary>
    async Task VoteOnNaras()
    {
        // Skipped when the table does not vote or naras is already on.
        if (!NarasVote || _rules.Naras) return;
        var votes = new bool?[4];
        _cord.TellAll(Lines.VoteAsk(Seconds(VoteClock)));
        var clock = Stopwatch.StartNew();
        // Ends when every seat has voted, the clock runs out, or Listen comes back empty.
        while (Array.IndexOf(votes, null) >= 0)
        {
            var left = VoteClock - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var heard = await Listen(left);
            if (heard is null) break;
            var (seat, line) = heard.Value;
            // Lines that are not votes are still handled as chatter, so a seat can talk during the
            // vote.
            if (!Lines.IsVote(line, out var yes)) { Chatter(seat, line); continue; }
            // Only a seat's first vote counts.
            if (votes[(int)seat] is not null) continue;
            votes[(int)seat] = yes;
            _cord.TellAll(Lines.Voted(seat, yes));
        }

        // Null (no vote) and false both count as no.
        var on = votes.Count(vote => vote == true) >= VotesToTurnOn;
        if (on) _rules = _rules with { Naras = true };
        _cord.TellAll(Lines.VoteOver(on));
    }

    /// <summary>
    /// The first shuffle is agreed before the game exists, so its seed drives the game's first deal
    /// and any draw for the hakem.
    /// </summary>
    async Task PlayTheGame()
    {
        var opening = await Shuffle();
        _agreed.Use(new SeededRandom(opening.Seed));
        Game = new HokmGame(_rules, _agreed, null);
        TellTheDraw();
        await StartHand();
        await PlayOn();
    }

    /// <summary>
    /// A finished hand goes to EndHand, which shuffles and starts the next unless a team has won;
    /// otherwise the hand is either waiting for trump or for a card.
    /// </summary>
    async Task PlayOn()
    {
        while (true)
        {
            if (Game!.Deal.Phase == DealPhase.Finished)
            {
                await EndHand();
                if (Game.Winner is not null) break;
                continue;
            }

            if (Game.Deal.Phase == DealPhase.NamingTrump) await NameHokm();
            else await OneCard();
        }

        await EndTheGame();
    }

    async Task EndTheGame()
    {
        // Catches up any seat that just returned before the result goes out, then gives pending
        // answers up to five seconds.
        TakeBack();
        _cord.TellAll(Lines.GameOver(Game!.Winner!.Value));
        await Answered(TimeSpan.FromSeconds(5));
    }

    // ---------------------------------------------------------------------
    // seating
    // ---------------------------------------------------------------------

    async Task Seating()
    {
        // Loops until all four seats have said hello; JoinClock bounds the whole seating, not each
        // line. It uses Hear directly, since no vote can be running yet.
        var here = new bool[4];
        var clock = Stopwatch.StartNew();
        while (Array.IndexOf(here, false) >= 0)
        {
            var left = JoinClock - clock.Elapsed;
            var heard = left <= TimeSpan.Zero ? null : await Hear(left);
            if (heard is null) throw new HokmWireException("the table never filled");

            var (seat, line) = heard.Value;
            // Once a seat has said hello, every later line from it during seating is ignored.
            if (here[(int)seat]) continue;

            if (Lines.IsFace(line, out var face))
            {
                // "-" clears the face.
                _faces[(int)seat] = face == "-" ? string.Empty : face;
                continue;
            }

            if (Lines.IsThrone(line, out var throne, out var throneNo))
            {
                _thrones[(int)seat] = throne;
                _throneNos[(int)seat] = throneNo;
                continue;
            }

            if (Lines.IsCardBack(line, out var back, out var backNo))
            {
                _backs[(int)seat] = back;
                _backNos[(int)seat] = backNo;
                continue;
            }

            if (Lines.IsDress(line, out var table, out var smoke, out var tableNo))
            {
                // "-" and "tile" both mean no table, and a seat without a table keeps table number
                // 0.
                _tables[(int)seat] = table is "-" or "tile" ? string.Empty : table;
                _smokes[(int)seat] = smoke;
                _tableNos[(int)seat] = _tables[(int)seat].Length == 0 ? 0 : tableNo;
                continue;
            }

            if (DeckLines.IsWear(line, out var deck))
            {
                // A deck everybody has is stored as empty, so only distinct decks get announced.
                _decks[(int)seat] = DeckLines.IsEverybodys(deck) ? string.Empty : deck;
                continue;
            }

            if (FlourishLines.IsMine(line, out var worn))
            {
                // When Worn is supplied a seat's own flourish lines are ignored; Worn is applied
                // after seating instead.
                if (Worn is null) Wears(seat, worn);
                continue;
            }

            if (HonourLines.IsSeal(line, out var sealing))
            {
                _seals[(int)seat] = sealing;
                continue;
            }

            // Any other line before the hello is dropped.
            if (!Lines.IsHello(line, out var name, out var token))
                continue;

            _names[(int)seat] = name;
            // An empty or missing token is stored as null.
            _tokens[(int)seat] = string.IsNullOrEmpty(token) ? null : token;
            here[(int)seat] = true;
            _cord.Tell(seat, Lines.You(seat));
        }

        // Applied only when Worn has exactly four entries; a null entry leaves that seat with
        // nothing worn.
        if (Worn is { Length: 4 } said)
            foreach (var seat in Seats.All) if (said[(int)seat] is { } cards) Wears(seat, cards);

        _cord.TellAll(Lines.Table(_names));
        TellFaces();
        TellFlourishes();
    }

    /// <summary>A card worn again at the same moment replaces the one worn before.</summary>
    void Wears(Seat seat, IEnumerable<WornCard> worn)
    {
        // Two cards with the same card and moment keep only the later; the same card at different
        // moments keeps both.
        var hung = _flourishes[(int)seat];
        foreach (var card in worn)
        {
            hung.RemoveAll(one => one.Card == card.Card && one.Moment == card.Moment);
            hung.Add(card);
        }
    }

    /// <summary>The flourishes every seat wears, one announcement per seat.</summary>
    void TellFlourishes()
    {
        // Nothing is sent when no seat wears anything; otherwise every seat gets a line, empty
        // lists included.
        if (Array.TrueForAll(_flourishes, worn => worn.Count == 0)) return;

        foreach (var seat in Seats.All) _cord.TellAll(FlourishLines.Chair(seat, _flourishes[(int)seat]));
    }

    /// <summary>The faces, seals, thrones, backs, decks and dress of every seat, each kind only if any seat has one.</summary>
    void TellFaces()
    {
        // Each kind is all-or-nothing: if any seat has one, all four seats' lines of that kind are
        // sent. Dress goes out when any seat has a table or a smoke other than -1.
        if (!Array.TrueForAll(_faces, face => face.Length == 0))
            foreach (var seat in Seats.All) _cord.TellAll(Lines.Face(seat, _faces[(int)seat]));
        if (!Array.TrueForAll(_seals, worn => worn.Count == 0))
            foreach (var seat in Seats.All) _cord.TellAll(HonourLines.Sealed(seat, _seals[(int)seat]));
        if (!Array.TrueForAll(_thrones, throne => throne.Length == 0))
            foreach (var seat in Seats.All) _cord.TellAll(Lines.Throne(seat, _thrones[(int)seat], _throneNos[(int)seat]));
        if (!Array.TrueForAll(_backs, back => back.Length == 0))
            foreach (var seat in Seats.All) _cord.TellAll(Lines.CardBack(seat, _backs[(int)seat], _backNos[(int)seat]));
        if (!Array.TrueForAll(_decks, deck => deck.Length == 0))
            foreach (var seat in Seats.All) _cord.TellAll(DeckLines.Of(seat, _decks[(int)seat]));
        if (Array.TrueForAll(_tables, table => table.Length == 0) && Array.TrueForAll(_smokes, smoke => smoke == -1))
            return;
        foreach (var seat in Seats.All)
            _cord.TellAll(Lines.Dress(seat, _tables[(int)seat], _smokes[(int)seat], _tableNos[(int)seat]));
    }

    // ---------------------------------------------------------------------
    // the shuffle
    // ---------------------------------------------------------------------

    /// <summary>
    /// For one deal. Every player commits to a number without anyone having seen another's; then they
    /// open. Only once every number is in the open does anyone know the order the cards fall in.
    /// A broken shuffle is tried again, a few times at most.
    /// </summary>
    async Task<Opening> Shuffle()
    {
        // Cleared once per hand, not per attempt, so a seat that broke a try stays covered in
        // every later try for this hand and is told at most once.
        Array.Clear(_brokeTheShuffle);
        Array.Clear(_toldTheyWereCovered);
        // With four seats this allows five attempts before the game gives up.
        for (int attempt = 0; attempt < Seats.All.Count + 1; attempt++)
        {
            var opening = await OneShuffle();
            if (opening is not null) { _openings.Add(opening); return opening; }
            _cord.TellAll(Lines.No("the shuffle broke, again from the top"));
        }
        throw new HokmWireException("the table could not agree a shuffle");
    }

    /// <summary>
    /// Two timed phases. First every uncovered seat commits a fingerprint; the table then makes
    /// numbers for covered and late seats and announces all commits. Then every seat still owing
    /// reveals a number that must match its fingerprint. It returns null when any number is
    /// missing.
    /// </summary>
    async Task<Opening?> OneShuffle()
    {
        var fingerprints = new string?[4];
        var numbers = new string?[4];
        // Seats that came back get the state before the shuffle starts, so they can take part in
        // it.
        TakeBack();
        foreach (var seat in Seats.All)
            _coverTheNumber[(int)seat] = _cord.Gone(seat) || _brokeTheShuffle[(int)seat];
        _cord.TellAll("shuffle");

        var clock = Stopwatch.StartNew();
        // Numbers are all null in this phase, so this waits only for fingerprints from seats the
        // table is not covering.
        while (Waiting(fingerprints, numbers))
        {
            var left = ShuffleClock - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var heard = await Listen(left);
            if (heard is null) break;

            var (seat, line) = heard.Value;
            if (Lines.IsCommit(line, out var hash))
            {
                // Only a seat's first commit counts, and commits from covered seats are ignored.
                if (!_coverTheNumber[(int)seat]) fingerprints[(int)seat] ??= hash;
                continue;
            }

            Chatter(seat, line);
        }

        for (int i = 0; i < 4; i++)
        {
            // Covered seats always get a number made by the table, even if they sent a commit.
            if (fingerprints[i] is not null && !_coverTheNumber[i]) continue;
            if (!_coverTheNumber[i]) Covered((Seat)i, "your fingerprint did not come in time, the table made your number");
            _coverTheNumber[i] = true;
            // The table keeps its made numbers, so in the reveal phase covered seats already count
            // as answered.
            numbers[i] = Ritual.NewNumber();
            fingerprints[i] = Ritual.Fingerprint(numbers[i]!);
        }

        for (int i = 0; i < 4; i++)
            _cord.TellAll(Lines.Committed((Seat)i, fingerprints[i]!, _coverTheNumber[i]));

        _cord.TellAll("open");

        clock.Restart();
        while (Waiting(numbers))
        {
            var left = ShuffleClock - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var heard = await Listen(left);
            if (heard is null) break;

            var (seat, line) = heard.Value;
            if (!Lines.IsReveal(line, out var number)) { Chatter(seat, line); continue; }
            if (numbers[(int)seat] is not null) continue;
            // A number that does not match the promised fingerprint is refused, but the seat may
            // send another before the clock runs out.
            if (!Ritual.Keeps(fingerprints[(int)seat]!, number))
            {
                _cord.Tell(seat, Lines.No("that number is not the one you promised"));
                continue;
            }

            numbers[(int)seat] = number;
        }

        var broke = false;
        for (int i = 0; i < 4; i++)
        {
            if (numbers[i] is not null) continue;
            // The missing seat is covered for the rest of this hand's attempts, so the retry
            // cannot stall on it again.
            _brokeTheShuffle[i] = true;
            Covered((Seat)i, "your number did not come, the table makes yours until this hand is dealt");
            broke = true;
        }

        // Every entry is non-null at this point, because missing numbers set broke; the opening
        // records which seats the table covered.
        return broke ? null : Opening.From(fingerprints.Select(f => f!).ToArray(), numbers.Select(n => n!).ToArray(), _coverTheNumber.ToArray());
    }

    /// <summary>
    /// Tells a seat once why the table made its number for it; a seat that is gone is not told.
    /// </summary>
    void Covered(Seat seat, string why)
    {
        // Gone seats are skipped without setting the flag.
        if (_toldTheyWereCovered[(int)seat] || _cord.Gone(seat)) return;
        _toldTheyWereCovered[(int)seat] = true;
        _cord.Tell(seat, Lines.No(why));
    }

    /// <summary>
    /// True while some seat has neither value and is not covered by the table.
    /// </summary>
    bool Waiting(string?[] first, string?[] second)
    {
        for (int seat = 0; seat < 4; seat++)
            if (first[seat] is null && second[seat] is null && !_coverTheNumber[seat]) return true;
        return false;
    }

    bool Waiting(string?[] only)
    {
        for (int seat = 0; seat < 4; seat++)
            if (only[seat] is null) return true;
        return false;
    }

    // ---------------------------------------------------------------------
    // the hakem
    // ---------------------------------------------------------------------

    /// <summary>
    /// Tells the draw for the first hakem, and, when the draw seats the partners anew, swaps the two
    /// seats and everything the host keeps about them.
    /// </summary>
    void TellTheDraw()
    {
        // Only a game that drew for its hakem shows the draw. When the draw swaps two seats, the
        // cord's connections and the per-seat arrays exchanged here move together, so each player
        // keeps their own details in the new chair.
        if (Game!.Drawn is not { } drawn) return;
        foreach (var flip in drawn.Flips) _cord.TellAll(Lines.Drew(flip.Seat, flip.Card));
        _cord.TellAll(Lines.Drawn(drawn.Hakem, drawn.Partner));
        if (drawn.Swap is not { } swap) return;

        var (one, other) = swap;
        _cord.TellAll(Lines.Swap(one, other));
        _cord.Swap(one, other);
        Exchange(_names, one, other);
        Exchange(_faces, one, other);
        Exchange(_thrones, one, other);
        Exchange(_throneNos, one, other);
        Exchange(_backs, one, other);
        Exchange(_backNos, one, other);
        Exchange(_tables, one, other);
        Exchange(_decks, one, other);
        Exchange(_smokes, one, other);
        Exchange(_tableNos, one, other);
        Exchange(_seals, one, other);
        Exchange(_flourishes, one, other);
        Exchange(_tokens, one, other);
        Exchange(_coverTheNumber, one, other);
        Exchange(_toldTheyWereGone, one, other);
        Exchange(_returnsSeen, one, other);
        Exchange(_ranOut, one, other);
        Exchange(_satOut, one, other);
        Exchange(_knowsCut, one, other);
        Exchange(_knowsSayings, one, other);
        Exchange(_held, one, other);
        _cord.TellAll(Lines.Table(_names));
        TellFaces();
        TellFlourishes();
        _cord.Tell(one, Lines.You(one));
        _cord.Tell(other, Lines.You(other));
    }

    /// <summary>
    /// A tuple swap of the two seats' entries in one array.
    /// </summary>
    static void Exchange<T>(T[] things, Seat one, Seat other)
        => (things[(int)one], things[(int)other]) = (things[(int)other], things[(int)one]);

    async Task StartHand()
    {
        // Per-hand reset: throws, call-off asks, tea refusals and held-back sayings, then a fresh
        // deal of sayings.
        Array.Clear(_thrown);
        Array.Clear(_askedThisHand);
        Array.Clear(_teaRefused);
        _thrownThisHand.Clear();
        _keptSaid.Clear();
        DealSayings();
        _cord.TellAll(Lines.Pack(Game!.PackHolder));
        _cord.TellAll(Lines.Hakem(Game.Deal.Hakem));
        // Restarted each hand so the cut's pacing is measured from this hakem's announcement.
        _sinceHakem = Stopwatch.StartNew();
        _cutMade = false;
        await CutThePack();
        TellTheFirst();
    }

    /// <summary>Whether this hand's hakem was drawn for, which is the first hand of a drawn game.</summary>
    bool Drew => Game!.Drawn is not null && Game.Hands.Count == 0;

    /// <summary>
    /// The hakem's partner cuts the pack. A chair that knows the cut is asked and given
    /// <see cref="CutClock"/>; one that does not, or is gone, has the table cut for it.
    /// </summary>
    async Task CutThePack()
    {
        // Without TahBor there is no cut. The cutter is the hakem's partner. A gone seat, or one
        // that never said "cuts", has the table cut for it; under pacing the table waits only for
        // a present seat that does not know the cut.
        if (!_rules.TahBor) return;
        var cutter = Seats.Partner(Game!.Deal.Hakem);
        if (_cord.Gone(cutter) || !_knowsCut[(int)cutter])
        {
            // Under pacing the table waits for the pack to reach a chair that is there.
            if (Paced && Touchable(cutter)) await Linger((Drew ? CutReachedAfterDraw : CutReached) - _sinceHakem!.Elapsed);
            MakeTheCut(cutter, null, false);
            return;
        }

        _cord.TellAll(Lines.CutAsk(cutter, (int)CutClock.TotalMilliseconds));
        var clock = Stopwatch.StartNew();
        // Under pacing the cutter's clock starts as the held pack reaches it, as the client's does;
        // a cut said before then (a bot's, at once) is still taken.
        var reached = Paced ? (Drew ? CutReachedAfterDraw : CutReached) - _sinceHakem!.Elapsed : TimeSpan.Zero;
        // Example: paced, not a drawn hand, 2 s since the hakem: reached is 6.7 - 2 = 4.7 s, so
        // the window is 4.7 + 10 + 1 = 15.7 s. An expired or empty wait makes an asked cut of 0.
        while (true)
        {
            var left = reached + CutClock + CutGrace - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var heard = await Listen(left);
            if (heard is null) break;
            var (seat, line) = heard.Value;
            // A cut from another seat, or one Cutting refuses, falls through to Chatter, which
            // drops it.
            if (seat == cutter && Lines.IsCut(line, out var cards) && Cutting.Allowed(cards))
            {
                MakeTheCut(cutter, cards, true);
                return;
            }
            Chatter(seat, line);
        }
        MakeTheCut(cutter, null, true);
    }

    /// <summary>Each seat's first cards, and how many were dealt.</summary>
    void TellTheFirst()
    {
        // The first cards are sent privately, and the dealt count is announced from the hakem's
        // hand.
        var deal = Game!.Deal;
        foreach (var seat in Seats.All) _cord.Tell(seat, Lines.Hand(deal.HandOf(seat)));
        _cord.TellAll(Lines.Dealt(deal.HandOf(deal.Hakem).Count));
    }

    void MakeTheCut(Seat seat, int? cards, bool asked)
    {
        // An answered cut uses the seat's number. An asked seat that never answered cuts 0. An
        // unasked seat gets the table's cut, derived from the last agreed seed, so every seat can
        // reproduce it.
        var n = cards ?? (asked ? 0 : Cutting.ByTheTable(_openings[^1].Seed));
        Game!.Cut(n);
        _cutMade = true;
        _cord.TellAll(Lines.CutMade(seat, n, cards is null));
    }

    /// <summary>How long the opening of a hand is shown before the hakem is asked.</summary>
    TimeSpan OpeningShown()
    {
        // Not cut: the fixed draw or shuffle pause. Cut: the cut's arrival plus CutLaid, less the
        // time already gone, never below CutLaid. Example: no draw, 3 s since the hakem gives 6.7
        // + 4.2 - 3 = 7.9 s; after 20 s it is 4.2 s.
        var together = Drew;

        if (!_cutMade) return together ? DrawShown : ShuffleShown;

        var reached = (together ? CutReachedAfterDraw : CutReached) + CutLaid;
        var elapsed = _sinceHakem is null ? reached : reached - _sinceHakem.Elapsed;
        return elapsed > CutLaid ? elapsed : CutLaid;
    }

    /// <summary>
    /// The cover brain's trump, call and middle are worked out first as the fallback. The seat gets
    /// up to three tries within its clock, and "sitin" restarts the clock without using a try. The
    /// result is applied to the game and the full hands are re-sent.
    /// </summary>
    async Task NameHokm()
    {
        var deal = Game!.Deal;
        var seat = deal.Hakem;
        if (Paced && WaitsForTheDeal) await Linger(OpeningShown());
        TellTurn(seat);
        var view = Game.ViewFor(seat);
        var suit = _cover.ChooseTrump(view);
        var calls = view.CanCallNaras ? _cover.ChooseCall(view) : Call.Hokm;
        var middle = calls == Call.Hokm && view.CanCallMiddle && _cover.CallsMiddle(view);
        var clock = Stopwatch.StartNew();
        var said = false;
        for (int tries = 0; tries < 3; tries++)
        {
            var left = ClockOf(seat) - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var line = await Ask(seat, left);
            if (line is null) break;
            if (line == "sitin") { clock.Restart(); TellTurn(seat); tries--; continue; }
            // A named hokm overrides any fallback call or middle.
            if (Lines.IsHokm(line, out var named)) { suit = named; middle = false; calls = Call.Hokm; said = true; break; }
            if (Lines.IsCall(line, out var calling) && view.CanCallNaras)
            { calls = calling; middle = false; said = true; break; }
            if (line == "middle" && view.CanCallMiddle)
            { calls = Call.Hokm; middle = true; said = true; break; }
            _cord.Tell(seat, Lines.No(
                line == "middle" ? "this table does not play the partner's middle"
                : Lines.IsCall(line, out _) ? "this table does not play naras and saras" : "say hokm and a suit"));
        }

        // Any accepted answer clears the timeout run; silence or three bad lines count as running
        // out.
        if (said) InTime(seat); else RanOut(seat);

        if (calls != Call.Hokm)
        {
            Game.NameCall(seat, calls);
            _cord.TellAll(Lines.NoHokm(seat, calls));
        }
        else if (middle)
        {
            // The middle's shown card decides the suit, whatever the fallback suit was.
            var shown = Game.CallMiddle(seat);
            suit = shown.Suit;
            _cord.TellAll(Lines.Middle(Seats.Partner(seat), shown));
        }
        else
        {
            Game.NameTrump(seat, suit);
        }

        if (calls == Call.Hokm) _cord.TellAll(Lines.Hokm(seat, suit));
        // Every seat gets its whole hand again, now including the cards dealt after the naming.
        foreach (var each in Seats.All)
            _cord.Tell(each, Lines.Hand(deal.HandOf(each)));
        _cord.TellAll(Lines.Dealt(deal.HandOf(seat).Count));

        if (Paced && WaitsForTheDeal) await Linger(RestShown);
    }

    void TellTurn(Seat seat)
    {
        // The clock is announced in whole seconds, rounded from the seat's current turn length.
        _cord.TellAll(Lines.Clock((int)Math.Round(ClockOf(seat).TotalSeconds)));
        _cord.TellAll(Lines.Turn(seat));
    }

    /// <summary>
    /// A seat that has sat out answers on the faster clock until it speaks in time once.
    /// </summary>
    TimeSpan ClockOf(Seat seat) => _satOut[(int)seat] && SitOutClock < TurnClock ? SitOutClock : TurnClock;

    /// <summary>A seat that spoke in time carries no count towards sitting out.</summary>
    void InTime(Seat seat) { _ranOut[(int)seat] = 0; SitIn(seat, played: true); }

    /// <summary>A seat that timed out adds one to the run it is carrying.</summary>
    void RanOut(Seat seat)
    {
        // Nothing is counted when sitting out is off, the seat already sits out, or it is gone.
        // With SitOutAfter 2 the second timeout in a row sits the seat out.
        if (SitOutAfter <= 0 || _satOut[(int)seat] || _cord.Gone(seat)) return;
        if (++_ranOut[(int)seat] >= SitOutAfter) { _satOut[(int)seat] = true; _cord.TellAll(Lines.SatOut(seat)); }
    }

    /// <summary>
    /// Returns false when the seat was not sitting out. After a real move the run restarts at 0;
    /// after a bare "sitin" it is set to SitOutAfter - 1 (1 when it is 2), so one more timeout sits
    /// the seat out again.
    /// </summary>
    bool SitIn(Seat seat, bool played = false)
    {
        if (!_satOut[(int)seat]) return false;
        _satOut[(int)seat] = false;
        _ranOut[(int)seat] = played ? 0 : Math.Max(0, SitOutAfter - 1);
        _cord.TellAll(Lines.SatIn(seat));
        return true;
    }

    /// <summary>
    /// Waits out a pause, still answering whatever the seats send meanwhile.
    /// </summary>
    async Task Linger(TimeSpan span)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var left = span - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var heard = await Listen(left);
            if (heard is null) { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(50, left.TotalMilliseconds))); continue; }
            Chatter(heard.Value.Seat, heard.Value.Line);
        }
    }

    /// <summary>
    /// An early card, or the next card of a led run, is played without asking after its pacing
    /// pause and does not touch the timeout run. Otherwise the seat gets three tries within its
    /// clock, and the cover brain chooses if none works.
    /// </summary>
    async Task OneCard()
    {
        var deal = Game!.Deal;
        var seat = deal.Turn;
        TellTurn(seat);
        Card? chosen = null;
        var clock = Stopwatch.StartNew();
        var waited = false;
        if (deal.EarlyOf(seat) is { } early)
        {
            chosen = early;
            if (Paced) await Linger(EarlyTurned);
        }
        else if (deal.RunNext(seat) is { } next)
        {
            chosen = next;
            if (Paced) await Linger(RunNextLed);
        }
        else waited = true;

        for (int tries = 0; chosen is null && tries < 3; tries++)
        {
            var left = ClockOf(seat) - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            var line = await Ask(seat, left);
            if (line is null) break;
            if (line == "sitin") { clock.Restart(); TellTurn(seat); tries--; continue; }

            if (Lines.IsRun(line, out var run))
            {
                // The game checks the run; a refused run costs one try.
                try { Game.LeadRun(seat, run); }
                catch (HokmRuleException) { _cord.Tell(seat, Lines.No("that is not a run you may lead")); continue; }
                _cord.TellAll(Lines.RunLed(seat, run));
                chosen = run[0];
                break;
            }

            if (!Lines.IsPlay(line, out var choice)) { _cord.Tell(seat, Lines.No("say play and a card")); continue; }
            // The card must be among the seat's legal moves; an illegal one costs a try.
            if (!deal.LegalMoves(seat).Contains(choice))
            {
                _cord.Tell(seat, Lines.No("you cannot play that one"));
                continue;
            }

            chosen = choice;
            break;
        }

        if (waited && chosen is not null) InTime(seat);
        else if (waited) RanOut(seat);

        var card = chosen ?? _cover.ChooseCard(Game.ViewFor(seat));
        var before = deal.CompletedTricks.Count;
        // Whether the middle was lying before the play; if it is gone afterwards, the play took it
        // and the taking is announced for the hakem's partner.
        var lying = deal.MiddleLying;
        Game.Play(seat, card);
        _cord.TellAll(Lines.Play(seat, card));

        if (lying && !deal.MiddleLying)
            _cord.TellAll(Lines.MiddleTaken(Seats.Partner(deal.Hakem)));

        // No new completed trick means the turn ends here.
        if (deal.CompletedTricks.Count <= before) return;

        _cord.TellAll(Lines.Trick(deal.CompletedTricks[^1].Winner(deal.Trump, deal.Call)));
        // A completed trick resets the per-trick throw counts and releases held sayings before the
        // trick pause.
        Array.Clear(_thrown);
        LetTheSaidGo();

        if (Paced) await Linger(TrickShown);
        // An agreed break waits until the trick is over, the hand is still in play, and no run is
        // being led.
        if (_teaAsked is not null && deal.Phase == DealPhase.Playing && !deal.InRun)
            await TeaBreak();
    }

    /// <summary>
    /// Team totals add seats 0 and 2 and seats 1 and 3.
    /// </summary>
    string TeasLine() => Lines.Teas(TeaBreaks, _glasses[0] + _glasses[2], _glasses[1] + _glasses[3]);

    /// <summary>
    /// A seat with a glass left asks for a tea break: the other seats that are there are asked, and
    /// the break is agreed once they all say yes.
    /// </summary>
    void AskForTea(Seat from)
    {
        // Refused when tea is off, there is no game, the game is won, the asker has no glasses, a
        // vote, an agreed break or a running break exists, or the asker was refused this hand.
        if (TeaBreaks <= 0 || Game is null || Game.Winner is not null || _glasses[(int)from] <= 0
            || _kettle is not null || _teaAsked is not null || _break is not null || _teaRefused[(int)from]) return;
        var waiting = Seats.All.Where(seat => seat != from && !_cord.Gone(seat)).ToHashSet();
        // With no other seat present, the break is agreed at once.
        if (waiting.Count == 0)
        {
            TeaAgreed(from);
            return;
        }
        _kettle = (from, waiting, Stopwatch.StartNew());
        _cord.TellAll(Lines.Kettle(from, Seconds(TeaWait), waiting));
    }

    /// <summary>
    /// A no ends the kettle at once; once every seat waited on said yes, the break is agreed.
    /// </summary>
    void AnswerTheTea(Seat from, bool yes)
    {
        // Only answers from a seat still being waited on count; repeats and outsiders are ignored.
        if (_kettle is not { } kettle || !kettle.Waiting.Contains(from)) return;
        var (asker, waiting, _) = kettle;
        _cord.TellAll(Lines.TeaSaid(from, yes));
        if (!yes)
        {
            _kettle = null;
            // A no refuses the asker, not the seat that said no.
            _teaRefused[(int)asker] = true;
            _cord.TellAll("tea-");
            return;
        }
        waiting.Remove(from);
        if (waiting.Count == 0) TeaAgreed(asker);
    }

    /// <summary>
    /// Seats that are gone are not waited on, and once <see cref="TeaWait"/> has passed the break
    /// is agreed without the rest.
    /// </summary>
    void WatchTheKettle()
    {
        // Gone seats are dropped from the waiting list. An empty list or an expired TeaWait agrees
        // the break, unlike a call-off, which lapses when its time runs out.
        if (_kettle is not { } kettle) return;
        kettle.Waiting.RemoveWhere(_cord.Gone);
        if (kettle.Waiting.Count == 0 || kettle.Clock.Elapsed >= TeaWait) TeaAgreed(kettle.Asking);
    }

    void TeaAgreed(Seat asker)
    {
        _kettle = null;
        // A break agreed after the game is won is cancelled instead.
        if (Game?.Winner is not null) { _cord.TellAll("tea-"); return; }
        _teaAsked = asker;
        _cord.TellAll(Lines.TeaAsked(asker));
    }

    /// <summary>
    /// Spends the asker's glass, then listens in slices of at most 500 ms with TakeBack before
    /// each, so seats returning mid-break are told it is on.
    /// </summary>
    async Task TeaBreak()
    {
        var asker = _teaAsked!.Value;
        _teaAsked = null;
        _glasses[(int)asker]--;

        var clock = Stopwatch.StartNew();
        _break = (asker, clock);
        _cord.TellAll(Lines.Break(Seconds(TeaLength), asker));
        while (true)
        {
            var left = TeaLength - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            TakeBack();
            var heard = await Listen(left < TimeSpan.FromMilliseconds(500) ? left : TimeSpan.FromMilliseconds(500));
            if (heard is null) { await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(50, Math.Max(1, left.TotalMilliseconds)))); continue; }
            Chatter(heard.Value.Seat, heard.Value.Line);
        }
        _break = null;
        _cord.TellAll("resume");
    }

    /// <summary>
    /// Rounds up and never goes below one. For example 0.2 s gives 1, 10.01 s gives 11, and a
    /// negative span gives 1.
    /// </summary>
    static int Seconds(TimeSpan span) => Math.Max(1, (int)Math.Ceiling(span.TotalSeconds));

    async Task EndHand()
    {
        var result = Game!.Deal.Result!.Value;
        _cord.TellAll(Lines.Over(result));
        _cord.TellAll(Lines.Score(Game.Score(Team.NorthSouth), Game.Score(Team.EastWest)));

        var opening = _openings[^1];
        // Each seat's number and the seed are revealed after the hand, so seats can check the deal
        // against the commits they saw.
        for (int i = 0; i < 4; i++) _cord.TellAll(Lines.Opened((Seat)i, opening.Numbers[i]));
        _cord.TellAll(Lines.Seed(opening.Seed));

        await AfterTheSeed();
    }

    /// <summary>
    /// On a win any pending tea is dropped and nothing more happens. Otherwise: the pause, any
    /// agreed break, a new shuffle, the seed swapped in before NextDeal so the deal follows it, and
    /// the next hand's start.
    /// </summary>
    async Task AfterTheSeed()
    {
        if (Game!.Winner is not null)
        {
            _teaAsked = null;
            _kettle = null;
            return;
        }

        if (Paced) await Linger(OverShown);
        if (_teaAsked is not null) await TeaBreak();

        var opening = await Shuffle();
        _agreed.Use(new SeededRandom(opening.Seed));
        Game.NextDeal();
        await StartHand();
    }

    async Task<string?> Ask(Seat seat, TimeSpan within)
    {
        TakeBack();
        // A gone seat is announced once and, under pacing, waits a cover-thinking pause; null then
        // lets the cover brain answer.
        if (_cord.Gone(seat)) { Missing(seat); if (Paced) await Linger(CoverThinks); return null; }

        var clock = Stopwatch.StartNew();
        while (true)
        {
            var left = within - clock.Elapsed;
            if (left <= TimeSpan.Zero) return null;
            // Listens in BackEar slices so TakeBack runs between them and a returning seat is
            // caught up during a long turn.
            var ear = left < BackEar ? left : BackEar;

            var since = clock.Elapsed;
            var heard = await Listen(ear);
            if (heard is null)
            {
                // The slice covered all the time that was left, so the turn is over.
                if (ear >= left) return null;

                // An ear that came back well before its time means nothing more is coming.
                if (clock.Elapsed - since < ear / 2) return null;
                TakeBack();
                continue;
            }

            var (from, line) = heard.Value;
            if (from == seat && line == "sitin")
            {
                // "sitin" is returned to the caller only when it actually brought the seat back;
                // otherwise it is ignored.
                if (!SitIn(seat)) continue;
                return line;
            }

            // Only a move from the seat whose turn it is ends the wait; everything else, including
            // others' moves, is chatter.
            if (from == seat && IsMove(line)) return line;
            Chatter(from, line);
        }
    }

    /// <summary>Whether a line is a move of the seat whose turn it is.</summary>
    static bool IsMove(string line)
        => Lines.Verb(line) is "play" or "run" or "hokm" or "middle" or "call" && !Lines.IsReport(line, out _) && !IsGesture(line);

    /// <summary>
    /// Lines whose verb matches a move but which are gestures, such as "middle take", early cards
    /// or reports, are kept out of IsMove by this list.
    /// </summary>
    static bool IsGesture(string line)
        => Lines.IsThrow(line, out _, out _) || Lines.IsSay(line, out _)
        || Lines.IsPile(line, out _, out _, out _, out _) || Lines.IsPileTurn(line, out _, out _)
        || Lines.IsShove(line, out _, out _, out _, out _) || line == "square"
        || Lines.IsGlance(line, out _) || Lines.IsTea(line) || Lines.IsTeaAnswer(line, out _) || Lines.IsReady(line)
        || Lines.IsCallOff(line) || Lines.IsCallOffAnswer(line, out _) || TalkLines.IsAside(line)
        || HonourLines.IsSashOfSeat(line, out _) || ProfileLines.IsOfSeat(line, out _)
        || line == "middle take" || Lines.IsEarly(line, out _) || line == "early back"
        || HandoverLines.IsAnswer(line, out _, out _);

    /// <summary>
    /// Handles every line that is not an awaited move: it records preferences, dispatches tea,
    /// call-off, early and middle lines, and rate-limits the social kinds per seat by TooMuch
    /// before passing them on.
    /// </summary>
    void Chatter(Seat from, string line)
    {
        if (line == "cuts") { _knowsCut[(int)from] = true; return; }
        if (line == "sayings")
        {
            // The first "sayings" deals the seat a set; later ones re-send what it holds.
            if (_knowsSayings[(int)from]) _cord.Tell(from, SayLines.Held(_held[(int)from]));
            else
            {
                _knowsSayings[(int)from] = true;
                DealSayings(from);
            }
            return;
        }
        // A cut heard outside the cutter's turn is dropped.
        if (Lines.IsCut(line, out _)) return;

        if (Lines.IsTea(line)) AskForTea(from);
        else if (Lines.IsTeaAnswer(line, out var yes)) AnswerTheTea(from, yes);
        else if (Lines.IsCallOff(line)) AskToCallOff(from);
        else if (Lines.IsCallOffAnswer(line, out var calloff)) AnswerTheCall(from, calloff);
        else if (line == "sitin") SitIn(from);
        else if (line == "middle take")
        {
            if (Game?.TakeMiddle(from) ?? false) _cord.TellAll(Lines.MiddleTaken(from));
        }
        else if (Lines.IsEarly(line, out var card)) ComeEarly(from, card);
        else if (line == "early back")
        {
            if (Game?.TakeBackEarly(from) ?? false) _cord.TellAll(Lines.EarlyUp(from));
        }
        else if (Lines.IsThrow(line, out var target, out var prop))
        {
            // The per-trick limit is checked before counting, so a throw over the limit is dropped
            // without counting.
            if (ThrowsPerTrick is { } most && _thrown[(int)from] >= most) return;
            _thrown[(int)from]++;
            _cord.TellAll(Lines.Threw(target, prop));
            Thrown?.Invoke(from, target, prop);
            // The count for this thrower and target over the hand. With MoodAt 3, 5, 7 the third
            // throw raises mood 1, the fifth mood 2, the seventh mood 3, and other throws raise
            // none.
            var thrown = _thrownThisHand[(from, target)] = _thrownThisHand.GetValueOrDefault((from, target)) + 1;
            if (MoodAt is [var first, var second, var third] && 0 < first && first < second && second < third)
            {
                var mood = thrown == first ? 1 : thrown == second ? 2 : thrown == third ? 3 : 0;
                if (mood > 0) _cord.TellAll(Lines.Mood(from, target, mood));
            }
        }
        else if (Lines.IsSay(line, out var phrase)) Say(from, phrase);
        else if (Lines.IsPile(line, out var pileSeat, out var turned, out var a, out var b))
        {
            if (TooMuch(_piledLately[(int)from], PilesPerSpell)) return;
            _cord.TellAll(Lines.Piled(from, pileSeat, turned, a, b));
        }
        else if (Lines.IsPileTurn(line, out var turnSeat, out var face))
        {
            if (TooMuch(_piledLately[(int)from], PilesPerSpell)) return;
            _cord.TellAll(Lines.PiledTurn(from, turnSeat, face));
        }
        else if (Lines.IsShove(line, out var shoveSeat, out var behind, out var forehead, out var lateral))
        {
            if (TooMuch(_shovedLately[(int)from], ShovesPerSpell)) return;

            // Shoves and glances go to every seat but the sender.
            var movement = Lines.Shoved(from, shoveSeat, behind, forehead, lateral);
            foreach (var seat in Seats.All) if (seat != from) _cord.Tell(seat, movement);
        }
        else if (line == "square")
        {
            if (TooMuch(_squaredLately[(int)from], SquaresPerSpell)) return;
            _cord.TellAll(Lines.Squared(from));
        }
        else if (Lines.IsGlance(line, out var sudden))
        {
            if (TooMuch(_glancedLately[(int)from], GlancesPerSpell)) return;

            // The seat that glanced is not told about its own glance.
            var glances = Lines.Glanced(from, sudden);
            foreach (var seat in Seats.All) if (seat != from) _cord.Tell(seat, glances);
        }
        else if (Lines.IsReport(line, out var reported)) PassOn(from, reported);
        else if (TalkLines.IsAside(line))
        {
            if (!TooMuch(_asidesLately[(int)from], AsidesPerSpell)) PassAside(from, line);
        }
        else if (HonourLines.IsSashOfSeat(line, out var about))
        {
            if (!TooMuch(_askedLately[(int)from], AsksPerSpell)) PassSash(from, about);
        }
        else if (ProfileLines.IsOfSeat(line, out var of))
        {
            if (!TooMuch(_askedLately[(int)from], AsksPerSpell)) PassProfile(from, of);
        }
        else if (HandoverLines.IsAnswer(line, out _, out _))
        {
            if (!TooMuch(_askedLately[(int)from], AsksPerSpell)) PassHandover(from, line);
        }
    }

    /// <summary>
    /// An early card put down out of turn; a card the rules refuse is taken back up.
    /// </summary>
    void ComeEarly(Seat from, Card card)
    {
        // Ignored before there is a game. When the rules refuse the card, the seat is told its
        // early card is back up only if it has none lying.
        if (Game is null) return;
        try { Game.PlayEarly(from, card); }
        catch (HokmRuleException)
        {
            if (Game.Deal.EarlyOf(from) is null) _cord.Tell(from, Lines.EarlyUp(from));
            return;
        }

        // Everyone learns a card is down, but only the owner is told which; the move counts as in
        // time.
        _cord.TellAll(Lines.EarlyDown(from));
        _cord.Tell(from, Lines.EarlyMine(from, card));
        InTime(from);
    }

    /// <summary>
    /// Whether a seat has already sent the most of one kind of line in the last <see cref="ChatterSpell"/>;
    /// a line that is let through is counted.
    /// </summary>
    bool TooMuch(Queue<TimeSpan> lately, int? most)
    {
        // A null limit lets everything through. Example: limit 5, spell 5 s, stamps at 0, 1, 2, 3
        // and 4 s: a line at 4.5 s finds five and is refused without counting; at 5.2 s the 0 s
        // stamp is dropped and the line is counted.
        if (most is not { } max) return false;

        var now = _chatterClock.Elapsed;
        while (lately.Count > 0 && now - lately.Peek() >= ChatterSpell)
            lately.Dequeue();
        if (lately.Count >= max) return true;

        lately.Enqueue(now);
        return false;
    }

    /// <summary>
    /// Returns null when the report went through, or the reason it did not.
    /// </summary>
    public Func<Seat, Seat, Task<string?>>? Reports { get; init; }

    /// <summary>
    /// Four-entry flourish lists that Seating uses in place of the seats' own flourish lines.
    /// </summary>
    public IReadOnlyList<WornCard>[]? Worn { get; init; }

    void PassOn(Seat from, Seat reported)
    {
        // A seat reports each other seat once.
        if (!_reported.Add((from, reported)))
        {
            _cord.Tell(from, from == reported ? Lines.No("you cannot report your own name") : Lines.ReportedName(reported));
            return;
        }

        // The counter goes up before the task starts, and the task is not awaited, so the loop
        // keeps running while Reports works.
        Interlocked.Increment(ref _reportsOut);
        Answer(from, reported);
    }

    async Task Answer(Seat from, Seat reported)
    {
        string? why;
        try
        {
            // Reporting oneself, having no Reports, and Reports throwing all turn into a refusal
            // line.
            why = from == reported ? "you cannot report your own name"
                : Reports is null ? "names are reported at the house's tables"
                : await Reports(from, reported);
        }
        catch (Exception) { why = "the name could not be reported just now"; }

        // The answer is queued before the counter drops, so a waiter that sees zero finds it in
        // the queue.
        _answers.Enqueue((from, why is null ? Lines.ReportedName(reported) : Lines.No(why)));
        Interlocked.Decrement(ref _reportsOut);
    }

    /// <summary>
    /// Answers an aside away from the seats' loop, because the answer is not promised to come back in time.
    /// </summary>
    public Func<Seat, string, Task<IReadOnlyList<string>>>? Aside { get; init; }

    public Func<Seat, Seat, Task<IReadOnlyList<string>>>? Sashes { get; init; }

    /// <param name="about">The seat the question is about.</param>
    void PassSash(Seat from, Seat about)
    {
        // Same pattern as PassOn: count first, then run AnswerSash unawaited.
        Interlocked.Increment(ref _reportsOut);
        AnswerSash(from, about);
    }

    async Task AnswerSash(Seat from, Seat about)
    {
        IReadOnlyList<string> said;
        // A missing handler or a failing one each becomes a single refusal line.
        try { said = Sashes is null ? new[] { Lines.No("badges are kept at the house's tables") } : await Sashes(from, about); }
        catch (Exception) { said = new[] { Lines.No("the badges could not be shown just now") }; }

        foreach (var answer in said) _answers.Enqueue((from, answer));
        Interlocked.Decrement(ref _reportsOut);
    }

    /// <summary>The same question aimed at a seat's profile card.</summary>
    public Func<Seat, Seat, Task<IReadOnlyList<string>>>? Profiles { get; init; }

    /// <summary>
    /// Same pattern as PassSash, for profile cards.
    /// </summary>
    void PassProfile(Seat from, Seat about)
    {
        Interlocked.Increment(ref _reportsOut);
        AnswerProfile(from, about);
    }

    async Task AnswerProfile(Seat from, Seat about)
    {
        IReadOnlyList<string> said;
        try { said = Profiles is null ? new[] { Lines.No("cards are kept at the house's tables") } : await Profiles(from, about); }
        catch (Exception) { said = new[] { Lines.No("the card could not be shown just now") }; }

        foreach (var answer in said) _answers.Enqueue((from, answer));
        Interlocked.Decrement(ref _reportsOut);
    }

    /// <summary>Answers the lines of a seat moving between devices.</summary>
    public Func<Seat, string, Task<IReadOnlyList<string>>>? Handovers { get; init; }

    /// <summary>
    /// Same pattern as PassSash, handing the whole line to Handovers.
    /// </summary>
    void PassHandover(Seat from, string line)
    {
        Interlocked.Increment(ref _reportsOut);
        AnswerHandover(from, line);
    }

    async Task AnswerHandover(Seat from, string line)
    {
        IReadOnlyList<string> said;
        try { said = Handovers is null ? new[] { Lines.No("a chair moves between devices only at the house's tables") } : await Handovers(from, line); }
        catch (Exception) { said = new[] { Lines.No("that could not be done just now: try again in a moment") }; }

        foreach (var answer in said) _answers.Enqueue((from, answer));
        Interlocked.Decrement(ref _reportsOut);
    }

    /// <summary>
    /// Same pattern as PassSash, handing the whole line to Aside.
    /// </summary>
    void PassAside(Seat from, string line)
    {
        Interlocked.Increment(ref _reportsOut);
        AnswerAside(from, line);
    }

    async Task AnswerAside(Seat from, string line)
    {
        IReadOnlyList<string> said;
        try { said = Aside is null ? new[] { Lines.No("friends and messages wait until this game ends") } : await Aside(from, line); }
        catch (Exception) { said = new[] { Lines.No("that could not be done just now: try again in a moment") }; }

        foreach (var answer in said) _answers.Enqueue((from, answer));
        Interlocked.Decrement(ref _reportsOut);
    }

    /// <summary>
    /// Sends every answer that has come back so far, from the one loop that writes to the seats.
    /// </summary>
    void SendAnswers()
    {
        // Runs only on the game loop, so answers never go to the cord from the answering tasks.
        while (_answers.TryDequeue(out var answer))
            _cord.Tell(answer.Seat, answer.Line);
    }

    /// <summary>Gives the answers still owed a moment to come back, then sends them.</summary>
    async Task Answered(TimeSpan within)
    {
        // Polls every 20 ms until no answer is owed or the time is up, then sends whatever has
        // arrived.
        var clock = Stopwatch.StartNew();
        while (Volatile.Read(ref _reportsOut) > 0 && clock.Elapsed < within) await Task.Delay(20);
        SendAnswers();
    }

    /// <summary>
    /// The next line from any seat, dropping lines that are too long; while answers are owed it
    /// listens in short glances so that they go out as they come back.
    /// </summary>
    async Task<Said?> Hear(TimeSpan within)
    {
        // With nothing owed it waits the whole time in one call; with answers owed it waits in
        // Glance slices and sends between them. A too-long line is dropped and the wait goes on
        // with the time that is left.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var left = within - clock.Elapsed;
            var waiting = Volatile.Read(ref _reportsOut) > 0;
            SendAnswers();

            if (!waiting)
            {
                var taken = await _cord.Hear(left > TimeSpan.Zero ? left : TimeSpan.Zero);
                SendAnswers();
                if (taken is { } heard && TooLong(heard.Line)) continue;
                return taken;
            }

            if (left <= TimeSpan.Zero) return null;
            var glance = left < Glance ? left : Glance;
            var started = clock.Elapsed;
            var glanced = await _cord.Hear(glance);
            SendAnswers();
            if (glanced is { } seen && TooLong(seen.Line)) continue;

            if (glanced is not null) return glanced;
            var spent = clock.Elapsed - started;
            // If the cord came back before the slice was up, it sleeps the rest of the slice, at
            // most 20 ms, to avoid spinning.
            if (spent < glance) await Task.Delay(glance - spent < TimeSpan.FromMilliseconds(20) ? glance - spent : TimeSpan.FromMilliseconds(20));
        }
    }

    void Missing(Seat seat)
    {
        // Announced once per absence; TakeBack clears the flag when the seat returns.
        if (_toldTheyWereGone[(int)seat]) return;
        _toldTheyWereGone[(int)seat] = true;
        _cord.TellAll(Lines.Gone(seat));
    }

    /// <summary>
    /// A seat whose return was counted since the last look is told where the game stands: its seat,
    /// its cards, its early card, its sayings, the tea and the call-off in progress.
    /// </summary>
    void TakeBack()
    {
        // For each seat whose return count changed, it re-sends its seat, hand, early card,
        // sayings, the tea state and any call-off in progress, then tells everyone it is back.
        // Remaining times are sent as rounded-up seconds.
        foreach (var seat in Seats.All)
        {
            var back = _cord.Returns(seat);
            if (back == _returnsSeen[(int)seat]) continue;

            _returnsSeen[(int)seat] = back;
            _toldTheyWereGone[(int)seat] = false;
            _cord.Tell(seat, Lines.You(seat));
            if (Game is { } game && game.Deal.HandOf(seat) is { Count: > 0 } cards) _cord.Tell(seat, Lines.Hand(cards));
            if (Game?.Deal.EarlyOf(seat) is { } early) _cord.Tell(seat, Lines.EarlyMine(seat, early));
            if (_knowsSayings[(int)seat]) _cord.Tell(seat, SayLines.Held(_held[(int)seat]));
            if (TeaBreaks > 0 && Game is not null)
            {
                _cord.Tell(seat, TeasLine());
                _cord.Tell(seat, Lines.Glasses(_glasses));

                if (_kettle is { } kettle) _cord.Tell(seat, Lines.Kettle(kettle.Asking, Seconds(TeaWait - kettle.Clock.Elapsed), kettle.Waiting));
                if (_teaAsked is { } asked) _cord.Tell(seat, Lines.TeaAsked(asked));
                if (_break is { } away) _cord.Tell(seat, Lines.Break(Seconds(TeaLength - away.Clock.Elapsed), away.Asker));
            }

            if (_calling is { } calling) _cord.Tell(seat, Lines.Calling(calling.Asking, Seconds(CallOffWait - calling.Clock.Elapsed), calling.Waiting));
            _cord.TellAll(Lines.Back(seat));
        }
    }

    /// <summary>
    /// A seat asking to call the game off: the other seats that are there are asked, and the game
    /// ends only if every one of them says yes.
    /// </summary>
    void AskToCallOff(Seat from)
    {
        // Checked in this order, and only the first failing reason is told.
        string? why = null;
        if (!MayCallOff) why = "a game is called off only at a circle's table";
        else if (Game is null) why = "a game is called off once its cards are dealt";
        else if (Game.Deal.Phase == DealPhase.Finished) why = "this hand is over: ask in the next one";
        else if (_calling is not null) why = "the table is already being asked";
        else if (_askedThisHand[(int)from]) why = "you have asked in this hand already";

        if (why is not null)
        {
            _cord.Tell(from, Lines.No(why));
            return;
        }

        _askedThisHand[(int)from] = true;
        var waiting = Seats.All.Where(seat => seat != from && !_cord.Gone(seat)).ToHashSet();
        // With no other seat present, the game is called off at once.
        if (waiting.Count == 0)
        {
            CallItOff();
            return;
        }

        _calling = (from, waiting, Stopwatch.StartNew());
        _cord.TellAll(Lines.Calling(from, Seconds(CallOffWait), waiting));
    }

    void AnswerTheCall(Seat from, bool yes)
    {
        // Only answers from seats still waited on count.
        if (_calling is not { } calling || !calling.Waiting.Contains(from)) return;

        _cord.TellAll(Lines.CallOffSaid(from, yes));
        if (!yes)
        {
            _calling = null;
            _cord.TellAll("calloff-");
            return;
        }

        calling.Waiting.Remove(from);
        if (calling.Waiting.Count == 0) CallItOff();
    }

    /// <summary>
    /// Seats that are gone are not waited on; once <see cref="CallOffWait"/> has passed without every
    /// answer, the asking lapses.
    /// </summary>
    void WatchTheCall()
    {
        // Gone seats are dropped. If nobody is left, the game is called off; once CallOffWait has
        // passed with answers still missing, the request lapses.
        if (_calling is not { } calling) return;
        calling.Waiting.RemoveWhere(_cord.Gone);
        if (calling.Waiting.Count == 0) CallItOff();
        else if (calling.Clock.Elapsed >= CallOffWait) { _calling = null; _cord.TellAll("calloff-"); }
    }

    void CallItOff()
    {
        // The vote is cleared before the check, so a refused call-off does not linger.
        _calling = null;
        // A game already won cannot be called off.
        if (Game?.Winner is not null) { _cord.TellAll("calloff-"); return; }
        CalledOff = true;
        _cord.TellAll("calledoff");
        // Unwinds from whichever loop was listening up to the catch in Play or Resume.
        throw new CalledOffNow();
    }

    /// <summary>
    /// <see cref="Hear"/>, waking in time to close a call-off or a kettle whose wait has run out.
    /// </summary>
    async Task<Said?> Listen(TimeSpan within)
    {
        // Caps each wait at the nearest vote deadline so the watch methods run on time. Example:
        // 10 s to wait with 3 s left on the kettle gives Hear(3 s), then WatchTheKettle agrees the
        // break, and the loop listens again for the remaining 7 s.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            var left = within - clock.Elapsed;
            if (left <= TimeSpan.Zero) return null;
            var wait = left;
            if (_calling is { } calling)
            {
                var callLeft = CallOffWait - calling.Clock.Elapsed;
                if (callLeft < wait) wait = callLeft > TimeSpan.Zero ? callLeft : TimeSpan.Zero;
            }
            if (_kettle is { } kettle)
            {
                var teaLeft = TeaWait - kettle.Clock.Elapsed;
                if (teaLeft < wait) wait = teaLeft > TimeSpan.Zero ? teaLeft : TimeSpan.Zero;
            }

            var heard = await Hear(wait);
            WatchTheCall();
            WatchTheKettle();
            if (heard is not null) return heard;
            // Only an empty wait that used the full remaining time ends here; one cut short by a
            // deadline loops after a short sleep.
            if (wait >= left) return null;
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(20, wait.TotalMilliseconds))));
        }
    }

    // ---------------------------------------------------------------------
    // resuming
    // ---------------------------------------------------------------------

    /// <summary>
    /// Takes a game up again from the lines the table was told and the shuffles it agreed, and plays it on.
    /// </summary>
    public async Task Resume(IReadOnlyList<string> said, IReadOnlyList<Opening> openings)
    {
        // Rebuilds the game from the log. A game that had ended is left alone. Loose lines undo
        // what the log left half done, absent seats are gathered, and play continues from where
        // the log stopped.
        var (standing, loose, present) = TakeUp(said, openings);
        if (standing == Standing.Over) return;
        foreach (var line in loose) _cord.TellAll(line);
        try
        {
            await Gather(present);
            switch (standing)
            {
                case Standing.BeforeTheFirstDeal:
                    await PlayTheGame();
                    break;
                case Standing.InAHand:
                    // A cut asked for but never made is made as an asked cut with no answer (0),
                    // and the first cards are dealt.
                    if (_cutLeftOpen is { } cutter)
                    {
                        _cutLeftOpen = null;
                        MakeTheCut(cutter, null, true);
                        TellTheFirst();
                    }
                    await PlayOn();
                    break;
                case Standing.BetweenHands:
                    await AfterTheSeed();
                    await PlayOn();
                    break;
                case Standing.Won:
                    await EndTheGame();
                    break;
            }
        }
        catch (CalledOffNow)
        {
        }
    }

    /// <summary>Why a game could not be taken up again from these lines, or <c>null</c> if it could.</summary>
    public static string? WhyNot(HokmRules rules, IReadOnlyList<string> said, IReadOnlyList<Opening> openings)
    {
        try
        {
            // A throwaway host with no seats and no brain replays the log, so a bad log is found
            // without touching a real table; its message is returned.
            new Host(rules, new NoChairs(), new NoBrain()).TakeUp(said, openings);
            return null;
        }
        catch (Exception e) when (e is HokmWireException or HokmRuleException or ArgumentException or InvalidOperationException)
        {
            return e.Message;
        }
    }

    /// <summary>Waits, up to <see cref="ReturnClock"/>, for every seat that was present to be back.</summary>
    async Task Gather(bool[] present)
    {
        // Returns once every seat marked present is back, or when ReturnClock runs out; lines
        // heard meanwhile are handled as chatter.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            TakeBack();
            if (Seats.All.All(seat => !present[(int)seat] || !_cord.Gone(seat))) return;
            var left = ReturnClock - clock.Elapsed;
            if (left <= TimeSpan.Zero) return;
            var glance = left < Glance ? left : Glance;
            var heard = await Listen(glance);
            if (heard is null) await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, Math.Min(20, glance.TotalMilliseconds))));
            else Chatter(heard.Value.Seat, heard.Value.Line);
        }
    }

    /// <summary>
    /// Replays the lines the table was told against the kept shuffles, checking each hand's shuffle
    /// and seed, and returns where the game stands, the lines that undo what was left half done, and
    /// which seats were present.
    /// </summary>
    (Standing, IReadOnlyList<string>, bool[]) TakeUp(IReadOnlyList<string> said, IReadOnlyList<Opening> openings)
    {
        // Replays each line in order. The mirror takes the presentation and tea state, and this
        // switch drives a real HokmGame with the same moves. Every hand's kept opening is checked
        // against the commits the log showed and its recomputed seed, and any mismatch throws
        // HokmWireException.
        var mirror = new Mirror(_rules);
        var seated = false;
        var hands = 0;
        var over = false;
        var shuffling = false;
        var seeded = false;
        var ended = false;
        var dealt = false;
        var middleCalled = false;
        var present = new[] { true, true, true, true };
        var satOut = new bool[4];
        var early = new bool[4];
        var fingerprints = new string?[4];

        for (int at = 0; at < said.Count; at++)
        {
            var line = said[at];
            var words = Lines.Words(line);
            if (words.Length == 0) continue;
            mirror.Take(line);
            switch (words[0])
            {
                case "table":
                    // A "table" line with five words is taken as the four names being announced.
                    if (words.Length == 5) seated = true;
                    break;
                case "shuffle":
                    shuffling = true;
                    Array.Clear(fingerprints);
                    break;
                case "commit":
                    if (Lines.IsCommitted(line, out var committer, out var fingerprint, out _)) fingerprints[(int)committer] = fingerprint;
                    break;
                case "swap":
                    // Presence follows the seats in a swap, as the host's own arrays do.
                    if (words.Length == 3 && Lines.ReadSeat(words[1], out var one) && Lines.ReadSeat(words[2], out var other))
                        (present[(int)one], present[(int)other]) = (present[(int)other], present[(int)one]);
                    break;
                case "hakem":
                    if (words.Length != 2 || !Lines.ReadSeat(words[1], out var hakem)) break;
                    if (hands >= openings.Count) throw new HokmWireException($"hand {hands + 1} was dealt and its shuffle was not kept");
                    var opening = openings[hands];
                    // A seat with no commit in the log compares as an empty fingerprint.
                    if (!opening.Fingerprints.SequenceEqual(fingerprints.Select(each => each ?? string.Empty)) || !opening.Kept()
                        || Opening.From(opening.Fingerprints, opening.Numbers, opening.ByTheHost).Seed != opening.Seed)
                        throw new HokmWireException($"the shuffle kept for hand {hands + 1} is not the one the table promised");
                    _agreed.Use(new SeededRandom(opening.Seed));
                    if (Game is null) Game = new HokmGame(_rules, _agreed, null);
                    else Game.NextDeal();
                    // The hakem the seed deals to must match the one the log names.
                    if (Game.Deal.Hakem != hakem) throw new HokmWireException($"hand {hands + 1} deals to {Game.Deal.Hakem} from its seed, and the table said {hakem}");
                    hands++;
                    shuffling = false;
                    seeded = false;
                    ended = false;
                    dealt = false;
                    middleCalled = false;
                    Array.Clear(early);
                    _cutLeftOpen = null;
                    break;
                case "dealt":
                    // Only a full hand's count marks the deal done, so the partial first deal
                    // leaves it false until the rest follows the hokm.
                    if (words.Length == 2 && int.TryParse(words[1], out var count)) dealt = count == _rules.CardsPerSeat;
                    break;
                case "cutting":
                    if (Lines.IsCutAsk(line, out var cutter, out _)) _cutLeftOpen = cutter;
                    break;
                case "cut":
                    if (!Lines.IsCutMade(line, out _, out var cards, out _)) break;
                    InHand(hands).Cut(cards);
                    _cutLeftOpen = null;
                    break;
                case "over":
                    ended = true;
                    break;
                case "rule":
                    if (line == "rule naras") _rules = _rules with { Naras = true };
                    break;
                case "call":
                    if (Lines.IsNoHokm(line, out var caller, out var call)) InHand(hands).NameCall(caller, call);
                    break;
                case "middle":
                    if (Lines.IsMiddle(line, out _, out _)) middleCalled = true;
                    else if (Lines.IsMiddleTaken(line, out var taker)) InHand(hands).TakeMiddle(taker);
                    break;
                case "hokm":
                    if (words.Length != 3 || !Lines.ReadSeat(words[1], out var namer) || !Lines.ReadSuit(words[2], out var suit)) break;
                    // After a middle call, the log's hokm line must name the suit the middle
                    // showed.
                    if (middleCalled)
                    {
                        if (InHand(hands).CallMiddle(namer).Suit != suit) throw new HokmWireException("the partner's middle is not the suit the table said");
                    }
                    else InHand(hands).NameTrump(namer, suit);
                    break;
                case "early":
                    if (Lines.IsEarlyDown(line, out var downer))
                    {
                        early[(int)downer] = true;
                        // The log shows only that a card went down, so the card is read from the
                        // seat's later play; one the rules refuse is skipped.
                        if (CameEarly(said, at + 1, downer) is { } card)
                        {
                            try { InHand(hands).PlayEarly(downer, card); }
                            catch (HokmRuleException) { }
                        }
                    }
                    else if (Lines.IsEarlyUp(line, out var upper))
                    {
                        early[(int)upper] = false;
                        InHand(hands).TakeBackEarly(upper);
                    }
                    break;
                case "run":
                    if (Lines.IsRunLed(line, out var leader, out var run)) InHand(hands).LeadRun(leader, run);
                    break;
                case "play":
                    if (words.Length != 3 || !Lines.ReadSeat(words[1], out var player) || !Card.TryParse(words[2], out var played)) break;
                    InHand(hands).Play(player, played);
                    early[(int)player] = false;
                    break;
                case "seed":
                    if (!Lines.ReadSeed(line, out var seed)) break;
                    // The seed must be the one kept for the hand just dealt.
                    if (hands == 0 || openings[hands - 1].Seed != seed) throw new HokmWireException("the seed the table said is not the seed that was kept");
                    seeded = true;
                    break;
                case "game":
                    if (words.Length == 2 && Lines.ReadTeam(words[1], out _)) over = true;
                    break;
                case "calledoff":
                    over = true;
                    break;
                case "gone":
                    if (Lines.IsGone(line, out var gone)) present[(int)gone] = false;
                    break;
                case "back":
                    if (Lines.IsBack(line, out var returned)) present[(int)returned] = true;
                    break;
                case "sitout":
                    if (Lines.IsSatOut(line, out var sitter)) satOut[(int)sitter] = true;
                    break;
                case "sitin":
                    if (Lines.IsSatIn(line, out var riser)) satOut[(int)riser] = false;
                    break;
            }
        }

        if (!seated) throw new HokmWireException("the table never sat four down");
        if (over) return (Standing.Over, Array.Empty<string>(), present);

        var phase = Game?.Deal.Phase;
        // A hand's end without its seed, a seed for a hand still open, or a hokm without the full
        // deal each marks the log as cut mid-step and is refused.
        if (ended && !seeded) throw new HokmWireException("the hand's end was told and its seed was not");
        if (seeded && phase != DealPhase.Finished) throw new HokmWireException("a seed was said for a hand that is not over");
        if (phase == DealPhase.Playing && !dealt) throw new HokmWireException("the hokm was said and the cards that follow it were not dealt");

        for (int i = 0; i < 4; i++)
        {
            _names[i] = mirror.Names[i];
            _faces[i] = mirror.Faces[i];
            _thrones[i] = mirror.Thrones[i];
            _throneNos[i] = mirror.ThroneNos[i];
            _backs[i] = mirror.Backs[i];
            _backNos[i] = mirror.BackNos[i];
            _tables[i] = mirror.Tables[i];
            _decks[i] = mirror.Decks[i];
            _smokes[i] = mirror.Smokes[i];
            _tableNos[i] = mirror.TableNos[i];
            _seals[i] = mirror.Seals[i];
            _flourishes[i].Clear();
            _flourishes[i].AddRange(mirror.Flourishes[i]);
            _satOut[i] = satOut[i];
            _ranOut[i] = 0;
            // Zero means any return the cord has already counted will be caught up by the first
            // TakeBack.
            _returnsSeen[i] = 0;
            _glasses[i] = TeaBreaks > 0 ? mirror.GlassesLeft((Seat)i) : 0;
            // Seats absent at the end of the log count as already announced gone.
            _toldTheyWereGone[i] = !present[i];
        }

        _openings.Clear();
        // Only openings for hands the log dealt are kept; later ones are dropped.
        _openings.AddRange(openings.Take(hands));

        var loose = new List<string>();
        // Lines that cancel a tea vote, break or call-off left open, lift early cards back up, and
        // restart a shuffle that was under way.
        if (mirror.Kettle is not null) loose.Add("tea-");
        if (mirror.Break is not null) loose.Add("resume");
        if (mirror.Calling is not null) loose.Add("calloff-");
        foreach (var seat in Seats.All) if (early[(int)seat]) loose.Add(Lines.EarlyUp(seat));
        if (shuffling) loose.Add(Lines.No("the shuffle broke, again from the top"));
        // An agreed break survives only when no vote or break was open.
        _teaAsked = mirror.Kettle is not null || mirror.Break is not null ? null : mirror.TeaAsked;

        // No game yet, a hand still open, or a finished hand that is won or not.
        if (Game is null) return (Standing.BeforeTheFirstDeal, loose, present);
        if (!seeded) return (Standing.InAHand, loose, present);
        return (Game.Winner is null ? Standing.BetweenHands : Standing.Won, loose, present);
    }

    HokmGame InHand(int hands)
    {
        // A move before any "hakem" line has no game to go to, so the log is refused.
        if (hands <= 0 || Game is null) throw new HokmWireException("a card was played before any hand was dealt");
        return Game;
    }

    /// <summary>
    /// The card an early card turned out to be, read from the play that followed it in the same hand;
    /// <c>null</c> if it was taken back up or the hand ended first.
    /// </summary>
    static Card? CameEarly(IReadOnlyList<string> said, int from, Seat seat)
    {
        // Scans forward from the early card: it stops with null at the seat's own "early up" or
        // the next hakem, and returns the card of the seat's next play.
        for (int at = from; at < said.Count; at++)
        {
            var line = said[at];
            if (Lines.IsEarlyUp(line, out var upper) && upper == seat) return null;
            var words = Lines.Words(line);
            if (words.Length == 3 && words[0] == "play" && Lines.ReadSeat(words[1], out var player) && player == seat
                && Card.TryParse(words[2], out var card)) return card;
            if (words.Length == 2 && words[0] == "hakem") return null;
        }
        return null;
    }

    /// <summary>
    /// Pauses used by Linger under pacing. The Draw variants apply on the first hand of a drawn
    /// game, and the cut times are measured from _sinceHakem.
    /// </summary>
    public static readonly TimeSpan ShuffleShown = TimeSpan.FromSeconds(9.3);
    public static readonly TimeSpan DrawShown = TimeSpan.FromSeconds(14.3);

    public static readonly TimeSpan RestShown = TimeSpan.FromSeconds(10.5);
    public static readonly TimeSpan TrickShown = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan OverShown = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan CutReached = TimeSpan.FromSeconds(6.7);
    public static readonly TimeSpan CutReachedAfterDraw = TimeSpan.FromSeconds(11.6);

    public static readonly TimeSpan CutGrace = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan CutLaid = TimeSpan.FromSeconds(4.2);

    /// <summary>
    /// Slice lengths: BackEar for Ask's catch-up checks, Glance for Hear and Gather while waiting.
    /// </summary>
    static readonly TimeSpan BackEar = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan Glance = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// True for a present seat that does not know the cut, the only kind the table waits for before
    /// cutting for it.
    /// </summary>
    bool Touchable(Seat chair) => !_cord.Gone(chair) && !_knowsCut[(int)chair];

    /// <summary>
    /// Thrown only by CallItOff to leave every waiting loop at once.
    /// </summary>
    sealed class CalledOffNow : Exception
    {
    }

    /// <summary>A table with nobody at it, for checking lines without playing them.</summary>
    sealed class NoChairs : ITableCord
    {
        public Task<Said?> Hear(TimeSpan within) => Task.FromResult<Said?>(null);

        public void Tell(Seat seat, string line)
        {
        }

        public void TellAll(string line)
        {
        }

        public bool Gone(Seat seat) => true;

        public int Returns(Seat seat) => 0;

        public void Swap(Seat one, Seat other)
        {
        }
    }

    /// <summary>
    /// What TakeUp found at the end of the log; Resume chooses how to carry on from it.
    /// </summary>
    enum Standing
    {
        BeforeTheFirstDeal = 0,
        InAHand = 1,
        BetweenHands = 2,
        Won = 3,
        Over = 4,
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// Solo against the table: you and three bots, dealt on this device, so there is no
/// wallet and no round to settle here.
/// </summary>
public sealed partial class SoloTable : ITableSource
{
    private readonly string[] _who;
    private readonly Seat Me;
    private readonly HokmGame _game;
    private readonly AutoTable _table;
    private readonly Queue<Gesture> _gestures = new();
    private IReadOnlyList<CardPlay> _held = Array.Empty<CardPlay>();
    private double _hold;
    private double _pause;
    private bool _showingResult;
    private readonly ulong _seed;

    /// <summary>
    /// A table dealt from the seed: the player at South and three bots; School plays its short
    /// rules, a road deck sits the road's bots, and the partner is asked to cut when the rules cut.
    /// </summary>
    public SoloTable(ulong seed, bool inSchool)
    {
        _seed = seed;
        InSchool = inSchool;
        Me = Seat.South;
        _game = new HokmGame(inSchool ? School.Rules : HokmRules.Standard, new SeededRandom(seed));
        _who = Seats.All.Select((seat, i) => seat == Me ? null : (inSchool ? SchoolBots : BotNames)[i - 1]).ToArray();
        _table = new AutoTable(_game, Seats.All
            .Select(seat => seat == Me ? null : Road.GameOf(seed) > 0 ? Brains.Road() : Brains.Table()).ToArray())
        { WaitsForTheCut = _game.Rules.TahBor };
        _cuts = _game.Rules.TahBor;
    }

    private static readonly string[] BotNames = { "Bolt", "Gear", "Chip" };

    /// <summary>School seats Fereydun's table as the lessons do: Tur at the right, Fereydun across, Salm at the left.</summary>
    private static readonly string[] SchoolBots = { "Tur", School.Teacher, "Salm" };

    /// <summary>
    /// Makes a move and holds a trick it finished on screen for a while; the move that wins the
    /// game leaves the last deal waiting on our tap.
    /// </summary>
    private void Take(Action move)
    {
        var deal = _game.Deal;
        var done = deal.CompletedTricks.Count;
        move();
        if (deal.CompletedTricks.Count > done)
        {
            _held = deal.CompletedTricks[^1].Plays;
            _hold = Pace.TrickShown;
        }
        if (_game.Winner is not null) _awaitingTap = true;
        Version++;
    }

    /// <summary>
    /// Rebuilds a table from the kept string "seed|move,move,...": deals again from the same seed,
    /// then replays each move through the same checks live play uses. Returns null when the string
    /// is empty, has no seed before the bar, or the seed is not a number.
    /// </summary>
    public static SoloTable Resume()
    {
        var whole = Session.SoloGame;
        var bar = whole.IndexOf('|');
        if (bar <= 0 || !ulong.TryParse(whole[..bar], out var seed)) return null;
        try
        {
            var table = new SoloTable(seed, false) { _standingIn = true, _voting = false };
            foreach (var move in whole[(bar + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Naras is turned on before any cut or bot play, since it was chosen before the
                // first deal; it is added to the list directly because Remember would rewrite the
                // kept string during playback.
                if (move == "n1") { table._game.TurnNarasOn(); table._moves.Add(move); continue; }
                // Bots play on to the next thing asked before each kept move, the same way live
                // play reached that point, so every move meets the game in the state it was made
                // in.
                table.PlayOutCutting();
                if (move[0] == 'x')
                {
                    // Only a cut the table owes by the rules can stand; any other is a fault to report.
                    if (!table._table.CutDue) throw new InvalidOperationException("the kept move " + move + " does not fit the game");
                    table.CutThePack(int.Parse(move[1..]));
                    continue;
                }
                // Every move other than a cut carries a number after its letter; a move that is
                // not a number makes int.Parse throw, and the catch below deals a fresh game.
                var note = int.Parse(move[1..]);
                // Each move is accepted only when the game is asking for it now, so a recording
                // that has drifted from the rules is caught here rather than played wrongly.
                if (move[0] == 'h' && table.WaitingOnMyHokm) table.NameHokm((Suit)note);
                else if (move[0] == 'k' && table.WaitingOnMyHokm && table.View.CanCallNaras) table.CallNoHokm((Call)note);
                else if (move[0] == 'm' && table.WaitingOnMyHokm && table.View.CanCallMiddle) table.CallMiddle();
                else if (move[0] == 'c' && table.MyTurn) table.PlayMine(Card.FromOrdinal(note));
                else if (move[0] == 'r' && table.WaitingOnMyCard) table.LeadRun(table.RunFrom(note));
                else if (move[0] == 't' && table._game.TakeMiddle((Seat)note)) table.Remember(move);
                else throw new InvalidOperationException("the kept move " + move + " does not fit the game");
            }
            // Brings the bots back up to the point where play stopped, so the restored table waits
            // on exactly what the last session was waiting on.
            table.PlayOutCutting();
            // A cut still owed at the end of the kept moves is settled here, before the seat is handed back.
            table.CutThePack(null);
            table._standingIn = false;
            // Tricks held on screen during playback are dropped, and the restored game opens
            // showing the live trick.
            table._held = Array.Empty<CardPlay>();
            table._hold = 0;
            table.Resumed = true;
            return table;
        }
        catch (Exception fault)
        {
            // A recording the rules no longer allow must not look like a finished game, nor
            // cost the player the next one: it is dealt over instead, loudly.
            GD.PrintErr("the kept game could not be played back, so a new one is dealt: " + fault.Message);
            // The kept string is cleared so the next launch does not try the same failing playback
            // again.
            Session.SoloGame = string.Empty;
            return null;
        }
    }

    /// <summary>True when the seat was restored from a kept game rather than dealt fresh.</summary>
    public bool Resumed { get; private set; }

    /// <summary>The moves a kept game is replayed from: "n1" for naras on, a hokm "h3", a call "k1", the middle "m0", a card "c14", a run "r305", a cut "x14", our middle taken up "t0".</summary>
    private readonly List<string> _moves = new();

    /// <summary>
    /// Appends a move and rewrites the kept string in full, so it always holds the seed and every
    /// move made so far. School games are never kept.
    /// </summary>
    private void Remember(string move)
    {
        if (InSchool) return;
        _moves.Add(move);
        Session.SoloGame = $"{_seed}|{string.Join(',', _moves)}";
    }

    /// <summary>The one decision an alone game asks before it is dealt: Naras and Saras, or the No Hokm rules.</summary>
    public VoteState Vote => _voting
        ? new VoteState(0, new bool?[4], false, true, 0)
        : null;

    /// <summary>Settles the naras question asked before the first deal.</summary>
    public void CastVote(bool yes)
    {
        if (!_voting) return;
        _voting = false;
        if (yes) { _game.TurnNarasOn(); Remember("n1"); }
        // Status goes blank when the answer is no, so the question is not left on screen.
        Status = yes ? Words.T("this table plays naras and saras") : string.Empty;
        Version++;
    }

    /// <summary>The deck number this game was dealt from.</summary>
    public ulong Seed => _seed;

    /// <summary>The road game this deck belongs to; zero in School, or when a bot plays the seat outside road mode.</summary>
    public int RoadGame => InSchool ? 0 : Auto is null || Launch.Said.Contains("--road") ? Road.GameOf(_seed) : 0;

    public bool Ceremonial { get; set; }

    public bool InSchool { get; }

    /// <summary>
    /// Swaps the entries for two seats in a per-seat array, in place.
    /// </summary>
    private static void Exchange<T>(T[] things, Seat one, Seat other) =>
        (things[(int)one], things[(int)other]) = (things[(int)other], things[(int)one]);

    public IPlayerBrain Auto { get; init; }

    public int Version { get; private set; }

    public SeatView View => _game.ViewFor(Me);

    /// <summary>
    /// A finished trick stays on screen while _held has cards in it; after that the live trick
    /// shows.
    /// </summary>
    public IReadOnlyList<CardPlay> OnTable => _held.Count > 0 ? _held : View.Trick;

    public string Status { get; private set; }

    public string Note => "on this device";

    public IReadOnlyList<RoundPlayed> Rounds => _game.Rounds;
    public int ScoreUs => _game.Score(Seats.TeamOf(Me));
    public int ScoreThem => _game.Score(Seats.Other(Seats.TeamOf(Me)));

    /// <summary>
    /// True only while the game is undecided, a trick is in play and the turn is ours; naming and
    /// cutting never count as our turn.
    /// </summary>
    private bool MyTurn =>
        _game.Winner is null && _game.Deal.Phase == DealPhase.Playing && _game.Deal.Turn == Me;

    /// <summary>
    /// False while a run we led still has cards to follow, because Update plays those on its own.
    /// </summary>
    public bool WaitingOnMyCard =>
        MyTurn && _game.Deal.RunNext(Me) is null;

    public bool WaitingOnMyHokm =>
        !_voting                     // the naras vote is held before the opening deal is made
        && _game.Winner is null
        && _game.Deal.Phase == DealPhase.NamingTrump
        && _game.Deal.Hakem == Me;

    private const string Iraj = "Iraj";

    /// <summary>
    /// Bots are seats with a name in _who; a null entry is our own seat and takes the player's
    /// name.
    /// </summary>
    public string NameOf(Seat seat) => _who[(int)seat] ?? (InSchool ? Iraj : Session.Known ? Session.Name : "you");

    public bool IsBot(Seat seat) => _who[(int)seat] is not null;

    public Profile ProfileOf(Seat seat) =>
        _who[(int)seat] is { } name
            ? new Profile(name, true, "plays by the book", FaceArt.Of(FaceOf(seat)))
            : new Profile(NameOf(seat), false, null, FaceArt.Of(FaceOf(seat)));

    public string FaceOf(Seat seat)
    {
        if (!InSchool)
        {
            if (_who[(int)seat] is not { } bot) return FaceArt.Mine;
            // Iraj wears his own face when there is art for it.
            return bot == Iraj && FaceArt.Of("iraj") is not null
                ? "iraj" : FaceArt.ForBot(bot);
        }
        return School.KingName(School.Kings[(int)seat]);
    }

    // The curtain is the absence of a throne rather than one of them, so it stays unnamed.
    public string ThroneOf(Seat seat) =>
        InSchool || _who[(int)seat] is not null || Thrones.Mine == "curtain" ? string.Empty : Thrones.Mine;

    public string BackOf(Seat seat) =>
        InSchool || _who[(int)seat] is not null || Backs.Mine == "banner" ? string.Empty : Backs.Mine;

    // Bots and School seats play the game's own deck.
    public string DeckOf(Seat seat) => InSchool || _who[(int)seat] is not null ? string.Empty : Decks.Mine;

    /// <summary>
    /// The number is reported only when a back is actually shown, so bots, School seats and the
    /// banner all give zero.
    /// </summary>
    public int BackNoOf(Seat seat) => BackOf(seat).Length > 0 ? Backs.MyNo : 0;

    public int ThroneNoOf(Seat seat) => ThroneOf(seat).Length > 0 ? Thrones.MyNo : 0;

    public int TableNoOf(Seat seat) =>
        InSchool || _who[(int)seat] is not null || TableOf(seat).Length == 0 ? 0 : Tables.MyNo;

    /// <summary>A seat's table; bots have one only in the sample mode, School seats never.</summary>
    public string TableOf(Seat seat)
    {
        if (InSchool) return string.Empty;
        if (_who[(int)seat] is { } name)
            // Only the sample mode puts a bot's own room at its side.
            return Launch.Said.Contains("--tables-sample") && SampleTables.TryGetValue(name, out var world)
                ? world : string.Empty;
        return Tables.Mine == "tile" ? string.Empty : Tables.Mine;
    }

    /// <summary>The smoke of our own table; -1 for bots and School seats.</summary>
    public int SmokeOf(Seat seat)
    {
        if (InSchool || _who[(int)seat] is not null) return -1;
        return Tables.MySmoke;
    }

    // Sample rooms for the named bots, and sample seals per seat, for the sample modes.
    private static readonly Dictionary<string, string> SampleTables =
        new() { ["Bolt"] = "garden", ["Gear"] = "night", ["Chip"] = "stone" };

    private static readonly (string Action, int Global)[][] SampleSeals =
    {
        new[] { ("court", 3), ("brave-two", 1), ("hakem", 4) },
        new[] { ("tomato-eater", 2), ("scholar", 4), ("flower-giver", 1) },
        new[] { ("brave-two", 1), ("victor", 3) },
        new[] { ("four-aces", 4) },
    };

    public IReadOnlyList<(string, int)> SealsOf(Seat seat) =>
        // The sample mode dresses its own figures; otherwise only our own seat wears seals.
        Launch.Said.Contains("--badges-sample") ? SampleSeals[(int)seat]
        : InSchool || _who[(int)seat] is not null ? HonourLines.Bare
        : Session.SealsWorn;

    public IReadOnlyList<WornCard> FlourishesOf(Seat seat) =>
        InSchool || _who[(int)seat] is not null ? Array.Empty<WornCard>() : Flourishes.MyWorn;

    /// <summary>The four played off the shuffled top; empty when the deal opens outright.</summary>
    public IReadOnlyList<CardPlay> Flips => _game.Drawn?.Flips ?? Array.Empty<CardPlay>();

    /// <summary>The pair that changed seats, when one needed a second round.</summary>
    public (Seat, Seat)? Swapped => _game.Drawn?.Swap;

    /// <summary>Whose pack this is, for cutting it; rotates with the deal.</summary>
    public Seat PackHolder => _game.PackHolder;

    /// <summary>The cut the partner is asked for, when this table cuts.</summary>
    public (Seat, int?, double)? TahBor => _cuts ? (Seats.Partner(_game.Deal.Hakem), _game.CutBy, CutSeconds) : null;

    private readonly bool _cuts;

    /// <summary>How long the partner may think before the table settles the cut for itself.</summary>
    public const double CutSeconds = 10;

    /// <summary>How long our own cut has been waiting.</summary>
    private double _cutIdle;

    /// <summary>
    /// The table's cut is worked out from the seed and the hand number, so it is the same on every
    /// replay of the same deal. Each hand steps the input by 0x9E3779B9.
    /// </summary>
    private int TableCut() => Cutting.ByTheTable(_seed + 0x9E37_79B9UL * (ulong)_game.HandNumber);

    /// <summary>
    /// The bots play on to the next thing asked, and any cut that is not ours is settled
    /// by the table at once.
    /// </summary>
    private void PlayOutCutting()
    {
        while (true)
        {
            _table.PlayOut();
            // When the cut is ours, this returns without cutting so the player can choose.
            if (!_table.CutDue || Seats.Partner(_game.Deal.Hakem) == Me) return;
            _game.Cut(TableCut()); // the table's card, every time
        }
    }

    /// <summary>Settles a cut that no one at this device is waiting to make.</summary>
    private void SettleTheCut()
    {
        if (!_table.CutDue) return;
        // With no brain at our seat, our own cut is left to the player.
        if (Seats.Partner(_game.Deal.Hakem) == Me && Auto is null) return;
        _game.Cut(TableCut());
        Version++;
    }

    /// <summary>Our partner cuts (or declines), choosing how many off the top.</summary>
    public void CutThePack(int? cards)
    {
        if (!_table.CutDue || Seats.Partner(_game.Deal.Hakem) != Me) return;
        // Any count the rules do not allow, or a null meaning a declined cut, becomes zero. Zero
        // is what gets kept, so playback repeats exactly what happened.
        var tenths = cards is { } chosen && Cutting.Allowed(chosen) ? chosen : 0;
        _game.Cut(tenths);
        Remember($"x{tenths}");
        Version++;
    }

    /// <summary>The seat that took the last trick, once the hand is named.</summary>
    public Seat? LastTrickWinner =>
        _game.Deal.CompletedTricks is { Count: > 0 } done && View.Named
            ? done[^1].Winner(View.Trump, View.Call)
            : null;

    /// <summary>The four cards of that last trick, for carrying them across the table.</summary>
    public IReadOnlyList<CardPlay> LastTaken =>
        _game.Deal.CompletedTricks is { Count: > 0 } done ? done[^1].Plays : Array.Empty<CardPlay>();

    /// <summary>The hand just played out, while it is being shown before the next is dealt.</summary>
    public HandResult? HandJustOver => _showingResult ? _game.Deal.Result : null;

    /// <summary>What is left in a seat's hand, shown once the hand is over.</summary>
    public IReadOnlyList<Quamevel.Cards.Card> LeftOf(Seat seat) =>
        _showingResult || _awaitingTap ? _game.Deal.HandOf(seat) : null;

    /// <summary>True once the game has a winner and no last tap is awaited.</summary>
    public bool GameOver => _game.Winner is not null && !_awaitingTap;

    /// <summary>True while the last deal waits on our tap.</summary>
    public bool AwaitingLastTap => _awaitingTap;

    private bool _awaitingTap;

    /// <summary>Our tap on the last deal: the table is cleared.</summary>
    public void CollectLast()
    {
        if (!_awaitingTap) return;
        _awaitingTap = false;
        _held = Array.Empty<CardPlay>();
        Version++;
    }

    public bool WeWon => _game.Winner == Seats.TeamOf(Me);

    public long? Purse => null;

    private double _middleWait;
    private const double MiddleReach = 1.2;

    public void Update(double seconds)
    {
        // A turn that has moved on starts its clock again.
        var turn = (_game.Deal.Phase, _game.Deal.Turn, _game.Deal.CompletedTricks.Count,
            _game.Deal.CurrentTrick?.Count ?? 0, _game.HandNumber);
        if (turn != _turnWas)
        {
            _turnWas = turn;
            _turnSoFar = 0;
        }
        _clockRunning = false;
        // A cut that no one here is waiting to make is settled before the vote and ceremonial
        // checks, so those early returns never leave the deal stuck on it.
        SettleTheCut();
        // The naras vote is held before the first deal is made.
        if (_voting) return;
        // The naras startup argument, applied before the first hand is played.
        if (!_narasSaid && Launch.Said.Contains("--naras") && _game.Deal.Phase == DealPhase.NamingTrump && _game.Hands.Count == 0)
        {
            _narasSaid = true;
            if (!_game.Rules.Naras) _game.TurnNarasOn();
        }
        // A ceremonial table plays nothing on its own.
        if (Ceremonial) { _cutIdle = 0; return; }
        // Our own cut, left waiting a second, is made for us with none taken.
        if (_table.CutDue)
        {
            _cutIdle += seconds;
            // Our own cut waits one second and is then declined for us. The ten-second CutSeconds
            // is only what is shown to the player.
            if (_cutIdle < 1) return;
            CutThePack(null);
        }
        _cutIdle = 0;
        // Taunts the bots' tempers have come due for.
        foreach (var (source, thing, target) in _tempers.Due(seconds, _game.HandNumber))
            Thrown(source, thing, target);
        if (_awaitingTap) return;
        var before = _game.Deal;
        // A middle lying while it is not our partner's turn to take it is taken by that partner
        // after MiddleReach seconds, 1.2 seconds, unless TakeMiddle refuses.
        if (before.MiddleLying && before.Phase == DealPhase.Playing && Seats.Partner(before.Hakem) != Me)
        {
            _middleWait += seconds;
            if (_middleWait >= MiddleReach && _game.TakeMiddle(Seats.Partner(before.Hakem)))
                Version++;
        }
        else
        {
            _middleWait = 0;
        }
        // While a finished trick is held on screen, nothing further is played; the hold ends by
        // clearing it.
        if (_hold > 0)
        {
            _hold -= seconds;
            if (_hold > 0) return;
            _held = Array.Empty<CardPlay>();
            Version++;
        }
        if (_game.Winner is null && _game.Deal.Phase is DealPhase.NamingTrump or DealPhase.Playing)
        {
            _clockRunning = true;
            _turnSoFar += seconds;
        }
        if (_game.Winner is not null)
        {
            Status = _game.Winner == Seats.TeamOf(Me) ? "we won" : "they won";
            // A won game is no longer kept, so it cannot be resumed as an unfinished one.
            if (!InSchool && Session.SoloGame.Length > 0) Session.SoloGame = string.Empty;
            return;
        }
        var deal = _game.Deal;
        if (deal.Phase == DealPhase.Finished)
        {
            if (!_showingResult)
            {
                _showingResult = true;
                _pause = Pace.OverShown;
                Status = HandLine(deal.Result.Value);
                Version++;
            }
            else if ((_pause -= seconds) <= 0)
            {
                _showingResult = false;
                _table.Step();
                Status = string.Empty;
                Version++;
            }
            return;
        }
        // Cards of a run we led are played for us, EarlyTurns apart, which is half a second.
        if (MyTurn && _game.Deal.RunNext(Me) is { } card)
        {
            // The rest of a led run follows on its own, a beat apart.
            _earlyBeat += seconds;
            if (_earlyBeat >= EarlyTurns)
            {
                _earlyBeat = 0;
                PlayMine(card);
            }
            return;
        }
        // A card put forward early is played once our turn arrives, after the same half-second
        // beat.
        if (WaitingOnMyCard && _game.Deal.EarlyOf(Me) is { } early)
        {
            _earlyBeat += seconds;
            if (_earlyBeat >= EarlyTurns)
            {
                _earlyBeat = 0;
                Play(early);
            }
            return;
        }
        _earlyBeat = 0;
        if (WaitingOnMyCard || WaitingOnMyHokm)
        {
            Status = WaitingOnMyHokm ? "name the hokm" : "your turn";
            // With no one at the seat, a turn left too long is played by a table bot;
            // in a road game or in School it waits.
            if (Auto is null && _turnSoFar >= TurnSeconds && Road.GameOf(_seed) == 0 && !InSchool)
            {
                // Running out twice in a row sets the seat aside.
                if (!_satOut) _satOut = ++_ranOut >= 2;
                _standIn ??= Brains.Table();
                _standingIn = true;
                if (WaitingOnMyHokm) NameAs(_standIn);
                else Play(_standIn.ChooseCard(View));
                _standingIn = false;
                return;
            }
            if (Auto is null) return;
            // The capture picks its own shape, so it alone decides when the run lands.
            if (WaitingOnMyCard && View.CanLeadRun && Launch.Said.Contains("--run-pick")) return;
            // A brain at our seat waits 0.7 seconds between its own moves.
            if ((_pause -= seconds) > 0) return;
            _pause = 0.7;
            if (WaitingOnMyHokm) NameAs(Auto); else Play(Auto.ChooseCard(View));
            return;
        }
        if ((_pause -= seconds) > 0) return;
        Take(() => _table.Step());
        _pause = Pace.BotThinks();
    }

    /// <summary>How long our own turn may wait before a bot stands in; short once the seat is set aside.</summary>
    public double TurnSeconds => _satOut ? 2 : 30;

    /// <summary>True while our seat is set aside for running out of time.</summary>
    public bool SatOut(Seat seat) => seat == Me && _satOut;

    private int _ranOut;
    private bool _satOut;

    /// <summary>Our own hand again, the seat they had set aside.</summary>
    public void SitIn()
    {
        if (!_satOut) return;
        _satOut = false;
        // The count is left at one rather than zero, so the very next turn that runs out sets the
        // seat aside again.
        _ranOut = 1;
        _turnSoFar = 0;
        Version++;
    }

    /// <summary>Our own move in time clears the count of turns run out.</summary>
    private void MineInTime()
    {
        if (_standingIn) return;
        _ranOut = 0;
        _satOut = false;
    }

    /// <summary>Whether a bot was standing in at the moment, so its move does not count as ours.</summary>
    private bool _standingIn;

    /// <summary>The bot that has been standing in since a turn first ran out, reused for the rest of the game.</summary>
    private IPlayerBrain _standIn;

    /// <summary>Whether the naras question is still to be asked, before the opening deal.</summary>
    private bool _voting = true;

    /// <summary>The time waited toward the next card played on its own.</summary>
    private double _earlyBeat;
    private int _thrownHand;
    private const double EarlyTurns = 0.5;

    /// <summary>The bots' tempers at this table.</summary>
    private readonly Tempers _tempers = new();

    /// <summary>How often each seat has thrown each thing this hand.</summary>
    private readonly Dictionary<(Seat, string), int> _thrown = new();
    /// <summary>The reaction readings earned by throws, in the order they were thrown.</summary>
    private readonly Queue<Mood> _moods = new();

    public double TurnElapsed => _clockRunning && _hold <= 0 ? _turnSoFar : -1;
    private (DealPhase, Seat, int, int, int) _turnWas;
    private double _turnSoFar;
    private bool _clockRunning;

    public void Arrange(int index, int across, int down, int turns) { }
    public bool TryTakeArranged(out Arranged arranged) { arranged = default; return false; }
    public void Square() { }
    public bool TryTakeSquared() => false;

    public void Play(Quamevel.Cards.Card card)
    {
        if (!WaitingOnMyCard) return;
        // Only a legal card resets the count of turns run out; PlayMine then refuses an illegal
        // one anyway.
        if (_game.Deal.LegalMoves(Me).Contains(card)) { MineInTime(); }
        PlayMine(card);
    }

    private bool _narasSaid;

    /// <summary>Throws a thing at a seat; a bot hit keeps it in its temper.</summary>
    public void Throw(string thing, Seat at)
    {
        Thrown(Me, thing, at);
        if (!InSchool && IsBot(at)) _tempers.Hit(at, Me, thing, _game.HandNumber);
    }

    /// <summary>A thrown thing travels, and the count of it this hand may earn a reaction reading.</summary>
    private void Thrown(Seat from, string thing, Seat at)
    {
        _gestures.Enqueue(new Gesture(null, thing, at, null));
        if (_thrownHand != _game.HandNumber) { _thrownHand = _game.HandNumber; _thrown.Clear(); }
        // The count is per thrower and thing, and is cleared when the hand number changes. A
        // reading is earned when the count reaches one of the values in Mood.At, and the reading
        // is that value's position plus one.
        var said = _thrown[(from, thing)] = _thrown.GetValueOrDefault((from, thing)) + 1;
        var reading = Array.IndexOf(Mood.At, said) + 1;
        if (reading > 0) _moods.Enqueue(new Mood(from, thing, reading));
    }

    /// <summary>The next reaction reading earned this hand, if there is one.</summary>
    public bool TryTakeMood(out Mood mood) => _moods.TryDequeue(out mood);

    /// <summary>Says a phrase at our seat.</summary>
    public void Say(string phrase) => _gestures.Enqueue(new Gesture(Me, null, null, phrase));

    private (int Hand, IReadOnlyList<string> Lines)? _sayings;
    /// <summary>The sayings drawn for this hand, the same all hand long.</summary>
    public IReadOnlyList<string> Sayings
    {
        get
        {
            if (_sayings is not { } kept || kept.Hand != _game.HandNumber)
                _sayings = (_game.HandNumber, SayLines.Draw(new Random((int)_seed * 31 + _game.HandNumber)));
            return _sayings.Value.Lines;
        }
    }

    public bool TryTakeGesture(out Gesture gesture) => _gestures.TryDequeue(out gesture);

    private string HandLine(HandResult result)
    {
        var who = result.Winner == Seats.TeamOf(Me) ? "we take the round" : "they take the round";
        if (result.ShahKot) return Words.T(who + ": kot on the hakem, worth 3");
        if (result.Kot) return Words.T(who + ": kot, worth 2");
        return Words.T(who + " {0} to {1}", result.WinnerTricks, result.LoserTricks);
    }

    public void NameHokm(Suit suit) { if (!WaitingOnMyHokm) return; MineInTime(); _game.NameTrump(Me, suit); _pause = Pace.BotThinks(); Remember($"h{(int)suit}"); Status = string.Empty; Version++; }

    /// <summary>A hand the hakem declines a hokm for, when the rules for it are on.</summary>
    public void CallNoHokm(Call call)
    {
        if (!WaitingOnMyHokm || !View.CanCallNaras || call == Call.Hokm) return;
        MineInTime();
        _game.NameCall(Me, call);
        _pause = Pace.BotThinks();
        Remember($"k{(int)call}");
        Status = string.Empty;
        Version++;
    }

    /// <summary>A brain names the hand for us: a no-hokm call if it has one, then the middle, else a hokm.</summary>
    private void NameAs(IPlayerBrain brain)
    {
        // A call given at startup stands in for the brain's own.
        int at = Array.IndexOf(Launch.Said, "--call");
        Call past = at >= 0 && at + 1 < Launch.Said.Length && Lines.ReadCall(Launch.Said[at + 1], out var said) ? said : Call.Hokm;
        var call = View.CanCallNaras ? past != Call.Hokm ? past : brain.ChooseCall(View) : Call.Hokm;
        if (call != Call.Hokm) CallNoHokm(call);
        else if (View.CanCallMiddle && brain.CallsMiddle(View)) CallMiddle();
        else NameHokm(brain.ChooseTrump(View));
    }

    /// <summary>Our hakem calls the middle instead of naming a hokm.</summary>
    public void CallMiddle()
    {
        if (!WaitingOnMyHokm || !View.CanCallMiddle) return;
        MineInTime();
        _game.CallMiddle(Me);
        _pause = Pace.BotThinks();
        Remember("m0");
        Status = string.Empty;
        Version++;
    }

    /// <summary>We take the middle when the rules allow it.</summary>
    public void TakeMiddle()
    {
        if (!View.CanTakeMiddle || !_game.TakeMiddle(Me)) return;
        Remember($"t{(int)Me}");
        Version++;
    }

    public void PlayEarly(Quamevel.Cards.Card card)
    {
        var view = View;
        if (!view.CanPlayEarly || !view.EarlyLegal.Contains(card)) return;
        _game.PlayEarly(Me, card);
        MineInTime();
        Version++;
    }

    public void TakeBackEarly()
    {
        if (_game.TakeBackEarly(Me)) Version++;
    }

    public void LeadRun(IReadOnlyList<Quamevel.Cards.Card> cards)
    {
        if (!WaitingOnMyCard || cards.Count == 0) return;
        // A run the rules refuse is dropped without being kept.
        try { _game.LeadRun(Me, cards); }
        catch (HokmRuleException) { return; }
        // A run is kept as its length times one hundred plus the first card's ordinal. For
        // example, three cards from ordinal 5 give r305. This relies on ordinals staying below
        // 100.
        Remember($"r{cards.Count * 100 + cards[0].Ordinal}"); // length, then the run's first card
        MineInTime();
        _earlyBeat = 0; // the run lands at once, as the bot leads do
        // The first card is not kept again as a card move, because the run move already holds it.
        PlayMine(cards[0], false);
    }

    /// <summary>The kept run: its first card and its length.</summary>
    private IReadOnlyList<Quamevel.Cards.Card> RunFrom(int kept)
    {
        var first = Quamevel.Cards.Card.FromOrdinal(kept % 100);
        // Playback takes the run starting at the kept card and cuts it to the kept length. If no
        // such run is offered, it throws and a new game is dealt.
        var run = View.Runs?.FirstOrDefault(each => each[0] == first)
            ?? throw new InvalidOperationException($"no run from {first}");
        return run.Take(kept / 100).ToArray();
    }

    private void PlayMine(Quamevel.Cards.Card card, bool kept = true)
    {
        if (!MyTurn) return;
        if (!_game.Deal.LegalMoves(Me).Contains(card)) return;
        // Take wraps the play.
        Take(() => _game.Play(Me, card));
        _pause = Pace.BotThinks();
        if (kept) Remember($"c{card.Ordinal}");
        // Once our card decides the game, the kept game is cleared.
        if (_game.Winner is not null && !InSchool) Session.SoloGame = string.Empty;
    }
}

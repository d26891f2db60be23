/*
 * Runs part of a Godot table screen: the end-of-game book, the notices for a coming tournament,
 * and the cutting of the pack. ShowBook builds the book once and then only refills it through
 * FillBook, which reads rounds, scores and rewards from _source, or made-up data when launched
 * with --book-sample. WatchTheCup is driven with the frame delta; it shows and times out the cup
 * pill and moves to the tournament's table a few seconds after the game ends. RunTheCut, also
 * driven per frame, and CutInput, fed pointer events, share the _cut fields; both end a cut
 * through LetGoOfTheCut or LayTheCut, and ForgetTheCut clears that state for the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;


namespace Quamevel.Hokm;

/// <summary>
/// Shows one table, whether it is played on this computer or over the network.
/// </summary>
public partial class TableView : Control
{
    /// <summary>
    /// Null while no book is on screen; ShowBook creates it and HideBook frees it and sets it back
    /// to null.
    /// </summary>
    private Book _book;
    private int _kotsUs;
    private int _kotsThem;
    private int _scoredAt;
    /// <summary>
    /// Seconds the soon-notice stays up, and seconds of game-over time with a tournament waiting
    /// before the view moves to its table.
    /// </summary>
    private const double CupSoonShown = 12, CupAfterTheGame = 4;
    /// <summary>
    /// The last soon-notice shown, so that the same tournament and minute count is not announced
    /// twice.
    /// </summary>
    private (long cup, int minutes)? _cupSoonSeen;
    /// <summary>
    /// The first counts down the soon-notice; the second adds up time only while the game is over
    /// and a tournament waits, and it is never reset.
    /// </summary>
    private double _cupSoonLeft, _cupOverFor;
    /// <summary>
    /// Latched once the move to the tournament's table starts, so LiveTables.Open is called once
    /// and WatchTheCup stops doing cup work.
    /// </summary>
    private bool _cupGoing;
    private Button _cupPill;
    /// <summary>
    /// Keeps the launch-flag rehearsal timers to a single scheduling per view.
    /// </summary>
    private bool _cupRehearsed;

    /// <summary>
    /// Pull distance below which a drag counts as a tap, in the same units as pointer positions.
    /// </summary>
    private const float CutTap = 10;
    /// <summary>
    /// A drag on the pack is under way; the cut is settled and takes no more input.
    /// </summary>
    private bool _cutPressed, _cutOver;
    private Vector2 _cutFrom;
    /// <summary>
    /// Current pull distance, kept between 0 and CutReach.
    /// </summary>
    private float _cutPulled;
    /// <summary>
    /// Seconds since this player's cut started running, measured against the deadline.
    /// </summary>
    private double _cutClock;
    /// <summary>
    /// Set when this player let go of the cut, so LayTheCut does not then say that time ran out.
    /// </summary>
    private bool _cutMineMade;
    /// <summary>
    /// Seconds left before the cut hint is hidden again.
    /// </summary>
    private double _cutSaidLeft;
    private ColorRect _cutBar;
    private Label _cutHint;
    /// <summary>
    /// Set when this finished solo game is the first played alone, so the book adds the note about
    /// coin tables.
    /// </summary>
    private bool _opensCoins;

    private const float EarlyTilt = 0.12f;
    private Button _glance;
    private Control _glanceFrame;
    private Vector2 _glanceLaidFor;
    private const int GlanceOver = 12;
    private static bool _glanceRehearsed;
    private TableLife _life;
    private Drawn _ring;
    private GlassPane _glass;
    private bool _guideSpeaks;
    private string _guideNoted;
    private bool _guideBadgeTried;
    private RunLeadButton _runLead;
    private bool _runPicking;
    private int _runPlace;
    private Control _satOut;
    private static bool _sitInRehearsed, _leftOnce;
    private bool _hidingHakem;
    private int _lightings;
    private (Card, float)? _thrown;
    private const float Touchdown = 0.55f;
    private Control _dress;
    private FromMyChair _fromMyChair;

    private TableLayout _layout;
    private Figure _partner;

    private Control _ground, _people;

    private Control _wood;
    private Control _fore;

    private Control _under;

    private Control _cards, _over;

    private Control _top;
    private TableTop _table;
    private Drawn _lead;

    private Tray _tray;
    private Phrases _phrases;
    private MiddleState _middleState;
    private CardSlot _middleSlot;
    private Control _middleTap;
    private Card? _middleIntoTrick;
    private bool _sortHeld;
    private ulong _sortPressedAt;
    private SortPanel _sortPanel;
    private Drawn _sortHalo;
    private const float SortBeat = 2.6f;
    private float _sortBeat;
    private bool _unsorted;
    private int _sortMark;
    private SortPrefs _sortMarked;
    private ScoreSheet _sheet;
    private HokmPlate _hokm;
    private Label _status;
    private Label _note;
    private Label _purse;
    private Label _myName;
    private Button _say;
    private Button _throw;
    private Button _sort;
    private Button _exit;
    private Button _view;
    private Control _chooser;
    private Button _middleCall;
    private bool _leftUp;
    private Vector2 _chooserShort, _chooserTall;
    private (float Width, float Height, int us, int them, int KeeperPlaceUs, int KeeperPlaceThem, int right90, (int len, Seat? leader, Team winner) hand)? _pilesLaid;
    public const string GathersIt = "I'll gather it";
    public const string GatherIt = "gather the trick";
    private string _moreOf;
    private ulong _moreSince;
    private Control _middle;
    private CardSlot _middleCard;
    private Label _middleLine;
    private const double MiddleBeat = 3;
    private bool _moreBuying;
    private Choice _moreSure;
    private const ulong MoreWaitMsec = 4000;
    private ulong? _threwAt;
    private const ulong AfterThrow = 1500;
    private SashView _sash;
    private WiredTable _sashWire;
    private CardAsk _ask;
    private Banner _banner;
    private bool _myTurn;
    private bool _endHeard;
    private int _tick;
    private Vector2? _still;
    private Tween _shaking;
    private const double AwayTooLong = 10;

    private const float SignJewel = 1.4f;
    private Drawn _narasSign;
    private Control _narasTap;
    private NarasToldView _narasTold;
    private CrownToldView _crownTold;
    private Control _flourishOver;
    private Control _noHokmRow;
    private float _noHokmRise;
    private const float MiddleTilt = -0.14f;
    private Control _waiting;
    private Label _waitingTitle, _waitingLine;
    private Button _waitingOut;

    private ulong _shovedAt;
    private double _clock;
    private double _dealEnds;
    private bool _hokmLit;
    private bool _restBegun;
    private bool _dealing;
    private int _dealNumber;
    private bool _dealWaits;
    private (int, int, int) _shovedTo;
    private const int OnTheTable = 3;
    private const ulong ShoveEvery = 80;
    private Account _account;
    private PlayerCard _profile;
    private ulong _pausedAt;
    private int _pilesUsBefore, _pilesThemBefore;
    private Button _pilesHome;
    private FlourishTrick _flourishes;
    private Card? _flying;
    private int _reachBrought;
    private CardSlot _reachStood;
    private int _reachLocked;
    private CardSlot _dragged;
    private string _armed;
    private Ceremony _ceremony;
    private bool _opened, _returning, _relaid;
    private bool _laying, _packStood;
    private Vector2? _dealtFrom;

    /// <summary>
    /// Runs as the view leaves the scene tree: hands the viewport to LastTable.Keep, resets the
    /// banner and tile dressing to 0, clears the dealt card art and hangs up the sash.
    /// </summary>
    public override void _ExitTree()
    {
        LastTable.Keep(GetViewport());
        Backs.Dress("banner", 0);
        CardArt.Deal(null);
        Tables.Dress("tile", 0);
        HangUpTheSash();
    }

    /// <summary>Opens the end-of-game book, or refreshes it if it is already open.</summary>
    private void ShowBook(SeatView view)
    {
        // Solo tables in school mode never show a book.
        if (_source is SoloTable { InSchool: true })
        {
            return;
        }
        if (_book == null)
        {
            // The first finished solo game, when not just looking, marks Session.PlayedAlone;
            // later games see it set and so never add the coin-tables note again.
            if (_source is SoloTable && !Session.PlayedAlone && !_looking)
            {
                Session.PlayedAlone = true;
                _opensCoins = true;
            }
            // A called-off wired game marks no one as a winner.
            bool calledOff = _source is WiredTable { CalledOff: true };
            // With --book-sample the outcome comes from the "lost" flag instead of the table.
            bool won = Launch.Said.Contains("--book-sample") ? !SampleLost : _source.WeWon;
            _book = new Book { OffersAgain = _source is SoloTable };
            foreach (Seat seat in Seats.All)
            {
                // Each seat's plate is paired with whether it won: a seat on my team wins when we
                // won, and a seat on the other team wins when we lost, since false equals false.
                _book.People.Add((_plates[(int)seat], !calledOff && Seats.TeamOf(seat) == Seats.TeamOf(view.Me) == won));
            }
            FillBook(_book, view, calledOff);
            // Playing again reloads the scene with a fresh solo source.
            _book.Again += () =>
            {
                Session.Source = Keeper.Alone(null);
                GetTree().ReloadCurrentScene();
            };
            _book.Door += ToTheDoor;
            // The book goes under _top; any later call skips to the refresh below.
            _top.AddChild(_book);
            return;
        }
        // Already open: refill the same book and redraw it instead of building a second one.
        FillBook(_book, view, _source is WiredTable { CalledOff: true });
        _book.QueueRedraw();
    }

    private void HideBook()
    {
        if (_book == null)
        {
            return;
        }
        _book.QueueFree();
        _book = null;
    }

    /// <summary>Writes the game's result, its rounds and what the game earned into the book.</summary>
    private void FillBook(Book book, SeatView view, bool calledOff)
    {
        Team mine = Seats.TeamOf(view.Me);
        bool sample = Launch.Said.Contains("--book-sample");
        // The sample path sums the Hands of the rounds each side won; otherwise the scores come
        // straight from the table.
        IReadOnlyList<RoundPlayed> rounds = sample ? SampleRounds(mine) : _source.Rounds;
        int us = sample ? rounds.Where(round => IsOurs(round, mine)).Sum(round => round.Result.Hands) : _source.ScoreUs;
        int them = sample ? rounds.Where(round => IsTheirs(round, mine)).Sum(round => round.Result.Hands) : _source.ScoreThem;
        bool won = sample ? us > them : _source.WeWon;
        book.Title = Words.T(calledOff ? "the game is called off" : won ? "the game is ours" : "the game is theirs");
        book.Under = calledOff ? Words.T("called off at {0} to {1}: nothing of it is written down", us, them) : null;
        book.Lost = !calledOff && !won;
        book.Lanes = new[] { Words.T("us"), Words.T("them") };
        book.ScoreLeft = us;
        book.ScoreRight = them;
        book.ToWin = _source.GameTo;
        // Dots are capped at the target, so a score of 8 toward 7 still draws 7 dots.
        book.DotsLeft = Mathf.Min(us, book.ToWin);
        book.DotsRight = Mathf.Min(them, book.ToWin);
        Seat partner = Seats.Partner(view.Me);
        // The next seat counterclockwise and its partner form the other pair, named on the right
        // lane.
        Seat next = Seats.Next(view.Me, TurnDirection.CounterClockwise);
        book.NamesLeft = PairNames(view.Me, partner);
        book.NamesRight = PairNames(next, Seats.Partner(next));
        book.Rounds.Clear();
        int kotsUs = 0, kotsThem = 0;
        foreach (RoundPlayed round in rounds)
        {
            HandResult result = round.Result;
            bool ours = result.Winner == mine;
            // A kot or shah kot counts once for whichever side won that round.
            if (result.Kot || result.ShahKot)
            {
                if (ours)
                {
                    kotsUs++;
                }
                else
                {
                    kotsThem++;
                }
            }
            // ShahKot is checked first, so it wins over Kot when both are set; a plain round has
            // no tag.
            string tag = result.ShahKot ? Words.T("SHAH KOT +{0}", result.Hands) : result.Kot ? Words.T("KOT +{0}", result.Hands) : null;
            // A round with a trump shows that suit's mark; without one it shows the jewel for the
            // call.
            Texture2D mark = round.Trump is { } trump ? Tiles.Mark(trump) : Tiles.Jewel(round.Call);
            // Lane 0 is ours and lane 1 theirs, and the trick pair is always ours first: winner
            // tricks when we won, loser tricks when we lost.
            book.Rounds.Add(new Book.Tile(ours ? 0 : 1,
                Book.Tricks(ours ? result.WinnerTricks : result.LoserTricks, ours ? result.LoserTricks : result.WinnerTricks),
                mark, tag, null));
        }
        // The lists are emptied so a refresh does not add every line twice.
        book.Ledger.Clear();
        book.Notes.Clear();
        book.Badges.Clear();
        book.Plaque = null;
        // A called-off book keeps only its rounds: no kots, coins, farr, flames or cup lines.
        if (calledOff)
        {
            return;
        }
        if (kotsUs + kotsThem > 0)
        {
            book.Ledger.Add(new Book.Line(Words.T("kots"), Words.T("{0} to {1}", kotsUs, kotsThem), Book.Sign.None, false));
        }
        if (sample)
        {
            FillSample(book, won);
            return;
        }
        // A coin line appears when PaidBy gives an amount; otherwise a known purse is written as a
        // note.
        if (Book.PaidBy(_source.Purse) is { } paid)
        {
            book.Ledger.Add(new Book.Line(Words.T("coins"), LadderView.Signed((int)paid), Book.Sign.Coin, paid < 0));
        }
        else if (_source.Purse is { } purse)
        {
            book.Notes.Add(Words.T("{0} in your purse", purse));
        }
        // A farr move adds a signed ledger line, the note built by MadeOf, and notes for rank and
        // next step when those give text.
        if (Moved() is { } moved)
        {
            var (move, rank, farr, road) = moved;
            book.Ledger.Add(new Book.Line(Words.T("farr"), LadderView.Signed(move.By), Book.Sign.Farr, move.By < 0));
            book.Notes.Add(MadeOf(move, _source.GameTo));
            if (rank != null && RankMark.AfterGame(rank) is { Length: > 0 } afterGame)
            {
                book.Notes.Add(afterGame);
            }
            if (ToNextStep(farr, road) is { } nextStep)
            {
                book.Notes.Add(nextStep);
            }
        }
        // Flames are listed only when the second item is above zero; a third item above zero adds
        // the lantern note.
        if (_source is WiredTable wired && wired.FlamesAfterGame is { } flames && flames.Item2 > 0)
        {
            book.Ledger.Add(new Book.Line(Words.T("flames"), LadderView.Signed(flames.Item2), Book.Sign.Flame, false));
            if (flames.Item3 > 0)
            {
                book.Notes.Add(Words.T("a lantern's gift waits at the door"));
            }
        }
        if (_opensCoins)
        {
            book.Notes.Add(Words.T("the coin tables are open to you now"));
        }
        // The table's note goes into the book only when it carries this marker.
        if (_source.Note.Contains("NOT CHECK OUT", StringComparison.Ordinal))
        {
            book.Notes.Add(_source.Note);
        }
        // Everything below needs a wired table; solo tables stop here.
        if (_source is not WiredTable table)
        {
            return;
        }
        // With no cup rest under way the plaque is the first non-null of took, won and ticket;
        // during a rest it is the cup news.
        string plaque = CupRest.Now == null ? table.CupTook ?? table.CupWon ?? table.CupTicket : table.CupNews;
        if (!string.IsNullOrEmpty(plaque))
        {
            book.Plaque = (plaque, null);
        }
        // The other cup lines become notes, skipping the one already used as the plaque.
        foreach (string line in new[] { table.CupTook, table.CupWon, table.CupTicket })
        {
            if (!string.IsNullOrEmpty(line) && line != plaque)
            {
                book.Notes.Add(line);
            }
        }
        foreach (var (badge, count) in table.EarnedAfterGame)
        {
            book.Badges.Add((badge, count));
        }
    }

    /// <summary>
    /// The sample's win or loss, read from a "lost" flag on the command line.
    /// </summary>
    private static bool SampleLost => Launch.Said.Contains("lost");

    /// <summary>Whether a round went to our side, or to theirs.</summary>
    private static bool IsOurs(RoundPlayed round, Team mine) => round.Result.Winner == mine;
    /// <summary>
    /// The exact complement of IsOurs.
    /// </summary>
    private static bool IsTheirs(RoundPlayed round, Team mine) => round.Result.Winner != mine;

    /// <summary>The names of a pair at the table, as the book writes them under its score.</summary>
    private string PairNames(Seat one, Seat other) => Words.T("{0} and {1}", _source.NameOf(one), _source.NameOf(other));

    /// <summary>Made-up rounds for looking at the book without playing a game.</summary>
    private static IReadOnlyList<RoundPlayed> SampleRounds(Team mine)
    {
        // Flags are checked in order lost, cup, long, and the first match decides the set; with
        // none of them the default set is used.
        Team other = Seats.Other(mine);
        if (Launch.Said.Contains("lost"))
        {
            return new[]
            {
                PlayedRound(other, Suit.Spades, 7, 3, 1), PlayedRound(mine, Suit.Hearts, 7, 4, 1), PlayedRound(other, Suit.Clubs, 7, 5, 1),
                PlayedRound(other, Suit.Diamonds, 7, 0, 2), PlayedRound(mine, Suit.Spades, 7, 5, 1), PlayedRound(other, Suit.Hearts, 7, 6, 1),
                PlayedRound(mine, Suit.Diamonds, 7, 2, 1), PlayedRound(other, Suit.Clubs, 7, 4, 1), PlayedRound(other, Suit.Spades, 7, 1, 1),
            };
        }
        if (Launch.Said.Contains("cup"))
        {
            return new[]
            {
                PlayedRound(mine, Suit.Diamonds, 7, 3, 1), PlayedRound(other, Suit.Clubs, 7, 5, 1), PlayedRound(mine, Suit.Hearts, 7, 0, 3),
                PlayedRound(mine, Suit.Spades, 7, 4, 1), PlayedRound(mine, Suit.Diamonds, 7, 2, 1), PlayedRound(mine, Suit.Hearts, 7, 6, 1),
            };
        }
        if (Launch.Said.Contains("long"))
        {
            // Thirteen rounds, with winners alternating from our side; for example i = 5 gives the
            // other side, suit value 1 and 5 for the fourth argument.
            return Enumerable.Range(0, 13).Select(i => PlayedRound(i % 2 == 0 ? mine : other, (Suit)(i % 4), 7, i % 7, 1)).ToArray();
        }
        return new[]
        {
            PlayedRound(mine, Suit.Diamonds, 7, 3, 1), PlayedRound(other, Suit.Hearts, 7, 4, 1), PlayedRound(mine, Suit.Clubs, 7, 0, 2),
            PlayedRound(mine, Suit.Spades, 7, 2, 1), PlayedRound(mine, Suit.Hearts, 7, 0, 2), PlayedRound(mine, Suit.Clubs, 7, 6, 1),
        };
    }

    /// <summary>
    /// A cup sample gets a flame line, a plaque and a note, then stops; any other sample gets fixed
    /// coin, farr and flame figures that depend on won.
    /// </summary>
    private void FillSample(Book book, bool won)
    {
        if (Launch.Said.Contains("cup"))
        {
            book.Ledger.Add(new Book.Line(Words.T("flames"), LadderView.Signed(4), Book.Sign.Flame, false));
            book.Plaque = (Words.T("your pair won round {0}: on to the next", 1), Words.T("break before round {0}", 2));
            book.Notes.Add(Words.T("{0} more tables are still playing", 2));
            return;
        }
        book.Ledger.Add(new Book.Line(Words.T("coins"), LadderView.Signed(won ? 225 : -250), Book.Sign.Coin, !won));
        book.Ledger.Add(new Book.Line(Words.T("farr"), LadderView.Signed(won ? 18 : -12), Book.Sign.Farr, !won));
        book.Ledger.Add(new Book.Line(Words.T("flames"), LadderView.Signed(won ? 4 : 1), Book.Sign.Flame, false));
        // Sample badges are listed only when the badges flag is given as well.
        if (Launch.Said.Contains("badges"))
        {
            foreach (var badge in SampleEarned)
            {
                book.Badges.Add(badge);
            }
        }
    }

    /// <summary>Says when the player's tournament is about to start, and moves on to its table once
    /// this game is over and the tournament is waiting.</summary>
    private void WatchTheCup(double delta)
    {
        // Set every frame, before any early return, so the tabs always have the current free room.
        TableTabs.Room = FanRoom();
        if (_cupGoing || _source is not WiredTable wired)
        {
            return;
        }
        RehearseTheCup(wired);
        // The soon-notice is shown once per distinct (cup, minutes) pair. It is skipped when that
        // tournament is the one this table was already called to.
        if (wired.CupSoon is { } soon && soon != _cupSoonSeen && soon.Id != wired.CalledTo?.Item1)
        {
            _cupSoonSeen = soon;
            _cupSoonLeft = CupSoonShown;
            // One minute or fewer uses the singular wording; pressing the pill dismisses it.
            Pill(soon.Minutes <= 1 ? "your tournament starts in a minute" : Words.T("your tournament starts in {0} minutes", soon.Minutes),
                Kit.Kind.Plain, Unpill);
        }
        if (_cupSoonLeft > 0)
        {
            // Counts the notice down and removes it when its time runs out.
            _cupSoonLeft -= delta;
            if (_cupSoonLeft <= 0)
            {
                Unpill();
            }
        }
        // Moving needs both a finished game and a tournament waiting for this table.
        if (!_source.GameOver || LiveTables.CupWaiting(_source) is not { } cup)
        {
            return;
        }
        _cupOverFor += delta;
        // With CupAfterTheGame at 4, the move happens on the first frame after four seconds of
        // qualifying time.
        if (_cupOverFor < CupAfterTheGame)
        {
            return;
        }
        _cupGoing = true;
        GD.Print("to the tournament's table, in its tab");
        LiveTables.Open(cup, GetTree());
    }

    /// <summary>
    /// The free corner beside the fan, clear of the seat plates and the ring.
    /// </summary>
    private Rect2 FanRoom()
    {
        // Every margin is a fraction of the viewport height, so the room scales with the screen.
        float vh = GetViewportRect().Size.Y;
        var southwestCorner = _layout.PlateDrawn(_layout.Plate(0));
        var northwestCorner = _layout.PlateDrawn(_layout.Plate(3));
        var keep = _layout.RingRect;
        // Corner layouts start the box just under plate 3; others start it 0.3 heights above plate
        // 0.
        float topOfBox = TableLayout.Corners
            ? northwestCorner.End.Y + vh * 0.02f
            : southwestCorner.Position.Y - vh * 0.3f;
        float boxLeft = vh * 0.02f;
        // The right edge stops at the ring's left side or 0.3 heights past plate 0, whichever is
        // nearer, minus a small gap.
        float boxRight = Mathf.Min(keep.Position.X, southwestCorner.End.X + vh * 0.3f) - vh * 0.015f;
        float boxBottom = southwestCorner.Position.Y - vh * 0.025f;
        // Width and height never drop below 0.1 heights, even when the plates crowd the corner.
        return new Rect2(boxLeft, topOfBox,
            Mathf.Max(vh * 0.1f, boxRight - boxLeft),
            Mathf.Max(vh * 0.1f, boxBottom - topOfBox));
    }

    /// <summary>The cup's word on the table: a button centred under the score sheet.</summary>
    private void Pill(string english, Kit.Kind kind, Action pressed)
    {
        // Removing the old pill first keeps at most one on screen.
        Unpill();
        float vh = GetViewportRect().Size.Y;
        _cupPill = Kit.Fitting(english, vh, vh * 0.3f, kind);
        _cupPill.ZIndex = 70;
        // Placed 0.07 heights under the score sheet and centred across the viewport.
        float y = _layout.ScoreSheet.End.Y + vh * 0.07f;
        _cupPill.Position = new Vector2((GetViewportRect().Size.X - _cupPill.Size.X) / 2, y);
        _cupPill.Pressed += pressed;
        AddChild(_cupPill);
    }

    private void Unpill()
    {
        _cupPill?.QueueFree();
        _cupPill = null;
    }

    private void RehearseTheCup(WiredTable wired)
    {
        // Returns the number after a flag, or null when the flag is missing, comes last, or is
        // followed by text that is not a number.
        static double? Said(string flag)
        {
            int at = Array.IndexOf(Launch.Said, flag);
            return at < 0 || at + 1 >= Launch.Said.Length
                || !double.TryParse(Launch.Said[at + 1], out var wait) ? null : wait;
        }
        if (_cupRehearsed)
        {
            return;
        }

        _cupRehearsed = true;
        // --cup-soon N and --cup-waits N make the table overhear made-up cup lines after N
        // seconds.
        if (Said("--cup-soon") is { } soonAfter)
        {
            GetTree().CreateTimer(soonAfter).Timeout += () => wired.Overhear(CupLines.Soon(1, 5));
        }
        if (Said("--cup-waits") is { } waitsAfter)
        {
            GetTree().CreateTimer(waitsAfter).Timeout += () => wired.Overhear(CupLines.Waits(1, 1));
        }
    }

    /// <summary>
    /// Clears every piece of cut state and hides the hint, ready for the next cut.
    /// </summary>
    private void ForgetTheCut()
    {
        _cutPressed = false;
        _cutOver = false;
        _cutPulled = 0;
        _cutClock = 0;
        _cutMineMade = false;
        _cutSaidLeft = 0;
        HideCutHint();
    }

    /// <summary>How far one card of the cut is pulled, scaled with the table's height.</summary>
    private float CutStep => _layout.Height * 20f / 1080;

    /// <summary>The furthest the cut can be pulled: seventeen cards past the tap.</summary>
    private float CutReach => CutTap + CutStep * 17;

    /// <summary>The cards a pull cuts: none short of the tap, then from three up to twenty.</summary>
    private int CutOf(float pulled) => pulled < CutTap ? 0 : Mathf.Min(20, 3 + Mathf.FloorToInt((pulled - CutTap) / CutStep));

    /// <summary>How far the pack is lifted, in cards, for a pull.</summary>
    private float CutHeld(float pulled) => pulled < CutTap ? 3 * pulled / CutTap : Math.Min(20, 3 + (pulled - CutTap) / CutStep);

    /// <summary>
    /// Runs every frame: ages the hint, then settles or drives the cut that the ceremony is waiting
    /// for.
    /// </summary>
    private void RunTheCut(double delta)
    {
        if (_cutSaidLeft > 0)
        {
            _cutSaidLeft -= delta;
            if (_cutSaidLeft <= 0)
            {
                HideCutHint();
            }
        }
        if (!_ceremony.AwaitingCut)
        {
            return;
        }
        var view = _source.View;
        // With no cut attempt known, the cut is laid as none, without speech, from the hakem's
        // partner.
        if (_source.TahBor is not { } tahBor)
        {
            LayTheCut(Seats.Partner(view.Hakem), 0, false);
            return;
        }
        var (taker, taggedAt, deadlineIn) = tahBor;
        // Once the attempt carries a cut, it is shown and announced for whoever made it.
        if (taggedAt is { } tagged)
        {
            LayTheCut(taker, tagged, true);
            return;
        }
        // Only the player who takes the cut drives it here, and only until it is settled.
        if (taker != view.Me || _cutOver)
        {
            return;
        }

        _cutClock += delta;
        if (CutSaid() is { } said)
        {
            // The scripted pull aims at the middle of that card's band, so CutOf gives the same
            // count back: 5 cards at 1080 height aim at 10 + 20 × 2.5 = 60, and CutOf(60) = 3 + 2
            // = 5.
            float to = said == 0 ? 0 : CutTap + CutStep * (said - 3 + 0.5f);
            _cutPressed = true;
            // The pull eases in between 0.4 and 0.9 seconds, and it is let go at 1.3 seconds.
            _cutPulled = to * (float)Godot.Mathf.Clamp((_cutClock - 0.4) / 0.5, 0, 1);
            _ceremony.Lift(CutHeld(_cutPulled));
            if (_cutClock >= 1.3)
            {
                LetGoOfTheCut();
                return;
            }
        }
        ShowCutHint(deadlineIn);
        if (_cutClock < deadlineIn)
        {
            return;
        }

        // Time is up: a pull past the tap is let go as it stands, otherwise the pack is left uncut.
        if (_cutPressed && _cutPulled >= CutTap)
        {
            LetGoOfTheCut();
            return;
        }
        _cutPressed = false;
        _cutOver = true;
        _ceremony.Lift(0);
        HideCutHint();
        // A null cut tells the source the pack is left as it is.
        _source.CutThePack(null);
    }

    /// <summary>The cut asked for on the command line with --cut, if the rules allow it.</summary>
    private int? CutSaid()
    {
        // Reads the count after --cut, and returns null when it is missing, not a number or
        // refused by Cutting.Allowed.
        int at = Array.IndexOf(_args, "--cut");
        return at < 0 || at + 1 >= _args.Length || !int.TryParse(_args[at + 1], out int cards) || !Quamevel.Hokm.Core.Cutting.Allowed(cards) ? null : cards;
    }

    /// <summary>
    /// Closes the cut and plays it with the given count; speech is added only when the cut came
    /// from a player.
    /// </summary>
    private void LayTheCut(Seat by, int cards, bool said)
    {
        HideCutHint();
        _cutPressed = false;
        _cutOver = true;
        _ceremony.CutNow(cards);
        if (!said)
        {
            return;
        }
        _plates[(int)by].Say(cards == 0 ? Words.T("I left the pack as it is") : Words.T("I cut {0} from the bottom", cards), 3.2);
        // The time-ran-out line appears only on this player's seat, with no cut of their own made
        // and a count of zero.
        if (by == _source.View.Me && !_cutMineMade && cards == 0)
        {
            PutCutWords(Words.T("time ran out: the pack is left as it is"), -1);
            _cutSaidLeft = 2;
        }
    }

    /// <summary>
    /// The count comes from the pull as it stands, so letting go short of the tap sends zero.
    /// </summary>
    private void LetGoOfTheCut()
    {
        _cutMineMade = true;
        int cards = CutOf(_cutPulled);
        _cutPressed = false;
        _cutOver = true;
        HideCutHint();
        _source.CutThePack(cards);
    }

    /// <summary>Whether the pack is waiting for this player to cut it.</summary>
    private bool CutIsMine =>
        _ceremony.AwaitingCut && !_cutOver && _source.TahBor is { } attempt && attempt.Item2 == null && attempt.Item1 == _source.View.Me;

    /// <summary>
    /// Returns true when the event belongs to this player's pending cut.
    /// </summary>
    private bool CutInput(InputEvent @event)
    {
        if (!_ceremony.AwaitingCut || _cutOver || _source.TahBor is not { } attempt || attempt.Item2 != null || attempt.Item1 != _source.View.Me)
        {
            return false;
        }
        switch (@event)
        {
            // A press counts when it lands on the pack before the cut, widened on every side by
            // 0.4 of its width.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press when _ceremony.PackBefore.Grow(_ceremony.PackBefore.Size.X * 0.4f).HasPoint(press.Position):
                _cutPressed = true;
                _cutFrom = press.Position;
                _cutPulled = 0;
                return true;
            case InputEventMouseMotion move when _cutPressed:
                // Only downward drags pull; upward motion clamps to zero, and the pull is capped
                // at CutReach.
                _cutPulled = Godot.Mathf.Clamp(move.Position.Y - _cutFrom.Y, 0, CutReach);
                _ceremony.Lift(CutHeld(_cutPulled));
                return true;
            // Releasing anywhere lets go, so a bare tap with no pull cuts nothing.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } when _cutPressed:
                LetGoOfTheCut();
                return true;
            default:
                return false;
        }
    }
}

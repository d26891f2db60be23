/*
 * Handles the bid, Shelem and table-shop traffic of a networked table. Requests go out on the cord
 * or through Patoq. Incoming server lines are offered to the private Take parsers, which return
 * true when they consume a line. Parsed results are published to public properties, and a version
 * counter (Version, PatoqVersion, ShelemVersion, ShopVersion, CupsVersion or ProfileVersion) is
 * bumped so callers can tell the state changed. Replies that span several lines are gathered in a
 * "coming" buffer and swapped in only when complete. Shelem game lines are buffered until
 * TakeShelem() hands the cord and that backlog to a ShelemWired, after which this table no longer
 * holds the cord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Accounts.Contract;
using Quamevel.HaftKhabis.Net;
using Quamevel.Shelem.Net;
using Quamevel.Pasur.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>
    /// Publishes the gathered mottos in one swap. If nothing was gathered, an empty list replaces
    /// the old one rather than keeping it. Clearing the buffer means Mottos is no longer the list
    /// being filled.
    /// </summary>
    private void MottosCame()
    {
        Mottos = _mottosComing ?? new List<MottoRow>();
        _mottosComing = null;
        _profileAsking = false;
        ProfileVersion++;
    }

    public bool BidsHeard { get; private set; }

    public (long Patoq, long Account)? BidTaken { get; private set; }

    public void AskBids()
    {
        Patoq("bids", false);
    }

    /// <summary>
    /// Clears the last acceptance first, so BidTaken only reflects a "bidden" reply that arrives
    /// after this request.
    /// </summary>
    public void BidInto(long patoq, long account)
    {
        BidTaken = null;
        Patoq(PatoqLines.Bid(patoq, account), true);
    }

    /// <summary>
    /// Marks a circle request as pending; TakeBid accepts a "no" refusal only while this flag is
    /// set.
    /// </summary>
    public void AskPatoqsAtTable()
    {
        _circleAtTable = true;
        Patoq("circle mine", false);
    }

    public void BidSeat(long patoq, Seat seat)
    {
        BidTaken = null;
        _circleAtTable = true;
        Patoq(PatoqLines.BidSeat(patoq, seat), true);
    }

    public void AnswerBid(long patoq, bool yes)
    {
        Patoq(PatoqLines.Answer(patoq, yes), true);
    }

    /// <summary>
    /// Consumes one bid-related server line and returns false for anything else, so other parsers
    /// can try it. A "bids N" header opens a buffer for N rows, each "bid" row is added only while
    /// that buffer is open, and the list is published when the count is reached. Example: "bids 2"
    /// followed by two "bid" rows publishes both on the second row, while "bids 0" publishes an
    /// empty list at once.
    /// </summary>
    private bool TakeBid(string line)
    {
        PatoqBid bid = default;

        switch (Lines.Words(line)[0])
        {
            case "bids":
                if (PatoqLines.IsBidList(line, out var count))
                {
                    _bidsComing = new(count);
                    _bidsExpected = count;

                    if (count == 0)
                    {
                        BidsCame();
                    }

                    return true;
                }

                break;

            case "bid":
                if (_bidsComing != null && PatoqLines.IsBidRow(line, out bid))
                {
                    _bidsComing.Add(bid);

                    // Once the expected count is reached, BidsCame nulls the buffer, so any
                    // further "bid" row fails the null check and returns false.
                    if (_bidsComing.Count >= _bidsExpected)
                    {
                        BidsCame();
                    }

                    return true;
                }

                break;

            case "no":
                // A refusal counts only while a circle request is pending and the line has text
                // after its first three characters, which line[3..] strips before the rest goes to
                // Refused.
                if (_circleAtTable && line.Length > 3)
                {
                    _circleAtTable = false;
                    Refused(Plain(line[3..]));
                    return true;
                }

                break;

            case "bidden":
                // An acceptance ends any pending circle request and clears PatoqAsked, so the bid
                // is no longer treated as outstanding.
                if (PatoqLines.IsBidden(line, out var patoq, out var account))
                {
                    _circleAtTable = false;
                    BidTaken = (patoq, account);
                    PatoqAsked = false;
                    PatoqVersion++;
                    return true;
                }

                break;
        }

        return false;
    }

    /// <summary>
    /// Publishes the buffered bids, falling back to an empty list, and copies their count into
    /// Session.CircleAsks before bumping both PatoqVersion and Version.
    /// </summary>
    private void BidsCame()
    {
        Bids = _bidsComing ?? new();
        _bidsComing = null;
        BidsHeard = true;
        Session.CircleAsks = Bids.Count;
        PatoqAsked = false;
        PatoqVersion++;
        Version++;
    }

    public (int Entry, int GamTo, bool Jokers)? ShelemQueuedAt { get; private set; }

    public int ShelemQueuedWith { get; private set; }

    public bool ShelemSeated
    {
        // Reads true only while this table still holds the cord, so it turns false once
        // TakeShelem() hands the cord off, whatever the stored flag says.
        get => _shelemSeated && _cord != null;
        private set => _shelemSeated = value;
    }

    public bool ShelemBack { get; private set; }

    public int ShelemVersion { get; private set; }

    public (int Rank, int Rows, int Total, int Rate)? ShelemMine { get; private set; }

    public int ShelemRanked { get; private set; }

    /// <summary>
    /// Allows one sit per table: the call is ignored without a cord or once _sat is set. It
    /// snapshots the purse into Book and records the requested queue so later waiting lines can be
    /// matched against it. ShelemQueuedWith starts at 1 until a matching waiting line replaces it.
    /// </summary>
    public void SitAtShelem(int entry, int gameTo, bool jokers)
    {
        if (_cord == null || _sat)
        {
            return;
        }

        _sat = true;
        Book.PurseAtSit = Session.Purse;
        ShelemQueuedAt = (entry, gameTo, jokers);
        ShelemQueuedWith = 1;
        _cord.Tell(ShelemLines.Sit(entry, gameTo, jokers));
        ShelemVersion++;
    }

    /// <summary>
    /// Merges the plain and joker queue lists into one map keyed by (entry, gam, jokers), so equal
    /// entry and gam pairs from the two lists do not collide. A key repeated within one list keeps
    /// its last value. Example: plain (1,2,3) and joker (1,2,5) give (1,2,false)=3 and
    /// (1,2,true)=5.
    /// </summary>
    private void JoinShelemQueues()
    {
        var joined = new Dictionary<(int, int, bool), int>();

        foreach (var (entry, gam, waiting) in _shelemPlainQueues)
        {
            joined[(entry, gam, false)] = waiting;
        }

        foreach (var (entry, gam, waiting) in _shelemJokerQueues)
        {
            joined[(entry, gam, true)] = waiting;
        }

        ShelemQueues = joined;
        ShelemVersion++;
    }

    public void AskShelemBoard()
    {
        // Without a cord the request is remembered and re-sent when the next rooms line arrives.
        // With a cord the flag is cleared and the first board page is asked for directly.
        _shelemBoardOwed = _cord == null;
        _cord?.Tell(ShelemLines.Top(0));
    }

    public ShelemWired TakeShelem()
    {
        // A called-to cup takes precedence over ForCup; with neither, cup stays null.
        long? cup = CalledTo is { } called ? called.Item1 : ForCup;

        // Place is named only for a plain queued game, meaning no cup, no catch-up, a recorded
        // queue, and a table found for its entry among ShelemRooms. Otherwise it is empty.
        var wired = new ShelemWired(_cord, _shelemHeard.ToArray(), Launch.Said.Contains("--autoplay"), Counts, cup)
        {
            OfTheHouse = true,
            Cup = cup,
            Place = !cup.HasValue && !ShelemBack
                      && ShelemQueuedAt is { } queued
                      && Tables.PlaceAt(queued.Entry, ShelemRooms) is { } table
            ? table.Name
            : string.Empty,
        };

        // After the handoff, the backlog is emptied, the cord is dropped and the table is marked
        // left. From then on, methods that need _cord return early or send nothing.
        _shelemHeard.Clear();
        _cord = null;
        _left = true;
        ShelemSeated = false;
        return wired;
    }

    /// <summary>
    /// Checks structured lobby lines first (rooms, queues, waiting counts, cups, cup settings),
    /// then leaderboard words, and finally buffers any remaining Shelem game line for TakeShelem().
    /// Returns false for non-Shelem lines so other parsers can take them.
    /// </summary>
    private bool TakeShelem(string line)
    {
        if (ShelemLines.IsRooms(line, out var roomIds))
        {
            ShelemRooms = roomIds;
            ShelemVersion++;

            // A board request that was owed from before the cord existed is sent now that a rooms
            // list has arrived.
            if (_shelemBoardOwed)
            {
                AskShelemBoard();
            }

            return true;
        }

        if (ShelemLines.IsQueues(line, out var queues))
        {
            _shelemPlainQueues = queues;
            JoinShelemQueues();
            return true;
        }

        if (ShelemLines.IsJokerQueues(line, out var jokerQueues))
        {
            _shelemJokerQueues = jokerQueues;
            JoinShelemQueues();
            return true;
        }

        if (ShelemLines.IsWaiting(line, out var entry, out var gam, out var waiting, out var withJokers))
        {
            // A waiting count applies to our queue only when entry, gam and jokers all match. The
            // version is bumped regardless, so queue displays refresh.
            if (ShelemQueuedAt is {} queuedAt && queuedAt.Entry == entry && queuedAt.GamTo == gam && queuedAt.Jokers == withJokers)
            {
                ShelemQueuedWith = waiting;
            }

            ShelemVersion++;
            return true;
        }

        if (ShelemLines.IsCup(line, out var cupId))
        {
            ShelemCups.Add(cupId);
            CountCups();
            CupsVersion++;
            return true;
        }

        if (ShelemLines.IsCupTo(line, out var toId, out var toTables, out var toFinal, out var toJokers))
        {
            // The settings are kept per cup id and also patched into every already-known cup
            // record, each of which is replaced with a `with` copy.
            _shelemCupTo[toId] = (toTables, toFinal, toJokers);

            for (var k = 0; k < _cups.Count; k++)
            {
                if (_cups[k].Id == toId)
                {
                    _cups[k] = _cups[k] with { TablesTo = toTables, FinalTo = toFinal, Jokers = toJokers };
                }
            }

            CupsVersion++;
            return true;
        }

        var parts = ShelemLines.Words(line);

        if (parts.Length == 0)
        {
            return false;
        }

        switch (parts[0])
        {
            // "shtopped" starts a fresh leaderboard: it clears the rows and records the ranked
            // count, and the following "shrow" lines refill the board.
            case "shtopped" when parts.Length >= 2 && ShelemLines.Int(parts[1], out var ranked):
                ShelemBoard.Clear();
                ShelemRanked = ranked;
                ShelemVersion++;
                return true;

            // Needs six words with four integer fields. A shorter or malformed row matches no case
            // and drops to the game-line check below.
            case "shrow"
                when parts.Length >= 6 && ShelemLines.Int(parts[1], out var rank)
                                       && ShelemLines.Int(parts[2], out var rows)
                                       && ShelemLines.Int(parts[3], out var total)
                                       && ShelemLines.Int(parts[4], out var rate):
                ShelemBoard.Add((
                    rank,
                    rows,
                    total,
                    rate,
                    ShelemLines.Unpack(parts[5])
                ));

                ShelemVersion++;
                return true;

            case "shmine"
                when parts.Length >= 5 && ShelemLines.Int(parts[1], out var myRank)
                                       && ShelemLines.Int(parts[2], out var myRows)
                                       && ShelemLines.Int(parts[3], out var myTotal)
                                       && ShelemLines.Int(parts[4], out var myRate):
                ShelemMine = (myRank, myRows, myTotal, myRate);
                ShelemVersion++;
                return true;
        }

        if (!ShelemLines.IsShelem(line))
        {
            return false;
        }

        // Only the first buffered line decides a catch-up: if it starts with "shcatchup ", the
        // seat is being resumed and ShelemBack is set.
        if (_shelemHeard.Count == 0 && line.StartsWith("shcatchup ", StringComparison.Ordinal))
        {
            ShelemBack = true;
        }

        _shelemHeard.Add(line);

        if (line == "shcaughtup")
        {
            _shelemCaughtUp = true;
        }

        // A resumed seat counts as seated only after "shcaughtup" and then an "shhand" line. A
        // fresh seat counts as seated on the first "shdeal " line.
        if (ShelemBack ? _shelemCaughtUp && line.StartsWith("shhand", StringComparison.Ordinal) : line.StartsWith("shdeal ", StringComparison.Ordinal))
        {
            ShelemSeated = true;
        }

        ShelemVersion++;
        return true;
    }

    public TableOffers TableOffers
    {
        get;
        private set;
    }

    public bool BuyingTable
    {
        get;
        private set;
    }

    /// <summary>
    /// Ignored without a cord or secret, while a purchase is pending, or for an offer already
    /// bought. BuyingTable stays set until a new offers line or TableRefused clears it, which
    /// blocks a second purchase in the meantime.
    /// </summary>
    public void BuyTable(TableOffer offer)
    {
        if (_cord == null || _secret == null || BuyingTable || offer.Bought)
        {
            return;
        }

        ShopTrouble = null;
        BuyingTable = true;
        _cord.Tell(TableLines.Buy(offer.Place, offer.Table));
        ShopVersion++;
    }

    /// <summary>
    /// The choice is applied locally even with no cord. The server is told only when both a cord
    /// and a secret exist, and ShopVersion is bumped either way.
    /// </summary>
    public void WearTable(string table)
    {
        Tables.Choose(table);

        if (_cord != null && _secret != null)
        {
            _cord.Tell(Lines.Dress(Tables.Mine, Tables.MySmoke, 0));
        }

        ShopVersion++;
    }

    /// <summary>
    /// An empty offer list publishes null. Otherwise, each offer's fifth field is converted with
    /// TableLines.Long and the whole set is stamped with the current UTC time. A fresh list also
    /// ends any pending purchase.
    /// </summary>
    private bool TakeTableOffers(string line)
    {
        if (!TableLines.IsOffers(line, out var hokm, out var offers))
        {
            return false;
        }

        TableOffers = offers.Count == 0
            ? null
            : new TableOffers(offers
                .Select(place => new TableOffer(
                    place.Item1,
                    place.Item2,
                    place.Item3,
                    place.Item4,
                    TableLines.Long(place.Item5)
                ))
                .ToArray(), hokm, DateTime.UtcNow);

        BuyingTable = false;
        ShopVersion++;
        return true;
    }

    private void TableRefused()
    {
        BuyingTable = false;
    }

    public bool LanguagesSettled => _languagesAwaited == 0;

    public System.Func<Task<Cord>> DialAgain { get; init; }
    public bool Unreached { get; private set; }
    public System.Func<string> Word { get; init; }
    /// <summary>
    /// A table is housed with a secret or when _sample is set, whereas Counts requires the secret
    /// alone.
    /// </summary>
    private bool Housed => _secret != null || _sample;

    public bool Counts => _secret != null;

    /// <summary>
    /// Sends the tray only with a secret and a signed-in session; the null-conditional skips the
    /// send without a cord.
    /// </summary>
    public void TellTray()
    {
        if (_secret != null && Session.SignedIn)
        {
            _cord?.Tell(ThrowLines.Tray(Session.Tray));
        }
    }

    /// <summary>
    /// Clears any earlier reply and trouble before asking, so TakeMore and TakeMoreTrouble cannot
    /// return a leftover from a previous request. Nothing is sent without a secret.
    /// </summary>
    public void AskMore(string thing)
    {
        _moreSaid = null;
        _moreTrouble = null;

        if (_secret != null)
        {
            _cord?.Tell(ThrowLines.More(thing));
        }
    }

    public void BuyMore(string thing, long coins)
    {
        _moreSaid = null;
        _moreTrouble = null;

        if (_secret != null)
        {
            _cord?.Tell(ThrowLines.More(thing, coins));
        }
    }

    /// <summary>
    /// The reply can be read only once: it is returned and cleared, so a second call gets null
    /// until a new reply arrives.
    /// </summary>
    public (string, long)? TakeMore()
    {
        var said = _moreSaid;
        _moreSaid = null;
        return said;
    }

    public string TakeMoreTrouble()
    {
        var trouble = _moreTrouble;
        _moreTrouble = null;
        return trouble;
    }

    private int _callAskedInHand = -1;
    private readonly Dictionary<string, IReadOnlyList<GameBehind>> _behindAt = new();
    private readonly Dictionary<string, (List<GameBehind> Have, int Wait)> _behindComing = new();
    private readonly HashSet<string> _behindAsked = new();
    private readonly List<string> _mustGuide = new();

    public IReadOnlyList<string> GuideWaiting
    {
        get;
        private set;
    } = Array.Empty<string>();

    public IReadOnlyList<string> GuideTaken
    {
        get;
        private set;
    } = Array.Empty<string>();

    public IReadOnlyList<string> GuideMet
    {
        get;
        private set;
    } = Array.Empty<string>();

    private int _helpNotesExpected = -1;

    public List<HelpSaid> Helps { get; } = new();
    public List<HelpBookSaid> Suggested { get; } = new();

    private readonly List<string> _mustHonour = new();
    private readonly List<(string, int)> _earned = new();
    private readonly Dictionary<string, SashSaid> _theirs = new();
    private readonly List<string> _khabisHeard = new();

    public int[] KhabisRooms
    {
        get;
        private set;
    } = Array.Empty<int>();

    public IReadOnlyDictionary<(int, int, int), int> KhabisQueues
    {
        get;
        private set;
    } = new Dictionary<(int, int, int), int>();

    public List<(int, int, int, int, string)> KhabisBoard { get; } = new();
    public HashSet<long> KhabisCups { get; } = new();

    private readonly List<string> _mustLadder = new();
    private readonly Dictionary<string, GameBoard> _gameBoards = new();
    private readonly List<string> _mustPass = new();
    private readonly List<string> _pasurHeard = new();

    public int[] PasurRooms
    {
        get;
        private set;
    } = Array.Empty<int>();

    public IReadOnlyDictionary<int, int> PasurQueues
    {
        get;
        private set;
    } = new Dictionary<int, int>();

    public List<(int, int, int, int, string)> PasurBoard { get; } = new();
    public HashSet<long> PasurCups { get; } = new();

    private readonly List<string> _mustPatoq = new();
    private readonly List<PatoqSaid> _patoqs = new();
    private readonly Dictionary<long, string> _emblems = new();

    public int LobbyRounds
    {
        get;
        private set;
    } = 7;

    private readonly List<string> _mustProfile = new();
    private readonly Dictionary<string, CardSaid> _cards = new();
    private readonly Dictionary<string, CardSaid> _cardsComing = new();

    public IReadOnlyList<PatoqBid> Bids
    {
        get;
        private set;
    } = Array.Empty<PatoqBid>();

    private readonly List<string> _shelemHeard = new();

    public int[] ShelemRooms
    {
        get;
        private set;
    } = Array.Empty<int>();

    public IReadOnlyDictionary<(int, int, bool), int> ShelemQueues
    {
        get;
        private set;
    } = new Dictionary<(int, int, bool), int>();

    /// <summary>
    /// Plain and joker queues are held separately, and JoinShelemQueues rebuilds ShelemQueues from
    /// both whenever either one is replaced.
    /// </summary>
    private (int, int, int)[] _shelemPlainQueues = Array.Empty<(int, int, int)>();
    private (int, int, int)[] _shelemJokerQueues = Array.Empty<(int, int, int)>();

    public List<(int, int, int, int, string)> ShelemBoard { get; } = new();
    public HashSet<long> ShelemCups { get; } = new();

    private readonly Dictionary<long, (int TablesTo, int FinalTo, bool Jokers)> _shelemCupTo = new();
    private readonly Dictionary<string, int> _languagesAsked = new(StringComparer.Ordinal);
    private readonly Queue<Gesture> _gestures = new();
    private readonly bool[] _gone = new bool[4];
    private IReadOnlyList<CardPlay> _held = Array.Empty<CardPlay>();
    private double _think = 0.7;
    private long _shuffledIn = -1;
    private readonly List<Mood> _moodsHeard = new();
    private readonly List<Arranged> _pilesHeard = new();

    public IReadOnlyDictionary<int, int[]> ShortRooms
    {
        get;
        private set;
    } = new Dictionary<int, int[]>();

    public IReadOnlyDictionary<(int Entry, int Gam), int> ShortQueues
    {
        get;
        private set;
    } = new Dictionary<(int, int), int>();

    public IReadOnlyList<int> Rooms
    {
        get;
        private set;
    } = Array.Empty<int>();

    public IReadOnlyDictionary<int, int> Queues
    {
        get;
        private set;
    } = new Dictionary<int, int>();

    private readonly List<Sold> _goods = new();
    private readonly List<Boxed> _chests = new();
    private readonly List<Unwatched> _unwatched = new();
    private readonly HashSet<string> _watched = new();

    public IReadOnlyList<string> Stores
    {
        get;
        private set;
    } = Array.Empty<string>();

    private int _faceTold = -1;

    public int Version
    {
        get;
        private set;
    } = 1;

    public string Note
    {
        get;
        set;
    } = string.Empty;

    private readonly bool[] _glancing = new bool[4];
    private readonly Queue<(string, double)> _heard = new();
    private double _playedAt = double.MinValue;
    private readonly List<CupSaid> _cups = new();
    private readonly Dictionary<long, (string, int, int, int, int)> _cupPrizes = new();
    private readonly HashSet<long> _cupStays = new();
    private readonly HashSet<long> _cupNaras = new();
    private readonly HashSet<long> _cupFills = new();
    private readonly HashSet<long> _cupJars = new();
    private readonly Dictionary<long, long> _cupFromJar = new();
    private readonly Dictionary<long, int> _cupHands = new();
    private readonly Dictionary<long, Dictionary<string, string>> _cupNames = new();
    private readonly Dictionary<long, CupPrized> _cupPrize = new();
    private readonly Dictionary<long, int[]> _cupPrizeAll = new();
    private readonly Dictionary<long, string[]> _cupPrizeNext = new();
    private readonly Dictionary<long, CupTicketed> _cupTickets = new();
    private readonly Dictionary<long, int> _cupNight = new();
    private readonly Dictionary<long, NightTable> _nightTables = new();
    private readonly Dictionary<long, RoundDraw> _draws = new();
    private readonly Dictionary<long, Bracket> _brackets = new();
    private List<PastCup> _past = new();
    private readonly HashSet<long> _cupTicket = new();
    private readonly HashSet<long> _cupTicketSaid = new();
    private readonly Dictionary<long, Dictionary<string, string>> _cupHeralds = new();
    private readonly List<string> _mustNotify = new();
    private readonly Queue<Mood> _moods = new();
    private readonly Queue<Arranged> _arranged = new();
    private double _turnSeconds = 45;
    private readonly bool[] _satOut = new bool[4];
    private readonly Dictionary<string, TalarLeaders> _talarLeaders = new();
    private readonly Dictionary<(string, string), TalarBoard> _talarBoards = new();
    private readonly List<string> _mustTalk = new();
    private int _notesExpected = -1;

    public string FriendCode
    {
        get;
        private set;
    } = string.Empty;

    public List<MateSaid> Friends { get; } = new();
    public List<MateSaid> AsksIn { get; } = new();
    public List<MateSaid> AsksOut { get; } = new();
    public List<MateSaid> Blocked { get; } = new();
    public List<ChatSaid> Chats { get; } = new();
    public Dictionary<long, bool> TalkLocks { get; } = new();
    public Dictionary<long, int> NightEnds { get; } = new();
    public List<(bool Kind, long Id, DateTime Made, string Raw)> InviteLinesSaid { get; } = new();

    private int _teaRefusedInHand = -1;
    private readonly List<string> _mustVouch = new();

    /// <summary>
    /// Only stores the pending connection task and settings, and makes no connection itself. A null
    /// secret makes OfTheHouse and Counts false.
    /// </summary>
    public WiredTable(Task<Cord> joining, string name, HokmRules rules, string secret = null)
    {
        _joining = joining;
        _name = name;
        _secret = secret;
        _mirror = new Mirror(rules);
        Status = "looking for the table";
    }

    public IPlayerBrain Auto { get; internal set; }

    public int? Wants { get; set; }

    public int WantsRounds { get; set; }

    public int QueuedRounds { get; private set; }

    public int QueuesTold { get; private set; }

    /// <summary>
    /// Room choice is offered once rooms are known and ends when a seat is taken.
    /// </summary>
    public bool Choosing => Rooms.Count > 0 && !_sat;

    /// <summary>
    /// Counts as hung up before sitting, and while a side game's queue is held (Hokm's fallen
    /// queue is QueueFell). A broken cord at a table shows up elsewhere.
    /// </summary>
    public bool HungUp => _cord?.Broke != null && (!_sat || PasurQueuedAt != null || KhabisQueuedAt != null || ShelemQueuedAt != null);

    public int? QueuedAt { get; private set; }

    public int QueuedWith { get; private set; }

    /// <summary>
    /// Seated needs both a queue position and _named. QueueFell is the same queue position without
    /// _named, after a turn-away or a broken cord.
    /// </summary>
    public bool Seated => QueuedAt.HasValue && _named;

    public bool HoldAtTable { get; set; }

    public bool QueueFell => QueuedAt.HasValue && !_named && (_turnedAway || _cord?.Broke != null);

    /// <summary>
    /// On a turn-away, Status doubles as the reason; otherwise this is null.
    /// </summary>
    public string TurnedAwayWhy => _turnedAway ? Status : null;

    public bool BackAtTable { get; private set; }

    public bool ForTheDoor { get; set; }

    public bool ForTheCup { get; set; }

    public long? ForCup { get; set; }

    public bool ForOwn { get; set; }

    /// <summary>
    /// Picks one hello suffix in priority order: a cup id, then the plain cup flag, then door, then
    /// own. It always appends " many". Example: ForCup=12 gives " cup 12 many", and no flags give "
    /// many". InvariantCulture keeps the number's format independent of the machine's culture.
    /// </summary>
    private string HelloTail()
    {
        string tail = ForCup is { } cup
            ? " cup " + cup.ToString(CultureInfo.InvariantCulture)
            : ForTheCup
                ? " cup"
                : ForTheDoor
                    ? " door"
                    : ForOwn
                        ? " own"
                        : string.Empty;

        return tail + " many";
    }

    public bool ChairKept { get; private set; }

    public bool LeftIt => _left;

    public bool DialledToComeBack { get; set; }

    public bool InPlay => _cord != null && _mirror.Me.HasValue && !GameOver;

    public bool OfTheHouse => _secret != null;

    /// <summary>
    /// A coin game is a house table that has no start request, no started game and no call.
    /// </summary>
    public bool ForCoins => OfTheHouse && !StartedFor.HasValue && Started == null && !CalledTo.HasValue;

    public bool GreetedAtTheDoor => PurseHeard && !BackAtTable;

    public bool HandGivenBack { get; private set; }

    /// <summary>
    /// True while either a catch-up or a hand return is in progress.
    /// </summary>
    public bool SittingBack => _catchingUp || _givingBack;

    public string SignedInAs { get; private set; }

    public bool LeavingDoor { get; private set; }
}

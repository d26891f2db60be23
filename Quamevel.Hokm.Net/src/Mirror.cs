using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// One seat's mind of the game: what it can see, written to nothing but the table's own lines.
/// </summary>
public sealed partial class Mirror
{
    private readonly List<Card> _hand = new();
    private readonly List<Card> _dealt = new();
    private readonly List<CardPlay> _trick = new();
    private readonly List<CardPlay> _played = new();
    private readonly List<RoundPlayed> _rounds = new();
    /// <summary>
    /// Cards each seat still holds; a count only goes down while it is above zero, so it never goes
    /// negative.
    /// </summary>
    private readonly int[] _left = new int[4];
    private readonly int[] _tricks = new int[2];
    private readonly int[] _score = new int[2];
    private readonly int[] _teasLeft = new int[2];
    private readonly int[] _glasses = new int[4];
    /// <summary>
    /// Fingerprints said for the shuffle now going. They are cleared at every shuffle, and a second
    /// one for the same seat is turned away rather than replacing the first.
    /// </summary>
    private readonly string?[] _fingerprints = new string?[4];
    /// <summary>
    /// Which seats had their fingerprint said by the host. After a restart this is compared with
    /// _coveredBefore.
    /// </summary>
    private readonly bool[] _covered = new bool[4];
    /// <summary>
    /// Numbers opened for the hand. Check needs all four of them before the seed can be checked.
    /// </summary>
    private readonly string?[] _numbers = new string?[4];
    private Card[][]? _leftOver;
    private readonly List<string> _complaints = new();
    private readonly List<CardPlay> _flips = new();
    private readonly List<string> _troubles = new();
    private readonly List<(int Hand, Seat By, Card[] Cards)> _runs = new();
    private readonly List<(int Trick, Seat Winner)> _taken = new();
    private readonly bool?[] _teaAnswers = new bool?[4];
    private readonly bool?[] _callAnswers = new bool?[4];
    /// <summary>
    /// Score as it stood at the deal. The replay adds this hand's points to it and compares the
    /// total with the score the host said.
    /// </summary>
    private readonly int[] _scoreAtDeal = new int[2];

    private readonly HokmRules _rules;
    /// <summary>
    /// -1 matches no shuffle, because _shuffles starts at 0 and only ever grows.
    /// </summary>
    private int _lateFor = -1;
    private readonly bool?[] _votes = new bool?[4];
    private readonly bool[] _earlyDown = new bool[4];
    private int _earlyAgainAt;
    private bool _promising;
    private int _shuffles;
    private int _again;
    private bool[]? _coveredBefore;
    private bool _unopened;

    /// <summary>
    /// How many times the table may start a shuffle again over a hand before it counts as wrong.
    /// </summary>
    public const int MostAgain = 4;
    private int _deals;
    /// <summary>
    /// Starts true so that the first shuffle resets the restart count instead of counting as a
    /// restart.
    /// </summary>
    private bool _handDone = true;
    /// <summary>
    /// Tagged with the shuffle number, so a promise made in an earlier shuffle is ignored by
    /// CheckMyNumber.
    /// </summary>
    private (int Shuffle, string Number, Seat By)? _promise;

    /// <summary>
    /// While catching up, restarts are not counted and Opened and Unchecked report nothing.
    /// </summary>
    private bool _catchingUp;
    private bool _cameBack;

    public Mirror(HokmRules rules) => _rules = rules;

    /// <summary>Called for each card as a finished hand is played again, before that card is played.</summary>
    public Action<Deal, Seat, Card>? Again { get; set; }

    private Seat? _namedBy;
    private HandResult? _over;
    /// <summary>
    /// The last hand's hakem and its result, which CheckTheHakem uses to work out who should be
    /// hakem now.
    /// </summary>
    private (Seat Hakem, HandResult Result)? _previous;
    private int? _cutSaid;

    /// <summary>How many chairs of this shuffle were covered by the host.</summary>
    public int CoveredByTheHost => _covered.Count(covered => covered);

    public string[] Names { get; } = { "player", "player", "player", "player" };
    public string[] Faces { get; } = { "", "", "", "" };
    public string[] Thrones { get; } = { "", "", "", "" };
    public int[] ThroneNos { get; } = new int[4];
    public string[] Backs { get; } = { "", "", "", "" };
    public int[] BackNos { get; } = new int[4];
    public string[] Decks { get; } = { "", "", "", "" };
    public string[] Tables { get; } = { "", "", "", "" };
    public int[] Smokes { get; } = { -1, -1, -1, -1 };
    public int[] TableNos { get; } = new int[4];

    public IReadOnlyList<(string, int)>[] Seals { get; } =
        { HonourLines.Bare, HonourLines.Bare, HonourLines.Bare, HonourLines.Bare };

    public IReadOnlyList<WornCard>[] Flourishes { get; } =
        { Array.Empty<WornCard>(), Array.Empty<WornCard>(), Array.Empty<WornCard>(), Array.Empty<WornCard>() };

    public int GameTo { get; private set; } = 7;

    public IReadOnlyList<Card> Run { get; private set; } = Array.Empty<Card>();

    /// <summary>The cut of the pack as this chair dealt it.</summary>
    public void CutSaid(int cards) => _cutSaid = cards;

    /// <summary>Which chair we are, if any.</summary>
    public Seat? Me { get; private set; }

    public Seat Hakem { get; private set; }
    public Suit? Trump { get; private set; }
    public Seat PackHolder { get; private set; }
    public (Seat Said, int? At, bool ByTheTable, int Left)? TahBor { get; private set; }

    public DealPhase Phase { get; private set; } = DealPhase.NamingTrump;
    public Seat Turn { get; private set; }
    public bool MiddleOffered { get; private set; }
    public (Seat Cut, Card Card)? Middle { get; private set; }
    public bool MiddleLying { get; private set; }
    public IReadOnlyList<CardPlay> Flips => _flips;

    public IReadOnlyList<CardPlay> LastTrick { get; private set; } = Array.Empty<CardPlay>();
    public Seat? LastTrickWinner { get; private set; }
    public HandResult? LastHand { get; private set; }
    public IReadOnlyList<RoundPlayed> Rounds => _rounds;

    public Seat? DrewHakem { get; private set; }

    public Seat? DrewMate { get; private set; }

    public (Seat Hakem, Seat Partner)? Swapped { get; private set; }

    public bool PairsStand { get; private set; }

    /// <summary>Whether the table plays rounds with no hokm.</summary>
    public bool NarasOffered { get; private set; }

    /// <summary>What the hand is being played without, once it is being played without one.</summary>
    public Call Call { get; private set; }

    public int VoteSeconds { get; private set; }

    /// <summary>How each chair has voted.</summary>
    public IReadOnlyList<bool?> Votes => _votes;

    public bool? VotedOn { get; private set; }

    public bool EarlyOffered { get; private set; }

    public int EarlyCooldown { get; private set; }

    public Card? Early { get; private set; }

    /// <summary>Whether a chair has put its card down before its turn came.</summary>
    public bool IsEarly(Seat seat) => _earlyDown is not null && _earlyDown[(int)seat];

    public Seat? RunBy { get; private set; }

    /// <summary>Whether the host's last hand checked out, once it has been checked.</summary>
    public bool? Honest { get; private set; }

    public IReadOnlyList<string> Complaints => _complaints;

    public IReadOnlyList<Card>? LeftOf(Seat seat) => _leftOver?[(int)seat];
    public Team? Winner { get; private set; }
    public int HandsPlayed { get; private set; }

    public bool Opening { get; private set; }
    public int Score(Team team) => _score[(int)team];
    public int TeaEach { get; private set; }
    public int TeasLeft(Team team) => _teasLeft[(int)team];
    public int GlassesLeft(Seat seat) => _glasses[(int)seat];

    public (Seat By, int Seconds, IReadOnlyList<Seat> NotReplying)? Kettle { get; private set; }

    public bool? TeaAnswer(Seat seat) => _teaAnswers[(int)seat];

    public Seat? TeaAsked { get; private set; }

    public (Seat Called, int Seconds)? Break { get; private set; }

    public (Seat By, int Seconds, IReadOnlyList<Seat> NotAnswering)? Calling { get; private set; }

    public bool? CallAnswer(Seat seat) => _callAnswers[(int)seat];

    public bool CalledOff { get; private set; }

    /// <summary>The number this chair promised for the shuffle now going.</summary>
    public void Promised(string number)
    {
        // With no chair of our own there is nothing to hold the host to, so the promise is
        // dropped.
        if (Me is not { } seat) return;
        _promise = (_shuffles, number, seat);
    }

    /// <summary>This chair came late to the shuffle now going.</summary>
    public void Late() => _lateFor = _shuffles;
}

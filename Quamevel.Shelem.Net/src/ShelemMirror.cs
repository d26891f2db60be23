/*
 * Keeps one chair's picture of a Shelem table by reading the table's lines one at a time through
 * Hear. Hear turns away lines that ShelemLines does not take as Shelem lines, and otherwise
 * updates state from the first word: seating and looks, the deal, bids, the laying, each card
 * played, scores, early cards and runs. A deal resets the round through Deal. Each play goes
 * through Played, which also settles full tricks and ends runs. Meanwhile the sealed fingerprints,
 * the opened numbers and the cards this chair saw are compared, and the first disagreement is kept
 * in Doubt without stopping play. View copies everything into a SeatView for a brain to decide on.
 */
using System.Linq;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

public sealed class ShelemMirror
{
    public ShelemRules Rules { get; private set; } = ShelemRules.House;
    /// <summary>
    /// Set only by shchair. Hand counts, turn checks and the deal check use Me, which comes from
    /// shseat, not this.
    /// </summary>
    public int MyChair { get; private set; } = -1;
    public IReadOnlyList<(int Seat, Card Card)> DrawFlips { get; private set; } = Array.Empty<(int, Card)>();
    public IReadOnlyList<int> Order { get; private set; } = Array.Empty<int>();
    public int Me { get; private set; } = -1;

    private readonly List<Card> _hand = new();
    private readonly List<Card> _played = new();
    private readonly List<Card> _laid = new();
    private readonly List<Play> _trick = new(4);
    /// <summary>
    /// Holds the latest bid for each seat, or null while the seat has not bid. It is cleared on
    /// every deal.
    /// </summary>
    private readonly int?[] _bids = new int?[4];
    private readonly bool[] _passed = new bool[4];
    /// <summary>
    /// Holds the cards each seat holds. Deal sets it to 12. The declarer gains the widow size on
    /// shwon and loses it again on shlaid. Each play takes one away.
    /// </summary>
    private readonly int[] _counts = new int[4];
    /// <summary>
    /// _tricks and _points are indexed by team, via ShelemRules.TeamOf, and both are cleared each
    /// deal. _scores is only overwritten from shover lines and outlives deals.
    /// </summary>
    private readonly int[] _tricks = new int[2];
    private readonly int[] _points = new int[2];
    private readonly int[] _scores = new int[2];
    /// <summary>
    /// Indexed [seat][suit as int]. A cell is set when that seat failed to follow that led suit. It
    /// is cleared each deal.
    /// </summary>
    private readonly bool[][] _lacks =
        Enumerable.Range(0, 4).Select(_ => new bool[4]).ToArray();
    private readonly string[] _faces = new string[4];
    public string[] Names { get; private set; } = new string[4];
    /// <summary>
    /// Each seat starts on the same empty array. shworn replaces a seat's whole array rather than
    /// changing it, so the sharing is harmless.
    /// </summary>
    private readonly string[][] _worn =
        Enumerable.Repeat(Array.Empty<string>(), 4).ToArray();
    private readonly ShelemDress[] _dress =
        Enumerable.Repeat(ShelemDress.Everybodys, 4).ToArray();

    /// <summary>Why the seals and the deal do not keep together. Null until
    /// they first quarrel.</summary>
    public string? Doubt { get; private set; }
    /// <summary>
    /// These are the fingerprints from the latest shseal and the deal number they named. Later
    /// shdeal and shopen lines are checked against them.
    /// </summary>
    private string[]? _sealed;
    private int _sealedDeal;
    /// <summary>
    /// This is the dealer from the latest shdeal. CheckTheDeal needs it to rebuild the same deal.
    /// </summary>
    private int _dealtBy;
    /// <summary>
    /// This is the first hand shown after a deal, kept for comparison against what the opened
    /// numbers would deal this chair.
    /// </summary>
    private Card[]? _dealtMine;
    private Card[]? _widowMine;
    /// <summary>
    /// It is true from a shdeal until the next shhand, so only the first hand after a deal counts
    /// as dealt. A bid, pass, play or redeal in between clears it, so that later hand lines are not
    /// taken for the deal.
    /// </summary>
    private bool _dealtNext;

    public ShelemDress DressOf(int seat) =>
        seat < 0 || seat >= 4 ? ShelemDress.Everybodys : _dress[seat];

    public IReadOnlyList<string> WornOf(int seat) =>
        seat < 0 || seat >= 4 ? Array.Empty<string>() : _worn[seat];

    /// <summary>
    /// An empty or unset face reads as null.
    /// </summary>
    public string? FaceOf(int seat) =>
        string.IsNullOrEmpty(_faces[seat]) ? null : _faces[seat];
    public Phase Phase { get; private set; } = Phase.RoundOver;
    public int Dealer { get; private set; }
    public int Turn { get; private set; } = -1;
    public int Round { get; private set; }
    public int Clock { get; private set; }
    public bool[] Gone { get; } = new bool[4];
    public bool[] SatOut { get; } = new bool[4];
    public int? HighBidder { get; private set; }
    public int HighBid { get; private set; }
    public int? Declarer { get; private set; }
    public Call Call { get; private set; }
    public Suit? Trump { get; private set; }
    public int? Winner { get; private set; }
    public RoundResult? LastRound { get; private set; }
    public bool CatchingUp { get; private set; }

    public bool Started => Me >= 0 && Round > 0;
    public IReadOnlyList<Card> Hand => _hand;
    /// <summary>
    /// With no bid yet, this is the rules' minimum. Otherwise it is the high bid plus one step. For
    /// example, a high bid of 120 with a step of 5 gives 125.
    /// </summary>
    public int NextBid => !HighBidder.HasValue ? Rules.MinBid : HighBid + Rules.BidStep;

    public bool Hear(string line)
    {
        // A false result tells the caller the line was not for this table. A Shelem line with an
        // unknown first word still returns true.
        if (!ShelemLines.IsShelem(line)) { return false; }
        var words = ShelemLines.Words(line);
        switch (words[0])
        {
            // This runs before the main switch, so a bid, pass, play or redeal always ends the
            // window in which a hand line is taken as the deal.
            case "shbid" or "shpass" or "shplay" or "shredeal":
                _dealtNext = false;
                break;
        }
        switch (words[0])
        {
            // ---- what the seals said, and what the deal agrees it said ----
            case "shseal":
                if (!Int(words, 1, out var sealDeal))
                {
                    break;
                }
                // A second seal for the same deal number with different fingerprints is a doubt.
                // Repeating an identical seal is not.
                var refilled = _sealed is not null && _sealedDeal == sealDeal
                    && !_sealed.SequenceEqual(words.Skip(2));
                if (refilled && Doubt is null) { Doubt = line; }
                _sealed = words.Skip(2).ToArray();
                _sealedDeal = sealDeal;
                break;
            case "shopen":
                if (!Int(words, 1, out var open))
                {
                    break;
                }
                CheckTheDeal(open, words.Skip(2).ToArray());
                break;
            case "shchair":
                if (!Int(words, 1, out var chair))
                {
                    break;
                }
                MyChair = chair;
                break;
            case "shgame":
                if (!Int(words, 1, out var game))
                {
                    break;
                }
                var jokers = words.Length > 2 && words[2] == "jokers";
                // The house rules are picked by whether the third word is "jokers". Only the game
                // target is taken from the line.
                Rules = ShelemRules.HouseOf(jokers) with { GameTo = game };
                break;
            case "shdraw":
                var draw = new List<(int, Card)>();
                // Words after the first are read as pairs of seat and card. A pair that fails to
                // parse is skipped. An odd trailing word is ignored.
                for (var i = 1; i + 1 < words.Length; i += 2)
                {
                    if (ShelemLines.Int(words[i], out var drawn) && Card.TryParse(words[i + 1], out var flipped))
                    {
                        draw.Add((drawn, flipped));
                    }
                }
                DrawFlips = draw;
                break;
            case "shorder":
                // A word that does not parse as a number becomes seat 0.
                Order = words.Skip(1).Select(word => ShelemLines.Int(word, out var s) ? s : 0).ToArray();
                break;
            case "shseat":
                if (!Int(words, 1, out var me))
                {
                    break;
                }
                Me = me;
                break;
            case "shnames":
                Names = words.Skip(1).Select(ShelemLines.Unpack).ToArray();
                break;
            case "shface":
                if (ShelemLines.IsFace(line, out var who, out var face) && who is >= 0 and < 4)
                {
                    _faces[who] = face!;
                }
                break;
            case "shworn":
                if (ShelemLines.IsWorn(line, out var wearer, out var words2) && wearer is >= 0 and < 4)
                {
                    _worn[wearer] = words2!;
                }
                break;
            case "shdress":
                if (ShelemLines.IsDress(line, out var dresser, out var dress) && dresser is >= 0 and < 4)
                {
                    _dress[dresser] = dress;
                }
                break;
            case "shdeal":
                // The line must be exactly four words: deal number, dealer seat and round number.
                if (words.Length != 4 || !Int(words, 1, out var deal) || !Seat(words, 2, out var dealer)
                    || !Int(words, 3, out var roundNumber))
                {
                    break;
                }
                // A deal with no seal naming this deal is recorded as doubt but is still dealt;
                // doubt never blocks play.
                var unsealed = _sealed is null || _sealedDeal != deal;
                if (unsealed && Doubt is null)
                {
                    Doubt = line;
                }
                _dealtBy = dealer;
                _dealtMine = null;
                _widowMine = null;
                // The next shhand will be recorded as this chair's dealt cards.
                _dealtNext = true;
                // The fourth word, the round number, is passed on as the round.
                Deal(dealer, roundNumber);
                break;
            case "shhand":
                if (!ShelemLines.TryCards(words.Skip(1), out var seen))
                {
                    break;
                }
                if (_dealtNext)
                {
                    _dealtMine = seen;
                    _dealtNext = false;
                }
                _hand.Clear();
                _hand.AddRange(seen);
                // While Me is unknown, the hand is stored but no seat's count is changed.
                if (Me >= 0)
                {
                    _counts[Me] = _hand.Count;
                }
                break;
            case "shturn":
                if (!Int(words, 1, out var toAct) || !Int(words, 2, out var clock))
                {
                    break;
                }
                Turn = toAct;
                Clock = clock;
                break;
            case "shbid":
                if (!Seat(words, 1, out var bidder) || !Int(words, 2, out var bid))
                {
                    break;
                }
                // The latest bid becomes the high bid as given, with no comparison against the
                // previous one.
                _bids[bidder] = bid;
                HighBid = bid;
                HighBidder = bidder;
                break;
            case "shpass":
                if (!Seat(words, 1, out var passer))
                {
                    break;
                }
                _passed[passer] = true;
                break;
            case "shwon":
                if (!Seat(words, 1, out var won))
                {
                    break;
                }
                Declarer = won;
                for (var s = 0; s < 4; s++)
                {
                    // Every seat except the auction winner is marked as passed.
                    _passed[s] = s != won;
                }
                // The declarer is counted as holding the widow until shlaid takes it back off.
                _counts[won] += Rules.WidowSize;
                Phase = Phase.Laying;
                break;
            case "shwidow":
                if (ShelemLines.TryCards(words.Skip(1), out var widow))
                {
                    _widowMine = widow;
                    // Widow cards already in the hand are not added a second time.
                    _hand.AddRange(widow.Except(_hand));
                }
                break;
            case "shlaiddown":
                if (ShelemLines.TryCards(words.Skip(1), out var palm))
                {
                    _laid.Clear();
                    _laid.AddRange(palm);
                    // The laid cards leave the hand. If a card appears twice, every copy is
                    // removed.
                    _hand.RemoveAll(_laid.Contains);
                }
                break;
            case "shlaid":
                if (!Seat(words, 1, out var span) || !ShelemLines.TryCall(words[2], out var called))
                {
                    break;
                }
                Call = called;
                // This undoes the widow size added on shwon for that seat.
                _counts[span] -= Rules.WidowSize;
                Phase = Phase.Playing;
                break;
            case "shplay":
                if (!Seat(words, 1, out var playSeat) || !Card.TryParse(words[2], out var card))
                {
                    break;
                }
                Played(playSeat, card);
                break;
            case "shover":
                if (ShelemLines.IsOver(line, out var round))
                {
                    LastRound = round;
                    // Only the first two team scores are copied, replacing the running totals.
                    Array.Copy(round.Scores.ToArray(), _scores, 2);
                    Phase = Phase.RoundOver;
                }
                break;
            case "shend":
                if (!Int(words, 1, out var won2))
                {
                    break;
                }
                Winner = won2;
                break;
            case "shgone":
                if (!Seat(words, 1, out var goner)) { break; }
                // Gone and SatOut are per-seat flags that no deal clears.
                Gone[goner] = true;
                break;
            case "shback":
                if (!Seat(words, 1, out var back)) { break; }
                Gone[back] = false;
                break;
            case "shsitout":
                if (!Seat(words, 1, out var sleeper)) { break; }
                SatOut[sleeper] = true;
                break;
            case "shsatin":
                if (!Seat(words, 1, out var kept)) { break; }
                SatOut[kept] = false;
                break;
            case "shearlyrule":
                if (!ShelemLines.IsEarlyRule(line, out var cooldown))
                {
                    break;
                }
                // Turning on early play keeps every other rule and only sets the cooldown.
                Rules = Rules with { EarlyPlay = true, EarlyCooldown = cooldown };
                EarlyOffered = true;
                break;
            case "shcame":
                // A seat whose early card is back up no longer has one down. If that seat is this
                // chair, its own early card is forgotten.
                if (ShelemLines.IsEarlyUp(line, out var up))
                {
                    _earlyDown[up] = false;
                    if (up == Me)
                    {
                        Early = null;
                    }
                    break;
                }
                // When this chair's early card changes outside a run, during play and not while
                // catching up, the next allowed trick is set to tricks taken + 1 + cooldown. For
                // example, with 3 tricks taken and a cooldown of 2, that is 6.
                if (ShelemLines.IsEarlyMine(line, out var early, out var asked))
                {
                    _earlyDown[early] = true;
                    if (early == Me && Early != asked)
                    {
                        Early = asked;
                        if (RunBy is null && Phase == Phase.Playing && !CatchingUp)
                        {
                            _earlyAgainAt = _tricks.Sum() + 1 + Rules.EarlyCooldown;
                        }
                    }
                    break;
                }
                // Another seat has an early card down, but which card is not recorded here.
                if (ShelemLines.IsEarlyDown(line, out var taken))
                {
                    _earlyDown[taken] = true;
                }
                break;
            case "shran":
                if (!ShelemLines.IsRunLed(line, out var leader, out var cards))
                {
                    break;
                }
                _run.Clear();
                _run.AddRange(cards);
                // The run's start is marked by the tricks already taken, so Played can count how
                // many run tricks have passed.
                _runFrom = _tricks.Sum();
                RunBy = leader;
                break;
            case "shcatchup":
                // ShelemBotPlayer makes no move while this is set, and the early cooldown is not
                // restarted.
                CatchingUp = true;
                break;
            case "shcaughtup":
                CatchingUp = false;
                break;
        }
        return true;
    }

    /// <summary>
    /// A seat must be a number from 0 to 3. Anything else makes the caller skip the line.
    /// </summary>
    private static bool Seat(string[] words, int at, out int seat) =>
        Int(words, at, out seat) && seat is >= 0 and < 4;

    private static bool Int(string[] words, int at, out int value)
    {
        value = 0;
        // A missing word counts as a failed parse, and the value is left at 0.
        return at < words.Length && ShelemLines.Int(words[at], out value);
    }

    /// <summary>Go the round's own way from the seeds it named, and say
    /// whether that is what the people dealt.</summary>
    private void CheckTheDeal(int deal, string[] numbers)
    {
        // The checks run in order: a seal for this deal, four numbers each matching its sealed
        // fingerprint, a rebuild of the deal, then comparison of the hand and the widow. Each
        // stage stops at its first failure. Because every message uses ??=, only the earliest
        // doubt ever seen is kept.
        if (_sealed is null || _sealedDeal != deal)
        {
            Doubt ??= $"deal {deal}'s numbers came with no seal for them";
            return;
        }
        if (numbers.Length != 4 || _sealed.Length != 4
            || !numbers.Zip(_sealed).All(pair => Ritual.Keeps(pair.Second, pair.First)))
        {
            Doubt ??= $"deal {deal}'s numbers do not keep the fingerprints sealed before it";
            return;
        }
        ShelemGame game;
        try
        {
            // The deal is rebuilt with the current rules, a random source seeded from the four
            // numbers, and the dealer from the latest shdeal.
            game = new ShelemGame(Rules, new SeededRandom(Ritual.Seed(numbers)), _dealtBy);
        }
        catch (ShelemRuleException)
        {
            Doubt ??= $"deal {deal} cannot be dealt again from what was said";
            return;
        }
        // Cards are compared as sets, so order does not matter. The check is skipped if no dealt
        // hand was seen or the seat is unknown.
        if (_dealtMine is { } mine && Me is >= 0 and < 4
            && !game.Hand(Me).ToHashSet().SetEquals(mine))
        {
            Doubt ??= $"deal {deal}: this chair was given cards its numbers do not deal it";
        }
        // This is skipped unless a shwidow line arrived since the deal.
        if (_widowMine is { } widow && !game.Widow.ToHashSet().SetEquals(widow))
        {
            Doubt ??= $"deal {deal}: the widow taken is not the one its numbers leave";
        }
    }

    /// <summary>
    /// This clears everything that belongs to one round. Rules, names, scores, Gone, SatOut, the
    /// seals and Doubt carry over.
    /// </summary>
    private void Deal(int dealer, int round)
    {
        Dealer = dealer;
        Round = round;
        Phase = Phase.Bidding;
        _hand.Clear();
        _played.Clear();
        _laid.Clear();
        _trick.Clear();
        Array.Clear(_bids);
        Array.Clear(_passed);
        Array.Clear(_tricks);
        Array.Clear(_points);
        foreach (var row in _lacks)
        {
            Array.Clear(row);
        }
        // Every seat starts with 12 cards, before the widow.
        Array.Fill(_counts, 12);
        HighBidder = null;
        HighBid = 0;
        Declarer = null;
        // Each deal starts as Hokm with no trump, so the first non-joker play can set it.
        Call = Call.Hokm;
        Trump = null;
        Array.Clear(_earlyDown);
        Early = null;
        _earlyAgainAt = 0;
        EndRun();
    }

    private void EndRun()
    {
        _run.Clear();
        RunBy = null;
    }

    public bool EarlyOffered { get; private set; }
    public Card? Early { get; private set; }
    public IReadOnlyList<int> EarlyDown =>
        Enumerable.Range(0, 4).Where(seat => _earlyDown[seat]).ToArray();
    /// <summary>The runs that could still be opened from this hand, only
    /// on this seat's lead once the first trick is taken.</summary>
    private IReadOnlyList<IReadOnlyList<Card>> MyRuns()
    {
        // Runs are offered only when it is this seat's turn to lead in play, with no run under
        // way, no early card down, and at least one trick already taken.
        if (Phase != Phase.Playing || Turn != Me || _trick.Count > 0 || RunBy is not null
            || Early is not null || _tricks.Sum() == 0)
        {
            return Array.Empty<IReadOnlyList<Card>>();
        }
        // Cards already played and the laid-down cards are both treated as out of the game.
        return Runs.Open(_hand, Trump, _played.Concat(_laid), Call, Rules.Jokers);
    }

    private readonly List<Card> _run = new();
    public IReadOnlyList<Card> Run => _run;
    public int? RunBy { get; private set; }

    private void Played(int seat, Card card)
    {
        // In a Hokm call with no trump yet, the first non-joker card played sets the trump suit.
        if (Call == Call.Hokm && Trump is null && !card.IsJoker)
        {
            Trump = card.Suit;
        }
        // When the trick already has a lead and this card is of another suit under the current
        // trump, the seat is marked as lacking the led suit.
        if (Tricks.Led(_trick, Trump) is { } led && Tricks.SuitOf(card, Trump) != led)
        {
            _lacks[seat][(int)led] = true;
        }
        _hand.Remove(card);
        _counts[seat]--;
        _played.Add(card);
        _trick.Add(new Play(seat, card));
        // Playing any card clears that seat's early-down mark. For this chair, it also clears its
        // own early card.
        _earlyDown[seat] = false;
        if (seat == Me)
        {
            Early = null;
        }
        if (_trick.Count < 4)
        {
            return;
        }
        // The trick's winning team gets one trick and the rules' trick points plus the worth of
        // the four cards.
        var winner = Tricks.Best(_trick, Trump, Call).Seat;
        var team = ShelemRules.TeamOf(winner);
        _tricks[team]++;
        _points[team] += Rules.TrickPoints + Rules.Worth(_trick.Select(play => play.Card));
        _trick.Clear();
        var taken = _tricks.Sum();
        // A run ends when a trick goes to someone other than its leader, when run-length tricks
        // have passed, or at the twelfth trick. For example, a 3-card run started at 4 taken keeps
        // going at 5 and 6 taken, then ends at 7 taken, because 7 − 4 is not below 3.
        if (RunBy is { } lead && (!(winner == lead && taken - _runFrom < _run.Count) || taken == 12))
        {
            EndRun();
        }
    }

    /// <summary>
    /// Every list and array is copied, so the view shares no storage with the mirror.
    /// </summary>
    public SeatView View() => new(Me, Rules, _hand.ToArray(), Phase, Dealer, Turn, Round,
        _bids.ToArray(), _passed.ToArray(), HighBidder, HighBid, NextBid, Declarer, Call, Trump,
        _trick.ToArray(), _played.ToArray(), _laid.ToArray(), _counts.ToArray(), _tricks.ToArray(),
        _points.ToArray(), _scores.ToArray(), _lacks.Select(row => row.ToArray()).ToArray())
    { EarlyOffered = EarlyOffered, Early = Early, EarlyDown = EarlyDown, EarlyAgainAt = _earlyAgainAt,
        Runs = MyRuns(), Run = _run.ToArray(), RunBy = RunBy };

    /// <summary>
    /// Holds one flag per seat for having an early card down. Plays and deals clear it.
    /// </summary>
    private readonly bool[] _earlyDown = new bool[4];
    /// <summary>
    /// This is the trick number set when this chair's early card was taken. Deal resets it to 0,
    /// and it is passed to the view as EarlyAgainAt.
    /// </summary>
    private int _earlyAgainAt;
    /// <summary>
    /// This is the number of tricks already taken when the current run was led.
    /// </summary>
    private int _runFrom;
}

using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>A game of shelem: the deal, the bidding, the widow and the play.</summary>
public sealed partial class ShelemGame
{
    private readonly IRandomSource _random;
    private readonly List<Card>[] _hands = Enumerable.Range(0, 4).Select(_ => new List<Card>()).ToArray();
    private readonly bool[][] _lacks = Enumerable.Range(0, 4).Select(_ => new bool[4]).ToArray();
    private readonly List<Card> _widow = new();
    private readonly List<Card> _laidDown = new();
    private readonly List<Card> _played = new();
    private readonly List<Play> _trick = new(4);
    private readonly int?[] _bids = new int?[4];
    private readonly bool[] _passed = new bool[4];
    private readonly int[] _scores = new int[2];
    private readonly int[] _tricks = new int[2];
    private readonly int[] _points = new int[2];
    private readonly List<RoundResult> _results = new();

    /// <summary>The widow as the declarer took it up.</summary>
    public IReadOnlyList<Card> TakenWidow { get; private set; } = Array.Empty<Card>();

    public ShelemGame(ShelemRules rules, IRandomSource random, int? dealer = null)
    {
        rules.Validate();
        Rules = rules;
        _random = random;
        Dealer = dealer ?? random.Next(4);
        // Only an explicit dealer can fall outside 0 to 3, since random.Next(4) is expected to
        // stay in range.
        if (Dealer is < 0 or > 3) throw new ShelemRuleException($"no chair {Dealer}");
        Deal();
    }

    /// <summary>A game dealt as it was told to be: the hands and the widow as they are.</summary>
    /// <remarks>No card may be dealt twice.</remarks>
    public static ShelemGame Staged(ShelemRules rules, IRandomSource random,
        IReadOnlyList<IReadOnlyList<Card>> hands, IReadOnlyList<Card> widow, int dealer = 0)
    {
        // The constructor has already dealt at random and drawn from the source. The staged hands
        // then replace that deal, and the phase stays Bidding.
        var game = new ShelemGame(rules, random, dealer);
        if (hands.Count != 4) throw new ShelemRuleException($"{hands.Count} hands");
        var all = hands.SelectMany(h => h).Concat(widow).ToList();
        // Only duplicates are rejected. Hand sizes and widow size are taken as given.
        if (all.Count != all.Distinct().Count()) throw new ShelemRuleException("a card twice");
        for (var seat = 0; seat < 4; seat++)
        {
            game._hands[seat].Clear();
            game._hands[seat].AddRange(hands[seat]);
        }
        game._widow.Clear();
        game._widow.AddRange(widow);
        return game;
    }

    public ShelemRules Rules { get; }
    public Phase Phase { get; private set; }
    public int Dealer { get; private set; }
    public int Turn { get; private set; }

    public int? HighBidder { get; private set; }
    public int HighBid { get; private set; }
    public int? Declarer { get; private set; }
    public Call Call { get; private set; }
    public Suit? Trump { get; private set; }
    public int? Winner { get; private set; }
    public int Redeals { get; private set; }
    /// <summary>The round in play: its number, counting from the first.</summary>
    public int RoundNumber => _results.Count + (Phase == Phase.RoundOver ? 0 : 1);

    public IReadOnlyList<Card> Hand(int seat) => _hands[seat];
    public IReadOnlyList<Card> Widow => _widow;
    public IReadOnlyList<Card> LaidDown => _laidDown;
    public int Passes => _passed.Count(passed => passed);

    public IReadOnlyList<Play> Trick => _trick;
    public int Score(int team) => _scores[team];
    public IReadOnlyList<RoundResult> Results => _results;

    /// <summary>The lowest bid that will do now.</summary>
    public int NextBid => HighBidder is null ? Rules.MinBid : HighBid + Rules.BidStep;

    public IReadOnlyList<Card> Legal(int seat)
    {
        if (Phase != Phase.Playing || seat != Turn) return Array.Empty<Card>();
        // A card set down early is the only card the seat may play when its turn comes, even ahead
        // of a run card.
        if (_early[seat] is { } early) return new[] { early };
        // The run leader's next card is forced only when the trick is empty, because RunNext
        // requires that.
        if (RunNext(seat) is { } next) return new[] { next };
        return Tricks.Legal(_hands[seat], _trick, Trump, Call);
    }

    /// <summary>The suit led on the trick in play.</summary>
    private Suit? Led => Tricks.Led(_trick, Trump);

    /// <summary>The tricks taken so far this round.</summary>
    public int TricksTaken => _tricks.Sum();

    // --- Going down early. A player who cannot be beaten in his suit may set a card down on a
    //     trick that is still in play: that card is the one he plays when the trick comes to him.

    private readonly Card?[] _early = new Card?[4];

    public Card? EarlyOf(int seat) => _early[seat];

    /// <summary>The chairs that have a card down.</summary>
    public IReadOnlyList<int> EarlyDown => Enumerable.Range(0, 4).Where(seat => _early[seat] is not null).ToArray();

    /// <summary>The trick from which the seat may come early.</summary>
    public int EarlyAgainAt(int seat) => _earlyAgainAt[seat];
    private readonly int[] _earlyAgainAt = new int[4];

    /// <summary>Set a card down, before the trick comes to the seat.</summary>
    public void PlayEarly(int seat, Card card)
    {
        if (!Rules.EarlyPlay) throw new ShelemRuleException("this table does not play early");
        if (Phase != Phase.Playing) throw new ShelemRuleException("no card can be played now");
        if (seat == Turn) throw new ShelemRuleException("it is your turn: play it");
        if (_trick.Count == 0) throw new ShelemRuleException("wait until the trick is led");
        if (_trick.Any(play => play.Seat == seat)) throw new ShelemRuleException($"chair {seat} has played to this trick");
        if (_early[seat] is not null) throw new ShelemRuleException($"chair {seat} already has a card down");
        // TricksTaken counts finished tricks, so this compares against the trick now in play.
        if (TricksTaken < _earlyAgainAt[seat] && !InRun)
            throw new ShelemRuleException($"chair {seat} may not come early again yet");

        var hand = _hands[seat];
        if (!hand.Contains(card)) throw new ShelemRuleException($"chair {seat} does not hold {card}");
        if (!Tricks.Legal(hand, _trick, Trump, Call).Contains(card))
            throw new ShelemRuleException($"chair {seat} still holds {Led} and has to follow it");

        _early[seat] = card;
        // Inside a run the cooldown is neither checked nor set. Outside one, a seat that comes
        // early during trick 4 with EarlyCooldown 2 may not come early again until 7 tricks have
        // been taken.
        if (!InRun) _earlyAgainAt[seat] = TricksTaken + 1 + Rules.EarlyCooldown;
    }

    /// <summary>Take the card back, while the trick has not come to the seat.</summary>
    public bool TakeBackEarly(int seat)
    {
        // Returns false instead of throwing when nothing can be taken back, including once the
        // turn has reached the seat.
        if (_early[seat] is null || Phase != Phase.Playing || seat == Turn) return false;
        _early[seat] = null;
        return true;
    }

    // --- Runs. The long suit is not shown one card at a time: it is led as the line it is,
    //     and the four arms hold what each of them holds of it, in order.

    /// <summary>The arm that is carrying the run on, and the cards of it.</summary>
    public int? RunBy { get; private set; }
    public IReadOnlyList<Card> Run => _run;
    /// <summary>The cards of the run the seat is holding, in their order.</summary>
    public IReadOnlyList<Card> RunLeft =>
        RunBy is { } by ? _run.Where(_hands[by].Contains).ToArray() : Array.Empty<Card>();
    /// <summary>The card the seat has to lay to the run it is carried on, or nothing.</summary>
    public Card? RunNext(int seat) =>
        RunBy == seat && Phase == Phase.Playing && _trick.Count == 0
            && RunLeft is [var next, ..] ? next : null;
    private readonly List<Card> _run = new();
    /// <summary>A run is being carried on.</summary>
    private bool InRun => RunBy is not null;

    /// <summary>
    /// The declarer also knows his laid-down cards are out of play, so they count as gone when he
    /// judges which runs he may open.
    /// </summary>
    private IEnumerable<Card> GoneFor(int seat) =>
        seat == Declarer ? _played.Concat(_laidDown) : _played;

    /// <summary>The runs this seat may lead, if it is to lead at all now.</summary>
    public IReadOnlyList<IReadOnlyList<Card>> RunsOf(int seat)
    {
        // A run may be offered only on an empty trick, after the first trick, outside another run
        // and with no early card pending.
        var may = Phase == Phase.Playing && seat == Turn && _trick.Count <= 0
                  && _early[seat] is null && TricksTaken > 0 && !InRun;
        return may ? Runs.Open(_hands[seat], Trump, GoneFor(seat), Call, Rules.Jokers) : Array.Empty<IReadOnlyList<Card>>();
    }

    /// <summary>Lead a run: lay the cards of it, one by one, in its order.</summary>
    public void LeadRun(int seat, IReadOnlyList<Card> cards)
    {
        if (Phase != Phase.Playing) throw new ShelemRuleException("no card can be played now");
        if (seat != Turn) throw new ShelemRuleException($"not the turn of chair {seat}");
        if (_trick.Count > 0) throw new ShelemRuleException("a run is led, not played onto a trick");
        // The first lead has to be a single card because, under hokm, the first non-joker card
        // played fixes the trump.
        if (TricksTaken == 0) throw new ShelemRuleException("the first trick is led by one card, which names the hokm");
        if (InRun) throw new ShelemRuleException("a run is already being played");
        if (_early[seat] is not null) throw new ShelemRuleException($"chair {seat} came early");
        if (!Runs.Allowed(_hands[seat], Trump, GoneFor(seat), cards, Call, Rules.Jokers))
            throw new ShelemRuleException($"{string.Join(" ", cards)} is not a run chair {seat} may lead");
        _run.Clear();
        _run.AddRange(cards);
        _runFrom = TricksTaken;
        RunBy = seat;
    }

    /// <summary>Which trick the run started at.</summary>
    private int _runFrom;

    /// <summary>The run is over: from now on the leader leads as you would.</summary>
    private void EndRun()
    {
        _run.Clear();
        RunBy = null;
    }

    // --- Bidding.

    /// <summary>Bid. The raise must be at least a step above what stands.</summary>
    public Spoke Bid(int seat, int amount)
    {
        Speaking(seat);
        if (!Rules.IsBid(amount)) throw new ShelemRuleException($"no such bid as {amount}");
        // When no bid stands the floor is MinBid, otherwise the standing bid plus BidStep.
        if (amount < NextBid) throw new ShelemRuleException($"{amount} does not raise {HighBid}");
        _bids[seat] = amount;
        HighBid = amount;
        HighBidder = seat;
        // The top bid closes the auction: the rest of the table has nothing left to say.
        if (amount == Rules.MaxBid)
        {
            // Marks every other chair as passed so the bid state reads as a finished auction.
            for (var chair = 0; chair < 4; chair++) _passed[chair] = chair != seat;
            return AuctionOver(seat, amount);
        }
        // This bid stands against three passes, so the auction ends on it.
        if (_passed.Count(passed => passed) == 3) return AuctionOver(seat, amount);
        Turn = NextToSpeak(seat);
        return new Spoke(seat, amount, false, false);
    }

    /// <summary>Pass on the bids.</summary>
    public Spoke Pass(int seat)
    {
        Speaking(seat);
        _passed[seat] = true;
        var left = Enumerable.Range(0, 4).Count(chair => !_passed[chair]);

        // Nobody said anything: the cards go round again, and the deal moves on.
        if (left == 0)
        {
            Redeals++;
            Dealer = ShelemRules.Next(Dealer);
            Deal();
            return new Spoke(seat, null, false, true);
        }

        Turn = NextToSpeak(seat);
        // The auction ends only when the one chair left is the standing high bidder. If no bid has
        // been made, HighBidder is null and the last chair still has to speak.
        return left == 1 && HighBidder == Turn ? AuctionOver(seat, null) : new Spoke(seat, null, false, false);
    }

    // --- The widow.

    /// <summary>Lay down the widow, and let the call be named.</summary>
    public void Lay(int seat, IReadOnlyList<Card> cards, Call call)
    {
        if (Phase != Phase.Laying || seat != Declarer) throw new ShelemRuleException($"chair {seat} has nothing to lay");
        // Duplicates are counted separately so the same card cannot be laid twice to make up the
        // number.
        if (cards.Count != Rules.WidowSize || cards.Distinct().Count() != Rules.WidowSize)
            throw new ShelemRuleException($"{cards.Count} cards laid down");
        if (!cards.All(_hands[seat].Contains)) throw new ShelemRuleException("a card that is not in the hand");
        // Calls other than hokm are allowed only where the rules enable them.
        if (call != Call.Hokm && !Rules.NoHokmCalls) throw new ShelemRuleException($"no {call} at this table");

        foreach (var card in cards) _hands[seat].Remove(card);
        _laidDown.AddRange(cards);
        Call = call;
        Phase = Phase.Playing;
        // The declarer leads the first trick.
        Turn = seat;
    }

    // --- The play.

    public Played Play(int seat, Card card)
    {
        if (Phase != Phase.Playing || seat != Turn) throw new ShelemRuleException($"not the turn of chair {seat}");
        if (!Legal(seat).Contains(card)) throw new ShelemRuleException($"{card} may not be played now");

        // The first card that is not a joker names the hokm.
        Suit? revealed = null;
        // Jokers never fix trump, so trump stays open until the first non-joker card is played.
        if (Call == Call.Hokm && Trump is null && !card.IsJoker)
        {
            Trump = card.Suit;
            revealed = card.Suit;
        }
        // A card off the suit in play: the player holds none of it.
        if (Led is { } led && Tricks.SuitOf(card, Trump) != led) _lacks[seat][(int)led] = true;
        // Playing clears any early card of this seat, whether or not it was the one played.
        _early[seat] = null;
        _hands[seat].Remove(card);
        _trick.Add(new Play(seat, card));
        _played.Add(card);

        // The trick is not over yet.
        if (_trick.Count < 4)
        {
            Turn = ShelemRules.Next(seat);
            return new Played(seat, card, revealed, null, null);
        }

        // The trick is done: the best card takes it, and with it the points on it.
        var best = Tricks.Best(_trick, Trump, Call);
        // Tricks and points go to the team of the winning seat, never to the seat itself.
        var team = ShelemRules.TeamOf(best.Seat);
        _tricks[team]++;
        _points[team] += Rules.TrickPoints + Rules.Worth(_trick.Select(play => play.Card));
        _trick.Clear();
        Turn = best.Seat;
        // A run ends as soon as its leader loses a trick, once it has led as many tricks as the
        // run has cards, or when the twelfth trick is done. For example, a run of 3 started at
        // trick 5 ends after trick 8 at the latest.
        if (RunBy is { } arm && (best.Seat != arm || TricksTaken - _runFrom >= _run.Count || TricksTaken == 12))
            EndRun();

        // After the twelfth trick the round is settled, and the result rides back on the Played.
        return new Played(seat, card, revealed, best.Seat, TricksTaken == 12 ? Finish() : null);
    }

    /// <summary>The next round, the deal passing on.</summary>
    public void NextRound()
    {
        if (Phase != Phase.RoundOver) throw new ShelemRuleException("the round is not over");
        if (Winner is not null) throw new ShelemRuleException("the game is over");
        Dealer = ShelemRules.Next(Dealer);
        Deal();
    }

    // --- Views.

    public SeatView ViewFor(int seat) => new(
        seat, Rules, _hands[seat].ToArray(), Phase, Dealer, Turn, RoundNumber,
        _bids.ToArray(), _passed.ToArray(), HighBidder, HighBid, NextBid,
        Declarer, Call, Trump, _trick.ToArray(), _played.ToArray(),
        seat == Declarer ? _laidDown.ToArray() : Array.Empty<Card>(),
        _hands.Select(hand => hand.Count).ToArray(), _tricks.ToArray(), _points.ToArray(),
        _scores.ToArray(), _lacks.Select(row => (IReadOnlyList<bool>)row.ToArray()).ToArray())
    {
        EarlyOffered = Rules.EarlyPlay, Early = _early[seat], EarlyDown = EarlyDown, EarlyAgainAt = _earlyAgainAt[seat],
        Runs = RunsOf(seat), Run = _run.ToArray(), RunBy = RunBy
    };

    // --- Inside.

    private void Speaking(int seat)
    {
        if (Phase != Phase.Bidding || seat != Turn) throw new ShelemRuleException($"not the word of chair {seat}");
    }

    private int NextToSpeak(int seat)
    {
        var next = ShelemRules.Next(seat);
        while (_passed[next]) next = ShelemRules.Next(next);
        return next;
    }

    private Spoke AuctionOver(int seat, int? bid)
    {
        Declarer = HighBidder;
        // A copy is taken before the widow is merged into the declarer's hand and cleared, so
        // TakenWidow keeps the cards as they came up.
        TakenWidow = _widow.ToArray();
        // Declarer cannot be null here: AuctionOver is reached only after a bid has set
        // HighBidder.
        _hands[Declarer!.Value].AddRange(_widow);
        _widow.Clear();
        Phase = Phase.Laying;
        Turn = Declarer.Value;
        return new Spoke(seat, bid, true, false);
    }

    private RoundResult Finish()
    {
        var declarer = Declarer!.Value;
        var team = ShelemRules.TeamOf(declarer);
        // This works on a copy, so the laid-down points go into the round result without changing
        // the running _points.
        var points = _points.ToArray();
        // The laid-down cards count for the declarer's side like one more trick: TrickPoints plus
        // their card worth.
        points[team] += Rules.TrickPoints + Rules.Worth(_laidDown);
        var going = Scoring.Settle(Rules, team, HighBid, points, _tricks);
        for (var i = 0; i < 2; i++) _scores[i] += going[i];
        var result = new RoundResult(
            _results.Count + 1, Dealer, declarer, HighBid, Call, Trump,
            _laidDown.ToArray(), points, _tricks.ToArray(), going, _scores.ToArray());
        _results.Add(result);
        Phase = Phase.RoundOver;
        // If the scores are tied at or above GameTo, no winner is set and NextRound can still be
        // played.
        if (_scores.Max() >= Rules.GameTo && _scores[0] != _scores[1])
            Winner = _scores[0] > _scores[1] ? 0 : 1;
        return result;
    }

    private void Deal()
    {
        foreach (var hand in _hands) hand.Clear();
        _widow.Clear();
        _laidDown.Clear();
        _played.Clear();
        _trick.Clear();
        Array.Clear(_bids);
        Array.Clear(_passed);
        Array.Clear(_tricks);
        Array.Clear(_points);
        foreach (var row in _lacks) Array.Clear(row);
        Array.Clear(_early);
        Array.Clear(_earlyAgainAt);
        // Resets the run state along with everything else so nothing carries over into the new
        // deal.
        EndRun();
        HighBidder = null;
        HighBid = 0;
        Declarer = null;
        Call = Call.Hokm;
        Trump = null;

        var deck = Deck.Shuffled(_random, Rules.Jokers);
        var taken = 0;
        // Four at a time, round the table, starting with the seat after the dealer.
        var seat = ShelemRules.Next(Dealer);
        // 12 passes of 4 cards rotating through 4 seats gives each seat 12 cards, 48 in all.
        // Whatever remains of the deck, which depends on Rules.Jokers, becomes the widow.
        for (var round = 0; round < 12; round++)
        {
            for (var i = 0; i < 4; i++) _hands[seat].Add(deck[taken++]);
            seat = ShelemRules.Next(seat);
        }
        while (taken < deck.Length) _widow.Add(deck[taken++]);
        Phase = Phase.Bidding;
        Turn = ShelemRules.Next(Dealer);
    }
}

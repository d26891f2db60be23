using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>One hand of the game.</summary>
public sealed partial class Deal
{
    private readonly List<Card>[] _hands = [ [ ], [ ], [ ], [ ] ];
    private readonly List<Trick> _done = [ ];
    private readonly List<CardPlay> _played = [ ];
    private readonly int[] _tricks = new int[2];
    private readonly Card?[] _middles = new Card?[4];
    private readonly Card?[] _early = new Card?[4];
    private readonly int[] _earlyAgainAt = new int[4];
    private readonly List<Card> _run = [ ];

    private HokmRules _rules;
    private readonly Card[] _stock;
    private int _next;
    private int _batch;
    private int _runFrom;

    public Deal(HokmRules rules, Seat hakem, IReadOnlyList<Card> deck)
    {
        // Only a full pack of 52 is dealt; any other size is refused before any state is touched.
        if (deck.Count != 52) throw new HokmRuleException($"a pack of {deck.Count} cards");
        _rules = rules;
        Hakem = hakem;
        Turn = hakem;
        // The pack is copied, so later changes to the caller's list do not reach the stock.
        _stock = [.. deck];
        // Only the first batch is dealt here; the hakem names the trump from it, and the rest
        // follows in NameTrump or NameCall.
        DealBatch();
        Phase = DealPhase.NamingTrump;
    }

    #region State

    /// <summary>The seat that deals, names the trump and leads the first trick.</summary>
    public Seat Hakem { get; }

    /// <summary>The named suit, while hokm is played and it has been named.</summary>
    public Suit? Trump { get; private set; }

    /// <summary>What was named instead of a trump; <see cref="Call.Hokm"/> while a trump is played.</summary>
    public Call Call { get; private set; }

    /// <summary>The middle card of the partner of the <see cref="Hakem"/>, once the trump was called by it.</summary>
    public Card? Middle { get; private set; }

    /// <summary>Whether the partner of the <see cref="Hakem"/> is laying their middle.</summary>
    public bool MiddleLying { get; private set; }

    public DealPhase Phase { get; private set; }

    /// <summary>Whose turn it is to play the <see cref="CurrentTrick"/>, or to name the trump.</summary>
    public Seat Turn { get; private set; }

    /// <summary>The trick in play, or <c>null</c> once the hand is over.</summary>
    public Trick? CurrentTrick { get; private set; }

    /// <summary>Every finished trick in play order.</summary>
    public IReadOnlyList<Trick> CompletedTricks => _done;

    /// <summary>Every card played in the hand, in the order it was played.</summary>
    public IReadOnlyList<CardPlay> Played => _played;

    public int TricksWon(Team team) => _tricks[(int)team];

    /// <summary>What is left of a seat's hand.</summary>
    public IReadOnlyList<Card> HandOf(Seat seat) => _hands[(int)seat];

    /// <summary>The hand, once played out.</summary>
    public HandResult? Result { get; private set; }

    /// <summary>
    /// The cards <paramref name="seat"/> may play right now: none when it is not its turn, the card
    /// it came early with, the next card of a run it is leading, or else what follows the lead.
    /// </summary>
    public IReadOnlyList<Card> LegalMoves(Seat seat)
    {
        // A card that has come early has only one possible play: the card that is already down.
        if (Phase == DealPhase.Playing && seat == Turn && _early[(int)seat] is { } early) { return [ early ]; }

        // A run being led has exactly one card it may be: its next card.
        if (Phase == DealPhase.Playing && seat == Turn && RunNext(seat) is { } run) { return [ run ]; }
        return Phase != DealPhase.Playing || seat != Turn
            ? []
            : TrickRules.Legal(_hands[(int)seat], CurrentTrick.LedSuit);
    }

    #endregion

    /// <summary>Names the trump, deals the rest of the pack and lets the hakem lead.</summary>
    public void NameTrump(Seat seat, Suit suit)
    {
        if (Phase != DealPhase.NamingTrump) throw new HokmRuleException("hokm has already been named");
        if (seat != Hakem) throw new HokmRuleException($"{seat} is not the hakem, {Hakem} is");
        Trump = suit;
        // Every batch after the first is dealt only now, once the trump is known, so the hakem
        // chose from the first batch alone.
        while (_batch < _rules.DealBatches.Count) { DealBatch(); }
        Phase = DealPhase.Playing;
        CurrentTrick = new Trick(Hakem);
        Turn = Hakem;
    }

    /// <summary>Lets this deal be played in saras or naras, as long as no trump has been named.</summary>
    internal void OfferNaras()
    {
        if (Phase != DealPhase.NamingTrump) throw new HokmRuleException("hokm has already been named");
        // The rules are a record, so this makes a changed copy for this deal alone and leaves the
        // table's rules as they were.
        _rules = _rules with { Naras = true };
    }

    /// <summary>
    /// Plays the deal out in saras or naras instead of with a trump: the hakem names the reading,
    /// the rest of the pack is dealt, and the hakem leads.
    /// </summary>
    public void NameCall(Seat seat, Call call)
    {
        if (Phase != DealPhase.NamingTrump) throw new HokmRuleException("hokm has already been named");
        if (seat != Hakem) throw new HokmRuleException($"{seat} is not the hakem, {Hakem} is");
        if (!_rules.Naras) throw new HokmRuleException("this table does not play naras and saras");
        if (call == Call.Hokm) throw new HokmRuleException("a hokm is named by its suit");
        Call = call;
        while (_batch < _rules.DealBatches.Count) { DealBatch(); }
        Phase = DealPhase.Playing;
        CurrentTrick = new Trick(Hakem);
        Turn = Hakem;
    }

    /// <summary>The middle card of a seat, once the first batch has been dealt.</summary>
    public Card? MiddleOf(Seat seat) => _middles[(int)seat];

    /// <summary>
    /// The hakem names the suit of their partner's middle card as the trump, and the partner lays it.
    /// Only for tables that say so, and only once.
    /// </summary>
    public Card CallMiddle(Seat seat)
    {
        if (Phase != DealPhase.NamingTrump) throw new HokmRuleException("hokm has already been named");
        if (seat != Hakem) throw new HokmRuleException($"{seat} is not the hakem, {Hakem} is");
        if (!_rules.MiddleOffered || MiddleOf(Seats.Partner(Hakem)) is not { } middle)
        {
            throw new HokmRuleException("this table does not play the partner's middle");
        }
        // NameTrump runs first so its phase and hakem checks still apply; the middle is only
        // marked as lying once the trump has been named.
        NameTrump(seat, middle.Suit);
        Middle = middle;
        MiddleLying = true;
        return middle;
    }

    /// <summary>
    /// The partner of the <see cref="Hakem"/> takes their middle card up to play from their own
    /// hand, and does not lay it again. Returns <c>false</c> when there is nothing to take back.
    /// </summary>
    public bool TakeMiddle(Seat seat)
    {
        if (!MiddleLying || Phase != DealPhase.Playing || seat != Seats.Partner(Hakem)) { return false; }
        MiddleLying = false;
        return true;
    }

    /// <summary>The card a seat has come early with, if it has and has not played it yet.</summary>
    public Card? EarlyOf(Seat seat) => _early[(int)seat];

    /// <summary>The seats that have a card down right now.</summary>
    public IReadOnlyList<Seat> EarlyDown => Seats.All.Where(seat => _early[(int)seat] is not null).ToArray();

    /// <summary>The number of completed tricks from which a seat may come early again.</summary>
    public int EarlyAgainAt(Seat seat) => _earlyAgainAt[(int)seat];

    /// <summary>
    /// A later player puts a card down before it is their turn to play, and it is played when
    /// their turn comes.
    /// </summary>
    public void PlayEarly(Seat seat, Card card)
    {
        if (!_rules.EarlyPlay) throw new HokmRuleException("this table does not play early");
        if (Phase != DealPhase.Playing) throw new HokmRuleException("no card can be played now");
        if (seat == Turn) throw new HokmRuleException("it is your turn: play it");
        // A card can only come early once the trick has a led suit, since following suit is
        // checked against it.
        if (CurrentTrick.LedSuit is not { } led) { throw new HokmRuleException("wait until the trick is led"); }
        if (CurrentTrick.Plays.Any(play => play.Seat == seat))
        {
            throw new HokmRuleException($"{seat} has played to this trick");
        }
        if (_early[(int)seat] is not null) { throw new HokmRuleException($"{seat} already has a card down"); }
        // The cooldown does not hold while a run is being led, so seats may answer each card of a
        // run early.
        if (_done.Count < _earlyAgainAt[(int)seat] && !InRun)
        {
            throw new HokmRuleException($"{seat} may not come early again yet");
        }
        // While the middle is lying, the partner plays that card, so they must take it up before
        // coming early from their hand.
        if (MiddleLying && seat == Seats.Partner(Hakem)) throw new HokmRuleException("take your middle up first");
        var hand = _hands[(int)seat];
        if (!hand.Contains(card)) { throw new HokmRuleException($"{seat} does not hold {card}"); }
        if (!TrickRules.Legal(hand, led).Contains(card))
        {
            throw new HokmRuleException($"{seat} still holds {led} and has to follow it");
        }
        _early[(int)seat] = card;
        // The next allowed trick counts this one, so with a cooldown of 1 a seat that comes early
        // when 3 tricks are done may come early again from 5 done. Early cards inside a run set no
        // cooldown.
        if (!InRun) { _earlyAgainAt[(int)seat] = _done.Count + 1 + _rules.EarlyCooldown; }
    }

    #region Runs

    /// <summary>The seat that is leading a run, while it is being led.</summary>
    public Seat? RunBy { get; private set; }

    /// <summary>The cards of the run being led.</summary>
    public IReadOnlyList<Card> Run => _run;

    /// <summary>The cards of the run its leader still holds, in the order they are led.</summary>
    public IReadOnlyList<Card> RunLeft =>
        RunBy is { } seat ? _run.Where(_hands[(int)seat].Contains).ToArray() : [ ];

    /// <summary>The card a seat has to lead next in its run, if it is leading one.</summary>
    public Card? RunNext(Seat seat) => RunBy == seat && Phase == DealPhase.Playing && CurrentTrick.Count == 0
                                       && RunLeft is [Card next, ..]
        ? next
        : null;

    /// <summary>
    /// The seat leads these cards as a run, one to each trick it goes on winning, when the rules
    /// allow it.
    /// </summary>
    public void LeadRun(Seat seat, IReadOnlyList<Card> cards)
    {
        if (Phase != DealPhase.Playing) throw new HokmRuleException("no card can be played now");
        if (seat != Turn) throw new HokmRuleException($"it is {Turn}'s turn, not {seat}'s");
        // A run may only start on an empty trick, by the seat about to lead.
        if (CurrentTrick.Count > 0) throw new HokmRuleException("a run is led, not played onto a trick");
        if (InRun) throw new HokmRuleException("a run is already being played");
        if (_early[(int)seat] is not null) { throw new HokmRuleException($"{seat} came early"); }
        if (!Runs.Allowed(_hands[(int)seat], Trump, _played.Select(play => play.Card), cards, Call))
        {
            throw new HokmRuleException($"{string.Join(" ", cards)} is not a run {seat} may lead");
        }
        _run.Clear();
        _run.AddRange(cards);
        // The run is counted from here: with 3 cards and _runFrom at 2, it goes on while fewer
        // than 3 tricks have been done since, that is until 5 tricks are done.
        _runFrom = _done.Count;
        RunBy = seat;
    }

    /// <summary>Whether a run is being led.</summary>
    public bool InRun => RunBy is not null;

    /// <summary>
    /// The runs a seat may open now: only when it leads to an empty trick, with no run going and
    /// no card of its own down early.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<Card>> RunsOf(Seat seat) =>
        Phase == DealPhase.Playing && seat == Turn && CurrentTrick.Count == 0 && !InRun && _early[(int)seat] is null
            ? Runs.Open(_hands[(int)seat], Trump, _played.Select(play => play.Card), Call)
            : [ ];

    /// <summary>Ends the run.</summary>
    private void EndRun()
    {
        _run.Clear();
        RunBy = null;
    }

    #endregion

    /// <summary>
    /// Takes a card that was put down early back up. Only before its owner's turn has come, and
    /// only if there is one to take back; otherwise <c>false</c>.
    /// </summary>
    public bool TakeBackEarly(Seat seat)
    {
        if (_early[(int)seat] is null || Phase != DealPhase.Playing || seat == Turn) { return false; }
        _early[(int)seat] = null;
        return true;
    }

    /// <summary>Plays one card from the <see cref="Turn"/>'s hand to the trick in play.</summary>
    public void Play(Seat seat, Card card)
    {
        if (Phase != DealPhase.Playing) throw new HokmRuleException("no card can be played now");
        if (seat != Turn) throw new HokmRuleException($"it is {Turn}'s turn, not {seat}'s");
        // A card put down early binds its owner; any other card is refused when the turn comes.
        if (_early[(int)seat] is { } early && early != card)
        {
            throw new HokmRuleException($"{seat} came early with {early}, not {card}");
        }
        if (RunNext(seat) is { } next && next != card)
        {
            throw new HokmRuleException($"{seat} is leading a run and {next} comes next, not {card}");
        }
        var hand = _hands[(int)seat];
        if (!hand.Contains(card)) { throw new HokmRuleException($"{seat} does not hold {card}"); }
        // Following suit is checked on the hand before the card leaves it, so a seat that holds
        // the led suit cannot slough off it.
        if (CurrentTrick.LedSuit is { } led && card.Suit != led && hand.Any(held => held.Suit == led))
        {
            throw new HokmRuleException($"{seat} still holds {led} and has to follow it");
        }
        // Playing any card ends the middle lying for the partner, whether or not it was the middle
        // itself.
        if (seat == Seats.Partner(Hakem)) { MiddleLying = false; }
        // The early slot is cleared on every play, so the card it held leaves the hand only once.
        _early[(int)seat] = null;
        hand.Remove(card);
        CurrentTrick.Add(seat, card);
        _played.Add(new CardPlay(seat, card));

        if (!CurrentTrick.IsComplete)
        {
            // The turn only moves on inside the trick; the trick's winner leads the next one.
            Turn = Seats.Next(seat, _rules.Direction);
            return;
        }
        var winner = CurrentTrick.Winner(Trump, Call);
        _tricks[(int)Seats.TeamOf(winner)]++;
        _done.Add(CurrentTrick);

        // The end of the hand is checked before the run goes on, so a run never outlasts the hand.
        if (IsHandOver())
        {
            Finish();
            return;
        }
        if (RunBy is { } leader)
        {
            // A run goes on only while its leader keeps winning and cards of it are still due; a
            // lost trick ends it at once.
            if (winner == leader && _done.Count - _runFrom < _run.Count)
            {
                // The run goes on with its leader leading the next trick.
                CurrentTrick = new Trick(leader);
                Turn = leader;
                return;
            }
            EndRun();
        }
        CurrentTrick = new Trick(winner);
        Turn = winner;
    }

    /// <summary>What one seat is shown: its own cards, and nobody else's.</summary>
    public SeatView ViewFor(Seat seat)
    {
        var team = Seats.TeamOf(seat);
        return new SeatView(
            Me: seat,
            Hakem: Hakem,
            Trump: Trump,
            Phase: Phase,
            Turn: Turn,
            Hand: _hands[(int)seat].ToArray(),
            Trick: CurrentTrick?.Plays.ToArray() ?? [ ],
            TrickLeader: CurrentTrick?.Leader ?? Hakem,
            TricksUs: _tricks[(int)team],
            TricksThem: _tricks[(int)Seats.Other(team)],
            Played: _played.ToArray(),
            Legal: LegalMoves(seat),
            CardsLeft: [ _hands[0].Count, _hands[1].Count, _hands[2].Count, _hands[3].Count ],
            Direction: _rules.Direction,
            TricksToWinHand: _rules.TricksToWinHand,
            Middle: Middle,
            MiddleOffered: _rules.MiddleOffered,
            MiddleLying: MiddleLying,
            EarlyOffered: _rules.EarlyPlay,
            Early: _early[(int)seat],
            EarlyDown: EarlyDown,
            EarlyAgainAt: _earlyAgainAt[(int)seat],
            Runs: RunsOf(seat),
            Run: _run.ToArray(),
            RunBy: RunBy,
            Call: Call,
            NarasOffered: _rules.Naras);
    }

    private bool IsHandOver()
    {
        // Once every card has been played the hand is over, whatever the tricks.
        if (_done.Count >= _rules.CardsPerSeat) { return true; }
        int ours = _tricks[0];
        int theirs = _tricks[1];
        if (ours < _rules.TricksToWinHand && theirs < _rules.TricksToWinHand) { return false; }
        // Only a hokm deal with PlayOnForKot is played on past the winning count; saras and naras
        // stop as soon as one side wins.
        if (!_rules.PlayOnForKot || Call != Call.Hokm) { return true; }
        // While the losing side has no trick yet the hand is played on for a kot.
        int loser = ours >= _rules.TricksToWinHand ? theirs : ours;
        return loser > 0;
    }

    private void Finish()
    {
        Phase = DealPhase.Finished;
        CurrentTrick = null;
        EndRun();
        int ours = _tricks[0];
        int theirs = _tricks[1];
        // A tie goes to team 0, the only case in which ours and theirs are equal at the finish.
        var winner = (Team)(ours >= theirs ? 0 : 1);
        int won = Math.Max(ours, theirs);
        int lost = Math.Min(ours, theirs);
        // A kot needs a hokm deal; a sweep under saras or naras scores as a single hand.
        bool kot = lost == 0 && Call == Call.Hokm;
        // A shah kot is a kot against the hakem's own team, and scores ShahKotHands instead of
        // KotHands.
        bool shahKot = kot && Seats.Other(winner) == Seats.TeamOf(Hakem);
        int hands = shahKot ? _rules.ShahKotHands : kot ? _rules.KotHands : 1;
        Result = new HandResult(winner, Hakem, won, lost, kot, shahKot, hands);
    }

    private void DealBatch()
    {
        int count = _rules.DealBatches[_batch];
        foreach (var seat in Seats.Around(Hakem, _rules.Direction))
        {
            var hand = _hands[(int)seat];
            for (int i = 0; i < count; i++)
            {
                // Each seat's third card of the first batch is its middle, recorded before the
                // index moves on; a first batch of fewer than 3 cards leaves every middle unset.
                if (_batch == 0 && i == 2) { _middles[(int)seat] = _stock[_next]; }
                hand.Add(_stock[_next++]);
            }
            // Each hand is sorted after every batch, so the order the cards were dealt in is not
            // kept.
            hand.Sort();
        }
        _batch++;
    }
}

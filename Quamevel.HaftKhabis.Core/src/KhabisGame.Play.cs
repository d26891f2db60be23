using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Core;

/// <summary>A game of Haft Khabis: hands, pile, stock and the match score.</summary>
public sealed class KhabisGame
{
    private readonly IRandomSource _random;
    private readonly List<Card>[] _hands;
    private readonly List<Card> _stock = new();
    private readonly List<Card> _pile = new();
    private readonly List<Card> _returned = new();
    private readonly int[] _wins;
    private readonly bool[] _said;
    private readonly List<int> _owesTak = new();
    private readonly List<HandResult> _results = new();
    private readonly bool[] _takBlocked;
    private readonly bool[][] _lacks;
    private int _turns;
    private int _reshuffles;

    /// <param name="dealer">The first chair to deal. <c>null</c> draws one.</param>
    public KhabisGame(KhabisRules rules, IRandomSource random, int? dealer = null)
    {
        rules.Validate();
        Rules = rules;
        _random = random;
        _hands = Enumerable.Range(0, rules.Players).Select(_ => new List<Card>()).ToArray();
        _wins = new int[rules.Players];
        _said = new bool[rules.Players];
        _takBlocked = new bool[rules.Players];
        _lacks = Enumerable.Range(0, rules.Players).Select(_ => new bool[4]).ToArray();
        Dealer = dealer ?? _random.Next(rules.Players);
        // This is checked after the draw too, so a passed-in chair outside 0..Players-1 throws
        // before any deal.
        if (Dealer < 0 || Dealer >= rules.Players) throw new KhabisRuleException($"no chair {Dealer}");
        DealHand();
    }

    /// <summary>A game at a moment the rules did not have to make — the qa suite's seam.</summary>
    public static KhabisGame Staged(KhabisRules rules, IRandomSource random,
        IReadOnlyList<IReadOnlyList<Card>> hands, Card up, IReadOnlyList<Card> stock, int dealer = 0)
    {
        // The constructor deals a normal hand first, which draws on the random source. The staged
        // cards then replace that deal entirely.
        var game = new KhabisGame(rules, random, dealer);
        if (hands.Count != rules.Players) throw new KhabisRuleException($"{hands.Count} hands at a table of {rules.Players}");
        var dealt = hands.SelectMany(hand => hand).Append(up).Concat(stock).ToList();
        // Cards are compared by equality across hands, the up card and the stock together, so the
        // same card in any two places is rejected.
        if (dealt.Count != dealt.Distinct().Count()) throw new KhabisRuleException("a card twice");
        for (var seat = 0; seat < rules.Players; seat++)
        {
            game._hands[seat].Clear();
            game._hands[seat].AddRange(hands[seat]);
        }
        game._stock.Clear();
        game._stock.AddRange(stock);
        game._pile.Clear();
        game._pile.Add(up);
        game._returned.Clear();
        // A staged up card starts with nothing owed and stands for its own suit.
        game.Top = new PileTop(up, up.Suit, 0);
        return game;
    }

    public KhabisRules Rules { get; }
    /// <summary>
    /// While a hand is being played it counts as one more than the finished results. For example, 2
    /// results with the hand still on gives hand 3; once that hand is over, it stays 3 until the
    /// next deal.
    /// </summary>
    public int HandNumber => _results.Count + (HandOver ? 0 : 1);

    /// <summary>The chair dealing the hand in play.</summary>
    public int Dealer { get; private set; }

    /// <summary>The chair to play, or to say pass.</summary>
    public int Turn { get; private set; }

    /// <summary>The top card of the pile, with the suit it stands for.</summary>
    public PileTop Top { get; private set; }

    /// <summary>The card drawn this turn, that may yet be played.</summary>
    public Card? Drawn { get; private set; }

    /// <summary>+1 clockwise, -1 when a ten has turned play round.</summary>
    public int Direction { get; private set; } = 1;

    /// <summary>True once the hand in play has been won.</summary>
    public bool HandOver { get; private set; }

    /// <summary>The game's winner, once a seat has won enough hands.</summary>
    public int? Winner { get; private set; }

    public IReadOnlyList<Card> Hand(int seat) => _hands[seat];

    /// <summary>The pile, bottom card first.</summary>
    public IReadOnlyList<Card> Pile => _pile;

    /// <summary>The khabises put back, in the order they were put back.</summary>
    public IReadOnlyList<Card> Returned => _returned;

    public int Stock => _stock.Count;
    public int Wins(int seat) => _wins[seat];

    /// <summary>The tak calls still due, oldest first — a game can owe more than one.</summary>
    public IReadOnlyList<int> OwesTak => _owesTak;

    /// <summary>Hands played so far, in order.</summary>
    public IReadOnlyList<HandResult> Results => _results;

    /// <summary>What a seat is entitled to see: its own hand, the pile, and counts.</summary>
    public SeatView ViewFor(int seat) => new(
        Seat: seat, Rules: Rules, Hand: _hands[seat].ToArray(), Top: Top,
        Drawn: seat == Turn ? Drawn : null,
        Pile: _pile.ToArray(), HandCounts: _hands.Select(h => h.Count).ToArray(),
        Stock: _stock.Count, Dealer: Dealer, Turn: Turn, Direction: Direction,
        Wins: _wins.ToArray(), SaidTak: _said[seat], OwesTak: _owesTak.ToArray(),
        Lacks: _lacks.Select(suits => suits.ToArray()).ToArray(),
        HandOver: HandOver, TakBlocked: _takBlocked[seat]);

    /// <summary>Every move a seat can make right now (none, unless it is that seat's turn).</summary>
    public IReadOnlyList<Move> Legal(int seat) =>
        HandOver || seat != Turn ? Array.Empty<Move>() : Plays.Moves(_hands[seat], Top, Drawn, Rules);

    /// <summary>Makes a move. Only out of <see cref="Legal"/>. Returns what it meant.</summary>
    public Moved Play(int seat, Move move)
    {
        if (Winner is not null) throw new KhabisRuleException("the game is over");
        if (HandOver) throw new KhabisRuleException("the hand is over");
        if (seat != Turn) throw new KhabisRuleException($"it is chair {Turn}'s turn, not {seat}'s");
        var result = Apply(seat, move);
        // Any move that hands the turn to a seat still owing the call fines that seat here, as its
        // turn begins. A move that keeps the turn, such as an eight or a draw with a play left,
        // fines no one.
        if (!HandOver && Turn != seat && _owesTak.Contains(Turn)) result = result with { Fined = Fine(Turn) };
        // A seat blocked by a false press stays blocked only until its own next turn comes round.
        // This clears it as the turn arrives.
        if (Turn != seat) _takBlocked[Turn] = false; // only before your own next turn
        return result;
    }

    private Moved Apply(int seat, Move move)
    {
        var hand = _hands[seat];
        // Every move is checked again against the legal list, so a stale or made-up move throws
        // before any state changes.
        if (!Plays.Moves(hand, Top, Drawn, Rules).Contains(move))
            throw new KhabisRuleException($"{move} is not a move on {Top.Card}");
        // Passes and draws count as turns too, not just cards played.
        _turns++;

        switch (move.Kind)
        {
            case MoveKind.Pass:
                Drawn = null;
                Turn = Rules.Next(seat, Direction);
                return new Moved(seat, move, Array.Empty<Card>(), Passed: true, Reshuffled: false);

            // A draw with sevens owed takes the whole debt in one move and clears it. The turn
            // passes only if SevenDrawEndsTurn.
            case MoveKind.Draw when Top.Owed > 0: // the sevens are paid off
            {
                var taken = DrawCards(seat, Top.Owed, out var reshuffled);
                Top = Top with { Owed = 0 };
                Array.Clear(_lacks[seat]);
                if (Rules.SevenDrawEndsTurn) Turn = Rules.Next(seat, Direction);
                return new Moved(seat, move, taken, false, reshuffled);
            }

            case MoveKind.Draw:
            {
                // Drawing here records that the seat had nothing in the suit on top. Playing a
                // card of that suit, or any forced pickup, clears the mark.
                if (Rules.DrawOnlyWhenStuck) _lacks[seat][(int)Top.Suit] = true;
                var taken = DrawCards(seat, 1, out var reshuffled);
                Drawn = taken.Count > 0 ? taken[0] : null;
                // Nothing drawn, or nothing to play with it, ends the turn.
                var nothing = Drawn is null || Plays.Moves(hand, Top, Drawn, Rules).All(m => m.Kind == MoveKind.Pass);
                if (nothing) { Drawn = null; Turn = Rules.Next(seat, Direction); }
                return new Moved(seat, move, taken, nothing, reshuffled);
            }

            default: // playing a card
            {
                var card = move.Card!.Value;
                hand.Remove(card);
                _pile.Add(card);
                Drawn = null;
                _lacks[seat][(int)card.Suit] = false;
                // The owed draw count carries over, so sevens played on sevens add up. A named
                // suit stands in for the card's suit.
                Top = new PileTop(card, move.Names ?? card.Suit, Top.Owed);

                // Going out ends the hand at once. The call check and the card's own effect never
                // apply to the last card.
                if (hand.Count == 0) return new Moved(seat, move, Array.Empty<Card>(), false, false, HandOver: EndHand(seat));

                var forgotTak = false;
                if (hand.Count == 1 && Rules.TakPenalty > 0 && !_said[seat])
                {
                    _owesTak.Add(seat);
                    forgotTak = true;
                }

                int? skipped = null;
                var reversed = false;
                var playedAgain = false;
                switch (card.Rank)
                {
                    case Rank.Seven when Rules.SevenDraws > 0:
                        // For example, with SevenDraws of 2, two sevens in a row leave 4 owed for
                        // the next seat.
                        Top = Top with { Owed = Top.Owed + Rules.SevenDraws };
                        Turn = Rules.Next(seat, Direction);
                        break;
                    case Rank.Eight when Rules.EightPlaysAgain:
                        playedAgain = true;
                        break;
                    case Rank.Ten when Rules.TenReverses:
                        Direction = -Direction;
                        reversed = true;
                        Turn = Rules.Next(seat, Direction);
                        break;
                    case Rank.Ace when Rules.AceSkips:
                        skipped = Rules.Next(seat, Direction);
                        // The ace passes over exactly one chair, the next in the current
                        // direction.
                        Turn = Rules.Next(skipped.Value, Direction);
                        break;
                    default:
                        Turn = Rules.Next(seat, Direction);
                        break;
                }
                return new Moved(seat, move, Array.Empty<Card>(), false, false,
                    Skipped: skipped, Reversed: reversed, Again: playedAgain, OwesTak: forgotTak);
            }
        }
    }

    /// <summary>The tak call — accepted any time, and it covers an owed fine.</summary>
    public bool SayTak(int seat)
    {
        if (HandOver || Rules.TakPenalty == 0) return false;
        // Saying the call late clears an owed fine before anyone claims it.
        if (_owesTak.Remove(seat)) return true;
        // A fresh call counts only while holding exactly two cards, that is, before playing down
        // to one. A repeat call is refused.
        if (_hands[seat].Count != 2 || _said[seat]) return false;
        _said[seat] = true;
        return true;
    }

    /// <summary>Say it if you are owed it; otherwise the table's rebuke, if there is one.</summary>
    public TakPress PressTak(int seat)
    {
        if (HandOver || Rules.TakPenalty == 0 || _takBlocked[seat]) return TakPress.Nothing;
        if (SayTak(seat)) return TakPress.Said;
        // The rebuke falls only on a seat that has not already called. A seat that has called, or
        // a zero FalseTakDraws, makes the press do nothing.
        if (_said[seat] || Rules.FalseTakDraws == 0) return TakPress.Nothing;
        var taken = DrawCards(seat, Rules.FalseTakDraws, out var reshuffled);
        Array.Clear(_lacks[seat]);
        // One false press per turn cycle. Further presses return Nothing until this seat's next
        // turn.
        _takBlocked[seat] = true;
        return new TakPress(Saying: false, Drawn: taken, Reshuffled: reshuffled);
    }

    public bool TakBlocked(int seat) => _takBlocked[seat];

    /// <summary>What missing the call costs, if it is owed and the hand is still on.</summary>
    public TakMissed MissTak(int seat) => !HandOver && _owesTak.Contains(seat) ? Fine(seat) : null;

    /// <summary>Deals the next hand: the winner leads, or the deal passes clockwise.</summary>
    public void NextHand()
    {
        if (!HandOver) throw new KhabisRuleException("the hand is still being played");
        if (Winner is not null) throw new KhabisRuleException("the game is over");
        // With WinnerStarts, the dealer becomes the chair one step back from the winner. DealHand
        // gives the lead to the chair after the dealer, so the winner leads: at four chairs,
        // winner 2 makes chair 1 the dealer and chair 2 leads.
        Dealer = Rules.WinnerStarts ? Rules.Next(_results[^1].Winner, -1) : Rules.Next(Dealer, +1);
        DealHand();
    }

    /// <summary>Pays the fine for missing the call, whenever it comes to light.</summary>
    private TakMissed Fine(int seat)
    {
        _owesTak.Remove(seat);
        var drawn = DrawCards(seat, Rules.TakPenalty, out var reshuffled);
        Array.Clear(_lacks[seat]);
        return new TakMissed(seat, drawn, reshuffled);
    }

    private void DealHand()
    {
        foreach (var hand in _hands) hand.Clear();
        foreach (var suits in _lacks) Array.Clear(suits);
        Array.Clear(_said);
        Array.Clear(_takBlocked);
        _owesTak.Clear();
        _pile.Clear();
        _returned.Clear();
        _turns = 0;
        _reshuffles = 0;
        Drawn = null;
        Direction = +1;
        HandOver = false;
        _stock.Clear();
        _stock.AddRange(Deck.Shuffled(_random));

        var seat = Rules.Next(Dealer, +1);
        for (var i = 0; i < Rules.Players; i++)
        {
            for (var dealt = 0; dealt < Rules.HandSize; dealt++) _hands[seat].Add(TakeFromStock());
            seat = Rules.Next(seat, +1);
        }
        var up = TakeFromStock();
        // With PlainUpCard, a khabis cannot start the pile. It is logged in Returned and slipped
        // back into the stock, then the next card is turned.
        while (Rules.PlainUpCard && Rules.IsKhabis(up.Rank)) // put back and dealt again
        {
            _returned.Add(up);
            // Using Count + 1 lets the card land at the very bottom of the stock as well as
            // anywhere above.
            _stock.Insert(_random.Next(_stock.Count + 1), up);
            up = TakeFromStock();
        }
        _pile.Add(up);
        Top = new PileTop(up, up.Suit, 0);
        Turn = Rules.Next(Dealer, +1);
    }

    private Card TakeFromStock()
    {
        var card = _stock[0];
        _stock.RemoveAt(0);
        return card;
    }

    /// <summary>Draws cards. Reshuffles the pile whenever the stock is out.</summary>
    private List<Card> DrawCards(int seat, int count, out bool reshuffled)
    {
        reshuffled = false;
        var drawn = new List<Card>();
        for (var i = 0; i < count; i++)
        {
            if (_stock.Count == 0)
            {
                // If the pile holds only its top card there is nothing to reshuffle. The draw
                // stops short, so a seat can get fewer cards than asked for, even none.
                if (_pile.Count <= 1) break; // a completely held table — keep what there is
                Reshuffle();
                reshuffled = true;
            }
            drawn.Add(TakeFromStock());
        }
        _hands[seat].AddRange(drawn);
        // A hand that grows past two cards loses its earlier call, so the call must be said again
        // on the way back down.
        if (_hands[seat].Count > 2) _said[seat] = false;
        return drawn;
    }

    /// <summary>The pile but its top card is shuffled into the stock; the top card stays as the pile.</summary>
    private void Reshuffle()
    {
        var top = _pile[^1];
        // Every card but the top goes back into the stock, so the suit in play and any owed draws
        // are unchanged.
        _stock.AddRange(_pile.Take(_pile.Count - 1));
        Deck.Shuffle(_stock, _random);
        _pile.Clear();
        _pile.Add(top);
        _reshuffles++;
    }

    private HandResult EndHand(int winner)
    {
        var result = new HandResult(
            HandNumber, Dealer, winner,
            _hands.Select(h => h.Count).ToArray(), _turns, _reshuffles);
        HandOver = true;
        Drawn = null;
        // Debts for the call end with the hand, so MissTak and the turn check find nothing to
        // fine.
        _owesTak.Clear(); // the hand is over; nobody owes anything any more
        _wins[winner]++;
        _results.Add(result);
        // Once Winner is set, Play and NextHand both refuse, so the match is closed.
        if (_wins[winner] >= Rules.HandsToWin) Winner = winner;
        return result;
    }
}

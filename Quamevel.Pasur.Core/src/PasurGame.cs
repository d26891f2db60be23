using Quamevel.Cards;

namespace Quamevel.Pasur.Core;

/// <summary>
/// A game of Pasur. Each round the deck is shuffled, hands are dealt and a floor is laid, with
/// jacks put back into the pack. When every hand is empty, the next hands are dealt until the
/// pack is spent. Then the cards left on the floor go to the last taker, and the round is scored.
/// The game is won when one side alone reaches the target.
/// </summary>
public sealed class PasurGame
{
    private readonly IRandomSource _random;

    /// <summary>The rules this game is played by.</summary>
    public PasurRules Rules { get; }

    /// <summary>Who deals the current round; passes to the next seat each round.</summary>
    public int Dealer { get; private set; }

    /// <summary>Who dealt the first round.</summary>
    public int FirstDealer { get; }

    /// <summary>Who opens the whole game: the seat after the first dealer.</summary>
    public int Opener => Rules.Next(FirstDealer);

    /// <summary>Who is to play.</summary>
    public int Turn { get; private set; }

    /// <summary>Which of this round's deals is out, from 1.</summary>
    public int DealNumber { get; private set; }

    /// <summary>True once the pack is empty, so the hands out are the round's last.</summary>
    public bool LastDeal => _stock.Count == 0;

    /// <summary>The round in progress, from 1.</summary>
    public int RoundNumber => _rounds.Count + (RoundOver ? 0 : 1);

    /// <summary>True once the round's cards have been counted and before the next deal.</summary>
    public bool RoundOver { get; private set; }

    /// <summary>The seat that has won the game, or null while it is undecided.</summary>
    public int? Winner { get; private set; }

    /// <summary>The face-up ground, in the order the cards met it (the newest last).</summary>
    public IReadOnlyList<Card> Floor => _floor;

    /// <summary>The cards laid on the floor at the start of the round, in the order they were laid.</summary>
    public IReadOnlyList<Card> OpeningFloor => _openingFloor;

    /// <summary>The jacks met while laying the floor, put back into the pack.</summary>
    public IReadOnlyList<Card> Returned => _returned;

    /// <summary>
    /// The floor keeps arrival order, so lays go on the end and takes remove from anywhere.
    /// </summary>
    private readonly List<Card> _floor = new();
    private readonly List<Card>[] _hands;
    private readonly List<Card>[] _taken;
    private readonly int[] _surs;
    private readonly int[] _score;
    private readonly List<Card> _stock = new();
    private readonly List<Card> _returned = new();
    private readonly List<RoundResult> _rounds = new();
    private readonly List<Card> _openingFloor = new();

    /// <summary>Starts a game with the given dealer, or a random one when none is given, and
    /// deals the first round.</summary>
    /// <exception cref="PasurRuleException">The rules are wrong, or no seat at that table.</exception>
    public PasurGame(PasurRules rules, IRandomSource random, int? dealer = null)
    {
        rules.Validate();
        Rules = rules;
        _random = random;
        // Hands are kept per seat, but taken packets and surs per side, since partners share one
        // packet.
        _hands = Enumerable.Range(0, rules.Players).Select(_ => new List<Card>()).ToArray();
        _taken = Enumerable.Range(0, rules.Sides).Select(_ => new List<Card>()).ToArray();
        _surs = new int[rules.Sides];
        _score = new int[rules.Sides];
        // A given dealer is checked after the default is chosen, so a random one always passes the
        // range check.
        Dealer = dealer ?? random.Next(rules.Players);
        if (Dealer < 0 || Dealer >= rules.Players)
            throw new PasurRuleException($"no chair {Dealer}");
        FirstDealer = Dealer;
        // The first round is dealt here, so a new game is already playable with Turn set.
        DealRound();
    }

    /// <summary>The cards a seat holds.</summary>
    public IReadOnlyList<Card> Hand(int seat) => _hands[seat];

    /// <summary>The pack not yet dealt out, the next card off the top its first.</summary>
    public IReadOnlyList<Card> Pack => _stock;

    /// <summary>The packet a side has brought in, in the order the cards joined it.</summary>
    public IReadOnlyList<Card> Taken(int side) => _taken[side];

    /// <summary>How many times a side cleared the ground this round.</summary>
    public int Surs(int side) => _surs[side];

    /// <summary>The total a side has made over the rounds counted.</summary>
    public int Score(int side) => _score[side];

    /// <summary>How many cards are still in the pack.</summary>
    public int Stock => _stock.Count;

    /// <summary>The seat that last took in a packet that round, or null while no one has.</summary>
    public int? LastTaker { get; private set; }

    /// <summary>The rounds that have been counted, in the order they were counted.</summary>
    public IReadOnlyList<RoundResult> Rounds => _rounds;

    /// <summary>The moves a seat may make now; none unless it is its turn and the round is on.</summary>
    public IReadOnlyList<Move> Legal(int seat) =>
        !RoundOver && seat == Turn ? Takes.Moves(_hands[seat], _floor, Rules) : Array.Empty<Move>();

    /// <summary>Everything a seat may know at this moment.</summary>
    public SeatView ViewFor(int seat) => new(
        seat,
        Rules,
        _hands[seat].ToArray(),
        _floor.ToArray(),
        _hands.Select(hand => hand.Count).ToArray(),
        _taken.Select(pile => pile.ToArray()).ToArray(),
        _surs.ToArray(),
        _score.ToArray(),
        _stock.Count,
        Dealer,
        Turn,
        DealNumber,
        LastDeal,
        RoundOver);

    /// <summary>Plays a move, dealing again when the hands are empty, or ending the round when
    /// the pack is spent too, and refusing anything that is not the player's to make.</summary>
    /// <exception cref="PasurRuleException">The game or round is over, not their turn, not
    /// their card, or not a move on this floor.</exception>
    public Played Play(int seat, Move move)
    {
        if (Winner is not null)
            throw new PasurRuleException("the game is over");
        if (RoundOver)
            throw new PasurRuleException("the round is over");
        if (seat != Turn)
            throw new PasurRuleException($"it is chair {Turn}'s turn, not {seat}'s");
        var hand = _hands[seat];
        // Checked apart from the move list so a card not held gets its own message.
        if (!hand.Contains(move.Card))
            throw new PasurRuleException($"{move.Card} is not in that hand");
        if (!Takes.Moves(hand, _floor, Rules).Contains(move))
            throw new PasurRuleException($"{move} is not a move on this floor");

        // Decided before the floor changes.
        var makesSur = Takes.MakesSur(move, _floor, Rules, LastDeal);
        hand.Remove(move.Card);
        if (move.Lays)
        {
            // A lay never takes, so it leaves LastTaker and the surs as they were.
            _floor.Add(move.Card);
        }
        else
        {
            var side = Rules.SideOf(seat);
            foreach (var card in move.Taken)
                _floor.Remove(card);
            // The taken floor cards join the packet before the playing card, so Taken keeps the
            // order the cards came in.
            _taken[side].AddRange(move.Taken);
            _taken[side].Add(move.Card);
            if (makesSur)
                ++_surs[side];
            // Only a take moves LastTaker; it decides who gets the leftover floor at the round's
            // end.
            LastTaker = seat;
        }

        Turn = Rules.Next(seat);
        // Play goes on while any hand holds a card, even if the next seat's hand is empty.
        if (_hands.Any(h => h.Count > 0))
            return new Played(seat, move, makesSur, false, null);
        if (_stock.Count > 0)
        {
            // A fresh deal resets Turn to the seat after the dealer, overriding the turn just set.
            DealHands();
            return new Played(seat, move, makesSur, true, null);
        }

        // Both hands and pack are empty, so this was the last card of the round.
        return new Played(seat, move, makesSur, false, EndRound());
    }

    /// <summary>Starts a new round, with the next seat dealing.</summary>
    /// <exception cref="PasurRuleException">The round is still on, or the game is over.</exception>
    public void NextRound()
    {
        if (!RoundOver)
            throw new PasurRuleException("the round is still being played");
        if (Winner is not null)
            throw new PasurRuleException("the game is over");
        // The deal passes one seat on each round, counted from the current dealer.
        Dealer = Rules.Next(Dealer);
        DealRound();
    }

    /// <summary>Clears the round, shuffles, deals the hands and lays the floor, putting any jack
    /// met on it back into the pack.</summary>
    private void DealRound()
    {
        foreach (var hand in _hands)
            hand.Clear();
        foreach (var pile in _taken)
            pile.Clear();
        Array.Clear(_surs);
        _floor.Clear();
        _returned.Clear();
        _openingFloor.Clear();
        LastTaker = null;
        RoundOver = false;
        // DealHands raises this to 1 before dealing, so deals count from 1 each round.
        DealNumber = 0;
        _stock.Clear();
        _stock.AddRange(Deck.Shuffled(_random));
        // Hands are dealt before the floor is laid, so the floor comes from what is left of the
        // pack.
        DealHands();

        // The hands set, the floor gets as many cards as a hand; jacks go back into the pack.
        while (_floor.Count < Rules.HandSize)
        {
            var card = Draw();
            if (card.Rank == Rank.Jack)
            {
                _returned.Add(card);
                // The jack goes to a random place in the remaining pack; Count + 1 allows the very
                // bottom too.
                _stock.Insert(_random.Next(_stock.Count + 1), card);
            }
            else
            {
                _floor.Add(card);
            }
        }

        // Copied only after the jacks are sorted out, so the opening floor never holds a jack.
        _openingFloor.AddRange(_floor);
    }

    /// <summary>Deals a hand to each seat, starting at the seat after the dealer, who then plays.</summary>
    private void DealHands()
    {
        ++DealNumber;
        var seat = Rules.Next(Dealer);
        for (var index = 0; index < Rules.Players; ++index)
        {
            for (var card = 0; card < Rules.HandSize; ++card)
                _hands[seat].Add(Draw());
            seat = Rules.Next(seat);
        }

        // The dealer never leads; the seat after them plays first on every deal.
        Turn = Rules.Next(Dealer);
    }

    /// <summary>Takes the next card from the pack, from the top of it.</summary>
    private Card Draw()
    {
        // Index 0 is the top of the pack, matching the order Pack shows.
        var card = _stock[0];
        _stock.RemoveAt(0);
        return card;
    }

    /// <summary>Hands what is left on the floor to the last taker (or the dealer's side when no
    /// one took), scores the round, and declares the game when one score alone is at or above
    /// the target.</summary>
    private RoundResult EndRound()
    {
        var leftover = _floor.ToArray();
        // With no take all round, the floor goes to the dealer's side.
        var winner = LastTaker ?? Dealer;
        _taken[Rules.SideOf(winner)].AddRange(leftover);
        _floor.Clear();
        var sides = Enumerable.Range(0, Rules.Sides)
            .Select(side => SideTally.Of(side, _taken[side], _surs[side], Rules))
            .ToArray();
        // Scores add up over rounds; every side is counted, even one with no points.
        foreach (var side in sides)
            _score[side.Side] += side.Points;
        var result = new RoundResult(_rounds.Count + 1, Dealer, sides, LastTaker, leftover);
        _rounds.Add(result);
        RoundOver = true;
        var best = _score.Max();
        // A tie at the top, even above the target, names no winner, and play carries on to another
        // round.
        if (best >= Rules.Target && _score.Count(score => score == best) == 1)
            Winner = Array.IndexOf(_score, best);
        return result;
    }
}

using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Xunit;

namespace Quamevel.Tests;

/// <summary>The Hokm rules and the bots that play them.</summary>
public class HokmGameTests
{
    [Fact]
    public void BotsStepAWholeGameFromTheDrawToAWinner()
    {
        var game = new HokmGame(HokmRules.Standard, new SeededRandom(7));
        var table = new AutoTable(game, Brains.Road());
        table.PlayOut();

        Assert.NotNull(game.Drawn);
        Assert.Equal(game.Drawn!.Value.Hakem, game.Hands[0].Hakem);
        Assert.NotNull(game.Winner);
        Assert.True(game.Score(game.Winner!.Value) >= HokmRules.Standard.HandsToWinGame);
        Assert.Equal(game.Hands.Count, game.Rounds.Count);
        Assert.Null(table.Waiting);
    }

    // The solo table (SoloTable) waits for the cut its rules ask: each hand stands still until
    // the pack is cut, then the bots play on to a winner.
    [Fact]
    public void ATableThatWaitsForTheCutHoldsEachHandUntilThePackIsCut()
    {
        var game = new HokmGame(HokmRules.Standard, new SeededRandom(11));
        var table = new AutoTable(game, Brains.Table()) { WaitsForTheCut = game.Rules.TahBor };
        int cuts = 0;
        for (table.PlayOut(); table.CutDue; table.PlayOut())
        {
            Assert.False(table.Step());
            game.Cut(Cutting.ByTheTable((ulong)cuts++));
        }

        Assert.NotNull(game.Winner);
        Assert.Equal(game.Hands.Count, cuts);
    }

    [Theory]
    [InlineData("Road")]
    [InlineData("StandIn")]
    [InlineData("Table")]
    public void EachBrainBidsAndPlaysOnlyWhatTheRulesAllow(string which)
    {
        // Star is Table's brain and Judge is StandIn's sampler with fewer samples: no path of their own.
        IPlayerBrain brain = which switch
        {
            "Road" => Brains.Road(),
            "StandIn" => Brains.StandIn(),
            _ => Brains.Table(),
        };
        // Naras is on, so the calls played without a trump are offered too; the game refuses any
        // card that does not follow, so a hand played out is a hand of legal moves.
        var rules = HokmRules.Standard with { Naras = true, HandsToWinGame = 1 };
        var game = new HokmGame(rules, new SeededRandom(11));
        new AutoTable(game, brain).PlayOut();

        Assert.NotNull(game.Winner);
        Assert.Equal(DealPhase.Finished, game.Deal.Phase);
    }

    [Fact]
    public void CoachGivesAdviceOnAPlayedHand()
    {
        static IEnumerable<Card> Cards(string text) => text.Split(' ').Select(Card.Parse);
        var rules = HokmRules.Standard;
        // East leads a club and North's ace has the trick; South, void in clubs, trumps it anyway
        // with the ace of hokm, a sure trick of its own thrown away.
        var deal = new Deal(rules, Seat.East, Stacked(rules, Seat.East, new()
        {
            [Seat.South] = Cards("AH 2H AS KS 5S 6S AD KD 4D 5D 7D 8D 9D"),
            [Seat.East] = Cards("2C 3C 4C 5C 6C 7C 2D 3D 6D 10D JD QD 2S"),
            [Seat.North] = Cards("AC KC QC JC 3S 4S 7S 8S 9S 10S JS QS 3H"),
            [Seat.West] = Cards("8C 9C 10C 4H 5H 6H 7H 8H 9H 10H JH QH KH"),
        }));
        deal.NameTrump(Seat.East, Suit.Hearts);
        foreach (var (seat, card) in new[] { (Seat.East, "2C"), (Seat.North, "AC"), (Seat.West, "8C"), (Seat.South, "AH") })
            deal.Play(seat, Card.Parse(card));

        var advice = Coach.Review(deal.ViewFor(Seat.South), Brains.Judge());

        Assert.Equal((AdviceKind.TrumpedPartner, Card.Parse("AH")), (advice.Kind, advice.Mine));
    }

    /// <summary>A deck that deals each seat the cards given for it, in the order the batches go round from the hakem.</summary>
    static Card[] Stacked(HokmRules rules, Seat hakem, Dictionary<Seat, IEnumerable<Card>> hands)
    {
        var left = Seats.All.ToDictionary(seat => seat, seat => new Queue<Card>(hands[seat]));
        var deck = new List<Card>();
        foreach (var batch in rules.DealBatches)
            foreach (var seat in Seats.Around(hakem, rules.Direction))
                for (var i = 0; i < batch; i++) deck.Add(left[seat].Dequeue());
        return deck.ToArray();
    }

    static IEnumerable<Card> All(Suit suit) => Thirteen.Ranks.Select(rank => new Card(suit, rank));

    static readonly Dictionary<Seat, IEnumerable<Card>> OneSuitEach = new()
    {
        [Seat.South] = All(Suit.Spades), [Seat.East] = All(Suit.Clubs), [Seat.North] = All(Suit.Hearts), [Seat.West] = All(Suit.Diamonds),
    };

    [Fact]
    public void ACardThatDoesNotFollowSuitIsRefused()
    {
        var rules = HokmRules.Standard;
        var pack = Deck.Ordered();
        // South holds low clubs and low diamonds, East the high ones; North hearts, West spades.
        var deal = new Deal(rules, Seat.East, Stacked(rules, Seat.East, new()
        {
            [Seat.South] = pack[0..7].Concat(pack[13..19]),
            [Seat.East] = pack[7..13].Concat(pack[19..26]),
            [Seat.North] = All(Suit.Hearts),
            [Seat.West] = All(Suit.Spades),
        }));
        deal.NameTrump(Seat.East, Suit.Hearts);
        var lead = deal.HandOf(Seat.East)[0];
        Assert.Equal(Suit.Clubs, lead.Suit);
        deal.Play(Seat.East, lead);

        // North cannot follow clubs, so its whole hand may go; West may not play out of turn.
        Assert.Equal(deal.HandOf(Seat.North), deal.LegalMoves(Seat.North));
        Assert.Throws<HokmRuleException>(() => deal.Play(Seat.West, deal.HandOf(Seat.West)[0]));
        deal.Play(Seat.North, deal.HandOf(Seat.North)[0]);
        deal.Play(Seat.West, deal.HandOf(Seat.West)[0]);

        var diamond = deal.HandOf(Seat.South).First(card => card.Suit == Suit.Diamonds);
        var error = Assert.Throws<HokmRuleException>(() => deal.Play(Seat.South, diamond));
        Assert.Contains("has to follow", error.Message);
        Assert.All(deal.LegalMoves(Seat.South), card => Assert.Equal(Suit.Clubs, card.Suit));
        // The trick goes to North's trump.
        deal.Play(Seat.South, deal.LegalMoves(Seat.South)[0]);
        Assert.Equal(Seat.North, deal.Turn);
    }

    [Theory]
    // South is hakem and sweeps with the trump: a kot.
    [InlineData(Seat.South, true, false, 2)]
    // East is hakem and South's side sweeps it: a shah kot.
    [InlineData(Seat.East, true, true, 3)]
    public void ATrumpCallSweptIsScoredAsAKot(Seat hakem, bool kot, bool shahKot, int hands)
    {
        var rules = HokmRules.Standard;
        var deal = new Deal(rules, hakem, Stacked(rules, hakem, OneSuitEach));
        deal.NameTrump(hakem, Suit.Spades);
        while (deal.Phase == DealPhase.Playing) deal.Play(deal.Turn, deal.LegalMoves(deal.Turn)[0]);

        var result = deal.Result!.Value;
        Assert.Equal(Team.NorthSouth, result.Winner);
        Assert.Equal(7, result.WinnerTricks);
        Assert.Equal(0, result.LoserTricks);
        Assert.Equal(kot, result.Kot);
        Assert.Equal(shahKot, result.ShahKot);
        Assert.Equal(hands, result.Hands);
    }

    [Theory]
    // Hokm: the ace is highest; naras turns the order over; tak-naras turns it but keeps the ace on top.
    [InlineData(Call.Hokm, "AH")]
    [InlineData(Call.Naras, "2H")]
    [InlineData(Call.TakNaras, "AH")]
    [InlineData(Call.Saras, "AH")]
    public void TheCallDecidesWhichCardTakesTheTrick(Call call, string winner)
    {
        Card.TryParse("5H", out var five);
        Card.TryParse("AH", out var ace);
        Card.TryParse("2H", out var two);
        Card.TryParse("KS", out var off);
        var plays = new[] { new CardPlay(Seat.South, five), new CardPlay(Seat.East, ace), new CardPlay(Seat.North, two), new CardPlay(Seat.West, off) };
        Card.TryParse(winner, out var expected);
        Assert.Equal(expected, TrickRules.Best(plays, null, call).Card);
    }

    [Fact]
    public void ANarasCallIsPlayedWithoutATrumpAndNeverScoresAKot()
    {
        var rules = HokmRules.Standard with { Naras = true };
        var deal = new Deal(rules, Seat.South, Stacked(rules, Seat.South, OneSuitEach));
        Assert.Throws<HokmRuleException>(() => deal.NameCall(Seat.East, Call.Naras));
        Assert.Throws<HokmRuleException>(() => deal.NameCall(Seat.South, Call.Hokm));
        deal.NameCall(Seat.South, Call.Naras);
        Assert.Null(deal.Trump);
        while (deal.Phase == DealPhase.Playing) deal.Play(deal.Turn, deal.LegalMoves(deal.Turn)[0]);
        // South leads spades nobody can follow, so it takes every trick, yet naras scores one hand.
        Assert.False(deal.Result!.Value.Kot);
        Assert.Equal(1, deal.Result.Value.Hands);
    }

    [Fact]
    public void RunsAreOpenedFromTheTopOnlyTwoInTrumpOrExactlyThreeOutside()
    {
        Card C(string text) { Card.TryParse(text, out var card); return card; }
        var hand = new[] { C("AS"), C("KS"), C("AH"), C("KH"), C("QH"), C("AD"), C("KD"), C("QD"), C("JD"), C("QC") };

        var open = Runs.Open(hand, Suit.Spades, []);

        // Spades is trump: two from the top. Hearts: exactly three. Diamonds run four, too long
        // outside the trump. Clubs: no ace or king, so no run from the top.
        Assert.Equal(2, open.Count);
        Assert.Contains(open, run => run.SequenceEqual(new[] { C("AS"), C("KS") }));
        Assert.Contains(open, run => run.SequenceEqual(new[] { C("AH"), C("KH"), C("QH") }));
        Assert.False(Runs.Allowed(hand, Suit.Spades, [], new[] { C("AD"), C("KD"), C("QD") }));
        // Once the ace of clubs and the king are gone, the queen is on top.
        Assert.True(Runs.Allowed(hand.Append(C("JC")).Append(C("10C")).ToArray(), Suit.Spades, [C("AC"), C("KC")], new[] { C("QC"), C("JC"), C("10C") }));
    }

    [Fact]
    public void TheSamplerWeighsASweepUnderSarasAsOneHand()
    {
        // South, the hakem, leads one of its last two aces at six tricks to none: the seventh
        // sweeps a saras hand, which scores one hand and never a kot.
        Card[] aces = [Card.Parse("AS"), Card.Parse("AH")];
        var view = new SeatView(Seat.South, Seat.South, null, DealPhase.Playing, Seat.South, aces, [], Seat.South,
            6, 0, [], aces, [2, 2, 2, 2], HokmRules.Standard.Direction, 7, Call: Call.Saras);

        Assert.All(Brains.Judge().Weigh(view), score => Assert.Equal(1.07, score, 6));
    }
}

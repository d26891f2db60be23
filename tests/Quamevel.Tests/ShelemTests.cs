/*
 * Exercises a four-seat Shelem game at four levels: whole games driven straight through
 * ShelemGame, bots choosing every bid, lay and card, a ShelemHost running a full game over
 * loopback sockets to bot chairs, and a host talking to in-memory chairs through HeldCord. Each
 * host test builds an IShelemCord that the host hears and tells through, and wires per-chair
 * callbacks or answer loops to ShelemBotPlayer mirrors. It then awaits host.Play under a timeout
 * and checks that the mirrors agree with the host's game. The remaining tests stage a known deal
 * from Deck.Ordered to pin single rules: refused bids, following suit, early cards, scoring and
 * runs.
 */
using System.Net;
using System.Threading.Channels;
using Quamevel.Cards;
using Quamevel.Hokm.Transport;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;
using Xunit;
using Lines = Quamevel.Hokm.Net.Lines;

namespace Quamevel.Tests;

public class ShelemTests
{
    private static Card C(Suit suit, Rank rank) => new(suit, rank);

    // ---- job 1: a whole game by the rules

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AWholeGameIsDrawnBidLaidPlayedAndScoredToAWinner(bool jokers)
    {
        // The jokers flag picks which house rules are used, and GameTo is lowered to 200 so the
        // loop ends within a few rounds.
        var rules = ShelemRules.HouseOf(jokers) with { GameTo = 200 };
        var draw = ShelemDraw.Open(new SeededRandom(7));
        // The draw turns cards face up until a second ace shows. So exactly two aces appear, the
        // last flip is an ace, and the two ace holders sit as partners.
        Assert.Equal(2, draw.Flips.Count(flip => flip.Card.Rank == Rank.Ace));
        Assert.Equal(Rank.Ace, draw.Flips[^1].Card.Rank);
        Assert.Equal(ShelemRules.Partner(draw.SeatOf(draw.First)), draw.SeatOf(draw.Partner));

        // The game is given the seat before the draw's first seat, and it opens with the draw's
        // first seat on turn, as the next line checks.
        var game = new ShelemGame(rules, new SeededRandom(11), ShelemRules.Before(draw.SeatOf(draw.First)));
        Assert.Equal(draw.SeatOf(draw.First), game.Turn);
        var scores = new int[2];
        // The cap of 100 rounds keeps a game that never finds a winner from looping forever.
        for (var round = 0; round < 100 && game.Winner is null; round++)
        {
            // Every fresh deal gives each seat twelve cards and leaves WidowSize cards in the
            // widow.
            Assert.All(Enumerable.Range(0, 4), seat => Assert.Equal(12, game.Hand(seat).Count));
            Assert.Equal(rules.WidowSize, game.Widow.Count);
            while (game.Phase == Phase.Bidding)
            {
                // Whoever is first on turn opens at the minimum NextBid and every later seat
                // passes, so the opener always becomes declarer.
                if (game.HighBidder is null) game.Bid(game.Turn, game.NextBid);
                else game.Pass(game.Turn);
            }
            var declarer = game.Declarer!.Value;
            // Before laying, the declarer holds its twelve cards plus the widow.
            Assert.Equal(12 + rules.WidowSize, game.Hand(declarer).Count);
            // The declarer lays back its first WidowSize cards under a Hokm call, and play then
            // takes the first legal card for each turn until the round ends.
            game.Lay(declarer, game.Hand(declarer).Take(rules.WidowSize).ToArray(), Call.Hokm);
            while (game.Phase == Phase.Playing) game.Play(game.Turn, game.Legal(game.Turn)[0]);

            // Each round's result must share out all points and all twelve tricks and must name a
            // trump. Its Scores must equal the running sum of Deltas kept here.
            var result = game.Results[^1];
            Assert.Equal(rules.AllPoints, result.Points.Sum());
            Assert.Equal(12, result.Tricks.Sum());
            Assert.NotNull(result.Trump);
            for (var team = 0; team < 2; team++) scores[team] += result.Delta[team];
            Assert.Equal(scores, result.Scores);
            // NextRound is called only while nobody has won, so the loop stops as soon as Winner
            // is set.
            if (game.Winner is null) game.NextRound();
        }

        Assert.NotNull(game.Winner);
        var winner = game.Winner!.Value;
        // Teams are 0 and 1, so 1 - winner is the other team, and the winner must both reach
        // GameTo and lead it strictly.
        Assert.True(game.Score(winner) >= rules.GameTo && game.Score(winner) > game.Score(1 - winner));
    }

    // ---- job 2: bots bid, lay and play legally

    public static TheoryData<string> Brains => new() { "easy", "hard", "random" };

    /// <summary>
    /// Each brain name maps to a brain: "hard" gets a seeded random with deals: 3, and any unknown
    /// name falls through to the random brain.
    /// </summary>
    private static IShelemBrain Brain(string name, ulong seed) => name switch
    {
        "easy" => new EasyBrain(),
        "hard" => new HardBrain(new SeededRandom(seed), deals: 3),
        _ => new RandomBrain(new SeededRandom(seed)),
    };

    [Theory]
    [MemberData(nameof(Brains))]
    public void BotsBidLayAndPlayOnlyWhatTheRulesAllow(string name)
    {
        // Jokers are in play only for the hard brain's run.
        var rules = ShelemRules.HouseOf(name == "hard") with { GameTo = 200 };
        // Seeds 40 to 43 give each seat its own random stream, so the run repeats exactly.
        var brains = Enumerable.Range(0, 4).Select(seat => Brain(name, 40 + (ulong)seat)).ToArray();
        var game = new ShelemGame(rules, new SeededRandom(5), 0);
        // The 20,000-move cap keeps a stuck game from looping forever. Each step asks the brain of
        // the seat on turn for its move in the current phase.
        for (var moves = 0; moves < 20_000 && game.Winner is null; moves++)
        {
            var seat = game.Turn;
            var view = game.ViewFor(seat);
            switch (game.Phase)
            {
                case Phase.Bidding:
                    // A null bid means pass; any bid must be a legal amount no lower than NextBid.
                    if (brains[seat].Bids(view) is { } bid)
                    {
                        Assert.True(rules.IsBid(bid) && bid >= game.NextBid);
                        game.Bid(seat, bid);
                    }
                    else game.Pass(seat);
                    break;
                case Phase.Laying:
                    // A lay must be WidowSize distinct cards, all taken from the laying seat's own
                    // hand.
                    var laying = brains[seat].Lays(view);
                    Assert.Equal(rules.WidowSize, laying.Cards.Distinct().Count());
                    Assert.All(laying.Cards, card => Assert.Contains(card, game.Hand(seat)));
                    game.Lay(seat, laying.Cards, laying.Call);
                    break;
                case Phase.Playing:
                    var card = brains[seat].Plays(view);
                    // The card played must be among the legal cards the seat's own view offers.
                    Assert.Contains(card, view.Legal);
                    game.Play(seat, card);
                    break;
                // Any phase besides bidding, laying and playing is treated as between rounds, so
                // the next round is started.
                default:
                    game.NextRound();
                    break;
            }
        }
        Assert.NotNull(game.Winner);
    }

    // ---- job 3: a kept table over loopback, through real cords

    /// <summary>The cord the client's ShelemRoom hands its host: one Cord a chair, null for a chair nobody holds.</summary>
    private sealed class RoomCord(Cord?[] chairs) : IShelemCord
    {
        /// <summary>
        /// Keeps each chair's unfinished read across calls, so a line that arrives after one Hear
        /// times out is picked up by the next Hear rather than lost to a second read started on the
        /// same cord.
        /// </summary>
        private readonly Task<string?>?[] _pending = new Task<string?>?[chairs.Length];

        public async Task<ShelemSaid?> Hear(TimeSpan within)
        {
            // Listens to every chair that is not gone, reusing its pending read or starting one
            // with a five-minute limit, and races all reads against the within clock.
            var listening = new List<(int Chair, Task<string?> Said)>();
            for (var chair = 0; chair < chairs.Length; chair++)
            {
                if (Gone(chair)) continue;
                _pending[chair] ??= chairs[chair]!.Hear(TimeSpan.FromMinutes(5));
                listening.Add((chair, _pending[chair]!));
            }
            var clock = Task.Delay(within);
            var done = await Task.WhenAny(listening.Select(one => one.Said).Append(clock));
            // On timeout the pending reads stay in _pending, ready for the next call.
            if (done == clock) return null;
            var (heard, pending) = listening.First(one => one.Said == done);
            // Only the chair that answered is cleared, so its next Hear starts a fresh read. A
            // null line from that chair gives null rather than a ShelemSaid.
            _pending[heard] = null;
            var said = await pending;
            return said is null ? null : new ShelemSaid(heard, said);
        }

        public void Tell(int chair, string line)
        {
            if (Gone(chair)) return;
            chairs[chair]!.Tell(line);
        }

        public void TellAll(string line)
        {
            for (var chair = 0; chair < chairs.Length; chair++) Tell(chair, line);
        }

        /// <summary>
        /// A chair is gone when no cord sits in it or its cord has broken.
        /// </summary>
        public bool Gone(int chair) => chairs[chair] is not { } one || one.Broke is not null;

        public int Returns(int chair) => 0;
    }

    /// <summary>A bot in a chair: hears the table's lines and answers those that ask for its move, after a
    /// moment's thought, since a player's cord takes at most 20 lines a second.</summary>
    private static async Task Answer(Cord cord, ShelemBotPlayer bot, CancellationToken stop)
    {
        // The loop ends once the bot's mirror has a winner, the cord breaks, or the test's token
        // is cancelled.
        while (bot.Mirror.Winner is null && cord.Broke is null && !stop.IsCancellationRequested)
        {
            // The 200 ms limit lets the loop recheck its stop conditions. Empty lines, and lines
            // the bot gives no move for, are skipped.
            var line = await cord.Hear(TimeSpan.FromMilliseconds(200));
            if (string.IsNullOrEmpty(line) || bot.Hear(line) is not { } move) continue;
            // This delay observes the stop token, so a cancellation throws out of the loop here.
            await Task.Delay(25, stop);
            cord.Tell(move);
        }
    }

    /// <summary>The name ShelemRoom.Introduce hears from a chair that has just come through the door, past
    /// its dress.</summary>
    private static async Task<string> Introduce(Cord cord)
    {
        // Reads lines until a hello arrives, skipping any others, such as the dress line sent
        // first. If a read gets nothing within Doorway.Knocking, it throws.
        while (await cord.Hear(Doorway.Knocking) is { } line)
        {
            if (Lines.IsHello(line, out var name)) return name;
        }
        throw new TimeoutException("the chair never said hello");
    }

    [Fact]
    public async Task AHostPlaysAWholeGameForFourBotChairsThroughADoorway()
    {
        // The whole game must finish within ten seconds; the same token also stops the bots'
        // answer loops.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Port 0 lets the system choose a free port, which is read back through door.Port.
        using var door = new Doorway(IPAddress.Loopback, 0);
        // Each chair joins as ShelemRoom.Sit does, and the room takes it at the door and hears its
        // introduction, as ShelemRoom.Fill does.
        var mine = new Cord[4];
        var taken = new Cord?[4];
        var names = new string[4];
        // Chairs join one at a time, and each server-side cord is taken from the door before the
        // next chair joins, so taken and mine line up by index.
        for (var chair = 0; chair < 4; chair++)
        {
            mine[chair] = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
            // The client sends its dress and then its hello, which is the order Introduce expects.
            mine[chair].Tell(ShelemLines.Dress(0, ShelemDress.Everybodys));
            mine[chair].Tell(Lines.Hello(new[] { "Ana", "Bolt", "Gear", "Chip" }[chair]));
            taken[chair] = await door.Next(stop.Token);
            names[chair] = await Introduce(taken[chair]!);
        }
        var bots = new[]
        {
            new ShelemBotPlayer(new EasyBrain()), new ShelemBotPlayer(new HardBrain(new SeededRandom(3), deals: 2)),
            new ShelemBotPlayer(new EasyBrain()), new ShelemBotPlayer(new RandomBrain(new SeededRandom(4))),
        };
        // Each client cord gets an answer loop that starts now and runs alongside the host.
        var answering = mine.Select((cord, chair) => Answer(cord, bots[chair], stop.Token)).ToArray();

        // The host talks through the server-side cords; short clocks and zero pauses keep the game
        // quick enough for the ten-second limit.
        var host = new ShelemHost(ShelemRules.House with { GameTo = 100 }, new RoomCord(taken), names, new EasyBrain())
        {
            BidClock = TimeSpan.FromSeconds(3), LayClock = TimeSpan.FromSeconds(3), PlayClock = TimeSpan.FromSeconds(3),
            CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero, EarlyTurned = TimeSpan.Zero,
            RunNextLed = TimeSpan.Zero, BackEar = TimeSpan.FromMilliseconds(200),
        };
        var winner = await host.Play(stop.Token);
        // Once the host returns, every answer loop must also end, which happens when each mirror
        // has seen the winner.
        await Task.WhenAll(answering).WaitAsync(stop.Token);

        Assert.Equal(winner, host.Game.Winner);
        Assert.True(host.Game.Score(winner) >= 100);
        Assert.All(taken, cord => Assert.Null(cord!.Broke));
        // Each bot's mirror must agree with the host on the winner, the seating order and the
        // names in that order, with no Doubt raised.
        foreach (var bot in bots)
        {
            Assert.Equal(winner, bot.Mirror.Winner);
            Assert.Null(bot.Mirror.Doubt);
            Assert.Equal(host.Order, bot.Mirror.Order);
            Assert.Equal(host.Order.Select(chair => names[chair]), bot.Mirror.Names);
        }
        // Exactly one Numbers entry is expected for each finished round plus each redeal.
        Assert.Equal(host.Numbers.Count, host.Game.Results.Count + host.Game.Redeals);
        foreach (var cord in taken.Concat(mine)) cord!.Dispose();
    }

    // ---- job 4: a chair's copy of the table, and a bot answering over the wire

    /// <summary>A table held in memory: what a chair is told goes straight to its listener, and what it answers
    /// waits for the host. A chair with no listener is gone.</summary>
    private sealed class HeldCord(params Func<int, string, string?>?[] chairs) : IShelemCord
    {
        /// <summary>
        /// Answers from chairs queue here, unbounded, until the host hears them.
        /// </summary>
        private readonly Channel<ShelemSaid> _heard = Channel.CreateUnbounded<ShelemSaid>();
        public readonly List<(int Chair, string Line)> Told = [];

        public async Task<ShelemSaid?> Hear(TimeSpan within)
        {
            // Waits up to within for the next queued answer and returns null when the clock runs
            // out.
            using var clock = new CancellationTokenSource(within);
            try { return await _heard.Reader.ReadAsync(clock.Token); }
            catch (OperationCanceledException) { return null; }
        }

        public void Say(int chair, string line) => _heard.Writer.TryWrite(new ShelemSaid(chair, line));

        public void Tell(int chair, string line)
        {
            // Every line told is logged in Told for later checks. The chair's callback runs on the
            // spot, and any answer it returns is queued as said by that chair.
            Told.Add((chair, line));
            if (chairs[chair]?.Invoke(chair, line) is { } answer) Say(chair, answer);
        }

        public void TellAll(string line)
        {
            // Tells chairs 0 to 3 in turn, and gone chairs are still logged in Told.
            for (var chair = 0; chair < 4; chair++) Tell(chair, line);
        }

        /// <summary>
        /// A chair is gone only when no callback was given for it.
        /// </summary>
        public bool Gone(int chair) => chairs[chair] is null;
        public int Returns(int chair) => 0;
    }

    /// <summary>
    /// Flattens every field of a SeatView into one string. Hand, legal and laid-down cards are
    /// sorted so their order does not matter, while trick order is kept, so a host view can be
    /// compared with a mirror's rebuilt view.
    /// </summary>
    private static string Seen(SeatView view) => string.Join(" | ",
        view.Phase, view.Turn, view.Round, string.Join(",", view.Hand.Order()), string.Join(",", view.Trick),
        view.Call, view.Trump, view.Declarer, view.HighBidder, view.HighBid, view.NextBid,
        string.Join(",", view.HandCounts), string.Join(",", view.TricksWon), string.Join(",", view.Points),
        string.Join(",", view.Scores), string.Join(",", view.Legal.Order()), string.Join(",", view.LaidDown.Order()),
        string.Join(";", view.Runs.Select(run => string.Join(",", run))),
        string.Join(";", view.Lacks.Select(row => string.Join(",", row))));

    [Fact]
    public async Task EachChairsMirrorSeesWhatTheGameShowsItsSeatAtEveryTurn()
    {
        var bots = Enumerable.Range(0, 4).Select(chair => new ShelemBotPlayer(new EasyBrain())).ToArray();
        // host is set only after the callbacks exist, since they read host.Game when the host
        // later calls them.
        ShelemHost host = null!;
        var compared = 0;
        string? Chair(int chair, string line)
        {
            var answer = bots[chair].Hear(line);
            var mirror = bots[chair].Mirror;
            // On each shturn line that puts the mirror's own seat on turn, the mirror's view must
            // match the host's view for that seat exactly.
            if (line.StartsWith("shturn ", StringComparison.Ordinal) && mirror.Turn == mirror.Me)
            {
                Assert.Equal(Seen(host.Game.ViewFor(mirror.Me)), Seen(mirror.View()));
                compared++;
            }
            return answer;
        }
        // All four chairs share one callback and are told apart by chair number.
        var cord = new HeldCord(Chair, Chair, Chair, Chair);
        host = new ShelemHost(ShelemRules.WithJokers with { GameTo = 200 }, cord, ["a", "b", "c", "d"], new EasyBrain())
        {
            CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero, EarlyTurned = TimeSpan.Zero, RunNextLed = TimeSpan.Zero,
        };

        var winner = await host.Play().WaitAsync(TimeSpan.FromSeconds(10));

        // The count must pass 48, so the check ran on many turns rather than a few.
        Assert.True(compared > 48);
        Assert.All(bots, bot => Assert.Equal(winner, bot.Mirror.Winner));
        Assert.All(bots, bot => Assert.Null(bot.Mirror.Doubt));
        // The last round's over line, built from the host's result, matches the one built from
        // chair 0's mirror.
        Assert.Equal(ShelemLines.Over(host.Game.Results[^1]), ShelemLines.Over(bots[0].Mirror.LastRound!));
    }

    // ---- the rules the jobs rest on

    private static Card[] Cards(string cards) =>
        [.. cards.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Card.Parse)];

    /// <summary>The ordered pack dealt in twelves from seat 0, the last four the widow: seat 1 holds the ace of
    /// clubs and the diamonds to the queen, seat 2 the king and ace of diamonds and the hearts to the jack, seat 3
    /// the top hearts and the spades to the ten.</summary>
    private static ShelemGame Ordered()
    {
        var pack = Deck.Ordered();
        return ShelemGame.Staged(ShelemRules.House, new SeededRandom(1),
            [.. Enumerable.Range(0, 4).Select(seat => (IReadOnlyList<Card>)pack[(seat * 12)..(seat * 12 + 12)])], pack[48..], dealer: 0);
    }

    // Seat 1 wins the bid at 100 and lays its spades back under a plain hokm call.
    private static ShelemGame Laid()
    {
        var game = Ordered();
        // With dealer 0 the bidding starts at seat 1, and 100 is accepted as an opening bid.
        game.Bid(1, 100);
        game.Pass(2);
        game.Pass(3);
        game.Pass(0);
        game.Lay(1, game.Hand(1).Where(card => card.Suit == Suit.Spades).ToArray(), Call.Hokm);
        return game;
    }

    [Theory]
    [InlineData(3, 125)] // out of turn
    [InlineData(2, 120)] // does not raise the standing bid
    [InlineData(2, 170)] // over the top bid
    [InlineData(2, 127)] // off the bid step
    public void ABidOutOfTurnOrThatIsNoRaiseIsRefused(int seat, int amount)
    {
        var game = Ordered();
        // After seat 1 opens at 120 the turn is seat 2's, and each refused bid must leave the high
        // bid, the bidder and the turn unchanged.
        game.Bid(1, 120);

        Assert.Throws<ShelemRuleException>(() => game.Bid(seat, amount));
        Assert.Equal((120, 1, 2), (game.HighBid, game.HighBidder!.Value, game.Turn));
    }

    [Fact]
    public void ACardThatDoesNotFollowTheLedSuitIsRefused()
    {
        var game = Laid();
        // Seat 2 holds diamonds, so a heart is refused and its two diamonds are its only legal
        // cards.
        game.Play(1, C(Suit.Diamonds, Rank.Two));

        Assert.Equal(Suit.Diamonds, game.Trump);
        Assert.Throws<ShelemRuleException>(() => game.Play(2, C(Suit.Hearts, Rank.Two)));
        Assert.Equal([C(Suit.Diamonds, Rank.King), C(Suit.Diamonds, Rank.Ace)], game.Legal(2));
        game.Play(2, C(Suit.Diamonds, Rank.Ace));
    }

    [Fact]
    public void AnEarlyCardIsSetDownOffTurnAndPlayedWhenTheTrickComes()
    {
        var game = Laid();
        Assert.False(game.ViewFor(0).CanPlayEarly); // nothing led yet
        game.Play(1, C(Suit.Diamonds, Rank.Two));

        Assert.True(game.ViewFor(0).CanPlayEarly);
        Assert.False(game.ViewFor(2).CanPlayEarly); // on turn
        // Seat 0 sets the two of clubs down while seat 2 is on turn, and the card is then seat 0's
        // only legal play when its turn comes.
        game.PlayEarly(0, C(Suit.Clubs, Rank.Two));
        Assert.False(game.ViewFor(0).CanPlayEarly);
        game.Play(2, C(Suit.Diamonds, Rank.King));
        game.Play(3, C(Suit.Hearts, Rank.Ace));
        Assert.Equal([C(Suit.Clubs, Rank.Two)], game.Legal(0));
        game.Play(0, C(Suit.Clubs, Rank.Two));
        // With diamonds as trump, seat 2's king of diamonds takes the trick, so seat 2 leads next.
        Assert.Equal(2, game.Turn);
        game.Play(2, C(Suit.Diamonds, Rank.Ace));

        Assert.False(game.ViewFor(0).CanPlayEarly); // cooling down
        Assert.Throws<ShelemRuleException>(() => game.PlayEarly(0, C(Suit.Clubs, Rank.Three)));
    }

    [Theory]
    [InlineData(120, 45, 5, 120)] // made: what was won past the bid counts
    [InlineData(90, 75, 5, -100)] // failed
    [InlineData(60, 105, 4, -200)] // failed, and outscored: doubled
    [InlineData(70, 95, 12, 330)] // all twelve tricks pay the sweep
    public void AContractIsScoredMadeOrFailed(int declarer, int challengers, int tricks, int paid)
    {
        // The arguments are the rules, declarer team 1, a bid of 100, points by team and tricks by
        // team, challengers first. Challengers keep their points and the declarers get the case's
        // paid value: for example, 60 against 105 fails the bid and, being outscored, pays -200.
        var deltas = Scoring.Settle(ShelemRules.House, 1, 100, [challengers, declarer], [12 - tricks, tricks]);

        Assert.Equal([challengers, paid], deltas);
    }

    [Theory]
    [InlineData("AH KH QH 3C", "", "AH KH", true)] // a trump run from the top, any length from two
    [InlineData("AH KH QH 3C", "", "AH KH QH", true)]
    [InlineData("AH KH QH 3C", "", "KH QH", false)] // not from the top
    [InlineData("KH QH 3C", "AH", "KH QH", true)] // the ace gone, the king is the top
    [InlineData("AS KS QS JS", "", "AS KS QS", false)] // a plain run is exactly three: a longer one is led not at all
    [InlineData("AS KS QS JS", "", "AS KS QS JS", false)]
    [InlineData("AS KS 3S", "", "AS KS 3S", false)] // broken
    public void ARunIsLedOnlyFromTheTopOfASuit(string hand, string gone, string run, bool allowed)
    {
        // Hearts are trump in every case, and the second list holds the cards already gone from
        // play.
        Assert.Equal(allowed, Runs.Allowed(Cards(hand), Suit.Hearts, Cards(gone), Cards(run), Call.Hokm));
    }

    [Fact]
    public void ARunIsLedOnceATrickIsTakenAndItsCardsAreForced()
    {
        var game = Ordered();
        game.Bid(1, 100);
        game.Pass(2);
        game.Pass(3);
        game.Pass(0);
        // Seat 1 lays four low diamonds and keeps its spades, so ace to jack of spades can later
        // make a run.
        game.Lay(1, Cards("2D 3D 4D 5D"), Call.Hokm);
        // No run may be led before seat 1 has taken a trick.
        Assert.Throws<ShelemRuleException>(() => game.LeadRun(1, Cards("AS KS")));
        game.Play(1, C(Suit.Spades, Rank.Ace));
        while (game.Trick.Count > 0) game.Play(game.Turn, game.Legal(game.Turn)[0]);

        Assert.Equal(1, game.Turn);
        // Having taken the trick with the ace, seat 1 is offered king, queen and jack of spades as
        // its one run.
        Assert.Equal([Cards("KS QS JS")], game.RunsOf(1));
        game.LeadRun(1, Cards("KS QS JS"));
        // Once the run is led its cards are forced in order: the king now, then the queen at seat
        // 1's next lead.
        Assert.Equal([C(Suit.Spades, Rank.King)], game.Legal(1));
        game.Play(1, C(Suit.Spades, Rank.King));
        while (game.Trick.Count > 0) game.Play(game.Turn, game.Legal(game.Turn)[0]);
        Assert.Equal([C(Suit.Spades, Rank.Queen)], game.Legal(1));
    }

    [Fact]
    public void UnderNarasTheLowCardsRun()
    {
        // Under Naras a run goes up from the lowest card, so 3-4-5 counts while ace-king-queen
        // gives nothing.
        Assert.Equal(Cards("3S 4S 5S"), Runs.Longest(Cards("3S 4S 5S 2S AS"), Suit.Spades, null, [], Call.Naras));
        Assert.Empty(Runs.Longest(Cards("AS KS QS"), Suit.Spades, null, [], Call.Naras));
        // A plain run longer than three may not be led, so it is not offered.
        Assert.Empty(Runs.Open(Cards("3S 4S 5S 6S"), null, [], Call.Naras));
    }

    [Theory]
    [InlineData("shmove bid 95")] // under the opening bid
    [InlineData("shmove bid 170")] // over the top
    [InlineData("shmove pass extra")] // not a move at all: dropped, and the clock covers it
    [InlineData("shmove AS")] // a card while bidding
    public async Task AHostSaysNoToAMoveThatDoesNotFitAndGoesOn(string wrong)
    {
        var bots = Enumerable.Range(0, 4).Select(_ => new ShelemBotPlayer(new EasyBrain())).ToArray();
        // The wrong line replaces the first answer any chair gives.
        var first = true;
        var turn = "";
        string? Chair(int chair, string line)
        {
            // The latest turn line is kept so that a chair told no can answer that turn again.
            if (line.StartsWith("shturn ", StringComparison.Ordinal)) turn = line;
            var answer = bots[chair].Hear(line);
            if (answer is not null && first)
            {
                first = false;
                return wrong;
            }
            // Told no, the chair answers its turn again.
            return line.StartsWith("shno ", StringComparison.Ordinal) ? bots[chair].Hear(turn) : answer;
        }
        var cord = new HeldCord(Chair, Chair, Chair, Chair);
        var host = new ShelemHost(ShelemRules.House with { GameTo = 200 }, cord, ["a", "b", "c", "d"], new EasyBrain())
        {
            BidClock = TimeSpan.FromMilliseconds(300), CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero,
            EarlyTurned = TimeSpan.Zero, RunNextLed = TimeSpan.Zero,
        };

        var winner = await host.Play().WaitAsync(TimeSpan.FromSeconds(10));

        var noes = cord.Told.Count(told => told.Line == ShelemLines.No("not a move now"));
        // Only a line that parses as a move gets a "not a move now" reply. A line that does not
        // parse is dropped, and the bid clock plays on.
        Assert.Equal(ShelemLines.IsMove(wrong, out _) ? 1 : 0, noes);
        Assert.Equal(winner, host.Game.Winner);
    }

    [Fact]
    public async Task ASilentChairIsCoveredAndSatOutAndGesturesAreBounded()
    {
        // Chair 3 never answers, so its clocks run out and it is sat out. On its first turn, chair
        // 0 sends five chat lines to test the limit on gestures.
        var bots = Enumerable.Range(0, 4).Select(_ => new ShelemBotPlayer(new EasyBrain())).ToArray();
        HeldCord cord = null!;
        var spoke = false;
        string? Chair(int chair, string line)
        {
            var answer = bots[chair].Hear(line);
            if (chair == 0 && !spoke && line.StartsWith("shturn ", StringComparison.Ordinal))
            {
                spoke = true;
                // Five says in one turn go past the limit, so chair 1 must hear exactly
                // GesturesPerTurn of them relayed.
                for (var said = 0; said < 5; said++) cord.Say(0, ShelemLines.Say("hi"));
            }
            return chair == 3 ? null : answer;
        }
        cord = new HeldCord(Chair, Chair, Chair, Chair);
        var host = new ShelemHost(ShelemRules.House with { GameTo = 200 }, cord, ["a", "b", "c", "d"], new EasyBrain())
        {
            BidClock = TimeSpan.FromMilliseconds(100), LayClock = TimeSpan.FromMilliseconds(100),
            PlayClock = TimeSpan.FromMilliseconds(100), SitOutClock = TimeSpan.FromMilliseconds(20),
            CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero, EarlyTurned = TimeSpan.Zero, RunNextLed = TimeSpan.Zero,
            BackEar = TimeSpan.FromMilliseconds(50),
        };

        var winner = await host.Play().WaitAsync(TimeSpan.FromSeconds(10));

        // Seats come from the mirror's Me, since the host's seating order need not follow chair
        // numbers.
        var silent = bots[3].Mirror.Me;
        Assert.Equal(winner, bots[3].Mirror.Winner);
        Assert.True(host.SatOut(silent));
        // Chair 0 is told exactly once that the silent seat has sat out.
        Assert.Single(cord.Told, told => told.Chair == 0 && told.Line == ShelemLines.SatOut(silent));
        Assert.Equal(ShelemHost.GesturesPerTurn,
            cord.Told.Count(told => told.Chair == 1 && told.Line == ShelemLines.Said(bots[0].Mirror.Me, "hi")));
    }
}

/*
 * Exercises the Khabis engine, its bots, its mirror and its host. The engine is driven directly
 * through Play, SayTak and NextHand, and staged deals pin down one rule at a time. The host is run
 * against two cords: an in-memory LoopCord that hands each told line to a bot player, and a
 * RoomCord over Doorway connections on the loopback address. Host builds every host with short
 * clocks so timed steps finish inside the tests' limits. The mirror is fed lines in table order
 * (game, seat, seal, deal, hand, open) and must accept each one.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Channels;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Transport;
using Xunit;
using Lines = Quamevel.Hokm.Net.Lines;

namespace Quamevel.Tests;

public class KhabisTests
{
    /// <summary>
    /// Parses a card from short text such as "5H" or "10H"; every staged hand below is written this
    /// way.
    /// </summary>
    private static Card C(string text) => Card.Parse(text);

    /// <summary>
    /// Splits each space-separated string into one seat's hand, so Hands("9H 3C", "2C") gives seat
    /// 0 two cards and seat 1 one.
    /// </summary>
    private static IReadOnlyList<Card>[] Hands(params string[] hands) =>
        hands.Select(hand => (IReadOnlyList<Card>)hand.Split(' ').Select(C).ToArray()).ToArray();

    /// <summary>
    /// Adds every hand, the pile and the stock; the whole-game test compares this with Deck.Size
    /// after each move, so a card made or lost fails at once.
    /// </summary>
    private static int CardsIn(KhabisGame game) =>
        Enumerable.Range(0, game.Rules.Players).Sum(seat => game.Hand(seat).Count) + game.Pile.Count + game.Stock;

    // Job 1: a whole game by the rules, for two to four players.
    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    public void AWholeGameIsPlayedOutToAWinner(int players)
    {
        // HandsToWin 2 keeps the game short, and the seed is derived from the player count, so
        // each count deals a different game.
        var rules = KhabisRules.House with { Players = players, HandsToWin = 2 };
        var game = new KhabisGame(rules, new SeededRandom((ulong)players * 7919));
        // The 20,000-step cap stops a stuck game from looping forever; the NotNull check below
        // then fails instead.
        for (var step = 0; step < 20_000 && game.Winner is null; step++)
        {
            // A finished hand must be closed with NextHand before anyone plays again; continue
            // skips the play for that step.
            if (game.HandOver) { game.NextHand(); continue; }
            var seat = game.Turn;
            // Saying tak while still holding two cards, before the play that leaves one, means the
            // seat never owes tak, so this loop needs no fines.
            if (game.Hand(seat).Count == 2) game.SayTak(seat);
            // Always plays the first legal move, so the test relies on Legal being non-empty for
            // the seat whose turn it is.
            game.Play(seat, game.Legal(seat)[0]);
            Assert.Equal(Deck.Size, CardsIn(game));
        }

        Assert.NotNull(game.Winner);
        // The winner has exactly HandsToWin wins, and all seats' wins sum to the number of
        // results, so each finished hand credits one seat.
        Assert.Equal(2, game.Wins(game.Winner!.Value));
        Assert.Equal(game.Results.Count, Enumerable.Range(0, players).Sum(game.Wins));
        // The last hand's winner has emptied their hand.
        Assert.Empty(game.Hand(game.Results[^1].Winner));
    }

    // Job 2: every brain picks only legal moves, played as the solo table joins them.
    [Theory]
    [InlineData("easy")]
    [InlineData("hard")]
    [InlineData("random")]
    public void BrainsChooseOnlyLegalMoves(string kind)
    {
        var rules = KhabisRules.House with { Players = 3, HandsToWin = 1 };
        var game = new KhabisGame(rules, new SeededRandom(42));
        // One brain per seat; the easy and random brains get per-seat seeds 1, 2 and 3.
        IKhabisBrain[] brains = [.. Enumerable.Range(0, 3).Select(seat => kind switch
        {
            "easy" => (IKhabisBrain)new EasyBrain(new SeededRandom((ulong)seat + 1)),
            "hard" => new HardBrain(),
            _ => new RandomBrain(new SeededRandom((ulong)seat + 1)),
        })];
        // Only one hand is played; the loop ends when it is over or after 5,000 steps.
        for (var step = 0; step < 5_000 && !game.HandOver; step++)
        {
            var seat = game.Turn;
            // The brain sees only its own seat's view, and its move is then checked against the
            // engine's full legal list.
            var move = brains[seat].Choose(game.ViewFor(seat));
            Assert.Contains(move, game.Legal(seat));
            var moved = game.Play(seat, move);
            // After a play that leaves the seat owing tak, the brain may say it late. SayTak runs
            // only if the brain says yes; if the brain declines or SayTak returns false, MissTak
            // must return a fine.
            if (moved.OwesTak && !(brains[seat].SaysTak(game.ViewFor(seat)) && game.SayTak(seat)))
                Assert.NotNull(game.MissTak(seat));
        }

        // With HandsToWin 1, the first hand's winner is the game's winner.
        Assert.Equal(game.Results[^1].Winner, game.Winner);
    }

    [Fact]
    public void ACardMatchingNeitherSuitNorRankIsRefused()
    {
        // Seat 0 holds 9H 3C 5D, seat 1 holds three clubs, 5S is on top and 2D, 3D are the stock;
        // with dealer 1, seat 0 moves first, as the Turn check below confirms.
        var game = KhabisGame.Staged(KhabisRules.House, new SeededRandom(1),
            Hands("9H 3C 5D", "2C 4C 6C"), C("5S"), [C("2D"), C("3D")], dealer: 1);

        // 9H shares neither suit nor rank with 5S, while 5D matches its rank.
        Assert.DoesNotContain(Move.Play(C("9H")), game.Legal(0));
        Assert.Contains(Move.Play(C("5D")), game.Legal(0));
        // A refused play throws and leaves both the hand and the turn unchanged.
        Assert.Throws<KhabisRuleException>(() => game.Play(0, Move.Play(C("9H"))));
        Assert.Equal(3, game.Hand(0).Count);
        Assert.Equal(0, game.Turn);
    }

    // The card played decides who goes next: a seven passes on a debt, an eight plays again, a
    // ten turns play round, an ace skips.
    [Theory]
    [InlineData("5H", 1, 1, 0)]
    [InlineData("7H", 1, 1, 2)]
    [InlineData("8H", 0, 1, 0)]
    [InlineData("10H", 2, -1, 0)]
    [InlineData("AH", 2, 1, 0)]
    public void TheCardPlayedDecidesTheNextTurn(string played, int turn, int direction, int owed)
    {
        // Three seats with dealer 2, so seat 0 plays first; every card tried matches the 4H on top
        // by suit.
        var rules = KhabisRules.House with { Players = 3 };
        var game = KhabisGame.Staged(rules, new SeededRandom(1),
            Hands($"{played} 2C 3C", "4C 5C 6C", "2D 3D 4D"), C("4H"), [C("5D"), C("6D"), C("9S")], dealer: 2);

        // Rows read: card, next turn, direction, owed. 5H passes to seat 1; 7H passes to seat 1
        // with 2 owed; 8H keeps seat 0; 10H sets direction -1, so seat 2 follows seat 0; AH skips
        // seat 1 and lands on seat 2.
        var moved = game.Play(0, Move.Play(C(played)));

        Assert.Equal(turn, game.Turn);
        Assert.Equal(direction, game.Direction);
        Assert.Equal(owed, game.Top.Owed);
        // Reversed is set only for the ten.
        Assert.Equal(played == "10H", moved.Reversed);
    }

    [Fact]
    public void SevensStackAndOneDrawPaysThemAll()
    {
        // Two seats, dealer 1, so seat 0 opens; the stock holds five cards.
        var game = KhabisGame.Staged(KhabisRules.House, new SeededRandom(1),
            Hands("7H 2C 3C", "7C 4D 5D"), C("4H"), [C("6D"), C("8D"), C("9D"), C("10D"), C("QS")], dealer: 1);

        game.Play(0, Move.Play(C("7H")));
        game.Play(1, Move.Play(C("7C")));
        // Each seven adds 2 to the debt, so two sevens make Owed 4, and drawing is seat 0's only
        // legal move.
        Assert.Equal(4, game.Top.Owed);
        Assert.Equal([Move.Draw], game.Legal(0));
        // One draw pays the whole debt: four stock cards take seat 0 from 2 cards to 6, Owed drops
        // to 0 and the turn passes to seat 1.
        var moved = game.Play(0, Move.Draw);

        Assert.Equal(4, moved.Drawn.Count);
        Assert.Equal(6, game.Hand(0).Count);
        Assert.Equal(0, game.Top.Owed);
        Assert.Equal(1, game.Turn);
    }

    // Playing down to one card without saying tak owes it; the window closing fines the seat.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AMissedTakIsFined(bool saidFirst)
    {
        // Seat 0 holds two cards, so playing 5H on 4H leaves one.
        var game = KhabisGame.Staged(KhabisRules.House, new SeededRandom(1),
            Hands("5H 6C", "2C 4C 9C"), C("4H"), [C("2D"), C("3D"), C("4D")], dealer: 1);
        // Saying tak while two cards are still held settles it ahead of the play.
        if (saidFirst) Assert.True(game.SayTak(0));

        var moved = game.Play(0, Move.Play(C("5H")));
        // MissTak closes seat 0's tak window: null when nothing is owed, otherwise a fine that
        // draws TakPenalty cards and clears OwesTak.
        var fine = game.MissTak(0);

        Assert.Equal(!saidFirst, moved.OwesTak);
        if (saidFirst)
        {
            Assert.Null(fine);
            Assert.Single(game.Hand(0));
        }
        else
        {
            Assert.Equal(KhabisRules.House.TakPenalty, fine!.Drawn.Count);
            Assert.Equal(1 + KhabisRules.House.TakPenalty, game.Hand(0).Count);
            Assert.Empty(game.OwesTak);
        }
    }

    [Fact]
    public void AFalseTakPressDrawsAndBlocksTheNextPress()
    {
        // Seat 0 holds three cards, so a tak press now is false.
        var game = KhabisGame.Staged(KhabisRules.House, new SeededRandom(1),
            Hands("5H 6C 9S", "2C 4C 9C"), C("4H"), [C("2D"), C("3D"), C("4D")], dealer: 1);

        // A false press returns Saying false, draws FalseTakDraws cards and blocks the seat; the
        // next press then returns the shared TakPress.Nothing.
        var press = game.PressTak(0);
        Assert.False(press.Saying);
        Assert.Equal(KhabisRules.House.FalseTakDraws, press.Drawn.Count);
        Assert.True(game.TakBlocked(0));
        Assert.Same(TakPress.Nothing, game.PressTak(0));
        Assert.Equal(3 + KhabisRules.House.FalseTakDraws, game.Hand(0).Count);
    }

    // The mirror checks each hand's opened numbers against the seal and the deal it heard.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TheMirrorDoubtsNumbersThatDoNotKeepTheSeal(bool honest)
    {
        // The deal is seeded from the two secret numbers through Ritual.Seed, and the seal carries
        // only their fingerprints.
        var rules = KhabisRules.House with { Players = 2, HandsToWin = 1 };
        var numbers = new[] { Ritual.NewNumber(), Ritual.NewNumber() };
        var dealt = new KhabisGame(rules, new SeededRandom(Ritual.Seed(numbers)), 1);
        var mirror = new KhabisMirror();
        // The dishonest case opens a fresh second number in place of the sealed one.
        string[] lines =
        [
            KhabisLines.Game(rules), KhabisLines.Seat(0), KhabisLines.Seal(1, numbers.Select(Ritual.Fingerprint)),
            KhabisLines.Deal(1, 1, dealt.Top.Card), KhabisLines.Hand(dealt.Hand(0)),
            KhabisLines.Open(1, honest ? numbers : [numbers[0], Ritual.NewNumber()]),
        ];

        // Every line is accepted even in the dishonest case; the mismatch shows only as Doubt
        // being set.
        Assert.All(lines, line => Assert.True(mirror.Hear(line)));
        Assert.Equal(honest, mirror.Doubt is null);
    }

    /// <summary>
    /// The host's side of the table as KhabisRoom's RoomCord gives it: a chair with no one in it
    /// is gone, and each seated chair is a bot player answering the lines it is told (the mute
    /// chair hears and never answers).
    /// </summary>
    private sealed class LoopCord(KhabisBotPlayer?[] chairs, int mute = -1) : IKhabisCord
    {
        /// <summary>
        /// Bot answers wait here for the host's Hear; the channel is unbounded, so Tell never
        /// blocks on it.
        /// </summary>
        private readonly Channel<KhabisSaid> _said = Channel.CreateUnbounded<KhabisSaid>();
        /// <summary>
        /// Every told line with its chair, for the tests to inspect afterwards.
        /// </summary>
        public ConcurrentQueue<(int Chair, string Line)> Told { get; } = new();
        /// <summary>
        /// Optional hook run on every told line; ASilentChairIsSatOut uses it to cancel on the
        /// sit-out line.
        /// </summary>
        public Action<string>? Heard { get; init; }

        /// <summary>
        /// Returns a waiting answer at once; otherwise waits until one arrives or within passes,
        /// reads once more, and returns null on timeout.
        /// </summary>
        public async Task<KhabisSaid?> Hear(TimeSpan within)
        {
            if (_said.Reader.TryRead(out var now)) return now;
            await Task.WhenAny(_said.Reader.WaitToReadAsync().AsTask(), Task.Delay(within));
            return _said.Reader.TryRead(out var said) ? said : null;
        }

        public void Tell(int chair, string line)
        {
            if (Gone(chair)) return;
            Told.Enqueue((chair, line));
            Heard?.Invoke(line);
            // The mute chair's bot still hears the line, so its mirror keeps up, but its answer is
            // dropped.
            if (chairs[chair]!.Hear(line) is { } answer && chair != mute)
                _said.Writer.TryWrite(new KhabisSaid(chair, answer));
        }

        public void TellAll(string line)
        {
            for (var chair = 0; chair < chairs.Length; chair++) Tell(chair, line);
        }

        /// <summary>
        /// A null chair counts as gone, so Tell skips it.
        /// </summary>
        public bool Gone(int chair) => chairs[chair] is null;

        public int Returns(int chair) => 0;
    }

    /// <summary>
    /// One name per chair and a HardBrain for cover; short tak, back-ear and sit-out clocks and
    /// zero pauses let a whole game finish in seconds, and turnClock can be shortened per test.
    /// </summary>
    private static KhabisHost Host(KhabisRules rules, IKhabisCord cord, string[]? names = null, double turnClock = 2) =>
        new(rules, cord, names ?? [.. Enumerable.Range(0, rules.Players).Select(chair => $"chair {chair}")], new HardBrain())
        {
            TurnClock = TimeSpan.FromSeconds(turnClock), TakClock = TimeSpan.FromSeconds(0.2), CoverPause = TimeSpan.Zero,
            HandPause = TimeSpan.Zero, BackEar = TimeSpan.FromSeconds(0.05), SitOutClock = TimeSpan.FromSeconds(0.05),
        };

    /// <summary>KhabisRoom's RoomCord, which the client keeps private: a Cord per chair, a null one for a
    /// chair nobody sat in.</summary>
    private sealed class RoomCord(Cord?[] chairs) : IKhabisCord
    {
        /// <summary>
        /// One outstanding read per chair, kept across calls, so a read started by a Hear that
        /// timed out is reused and never doubled.
        /// </summary>
        private readonly Task<string?>?[] _pending = new Task<string?>?[chairs.Length];

        public async Task<KhabisSaid?> Hear(TimeSpan within)
        {
            var listening = new List<(int Chair, Task<string?> Done)>();
            for (var chair = 0; chair < chairs.Length; chair++)
                if (!Gone(chair))
                {
                    // Starts a five-minute read only for a chair with none pending.
                    _pending[chair] ??= chairs[chair]!.Hear(TimeSpan.FromMinutes(5));
                    listening.Add((chair, _pending[chair]!));
                }
            var clock = Task.Delay(within);
            // Races every live chair's read against the within delay.
            var done = await Task.WhenAny(listening.Select(one => (Task)one.Done).Append(clock));
            if (done == clock) return null;
            var (heard, finished) = listening.First(one => one.Done == done);
            // Clears the finished read so the next Hear starts a fresh one for that chair; a read
            // that yields null gives no KhabisSaid.
            _pending[heard] = null;
            return await finished is { } card ? new KhabisSaid(heard, card) : null;
        }

        public void Tell(int chair, string line)
        {
            if (!Gone(chair)) chairs[chair]!.Tell(line);
        }

        public void TellAll(string line)
        {
            for (var chair = 0; chair < chairs.Length; chair++) Tell(chair, line);
        }

        /// <summary>
        /// A chair is gone if nobody sat in it or its cord has broken.
        /// </summary>
        public bool Gone(int chair) => chairs[chair] is not { } cord || cord.Broke is not null;

        public int Returns(int chair) => 0;
    }

    // Job 3: a kept table plays a whole game through a Doorway on 127.0.0.1, as KhabisRoom joins it:
    // two bot players that came through the door, and the empty chair played by the cover brain.
    [Fact]
    public async Task TheHostPlaysAWholeGameForItsChairsThroughADoorway()
    {
        // A ten-second limit for the whole test, which also ends the answering loops.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Port 0 lets the system pick a free port, which is read back through door.Port.
        using var door = new Doorway(IPAddress.Loopback, 0);
        var rules = KhabisRules.House with { Players = 3, HandsToWin = 2 };
        // Each player joins as KhabisRoom.Sit does, and the room takes it at the door and hears its
        // dress and hello, as KhabisRoom.Fill does.
        var mine = new Cord[2];
        // Chair 2 stays null, so the host treats it as gone.
        var chairs = new Cord?[3];
        var names = new[] { "Ana", "Dara", "Bolt" };
        for (var chair = 0; chair < 2; chair++)
        {
            mine[chair] = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
            mine[chair].Tell(KhabisLines.Dress(0, KhabisDress.Everybodys));
            mine[chair].Tell(Lines.Hello(names[chair]));
            chairs[chair] = await door.Next(stop.Token);
            // Skips lines until the hello, which also fills in the chair's name; nothing heard
            // within Knocking ends the loop too.
            while (await chairs[chair]!.Hear(Doorway.Knocking) is { } line && !Lines.IsHello(line, out names[chair])) { }
        }
        var bots = new[] { new KhabisBotPlayer(new HardBrain()), new KhabisBotPlayer(new HardBrain()) };
        // A player's cord takes at most 20 lines a second, so each bot thinks a moment before it answers.
        var answering = mine.Select(async (cord, chair) =>
        {
            // Each bot answers until its mirror has a winner, its cord breaks or the test is
            // cancelled; 200 ms reads keep these checks regular.
            while (bots[chair].Mirror.Winner is null && cord.Broke is null && !stop.IsCancellationRequested)
                if (await cord.Hear(TimeSpan.FromMilliseconds(200)) is { } line && bots[chair].Hear(line) is { } move)
                {
                    await Task.Delay(30, stop.Token);
                    cord.Tell(move);
                }
        }).ToArray();
        var host = Host(rules, new RoomCord(chairs), names);

        var winner = await host.Play(stop.Token);
        // Waits for both bots to see the winner before their mirrors are checked.
        await Task.WhenAll(answering).WaitAsync(stop.Token);

        Assert.Equal(host.Game!.Winner, winner);
        Assert.Equal(2, host.Game.Wins(winner));
        // One set of numbers is kept for each hand played.
        Assert.Equal(host.Game.Results.Count, host.Numbers.Count);
        Assert.All(chairs.Take(2), cord => Assert.Null(cord!.Broke));
        foreach (var bot in bots)
        {
            Assert.Equal(winner, bot.Mirror.Winner);
            Assert.Null(bot.Mirror.Doubt);
            // host.Order lists chairs by seat, so mirror names follow seat order, and the empty
            // chair's seat is its index in Order.
            Assert.Equal(host.Order.Select(chair => names[chair]), bot.Mirror.Names);
            Assert.True(bot.Mirror.Gone[host.Order.ToList().IndexOf(2)]);
        }
        foreach (var cord in chairs.Take(2).Concat(mine)) cord!.Dispose();
    }

    // Job 4: each seat's mirror, built only from the host's lines, keeps the table the host
    // keeps, and its bot player's answers are never refused.
    [Fact]
    public async Task EachSeatsMirrorKeepsTheHostsTable()
    {
        var rules = KhabisRules.House with { Players = 2, HandsToWin = 2 };
        var bots = new KhabisBotPlayer?[] { new(new EasyBrain(new SeededRandom(3))), new(new EasyBrain(new SeededRandom(5))) };
        var cord = new LoopCord(bots);
        var host = Host(rules, cord);

        await host.Play().WaitAsync(TimeSpan.FromSeconds(10));

        var game = host.Game!;
        // No "kno " line reached any chair, which the test reads as no bot answer being refused.
        Assert.DoesNotContain(cord.Told, told => told.Line.StartsWith("kno ", StringComparison.Ordinal));
        for (var chair = 0; chair < 2; chair++)
        {
            var mirror = bots[chair]!.Mirror;
            // Chairs and seats differ: a chair's seat is its index in host.Order.
            var seat = host.Order.ToList().IndexOf(chair);
            Assert.Equal(seat, mirror.Me);
            Assert.Null(mirror.Doubt);
            // Hands are compared after ordering, so only the cards count, not their order.
            Assert.Equal(game.Hand(seat).Order(), mirror.Hand.Order());
            Assert.All(Enumerable.Range(0, 2), at => Assert.Equal(game.Hand(at).Count, mirror.Count(at)));
            Assert.Equal(game.Top, mirror.Top);
            // A new mirror replays each chair's lines from the start and must accept every one;
            // the line is the failure message.
            var fresh = new KhabisMirror();
            Assert.All(cord.Told.Where(told => told.Chair == chair), told => Assert.True(fresh.Hear(told.Line), told.Line));
        }
    }

    // A chair that says nothing is sat out once its clock has run out twice, and the cover plays on.
    [Fact]
    public async Task ASilentChairIsSatOut()
    {
        // Three hand wins keep the game running long enough for a sit-out to happen.
        var rules = KhabisRules.House with { Players = 2, HandsToWin = 3 };
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // Chair 1 is mute: its bot hears every line but never answers, so only its clock runs out.
        var cord = new LoopCord([new KhabisBotPlayer(new HardBrain()), new KhabisBotPlayer(new HardBrain())], mute: 1)
        {
            // Cancels the game as soon as any chair is told a ksitout line.
            Heard = line => { if (line.StartsWith("ksitout ", StringComparison.Ordinal)) stop.Cancel(); },
        };
        var host = Host(rules, cord, turnClock: 0.1);

        // Play ends here only through the token, hence the expected OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Play(stop.Token));

        var seat = host.Order.ToList().IndexOf(1);
        Assert.True(host.SatOut(seat));
        // Chair 0 was told that chair 1's seat sat out.
        Assert.Contains(cord.Told, told => told.Chair == 0 && told.Line == KhabisLines.SatOut(seat));
    }
}

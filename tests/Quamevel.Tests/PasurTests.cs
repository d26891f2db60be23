/*
 * Exercises the Pasur engine, its brains, its mirror and its host. The engine is run directly with
 * brains for whole matches and single rounds, and small rule checks call Takes, SideTally and
 * PasurLines on fixed cards. The host runs over a RoomCord of Doorway connections on the loopback
 * address, or over ListeningCord, which hands each told line to a callback at once and queues seat
 * answers for the host's Hear. Mirrors fed those lines are compared with the host's game.
 */
using System.Net;
using Quamevel.Cards;
using Quamevel.Hokm.Transport;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;
using Xunit;
using Lines = Quamevel.Hokm.Net.Lines;

namespace Quamevel.Tests;

public class PasurTests
{
    static Card C(string text) => Card.Parse(text);

    // Job 1: a whole match by the rules, two or four seats.
    [Theory]
    [InlineData(2, 11UL)]
    [InlineData(4, 12UL)]
    public void AWholeMatchBetweenBotsEndsWithOneWinnerAtTheTarget(int players, ulong seed)
    {
        // The same random source drives the opening draw and then the game, so the seed fixes
        // both.
        var rules = PasurRules.House with { Players = players };
        var random = new SeededRandom(seed);
        var draw = PasurDraw.Open(rules, random);
        // The opening draw ends on an ace, and its first player becomes the game's opener.
        Assert.Equal(Rank.Ace, draw.Flips[^1].Card.Rank);
        var game = new PasurGame(rules, random, draw.Dealer(rules));
        Assert.Equal(draw.First, game.Opener);
        var brain = new GreedyBrain();
        // Points per side summed from each round's tally, checked against the game's scores at the
        // end.
        var totals = new int[2];
        for (var moves = 0; game.Winner is null; moves++)
        {
            Assert.True(moves < 5000, "the match did not end");
            // A finished round must be followed by NextRound before the next play.
            if (game.RoundOver) game.NextRound();
            // No jack ever lies on the opening floor.
            Assert.DoesNotContain(game.OpeningFloor, card => card.Rank == Rank.Jack);
            var played = game.Play(game.Turn, brain.Choose(game.ViewFor(game.Turn)));
            if (played.RoundOver is { } round)
            {
                // Every card of the round ends in one of the two packets.
                Assert.Equal(Deck.Size, round.Sides.Sum(side => side.Cards));
                foreach (var side in round.Sides) totals[side.Side] += side.Points;
            }
        }
        Assert.Equal(totals, new[] { game.Score(0), game.Score(1) });
        Assert.True(game.Score(game.Winner.Value) >= rules.Target);
        // Sides are 0 and 1, so 1 - Winner is the losing side.
        Assert.True(game.Score(game.Winner.Value) > game.Score(1 - game.Winner.Value));
        // Once the match has a winner, NextRound throws.
        Assert.Throws<PasurRuleException>(() => game.NextRound());
    }

    // Job 2: every brain plays only legal moves through a whole round.
    [Theory]
    [InlineData("greedy")]
    [InlineData("sampler")]
    [InlineData("random")]
    [InlineData("leaver")]
    public void ABrainChoosesOnlyLegalMoves(string name)
    {
        // The sampler, random and leaver brains all share this one SeededRandom(5).
        var random = new SeededRandom(5);
        IPasurBrain brain = name switch
        {
            "greedy" => new GreedyBrain(),
            "sampler" => new SamplerBrain(random, 6),
            "random" => new RandomBrain(random),
            _ => new LeaverBrain(random),
        };
        // Dealer 0 with seed 21; only this one round is played.
        var game = new PasurGame(PasurRules.House, new SeededRandom(21), 0);
        var takes = 0;
        while (!game.RoundOver)
        {
            var view = game.ViewFor(game.Turn);
            var move = brain.Choose(view);
            Assert.Contains(move, game.Legal(game.Turn));
            // Takes are counted so the test also shows the brain takes, not only lays.
            if (!move.Lays) takes++;
            game.Play(game.Turn, move);
        }
        Assert.True(takes > 0);
    }

    // Job 3: the host keeps a table through a Doorway on 127.0.0.1, as PasurRoom joins it: seat 0 a
    // bot reading its PasurMirror that stays silent until it sits out, then sits back in; seat 1 a
    // computer seat (no cord) that the cover plays.
    [Fact]
    public async Task AHostPlaysAMatchThroughADoorwayWithASeatThatSitsOutAndBackIn()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var door = new Doorway(IPAddress.Loopback, 0);
        // The seat joins as PasurRoom.Sit does: its dress, then its hello; the room takes it at the
        // door and hears its introduction, as PasurRoom.Fill does.
        var dress = new PasurDress("gold", "blue", 2, string.Empty, string.Empty, null);
        // Joins the door as a player, then says dress and hello before the room takes the seat.
        using var seat = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
        seat.Tell(PasurLines.Dress(0, dress));
        seat.Tell(Lines.Hello("Ana"));
        // door.Next hands back the host's side of that connection.
        using var kept = await door.Next(timeout.Token);
        var (name, heard) = await Introduce(kept);

        // Seat 1 has no cord, so RoomCord reports it gone and the cover GreedyBrain plays it;
        // Target 15 keeps the match short.
        var host = new PasurHost(PasurRules.House with { Target = 15 }, new RoomCord([kept, null]), [name, PasurRoomBot], new GreedyBrain())
        {
            // Dress is by seat: what seat 0 sent, then the default for the computer seat.
            Dress = [heard, PasurDress.Everybodys],
            TurnClock = TimeSpan.FromMilliseconds(300),
            SitOutClock = TimeSpan.FromMilliseconds(150),
            CoverPause = TimeSpan.Zero,
            RoundPause = TimeSpan.Zero,
            BackEar = TimeSpan.FromMilliseconds(50),
        };
        // Hosting runs alongside the loop below, which plays seat 0.
        var hosting = host.Play(timeout.Token);

        var mirror = new PasurMirror();
        var brain = new GreedyBrain();
        // Seat 0 starts silent, letting its clock run out until the host sits it out; it then asks
        // to sit in and answers its turns.
        bool silent = true, satOut = false, satIn = false;
        while (mirror.Winner is null)
        {
            timeout.Token.ThrowIfCancellationRequested();
            var line = await seat.Hear(TimeSpan.FromMilliseconds(100));
            // A quiet 100 ms ends the loop only once the host has finished.
            if (line is null) { if (hosting.IsCompleted) break; continue; }
            Assert.True(mirror.Take(line), line);
            if (line == PasurLines.SatOut(0)) { satOut = true; silent = false; seat.Tell(PasurLines.SitIn); }
            if (line == PasurLines.SatIn(0)) satIn = true;
            // A player's door takes at most 20 lines a second, so the bot thinks a little first,
            // as PasurWired waits before it answers.
            if (!silent && line.StartsWith("pturn ") && mirror.MyTurn && mirror.Hand.Count > 0)
            {
                await Task.Delay(60, timeout.Token);
                seat.Tell(PasurLines.Take(brain.Choose(mirror.View())));
            }
        }

        var winner = await hosting;
        Assert.True(satOut && satIn);
        Assert.Null(kept.Broke);
        Assert.Equal(winner, mirror.Winner);
        Assert.Equal(host.Game.Score(0), mirror.Score(0));
        Assert.Equal(host.Game.Score(1), mirror.Score(1));
        // The mirror keeps one round for each set of numbers the host used.
        Assert.Equal(host.Numbers.Count, mirror.Rounds.Count);
        Assert.Null(mirror.Doubt);
        Assert.Equal(new[] { "Ana", PasurRoomBot }, mirror.Names);
        Assert.Equal(dress, mirror.DressOf(0));
        // Seat 1 is gone because it never had a cord.
        Assert.True(mirror.Gone[1]);
        Assert.False(mirror.Gone[0]);
    }

    /// <summary>
    /// Name given to the computer seat, later checked in the mirror's names.
    /// </summary>
    const string PasurRoomBot = "Chip";

    /// <summary>What PasurRoom.Introduce reads from a seat that has just come through the door: its
    /// dress, then its hello.</summary>
    static async Task<(string Name, PasurDress Dress)> Introduce(Cord cord)
    {
        // Default dress, kept if the seat says hello without one.
        var dress = PasurDress.Everybodys;
        // Reads until the hello, a later dress overriding an earlier one; null from Hear, meaning
        // nothing within Knocking, ends the loop and throws.
        while (await cord.Hear(Doorway.Knocking) is { } line)
        {
            if (PasurLines.IsDress(line, out _, out var worn)) dress = worn;
            else if (Lines.IsHello(line, out var name)) return (name, dress);
        }
        throw new TimeoutException("the seat never said hello");
    }

    // Job 4: each seat's PasurMirror, fed only the lines the host tells it, matches what the game
    // lets that seat know at every turn and at the end of every round.
    [Fact]
    public async Task EachSeatsMirrorKeepsTheTableTheHostKeeps()
    {
        // Declared before the cord so the callback can reach host.Game; the callback only runs
        // once Play is under way.
        PasurHost host = null!;
        var mirrors = new[] { new PasurMirror(), new PasurMirror() };
        var checkedTurns = 0;
        // Each told line is checked the moment the host tells it, so the game compared against is
        // in the same state.
        var cord = new ListeningCord((seat, line) =>
        {
            var mirror = mirrors[seat];
            Assert.True(mirror.Take(line), line);
            var game = host.Game;
            // On each turn line, the mirror's view must match the game's view for that seat field
            // by field.
            if (line.StartsWith("pturn "))
            {
                var mine = mirror.View();
                var real = game.ViewFor(seat);
                Assert.Equal(real.Hand, mine.Hand);
                Assert.Equal(real.Floor, mine.Floor);
                Assert.Equal(real.HandCounts, mine.HandCounts);
                Assert.Equal(real.Taken[0], mine.Taken[0]);
                Assert.Equal(real.Taken[1], mine.Taken[1]);
                Assert.Equal(real.Surs, mine.Surs);
                Assert.Equal(real.Score, mine.Score);
                Assert.Equal((real.Stock, real.Dealer, real.Turn, real.DealNumber, real.LastDeal),
                    (mine.Stock, mine.Dealer, mine.Turn, mine.DealNumber, mine.LastDeal));
                Assert.Equal(game.Turn == seat, mirror.MyTurn);
                checkedTurns++;
            }
            // On a round line, the mirror's last round must match the game's last round in its
            // sides and its sweeps.
            if (line.StartsWith("pround "))
            {
                Assert.True(mirror.RoundOver);
                Assert.Equal(game.Rounds[^1].Sides, mirror.LastRound!.Sides);
                Assert.Equal(game.Rounds[^1].Swept, mirror.LastRound.Swept);
            }
        });
        // No seat ever answers through this cord, so with a zero turn clock the sampler cover
        // makes every move.
        host = new PasurHost(PasurRules.House, cord, ["a", "b"], new SamplerBrain(new SeededRandom(3), 4))
        {
            TurnClock = TimeSpan.Zero, CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero, SitOutAfter = 0,
        };
        var winner = await host.Play().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.All(mirrors, mirror =>
        {
            Assert.Equal(winner, mirror.Winner);
            Assert.Null(mirror.Doubt);
            Assert.Equal(host.Game.Rounds.Count, mirror.Rounds.Count);
        });
        // The second mirror learned from its seat line that it is seat 1.
        Assert.Equal(1, mirrors[1].Me);
        Assert.True(checkedTurns > 100);
    }

    // Rules the jobs rest on.

    [Fact]
    public void ACaptureIsTakenInAnyOrderButOneNotMakingElevenIsRefused()
    {
        var game = new PasurGame(PasurRules.House, new SeededRandom(1), 0);
        // Find, on some deal, a take of two or more cards, and a number card that does not make
        // eleven with a number card on the floor.
        for (var moves = 0; ; moves++)
        {
            // Gives up after 500 moves if no deal shows both cases.
            Assert.True(moves < 500);
            var seat = game.Turn;
            var hand = game.Hand(seat);
            // Pairs a number card in hand with a floor number card whose values do not sum to
            // eleven, e.g. a 5 and a 4 make 9.
            var wrong = hand.Where(card => Takes.Value(card) is not null)
                .SelectMany(card => game.Floor.Where(on => Takes.Value(on) is { } v && v + Takes.Value(card) != 11)
                    .Select(on => new Move(card, [on])))
                .FirstOrDefault();
            if (wrong is not null)
            {
                // Takes.Allows refuses the pair, and Play throws on it.
                Assert.False(Takes.Allows(wrong.Card, game.Floor, wrong.Taken));
                Assert.Throws<PasurRuleException>(() => game.Play(seat, wrong));
            }
            var take = game.Legal(seat).FirstOrDefault(move => move.Taken.Count >= 2);
            if (take is not null)
            {
                // The same cards in reverse order make an equal move, so the order of the taken
                // cards does not matter.
                var backwards = new Move(take.Card, take.Taken.Reverse().ToArray());
                Assert.Equal(take, backwards);
                Assert.False(game.Play(seat, backwards).Move.Lays);
                // A take records its seat as LastTaker.
                Assert.Equal(seat, game.LastTaker);
                return;
            }
            // Otherwise play on, starting new rounds as needed, until such a deal comes up.
            game.Play(seat, game.Legal(seat)[0]);
            if (game.RoundOver) game.NextRound();
        }
    }

    [Theory]
    [InlineData("5H", false, false, true)]       // a number card taking the whole floor
    [InlineData("JH", false, false, true)]       // a jack clearing the floor
    [InlineData("JH", true, false, false)]       // not when the rules give a jack no sur
    [InlineData("5H", false, true, false)]       // not in the last deal
    public void ASurIsATakeThatClearsTheFloorAndIsScored(string played, bool jackNoSur, bool lastDeal, bool sur)
    {
        var rules = PasurRules.House with { JackMakesSur = !jackNoSur };
        // 2 + 4 + 5 = 11, so 5H takes both floor cards, and a jack also takes them, so either
        // clears the floor.
        Card[] floor = [C("2S"), C("4D")];
        // Exactly one taking move is expected for the played card.
        var move = Assert.Single(Takes.Moves([C(played)], floor, rules), one => !one.Lays);
        Assert.Equal(sur, Takes.MakesSur(move, floor, rules, lastDeal));
        // The tally for 3H alone scores exactly SurPoints with one sur and 0 without, so 3H is
        // worth nothing on its own.
        var tally = SideTally.Of(0, [C("3H")], sur ? 1 : 0, rules);
        Assert.Equal(sur ? rules.SurPoints : 0, tally.Points);
    }

    [Fact]
    public void AJackSweepsAllButQueensAndKingsAndAQueenTakesOnlyAQueen()
    {
        // The jack takes 3D, 9C and JD but leaves QS and KH, and the queen takes only QS.
        Card[] floor = [C("QS"), C("3D"), C("KH"), C("9C"), C("JD")];
        var jack = Assert.Single(Takes.Options(C("JC"), floor));
        Assert.Equal(new[] { C("3D"), C("9C"), C("JD") }, jack);
        Assert.Equal(new[] { C("QS") }, Assert.Single(Takes.Options(C("QH"), floor)));
        // With only a queen and a king on the floor, the jack has no take.
        Assert.Empty(Takes.Options(C("JC"), [C("QS"), C("KH")]));
    }

    [Fact]
    public void ARoundIsScoredByClubsTenOfDiamondsTwoOfClubsAcesAndJacks()
    {
        // Ranks 2 to 8 cast from ints: seven clubs, the two of clubs among them.
        var clubs = Enumerable.Range(2, 7).Select(rank => new Card(Suit.Clubs, (Rank)rank)).ToArray();
        Card[] taken = [.. clubs, C("10D"), C("AH"), C("JS")];
        var tally = SideTally.Of(1, taken, 0, PasurRules.House);
        Assert.Equal((7, true, true, true), (tally.Clubs, tally.MostClubs, tally.TenOfDiamonds, tally.TwoOfClubs));
        // 7 for most clubs, 3 for the ten of diamonds, 2 for the two of clubs, 1 for the ace and 1
        // for the jack.
        Assert.Equal(7 + 3 + 2 + 1 + 1, tally.Points);
    }

    [Fact]
    public void TheWorthOfAGameIsAPasurLineAsItIsInShelemAndKhabis()
        => Assert.True(PasurLines.IsPasur(PasurLines.Farr(3, 5)));

    [Fact]
    public void AMirrorDoubtsARoundWhoseNumbersDoNotKeepTheSeal()
    {
        var numbers = new[] { Ritual.NewNumber(), Ritual.NewNumber() };
        // Dealer 1, with the deal seeded from the two secret numbers.
        var game = new PasurGame(PasurRules.House, new SeededRandom(Ritual.Seed(numbers)), 1);
        var mirror = new PasurMirror();
        foreach (var line in new[]
        {
            PasurLines.Game(PasurRules.House, 1), PasurLines.Seat(0),
            PasurLines.Seal(1, numbers.Select(Ritual.Fingerprint)),
            PasurLines.Deal(1, 1, game.OpeningFloor), PasurLines.Hand(game.Hand(0)),
        })
            Assert.True(mirror.Take(line), line);
        Assert.Null(mirror.Doubt);
        // Opening a fresh second number is still accepted, but it sets Doubt.
        Assert.True(mirror.Take(PasurLines.Open(1, [numbers[0], Ritual.NewNumber()])));
        Assert.Contains("do not keep", mirror.Doubt);
        // An unknown line is refused.
        Assert.False(mirror.Take("pnothing 1"));
    }

    [Fact]
    public async Task TheHostRefusesAnIllegalTakeAndTheCoverPlaysAGoneSeat()
    {
        var refused = new List<string>();
        PasurHost host = null!;
        // Collects every pno line told, each one a refusal.
        var cord = new ListeningCord((seat, line) => { if (line.StartsWith("pno ")) refused.Add(line); });
        // Answer runs after each told line: on seat 0's first turn it says a take of two kings the
        // floor does not hold.
        cord.Answer = (seat, line) =>
        {
            // Seat 0 answers its first turn with a take the floor does not hold, then goes.
            if (seat == 0 && line == PasurLines.Turn(0, 1) && refused.Count == 0)
                cord.Say(0, PasurLines.Take(new Move(host.Game.Hand(0)[0], [C("KS"), C("KH")])));
            // Once any refusal has been seen, every later line marks seat 0 as left.
            if (refused.Count > 0) cord.Leave(0);
        };
        // Target 1 ends the match after the first round that scores.
        host = new PasurHost(PasurRules.House with { Target = 1 }, cord, ["a", "b"], new GreedyBrain())
        {
            TurnClock = TimeSpan.FromMilliseconds(600), CoverPause = TimeSpan.Zero, RoundPause = TimeSpan.Zero,
            BackEar = TimeSpan.FromMilliseconds(20), SitOutAfter = 0,
        };
        // Seat 1 is gone from the start, so the cover plays it throughout.
        cord.Gone1 = true;
        await host.Play().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Single(refused);
        // Both seats' gone lines reached the broadcast list.
        Assert.Contains(PasurLines.Gone(0), cord.Everyone);
        Assert.Contains(PasurLines.Gone(1), cord.Everyone);
    }

    /// <summary>PasurRoom's RoomCord, which the client keeps private: a Cord per seat, a null one
    /// for a computer seat.</summary>
    sealed class RoomCord : IPasurCord
    {
        private Cord?[] _seats;
        /// <summary>
        /// One outstanding read per seat, kept across Hear calls as in the Khabis RoomCord.
        /// </summary>
        private readonly Task<string?>?[] _pending;
        public RoomCord(Cord?[] seats) { _seats = seats; _pending = new Task<string?>[_seats.Length]; }
        public async Task<PasurSaid?> Hear(TimeSpan within)
        {
            var listening = new List<(int, Task<string?>)>();
            for (var seat = 0; seat < _seats.Length; seat++)
            {
                if (Gone(seat)) continue;
                _pending[seat] ??= _seats[seat]!.Hear(TimeSpan.FromMinutes(5));
                listening.Add((seat, _pending[seat]!));
            }
            var clock = Task.Delay(within);
            var done = await Task.WhenAny(listening.Select(one => (Task)one.Item2).Append(clock));
            if (done == clock) return null;
            // The finished read is cleared so the next Hear starts a fresh one; a null line gives
            // no PasurSaid.
            var (heard, task) = listening.First(one => one.Item2 == done);
            _pending[heard] = null;
            var line = await task;
            return line == null ? null : new PasurSaid(heard, line);
        }
        public void Tell(int seat, string line) { if (!Gone(seat)) _seats[seat]!.Tell(line); }
        public void TellAll(string line) { for (var seat = 0; seat < _seats.Length; seat++) Tell(seat, line); }
        /// <summary>
        /// A seat is gone unless it has a cord that has not broken.
        /// </summary>
        public bool Gone(int seat) { var d = _seats[seat]; return !(d != null && d.Broke == null); }
        public int Returns(int seat) => 0;
    }

    /// <summary>A cord in memory: what the host tells goes to a listener at once, and what a seat
    /// says waits for the host's Hear.</summary>
    sealed class ListeningCord(Action<int, string> told) : IPasurCord
    {
        /// <summary>
        /// Said lines wait here until Hear dequeues one.
        /// </summary>
        private readonly Queue<PasurSaid> _said = new();
        /// <summary>
        /// Sized for two seats, the only count the tests using this cord need.
        /// </summary>
        private readonly bool[] _left = new bool[2];
        public Action<int, string>? Answer { get; set; }
        /// <summary>
        /// Write-only switch that marks seat 1 as gone.
        /// </summary>
        public bool Gone1 { set => _left[1] = value; }
        public List<string> Everyone { get; } = new();
        public void Say(int seat, string line) => _said.Enqueue(new PasurSaid(seat, line));
        public void Leave(int seat) => _left[seat] = true;
        /// <summary>
        /// Returns a queued line at once; otherwise waits the full within and returns null, even if
        /// a line was queued meanwhile.
        /// </summary>
        public async Task<PasurSaid?> Hear(TimeSpan within)
        {
            if (_said.TryDequeue(out var said)) return said;
            await Task.Delay(within);
            return null;
        }
        public void Tell(int seat, string line) { told(seat, line); Answer?.Invoke(seat, line); }
        /// <summary>
        /// Broadcast lines are recorded in Everyone before each seat is told.
        /// </summary>
        public void TellAll(string line) { Everyone.Add(line); for (var seat = 0; seat < 2; seat++) Tell(seat, line); }
        public bool Gone(int seat) => _left[seat];
        public int Returns(int seat) => 0;
    }
}

/*
 * Runs a kept Hokm host over loopback with bot players and checks the door and cords beneath it.
 * Seat starts a bot that reads lines from its cord until the stop token fires, the cord breaks, a
 * drop test says so, or the "game" line arrives, and it always disposes the cord on the way out.
 * FillWithBots dials the door once per chair and waits for each to be seated before the next, and
 * Kept builds a host with short clocks over the seated table. The tests cover a whole game, a
 * dropped chair taken back through KeepDoor's resolver, a retried fill, beacon discovery, socket
 * and WebSocket dialling, and Hear after TryTake.
 */
using System.Net;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Xunit;

namespace Quamevel.Tests;

/// <summary>A kept table over loopback, wired as the client's Keeper.cs wires it.</summary>
public class HokmTableTests
{
    static readonly TimeSpan Thinking = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// Two hands to win keeps a whole game within the tests' stop timeouts.
    /// </summary>
    static readonly HokmRules Short = HokmRules.Standard with { HandsToWinGame = 2 };

    /// <summary>A bot in a chair, reading the table's lines through its mirror and answering, as Keeper.Play does.</summary>
    internal static (BotPlayer Bot, Task Done) Seat(Cord cord, HokmRules rules, string name, CancellationToken stop, Func<string, bool>? dropAt = null)
    {
        // The bot speaks straight into the cord, and Hello goes out before the read loop starts,
        // so the greeting is the first line the door hears.
        var bot = new BotPlayer(rules, Brains.Table(), name) { Say = cord.Tell };
        bot.Hello();
        var done = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // The 200 ms wait makes the loop recheck the stop token at least that often
                    // even when the table is silent.
                    var line = await cord.Hear(TimeSpan.FromMilliseconds(200));
                    // A null line with no Broke set is just a timed-out wait, so reading goes on;
                    // once Broke is set the loop ends.
                    if (line is null) { if (cord.Broke is null) continue; return; }
                    // A player whose line drops stops reading; the finally lets the cord go.
                    if (dropAt?.Invoke(line) == true) return;
                    // On its own turn the bot thinks a moment, as Keeper.Play has it, which keeps it
                    // inside the rate a player's cord allows.
                    if (bot.Mirror.Me is { } me && line == Lines.Turn(me)) await Task.Delay(Thinking);
                    bot.Take(line);
                    // The "game" line is handed to the bot first and then ends its loop, so the
                    // Done task completes after the mirror has taken it.
                    if (Lines.Verb(line) == "game") return;
                }
            }
            finally { cord.Dispose(); }
        });
        return (bot, done);
    }

    /// <summary>Sits four bots one at a time, as Keeper.FillWithBots does.</summary>
    internal static async Task<List<(BotPlayer Bot, Task Done)>> FillWithBots(Doorway door, HokmRules rules, CancellationToken stop, Func<string, bool>? dropAt = null)
    {
        var bots = new List<(BotPlayer, Task)>();
        while (door.Seated < 4)
        {
            // taken is the count before this join; only the chair that finds none seated gets the
            // drop test, so at most one bot drops.
            var taken = door.Seated;
            var cord = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
            bots.Add(Seat(cord, rules, "bot" + taken, stop, taken == 0 ? dropAt : null));
            // The next cord is not dialled until this one is seated, so bots take chairs in join
            // order; if five seconds pass, Task.Delay throws on the cancelled token and the fill
            // fails.
            using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            while (door.Seated == taken) await Task.Delay(10, wait.Token);
        }
        return bots;
    }

    internal static Host Kept(HokmRules rules, SeatedTable seated) => new(rules, seated, Brains.StandIn())
    {
        JoinClock = TimeSpan.FromSeconds(5),
        ShuffleClock = TimeSpan.FromSeconds(3),
        TurnClock = TimeSpan.FromSeconds(3),
        CutClock = TimeSpan.FromSeconds(1),
        VoteClock = TimeSpan.FromSeconds(1),
        NarasVote = true,
    };

    [Fact]
    public async Task FourBotsPlayAWholeGameOverLoopbackToAWinner()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var door = new Doorway(IPAddress.Loopback, 0);
        // Fill is started before any bot dials, so the door is already filling when FillWithBots
        // joins it.
        var filling = door.Fill(TimeSpan.FromSeconds(10));
        var bots = await FillWithBots(door, Short, stop.Token);
        using var seated = await filling;
        var host = Kept(Short, seated);

        using var keeping = new CancellationTokenSource();
        // A resolver that always answers null takes no one back through the door in this game.
        var coming = door.KeepDoor(seated, (_, _) => null, keeping.Token);
        try { await host.Play().WaitAsync(stop.Token); }
        finally { keeping.Cancel(); await coming; }
        // Waiting for every bot's task means each mirror has taken the "game" line before its
        // winner is compared.
        await Task.WhenAll(bots.Select(bot => bot.Done)).WaitAsync(stop.Token);

        Assert.NotNull(host.Game!.Winner);
        Assert.True(host.Game.Score(host.Game.Winner!.Value) >= Short.HandsToWinGame);
        foreach (var (bot, _) in bots)
        {
            // Every chair saw the same winner, and checked every hand's shuffle against its seed.
            Assert.True(host.Game.Winner == bot.Mirror.Winner, $"{bot.Name} at {bot.Mirror.Me} saw {bot.Mirror.HandsPlayed} hands and no winner");
            Assert.True(bot.Mirror.Honest, string.Join("; ", bot.Mirror.Complaints));
        }
    }

    [Fact]
    public async Task ADroppedSeatIsCoveredByTheHostAndTakenBackThroughTheDoor()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var door = new Doorway(IPAddress.Loopback, 0);
        var filling = door.Fill(TimeSpan.FromSeconds(10));
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first bot's line drops as soon as the first hand's trump is named.
        var bots = await FillWithBots(door, Short, stop.Token, line =>
        {
            // The first "hokm" line ends that bot's reader and disposes its cord; TrySetResult
            // lets a repeat call pass harmlessly.
            if (Lines.Verb(line) != "hokm") return false;
            dropped.TrySetResult();
            return true;
        });
        using var seated = await filling;
        var host = Kept(Short, seated);

        using var keeping = new CancellationTokenSource();
        // As Keeper.Returning: the seat whose name the last table line gives, while its chair is empty.
        var coming = door.KeepDoor(seated, (called, _) =>
        {
            // The latest five-word "table" line said to everybody holds one name per chair in
            // words 1 to 4, indexed by seat.
            var table = seated.SaidToEverybody().Select(Lines.Words).Last(words => words.Length == 5 && words[0] == "table");
            // A chair matches only when its name is the caller's and it is gone; with no match the
            // nullable default, null, turns the caller away.
            return Seats.All.Where(seat => table[(int)seat + 1] == called && seated.Gone(seat)).Select(seat => (Seat?)seat).FirstOrDefault();
        }, keeping.Token);
        var playing = host.Play();

        await dropped.Task.WaitAsync(stop.Token);
        // chair is replaced below once a seat is seen gone.
        var chair = Quamevel.Hokm.Core.Seat.South;
        using (var gone = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            while (!Seats.All.Any(seat => seated.Gone(seat))) await Task.Delay(10, gone.Token);
        chair = Seats.All.First(seat => seated.Gone(seat));
        // The returning bot uses the dropped bot's name, "bot0", which is what the resolver
        // matches against the table line.
        var back = Seat(await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5)), Short, "bot0", stop.Token);

        try { await playing.WaitAsync(stop.Token); }
        finally { keeping.Cancel(); await coming; }
        await back.Done.WaitAsync(stop.Token);

        // One return for the chair and the mirror's own seat together show the new bot was put
        // back in the very chair that dropped.
        Assert.Equal(1, seated.Returns(chair));
        Assert.Equal(chair, back.Bot.Mirror.Me);
        Assert.NotNull(host.Game!.Winner);
        Assert.Equal(host.Game.Winner, back.Bot.Mirror.Winner);
    }

    [Fact]
    public async Task AFillTriedAgainAfterATimeoutSeatsTheFirstChair()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var door = new Doorway(IPAddress.Loopback, 0);
        // With only one caller, a two-second fill has to time out.
        var first = door.Fill(TimeSpan.FromSeconds(2));
        using (var early = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5)))
        {
            // The Hello is what seats the early caller, raising Seated to 1 before the fill gives
            // up.
            early.Tell(Lines.Hello("early"));
            while (door.Seated == 0) await Task.Delay(10, stop.Token);
            // The timeout is checked while the early cord is still open; leaving the block
            // disposes it.
            await Assert.ThrowsAsync<TimeoutException>(() => first);
        }

        var filling = door.Fill(TimeSpan.FromSeconds(10));
        await FillWithBots(door, Short, stop.Token);
        using var seated = await filling;

        // After the retry, the first chair holds a player, so the failed fill left no chair
        // wrongly filled or skipped.
        Assert.NotNull(seated.At(Seats.All[0]));
    }

    [Fact]
    public async Task ABeaconIsFoundAroundThisMachine()
    {
        using var door = new Doorway(IPAddress.Loopback, 0);
        var code = Beacon.NewCode();
        using var beacon = new Beacon("kept", door.Port, code, IPAddress.Loopback);
        var listening = Beacon.Around(TimeSpan.FromSeconds(2.5), IPAddress.Loopback);
        beacon.Start();

        var found = await listening;

        var table = Assert.Single(found, nearby => nearby.Code == code);
        Assert.Equal("kept", table.Name);
        Assert.Equal(Beacon.Hokm, table.Game);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, door.Port), table.Where);
    }

    [Theory]
    [InlineData("127.0.0.1:{0}")]
    [InlineData("localhost:{0}")]
    public async Task AnAddressThatIsNotWsIsDialledOverASocket(string address)
    {
        using var door = new Doorway(IPAddress.Loopback, 0);
        // Next accepts a single incoming cord, bounded by its own five-second token.
        var answering = door.Next(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        using var cord = await Doorway.Join(string.Format(address, door.Port), TimeSpan.FromSeconds(5));
        using var far = await answering;

        cord.Tell(Lines.Hello("caller"));

        // The far end hears the line just as it was told, without a trailing newline.
        Assert.Equal(Lines.Hello("caller"), await far.Hear(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task HearWaitsForTheNextLineAfterALineWasTaken()
    {
        using var door = new Doorway(IPAddress.Loopback, 0);
        var answering = door.Next(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
        using var cord = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
        using var far = await answering;
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        cord.Tell("one");
        while (!far.TryTake(out _)) await Task.Delay(10, wait.Token);
        var hearing = far.Hear(TimeSpan.FromSeconds(5));
        cord.Tell("two");

        Assert.Equal("two", await hearing);
    }

    [Fact]
    public async Task AWsAddressIsDialledOverAWebSocket()
    {
        // Binding a TcpListener to port 0 and stopping it yields a free port, since an
        // HttpListener prefix needs a concrete one.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The far end answers the upgrade and reads one message.
        var heard = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            Assert.True(context.Request.IsWebSocketRequest);
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[256];
            var got = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // The message is compared without the newline the cord puts at the end of each line.
            return System.Text.Encoding.UTF8.GetString(buffer, 0, got.Count).TrimEnd('\n');
        });

        using var cord = await Doorway.Join($"ws://127.0.0.1:{port}/", TimeSpan.FromSeconds(5));
        cord.Tell(Lines.Hello("caller"));

        Assert.Equal(Lines.Hello("caller"), await heard.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}

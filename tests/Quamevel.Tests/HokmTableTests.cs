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
    static readonly HokmRules Short = HokmRules.Standard with { HandsToWinGame = 2 };

    /// <summary>A bot in a chair, reading the table's lines through its mirror and answering, as Keeper.Play does.</summary>
    internal static (BotPlayer Bot, Task Done) Seat(Cord cord, HokmRules rules, string name, CancellationToken stop)
    {
        var bot = new BotPlayer(rules, Brains.Table(), name) { Say = cord.Tell };
        bot.Hello();
        var done = Task.Run(async () =>
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    var line = await cord.Hear(TimeSpan.FromMilliseconds(200));
                    if (line is null) { if (cord.Broke is null) continue; return; }
                    bot.Take(line);
                    if (Lines.Verb(line) == "game") return;
                }
            }
            finally { cord.Dispose(); }
        });
        return (bot, done);
    }

    /// <summary>Sits four bots one at a time, as Keeper.FillWithBots does.</summary>
    internal static async Task<List<(BotPlayer Bot, Task Done)>> FillWithBots(Doorway door, HokmRules rules, CancellationToken stop)
    {
        var bots = new List<(BotPlayer, Task)>();
        while (door.Seated < 4)
        {
            var taken = door.Seated;
            var cord = await Doorway.Join(new IPEndPoint(IPAddress.Loopback, door.Port), TimeSpan.FromSeconds(5));
            bots.Add(Seat(cord, rules, "bot" + taken, stop));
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
        var filling = door.Fill(TimeSpan.FromSeconds(10));
        var bots = await FillWithBots(door, Short, stop.Token);
        using var seated = await filling;
        var host = Kept(Short, seated);

        using var keeping = new CancellationTokenSource();
        var coming = door.KeepDoor(seated, (_, _) => null, keeping.Token);
        try { await host.Play().WaitAsync(stop.Token); }
        finally { keeping.Cancel(); await coming; }
        await Task.WhenAll(bots.Select(bot => bot.Done)).WaitAsync(stop.Token);

        Assert.NotNull(host.Game!.Winner);
        Assert.True(host.Game.Score(host.Game.Winner!.Value) >= Short.HandsToWinGame);
        foreach (var (bot, _) in bots)
        {
            // Every chair saw the same winner, and checked every hand's shuffle against its seed.
            Assert.Equal(host.Game.Winner, bot.Mirror.Winner);
            Assert.True(bot.Mirror.Honest, string.Join("; ", bot.Mirror.Complaints));
        }
    }
}

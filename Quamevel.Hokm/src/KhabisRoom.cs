using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Quamevel.Hokm;

/// <summary>
/// One haft khabis table kept on this machine. It listens on its own port, posts
/// a beacon, and sits arriving far ends down in chairs; once the table is full or
/// Play is pressed, it plays the game out with bots in the empty chairs. This
/// machine's own seat joins through the same doorway as any other.
/// </summary>
public sealed class KhabisRoom
{
    /// <summary>The code the beacon posts for this table.</summary>
    public string Code { get; }

    /// <summary>This machine's own seat at the table.</summary>
    public Task<Cord> Mine { get; }

    /// <summary>How many chairs the table keeps.</summary>
    public int Players { get; }

    /// <summary>Hands needed to win.</summary>
    public int Hands { get; }

    readonly object _lock = new();
    /// <summary>
    /// Guarded by _lock; it is written from the introduction tasks and read by Here and by the play
    /// task.
    /// </summary>
    readonly List<(string name, string face, KhabisDress dress, Cord cord)> _here = [];
    /// <summary>
    /// Completes when Play is pressed or the table fills; TrySetResult keeps repeated presses
    /// harmless.
    /// </summary>
    readonly TaskCompletionSource _go = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationTokenSource _closing = new();

    /// <summary>Names for the chairs nobody sat in.</summary>
    static readonly string[] BotNames = ["Bolt", "Gear", "Chip"];

    KhabisRoom(string code, Task<Cord> mine, int players, int hands)
    {
        Code = code;
        Mine = mine;
        Players = players;
        Hands = hands;
    }

    /// <summary>Who is here so far, in the order they arrived, for the page to show.</summary>
    public IReadOnlyList<(string Name, string Face)> Here
    {
        get
        {
            lock (_lock)
                return [.. _here.Select(one => (one.name, one.face))];
        }
    }

    /// <summary>True once the play has begun.</summary>
    public bool Started { get; private set; }

    /// <summary>Why the table fell over, if it did; otherwise null.</summary>
    public string Trouble { get; private set; }

    /// <summary>Begin the play by hand, before the table is full: the title's Play button.</summary>
    public void Start() => _go.TrySetResult();

    /// <summary>Leave the table: stop listening and hang up this machine's end.</summary>
    public void Close()
    {
        _closing.Cancel();
        // The seat's cord exists only if joining succeeded; a failed or still-pending join leaves
        // nothing to hang up here.
        if (Mine.IsCompletedSuccessfully)
            Mine.Result.Dispose();
    }

    /// <summary>
    /// Take a seat at a keeper that is already open: the Connect button. Sends the
    /// face, the dress and the hello once the cord is joined.
    /// </summary>
    public static Task<Cord> Sit(IPEndPoint where, string name) =>
        Doorway.Join(where, TimeSpan.FromSeconds(10))
        .ContinueWith(joined =>
        {
            Cord cord = joined.Result;
            string face = FaceArt.Mine;
            if (face is { Length: > 0 })
                cord.Tell(Lines.Face(face));
            cord.Tell(KhabisLines.Dress(0, KhabisView.MyDress));
            cord.Tell(Lines.Hello(name));
            return cord;
        }, TaskContinuationOptions.OnlyOnRanToCompletion);

    /// <summary>
    /// Open a haft khabis table to sit at: listen, post the beacon, and keep the
    /// room until it is played out.
    /// </summary>
    public static KhabisRoom Open(string name, bool lan, int players, int hands,
        int port = 7787)
    {
        Doorway door = Keeper.Door(
            lan ? IPAddress.Any : IPAddress.Loopback, port);
        string code = Beacon.NewCode();
        var beacon = new Beacon(name, door.Port, code,
            lan ? null : IPAddress.Loopback, game: "khabis");
        beacon.Start();
        GD.Print($"keeping haft khabis table {code} of {players} to {hands} on port {door.Port}"
            + (lan ? " for the network" : " for this machine"));

        // This machine sits through the loopback doorway, the same as a far end, so its seat fills
        // a chair only by going through Fill.
        var room = new KhabisRoom(code,
            Sit(new IPEndPoint(IPAddress.Loopback, door.Port), name), players, hands);
        _ = Task.Run(async () =>
        {
            try
            {
                Task fill = room.Fill(door);

                // The play opens by hand whenever somebody presses Play, or at a
                // full table by itself, whichever comes first.
                await Task.WhenAny(room._go.Task, fill,
                    Task.Delay(Timeout.Infinite, room._closing.Token));
                // WhenAny also returns when Close cancels, and in that case no play begins.
                if (room._closing.IsCancellationRequested)
                    return;
                room.Started = true;

                // Those who sat, in the order they arrived, with bot names and
                // empty chairs behind them up to the count the table was keeping.
                (string name, string face, KhabisDress dress, Cord cord)[] sat;
                lock (room._lock)
                    sat = [.. room._here];
                // Seated names come first in arrival order, then bot names; with four chairs and
                // one sitter this gives the sitter, Bolt, Gear, Chip. More than three empty chairs
                // would leave too few names.
                string[] players = [.. sat.Select(one => one.name)
                    .Concat(BotNames).Take(room.Players)];
                // Null marks a chair with no cord, which RoomCord.Gone reports as gone, so the
                // host plays it with the bot brain.
                Cord[] chairs = [.. sat.Select(one => one.cord)
                    .Concat(Enumerable.Repeat<Cord>(null, room.Players)).Take(room.Players)];
                KhabisDress[] customs = [.. sat.Select(one => one.dress)
                    .Concat(Enumerable.Repeat(KhabisDress.Everybodys, room.Players))
                    .Take(room.Players)];

                var host = new KhabisHost(KhabisRules.House with
                {
                    Players = room.Players,
                    HandsToWin = room.Hands,
                }, new RoomCord(chairs), players, new HardBrain())
                { Dress = customs, Faces = [.. sat.Select(one => one.face ?? string.Empty)] };

                await host.Play(room._closing.Token);
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                room.Trouble = error.Message;
                GD.PrintErr($"the haft khabis table fell over: {error.Message}");
            }
            finally
            {
                beacon.Dispose();
                door.Dispose();
                lock (room._lock)
                    foreach (var one in room._here)
                        one.cord.Dispose();
            }
        });
        return room;
    }

    /// <summary>Sit each arriving far end down in a chair until the table is full.</summary>
    async Task Fill(Doorway door)
    {
        var full = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        // Looping stops once the table fills or Play is pressed; a cord caught between those
        // moments is taken and dropped rather than left inside the doorway.
        while (!full.Task.IsCompleted && !_go.Task.IsCompleted)
        {
            Task<Cord> next = door.Next(waiting.Token);
            Task arrival = await Task.WhenAny(next, full.Task, _go.Task);
            if (arrival != next)
            {
                // Cancelling the linked token ends the pending wait only; _closing itself is
                // untouched, so the room keeps going into play.
                waiting.Cancel();
                // The wait may already have completed with a cord before the cancel landed, so it
                // is awaited and disposed; a cancelled wait throws, and both paths leave the loop.
                try { (await next).Dispose(); break; }
                catch (Exception) { break; }
            }
            Cord cord = await next;

            // Each arrival is introduced on its own task so a slow far end cannot hold up the
            // doorway for the next one.
            _ = Task.Run(async () =>
            {
                try
                {
                    (string name, string face, KhabisDress dress)? sits = await Introduce(cord);
                    if (sits is { } one)
                    {
                        lock (_lock)
                            if (_here.Count < Players && !_go.Task.IsCompleted
                                && !_closing.IsCancellationRequested)
                            {
                                _here.Add((one.name, one.face, one.dress, cord));
                                if (_here.Count == Players)
                                    full.TrySetResult();
                                return;
                            }
                        cord.Tell(Lines.No("the table is full"));
                    }
                }
                catch (Exception) { }
                // Reached by a cord that never said hello, one turned away, or one whose
                // introduction threw; only seated cords are kept, and those are disposed when the
                // room ends.
                cord.Dispose();
            });
        }
        // A full table starts play on its own, the same as pressing Play.
        if (full.Task.IsCompleted)
            _go.TrySetResult();
    }

    /// <summary>Read the face and the hello an arriving cord opens with; null if it never sits down.</summary>
    static async Task<(string name, string face, KhabisDress dress)?> Introduce(Cord cord)
    {
        string face = null;
        KhabisDress dress = KhabisDress.Everybodys;
        var patience = Stopwatch.StartNew();
        // At most 40 lines are read; a far end that keeps sending faces or dresses without a hello
        // is dropped even while time remains.
        for (int heard = 0; heard < 40; heard++)
        {
            // Every read shares a single Doorway.Knocking budget, so a far end cannot stretch its
            // introduction past that total by trickling lines in.
            TimeSpan left = Doorway.Knocking - patience.Elapsed;
            if (left <= TimeSpan.Zero)
                return null;
            string card = await cord.Hear(left);
            if (card is null || card.Length > 4096)
                return null;
            if (Lines.IsFace(card, out string painted))
                face = painted;
            else if (KhabisLines.IsDress(card, out _, out KhabisDress worn))
                dress = worn;
            else
                return Lines.IsHello(card, out string name) ? (name, face, dress) : null;
        }
        return null;
    }

    /// <summary>The keeper's dealer-side cord: every chair talked to over its own
    /// far-end cord.</summary>
    private sealed class RoomCord(Cord[] chairs) : IKhabisCord
    {
        readonly Cord[] _chairs = chairs;
        readonly Task<string>[] _pending = new Task<string>[chairs.Length];

        public async Task<KhabisSaid?> Hear(TimeSpan within)
        {
            var listening = new List<(int chair, Task<string> done)>();
            for (int chair = 0; chair < _chairs.Length; chair++)
                if (!Gone(chair))
                {
                    // A hear still pending from an earlier round is reused, not restarted, so a
                    // line arriving after that round's clock ran out is not lost.
                    _pending[chair] ??= _chairs[chair].Hear(TimeSpan.FromMinutes(5));
                    listening.Add((chair, _pending[chair]));
                }

            // The round's clock and the listening chairs race: the first chair to
            // speak is the result; if the clock wins, the pending hears carry over
            // into the next round.
            var clock = Task.Delay(within);
            Task done = await Task.WhenAny(listening.Select(one => (Task)one.done).Append(clock));
            if (done == clock)
                return null;
            var (heard, finished) = listening.First(one => one.done == done);
            // Clearing only the finished chair means the next Hear opens a fresh listen for it,
            // while the other chairs keep theirs.
            _pending[heard] = null;
            string card = await finished;
            return card is null ? null : new KhabisSaid(heard, card);
        }

        public void Tell(int chair, string line)
        {
            if (!Gone(chair))
                _chairs[chair].Tell(line);
        }

        public void TellAll(string line)
        {
            for (int chair = 0; chair < _chairs.Length; chair++)
                Tell(chair, line);
        }

        public bool Gone(int chair) =>
            _chairs[chair] is not { } cord || cord.Broke is not null;

        public int Returns(int chair) => 0;
    }
}

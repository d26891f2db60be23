/*
 * Hosts a four-seat Shelem table. It opens a listening door and a discovery beacon, seats the host
 * through its own loopback connection, and admits up to four players who introduce themselves. It
 * then plays a ShelemHost game, with bot names and null connections filling any empty chairs. Open
 * starts a background task that fills seats until Start is called, the table fills or Close
 * cancels. It then copies the seated list under the lock, plays, and disposes everything in its
 * finally block. RoomCord adapts the per-chair connections to the game's cord interface.
 */
using System.Diagnostics;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Transport;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;
using net = Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed class ShelemRoom
{
    private readonly object _lock = new();
    /// <summary>
    /// Seated players in arrival order, guarded by _lock; the list index becomes the chair number
    /// when play begins.
    /// </summary>
    private readonly List<(string Name, string Face, IReadOnlyList<string> Worn, ShelemDress Dress, Cord Con)> _here = new();
    /// <summary>
    /// Completes when Start is called or Fill sees four seats; asynchronous continuations keep the
    /// waiting code off the caller's thread.
    /// </summary>
    private readonly TaskCompletionSource _go = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancels seat filling, the game and the wait in Open's background task.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    private ShelemRoom(string code, Task<Cord> mine, int gameTo, bool jokers)
    {
        Code = code;
        Mine = mine;
        GameTo = gameTo;
        Jokers = jokers;
    }

    public bool Jokers { get; }
    public string Code { get; }
    public Task<Cord> Mine { get; }
    public int GameTo { get; }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while Fill is still adding
    /// players.
    /// </summary>
    public IReadOnlyList<(string Name, string Face)> Here
    {
        get
        {
            lock (_lock)
                return _here.Select(one => (one.Name, one.Face)).ToArray();
        }
    }
    public bool Started { get; private set; }
    public string? Trouble { get; private set; }

    private static readonly string[] BotNames = ["Bolt", "Gear", "Chip"];

    /// <summary>
    /// TrySetResult makes repeated calls harmless; starting early plays with whoever is seated,
    /// padded with bots.
    /// </summary>
    public void Start() => _go.TrySetResult();

    /// <summary>
    /// Disposes the host's own connection only if its join succeeded; the server-side ends are
    /// disposed by Open's finally block.
    /// </summary>
    public void Close()
    {
        _closing.Cancel();
        if (Mine.IsCompletedSuccessfully)
            Mine.Result.Dispose();
    }

    /// <summary>
    /// Hello goes last because Introduce stops reading once it sees Hello. With
    /// OnlyOnRanToCompletion, a faulted or timed-out join leaves the returned task canceled.
    /// </summary>
    public static Task<Cord> Sit(System.Net.IPEndPoint where, string name) => Doorway.Join(where, TimeSpan.FromSeconds(10))
        .ContinueWith(joined =>
        {
            var mine = joined.Result;
            if (FaceArt.Mine is { Length: > 0 } face)
                mine.Tell(net.Lines.Face(face));
            foreach (var line in Hokm.Net.FlourishLines.Mine(Flourishes.MyWorn))
                mine.Tell(line);
            mine.Tell(ShelemLines.Dress(0, ShelemView.MyDress));
            mine.Tell(net.Lines.Hello(name));
            return mine;
        }, TaskContinuationOptions.OnlyOnRanToCompletion);

    public static ShelemRoom Open(string name, bool lan, int gameTo, bool jokers = false, int port = 7787)
    {
        var keep = Keeper.Door(lan ? System.Net.IPAddress.Any : System.Net.IPAddress.Loopback, port);
        var code = Beacon.NewCode();
        var beacon = new Beacon(name, keep.Port, code, lan ? null : System.Net.IPAddress.Loopback, "shelem");
        beacon.Start();
        GD.Print($"keeping shelem table {code} to {gameTo}{(jokers ? " with jokers" : string.Empty)} on port {keep.Port}{(lan ? " for the network" : " for this machine")}");
        // The host joins through loopback, so its seat is taken by the same Fill path as remote
        // players.
        var room = new ShelemRoom(code, Sit(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, keep.Port), name), gameTo, jokers);
        _ = Task.Run(async () =>
        {
            try
            {
                var fill = room.Fill(keep);
                // A Task.Delay whose token is canceled completes as canceled; WhenAny does not
                // throw on it, so the closing flag is checked next.
                await Task.WhenAny(room._go.Task, fill, Task.Delay(Timeout.Infinite, room._closing.Token));
                if (room._closing.IsCancellationRequested)
                    return;
                room.Started = true;
                (string Name, string Face, IReadOnlyList<string> Worn, ShelemDress Dress, Cord Con)[] chairs;
                lock (room._lock)
                    chairs = room._here.ToArray();
                const int seats = 4;
                // Each array is padded to four seats. For example, with two seated players: names
                // [p1, p2, Bolt, Gear], connections [c1, c2, null, null], and default dress and
                // empty flourishes for chairs 2 and 3.
                var names = chairs.Select(one => one.Name).Concat(BotNames).Take(seats).ToArray();
                var conns = chairs.Select(one => (Cord?)one.Con).Concat(Enumerable.Repeat<Cord?>(null, seats)).Take(seats).ToArray();
                var dress = chairs.Select(one => one.Dress).Concat(Enumerable.Repeat(ShelemDress.Everybodys, seats)).Take(seats).ToArray();
                var worn = chairs.Select(one => one.Worn)
                    .Concat(Enumerable.Repeat<IReadOnlyList<string>>([], seats)).Take(seats).ToArray();
                // A player who sent no face has a null Face, mapped here to an empty string; bot
                // faces line up with the bot names used above.
                var faces = chairs.Select(one => one.Face ?? string.Empty).Concat(BotNames.Select(FaceArt.ForBot)).Take(seats).ToArray();
                var rules = ShelemRules.HouseOf(jokers) with { GameTo = gameTo };
                await new ShelemHost(rules, new RoomCord(conns), names, new HardBrain(new SeededRandom((ulong)Random.Shared.NextInt64())))
                {
                    Dress = dress,
                    Faces = faces,
                    Worn = worn,
                }.Play(room._closing.Token);
                // Play has finished here, and connections stay open two more seconds before the
                // finally block disposes them.
                await Task.Delay(TimeSpan.FromSeconds(2));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Keeps the failure message for callers to read; a cancellation is caught above
                // and leaves Trouble null.
                room.Trouble = ex.Message;
                GD.PrintErr($"the shelem table fell over: {ex.Message}");
            }
            finally
            {
                beacon.Dispose();
                keep.Dispose();
                // Disposed under the lock because a late Fill task may still be checking _here.
                lock (room._lock)
                    foreach (var one in room._here)
                        one.Con.Dispose();
            }
        });
        return room;
    }

    private sealed class RoomCord(Cord?[] chairs) : IShelemCord
    {
        /// <summary>
        /// One outstanding read per chair, kept across Hear calls. When Hear times out, the
        /// unfinished read is reused next time rather than a second read being started on the same
        /// connection.
        /// </summary>
        private readonly Task<string?>?[] _pending = new Task<string?>?[chairs.Length];

        public async Task<ShelemSaid?> Hear(TimeSpan within)
        {
            var listening = new List<(int Chair, Task<string?> Said)>();
            for (var chair = 0; chair < chairs.Length; chair++)
            {
                if (Gone(chair)) continue;
                // Each read has its own five-minute limit, separate from the caller's within.
                _pending[chair] ??= chairs[chair]!.Hear(TimeSpan.FromMinutes(5));
                listening.Add((chair, _pending[chair]!));
            }

            var clock = Task.Delay(within);
            var done = await Task.WhenAny(listening.Select(one => one.Said).Append(clock));
            if (done == clock)
                return null;
            var (heard, pending) = listening.First(one => one.Said == done);
            // Clearing the slot makes the next Hear start a fresh read for this chair only.
            _pending[heard] = null;
            var said = await pending;
            // A null line, from a read timeout or a closed connection, is reported as hearing
            // nothing.
            return said is null ? null : new ShelemSaid(heard, said);
        }

        public void Tell(int chair, string line)
        {
            if (Gone(chair)) return;
            chairs[chair]!.Tell(line);
        }

        public void TellAll(string line)
        {
            for (var chair = 0; chair < chairs.Length; chair++)
                Tell(chair, line);
        }

        /// <summary>
        /// Bot chairs have no connection, so they always count as gone and are skipped by Tell and
        /// Hear.
        /// </summary>
        public bool Gone(int chair) => chairs[chair] is not { } one || one.Broke is not null;

        public int Returns(int chair) => 0;
    }

    /// <summary>
    /// Accepts connections until the table fills or play starts. Each connection is introduced on
    /// its own task, so a slow newcomer doesn't hold up the door.
    /// </summary>
    private async Task Fill(Doorway door)
    {
        var full = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        while (!full.Task.IsCompleted && !_go.Task.IsCompleted)
        {
            var next = door.Next(waiting.Token);
            var done = await Task.WhenAny(next, full.Task, _go.Task);
            // When the table fills or Start wins, the pending accept is canceled; a connection
            // that slipped in anyway is disposed, and a cancellation exception just ends the loop.
            if (done != next)
            {
                waiting.Cancel();
                try { (await next).Dispose(); break; }
                catch (Exception) { break; }
            }
            var cord = await next;
            _ = Task.Run(async () =>
            {
                try
                {
                    var who = await Introduce(cord);
                    if (who is { } ready)
                    {
                        lock (_lock)
                            if (_here.Count < 4 && !_go.Task.IsCompleted && !_closing.IsCancellationRequested)
                            {
                                _here.Add((ready.Name, ready.Face, ready.Worn, ready.Dress, cord));
                                if (_here.Count == 4)
                                    full.TrySetResult();
                                return;
                            }
                        cord.Tell(net.Lines.No("the table is full"));
                    }
                }
                catch (Exception) { }
                // Reached when the introduction failed, was refused or threw; seated connections
                // returned earlier.
                cord.Dispose();
            });
        }
        // Only a full table completes _go here; when Start ended the loop, _go is already
        // complete.
        if (full.Task.IsCompleted)
            _go.TrySetResult();
    }

    /// <summary>
    /// Collects face, flourishes and dress until a Hello line names the player. It returns null on
    /// a closed connection, a line over 4096 characters, running out of time, or 40 lines without
    /// Hello. Unrecognised lines are ignored but still count toward the 40.
    /// </summary>
    private static async Task<(string Name, string Face, IReadOnlyList<string> Worn, ShelemDress Dress)?> Introduce(Cord cord)
    {
        var face = (string?)null;
        var worn = new List<string>();
        var dress = ShelemDress.Everybodys;
        var clock = Stopwatch.StartNew();
        for (var lines = 0; lines < 40; lines++)
        {
            // One deadline of Doorway.Knocking covers the whole introduction, not each line
            // separately.
            var remaining = Doorway.Knocking - clock.Elapsed;
            if (remaining <= TimeSpan.Zero) return null;
            var line = await cord.Hear(remaining);
            if (line is null || line.Length > 4096) return null;
            if (net.Lines.IsFace(line, out var seen))
                face = seen;
            else if (Hokm.Net.FlourishLines.IsMine(line, out var mine))
                worn.AddRange(mine.Select(Hokm.Net.FlourishLines.Write).OfType<string>());
            else if (ShelemLines.IsDress(line, out _, out var wore))
                dress = wore;
            else if (net.Lines.IsHello(line, out var name))
                return (name, face!, worn, dress);
        }
        return null;
    }
}

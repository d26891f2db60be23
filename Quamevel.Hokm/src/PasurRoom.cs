/*
 * Hosts a two-seat pasur table. Open binds a listening door, advertises it with a beacon under a
 * fresh code, and seats the local player by joining its own door over loopback through Sit. A
 * background task runs Fill, which accepts connections and reads each joiner's handshake with
 * Introduce. This continues until two players are seated, Start is called or Close cancels. The
 * seated snapshot, padded with bot seats, then goes to a PasurHost that talks to the players
 * through RoomCord. _here, _go and _closing are shared between these tasks, and _here is touched
 * only under _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Quamevel.Pasur.Net;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm
{
    public sealed class PasurRoom
    {
        public const string BotName = "Chip";
        private readonly object _lock = new();
        /// <summary>
        /// Seated players in arrival order, at most two. Each entry keeps its handshake data and
        /// the server-side cord, which the finally block in Open disposes.
        /// </summary>
        private readonly List<(string Name, string Face, IReadOnlyList<string> Worn, PasurDress Dress, Transport.Cord Cord)> _here = new();
        /// <summary>
        /// Completed by Start, or by Fill once two are seated. It releases the game task in Open
        /// and stops Fill from accepting more.
        /// </summary>
        private readonly TaskCompletionSource _go = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Cancelled by Close. It ends the wait for the start, the accept loop and the game.
        /// </summary>
        private readonly CancellationTokenSource _closing = new();
        private PasurRoom(string code, Task<Transport.Cord> mine) { Code = code; Mine = mine; }

        public string Code { get; }
        public Task<Transport.Cord> Mine { get; }
        /// <summary>
        /// Copies under the lock, so callers get a snapshot that later joins cannot change.
        /// </summary>
        public IReadOnlyList<(string Name, string Face)> Here { get { lock (_lock) return _here.Select(one => (one.Name, one.Face)).ToArray(); } }
        public bool Started { get; private set; }
        public string Trouble { get; private set; }

        public void Start() { _go.TrySetResult(); }
        /// <summary>
        /// Disposes the local player's cord only if the join already succeeded. Server-side cords
        /// are disposed by the game task's finally block.
        /// </summary>
        public void Close() { _closing.Cancel(); if (Mine.IsCompletedSuccessfully) Mine.Result.Dispose(); }

        public static Task<Transport.Cord> Sit(IPEndPoint where, string name)
            => Transport.Doorway.Join(where, TimeSpan.FromSeconds(10)).ContinueWith(joined =>
            {
                // The continuation runs only on success, so a failed or timed-out join leaves the
                // returned task canceled. Lines go out in the order Introduce expects: optional
                // face, flourishes, dress, then hello, which must come last because Introduce
                // stops at it.
                var drop = joined.Result;
                if (!string.IsNullOrEmpty(FaceArt.Mine)) drop.Tell(Lines.Face(FaceArt.Mine));
                foreach (var line in FlourishLines.Mine(Flourishes.MyWorn)) drop.Tell(line);
                drop.Tell(PasurLines.Dress(0, PasurView.MyDress));
                drop.Tell(Lines.Hello(name));
                return drop;
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

        public static PasurRoom Open(string name, bool lan, int port = 7787)
        {
            // Binds every interface when lan is true, otherwise loopback only. The beacon and the
            // self-join use door.Port rather than port.
            var door = Keeper.Door(lan ? IPAddress.Any : IPAddress.Loopback, port);
            var code = Transport.Beacon.NewCode();
            var beacon = new Transport.Beacon(name, door.Port, code, lan ? null : IPAddress.Loopback, "pasur");
            beacon.Start();
            Godot.GD.Print($"keeping pasur table {code} on port {door.Port}{(lan ? " for the network" : " for this machine")}");
            var room = new PasurRoom(code, Sit(new IPEndPoint(IPAddress.Loopback, door.Port), name));
            _ = Task.Run(async () =>
            {
                try
                {
                    var filling = room.Fill(door);
                    // Never completes by itself; it finishes only when _closing is cancelled, so
                    // Close wakes the wait below.
                    var clock = Task.Delay(-1, room._closing.Token);
                    await Task.WhenAny(room._go.Task, filling, clock);
                    // Closing before the start skips play, and finally still releases the beacon,
                    // door and cords.
                    if (room._closing.IsCancellationRequested) return;
                    room.Started = true;
                    (string Name, string Face, IReadOnlyList<string> Worn, PasurDress Dress, Transport.Cord Cord)[] taken;
                    lock (room._lock) taken = room._here.ToArray();
                    // Pads to two seats: one player gives [name, Chip], none gives [Chip, Chip].
                    // Padded seats get a null cord, which RoomCord treats as gone, no worn
                    // flourishes and the Everybodys dress.
                    var names = taken.Select(one => one.Name).Concat(Enumerable.Repeat(BotName, 2)).Take(2).ToArray();
                    var cords = taken.Select(one => one.Cord).Concat(Enumerable.Repeat<Transport.Cord>(null, 2)).Take(2).ToArray();
                    var worn = taken.Select(one => one.Worn).Concat(Enumerable.Repeat<IReadOnlyList<string>>(Array.Empty<string>(), 2)).Take(2).ToArray();
                    var dress = taken.Select(one => one.Dress).Concat(Enumerable.Repeat(PasurDress.Everybodys, 2)).Take(2).ToArray();
                    await new PasurHost(PasurRules.House, new RoomCord(cords), names, new GreedyBrain()) { Worn = worn, Dress = dress, Faces = taken.Select(one => one.Face ?? string.Empty).ToArray() }.Play(room._closing.Token);
                    // Keeps the cords open two more seconds after play ends, before finally
                    // disposes them.
                    await Task.Delay(TimeSpan.FromSeconds(2));
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { room.Trouble = e.Message; Godot.GD.PrintErr("the pasur table fell over: " + e.Message); }
                finally
                {
                    beacon.Dispose(); door.Dispose();
                    lock (room._lock) foreach (var one in room._here) one.Cord.Dispose();
                }
            });
            return room;
        }

        /// <summary>
        /// Accepts connections until the table is full or _go completes. Each connection is
        /// introduced in its own task, so a slow joiner does not hold up the next accept.
        /// </summary>
        private async Task Fill(Transport.Doorway door)
        {
            var full = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
            while (!full.Task.IsCompleted && !_go.Task.IsCompleted)
            {
                var next = door.Next(waiting.Token);
                // If the table fills or starts first, the pending accept is cancelled. A cord it
                // may already have produced is disposed, and errors from it are ignored.
                if (await Task.WhenAny(next, full.Task, _go.Task) != next) { waiting.Cancel(); try { (await next).Dispose(); } catch { } break; }
                var cord = await next;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var who = await Introduce(cord);
                        if (who != null)
                        {
                            lock (_lock)
                            {
                                // Rechecked under the lock because several introductions can
                                // finish at once. A third joiner, or one finishing after the start
                                // or during close, is refused.
                                if (_here.Count < 2 && !_go.Task.IsCompleted && !_closing.IsCancellationRequested)
                                {
                                    _here.Add((who.Value.Name, who.Value.Face, who.Value.Worn, who.Value.Dress, cord));
                                    if (_here.Count == 2) full.TrySetResult();
                                    // Returning here skips the Dispose below, because the cord now
                                    // belongs to _here.
                                    return;
                                }
                            }
                            cord.Tell(Lines.No("the table is full"));
                        }
                    }
                    catch { }
                    cord.Dispose();
                });
            }
            // A full table starts the game without waiting for Start.
            if (full.Task.IsCompleted) _go.TrySetResult();
        }

        /// <summary>
        /// Returns null on a timeout, a closed cord, a line over 4096 characters, an unexpected
        /// line, or 40 lines without hello.
        /// </summary>
        private static async Task<(string Name, string Face, IReadOnlyList<string> Worn, PasurDress Dress)?> Introduce(Transport.Cord cord)
        {
            string face = null;
            var worn = new List<string>();
            var dress = PasurDress.Everybodys;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (var said = 0; said < 40; said++)
            {
                // The whole handshake shares one Knocking budget, and each read gets only the time
                // that remains.
                var lap = Transport.Doorway.Knocking - clock.Elapsed;
                if (lap <= TimeSpan.Zero) return null;
                var line = await cord.Hear(lap);
                if (line == null || line.Length > 4096) return null;
                if (Lines.IsFace(line, out var one)) face = one;
                else if (FlourishLines.IsMine(line, out var picked)) worn.AddRange(picked.Select(FlourishLines.Write).OfType<string>());
                else if (PasurLines.IsDress(line, out _, out var cloth)) dress = cloth;
                else return Lines.IsHello(line, out var name) ? (name, face, worn, dress) : ((string Name, string Face, IReadOnlyList<string> Worn, PasurDress Dress)?)null;
            }
            return null;
        }

        /// <summary>
        /// Adapts the seat cords to IPasurCord for PasurHost. A seat with a null or broken cord
        /// counts as gone.
        /// </summary>
        private sealed class RoomCord : IPasurCord
        {
            private Transport.Cord[] _seats;
            /// <summary>
            /// Holds one outstanding read per seat across Hear calls. A read that outlasts within
            /// is reused on the next call instead of being lost or doubled.
            /// </summary>
            private readonly Task<string>[] _pending;
            public RoomCord(Transport.Cord[] seats) { _seats = seats; _pending = new Task<string>[_seats.Length]; }
            public async Task<PasurSaid?> Hear(TimeSpan within)
            {
                var listening = new List<(int, Task<string>)>();
                for (var seat = 0; seat < _seats.Length; seat++)
                {
                    if (Gone(seat)) continue;
                    _pending[seat] ??= _seats[seat].Hear(TimeSpan.FromMinutes(5));
                    listening.Add((seat, _pending[seat]));
                }
                // With no live seats only the clock is awaited, so Hear returns null after within.
                var clock = Task.Delay(within);
                var done = await Task.WhenAny(listening.Select(one => (Task)one.Item2).Append(clock));
                if (done == clock) return null;
                var (heard, task) = listening.First(one => one.Item2 == done);
                // Cleared so the next Hear starts a fresh read for this seat.
                _pending[heard] = null;
                var line = await task;
                // A null line from the seat's read also yields null, the same result as a timeout.
                return line == null ? null : new PasurSaid(heard, line);
            }
            public void Tell(int seat, string line) { if (!Gone(seat)) _seats[seat].Tell(line); }
            public void TellAll(string line) { for (var seat = 0; seat < _seats.Length; seat++) Tell(seat, line); }
            public bool Gone(int seat) { var d = _seats[seat]; return !(d != null && d.Broke == null); }
            public int Returns(int seat) => 0;
        }
    }
}

/*
 * Seats up to four cords, funnels every line they send into one shared queue, and sends lines back
 * to one chair or to all. Each seated cord gets its own Carry loop that reads from it and enqueues
 * the cord with its line. Hear dequeues, maps the cord back to its current chair, and drops lines
 * from cords that no longer sit anywhere. TellAll records every line that is not a passing one, so
 * Return can replay that history to a cord that rejoins. Wherever both locks are held, _voice is
 * taken before _chairs, so the lock order never inverts.
 */
using System.Collections;
using System.Collections.Concurrent;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm.Transport;

public sealed class SeatedTable : ITableCord, IDisposable
    {
        /// <summary>
        /// Cap on lines queued but not yet heard, across all four chairs; Carry drops the cord
        /// whose line would push the count past it.
        /// </summary>
        public const int MostWaiting = 1000;

        private readonly Cord[] _cords = new Cord[4];
        /// <summary>
        /// Per-chair count of successful Return calls; Swap moves the counts along with the cords.
        /// </summary>
        private readonly int[] _returns = new int[4];
        /// <summary>
        /// History replayed by Return; passing lines are never stored here.
        /// </summary>
        private readonly List<string> _everybody = [];
        private readonly ConcurrentQueue<(Cord Cord, string Line)> _said = new();
        private readonly SemaphoreSlim _bell = new(0);
        private readonly CancellationTokenSource _closing = new();
        private readonly object _chairs = new();
        private readonly object _voice = new();
        /// <summary>
        /// Lines sitting in _said that Hear has not yet taken, changed only through Interlocked.
        /// </summary>
        private int _waiting;

        public SeatedTable() { }

        /// <summary>
        /// Seeds the history with earlier lines, filtered by the same rule TellAll applies.
        /// </summary>
        public SeatedTable(IEnumerable<string> saidSoFar) =>
            _everybody.AddRange(saidSoFar.Where(line => !Passing(line)));

        /// <summary>Put a cord in a chair and start carrying what it says into the hand.</summary>
        public void Sit(Seat seat, Cord cord)
        {
            // Unlike Return, this replays nothing and does not dispose a cord already in the
            // chair.
            lock (_chairs)
                _cords[(int)seat] = cord;
            _ = Task.Run(() => Carry(cord));
        }

        public bool Return(Seat seat, Cord cord) => Return(seat, cord, false);

        /// <summary>
        /// Put a returning cord in a chair, dropping the cord that sat there, and catch it up on what everybody
        /// has been told. Refuse if the cord already sits there, or if the chair's cord is still live and
        /// <paramref name="evenIfLive"/> is false.
        /// </summary>
        public bool Return(Seat seat, Cord cord, bool evenIfLive)
        {
            Cord old;
            lock (_voice)
            {
                // Holding _voice across the chair change and the replay keeps Tell and TellAll
                // from slipping a line in, so the cord gets the history, then caughtup, then live
                // lines, in that order.
                lock (_chairs)
                {
                    old = _cords[(int)seat];
                    if (ReferenceEquals(old, cord)) return false;
                    // A chair whose cord has not broken is refused unless the caller forces it; an
                    // empty chair is always taken.
                    if (!evenIfLive && old is not null && old.Broke is null) return false;
                    _cords[(int)seat] = cord;
                    _returns[(int)seat]++;
                }

                cord.Tell(Lines.Catchup(_everybody.Count));
                foreach (string line in _everybody) cord.Tell(line);
                cord.Tell("caughtup");
            }
            // Disposed outside the locks; its Carry loop then ends because the cord broke or no
            // longer sits in any chair.
            old?.Dispose();
            _ = Task.Run(() => Carry(cord));
            return true;
        }

        public Cord? At(Seat seat)
        {
            lock (_chairs)
                return _cords[(int)seat];
        }

        public string[] SaidToEverybody()
        {
            lock (_voice)
                return _everybody.ToArray();
        }

        /// <summary>
        /// Change which cords are in which chairs, keeping the count of returns with the player that made it.
        /// </summary>
        public void Swap(Seat one, Seat other)
        {
            // Same lock order as Return, so a swap cannot interleave with a replay or a Tell.
            lock (_voice)
            lock (_chairs)
                (_cords[(int)one], _cords[(int)other], _returns[(int)one], _returns[(int)other]) =
                    (_cords[(int)other], _cords[(int)one], _returns[(int)other], _returns[(int)one]);
        }

        public async Task<Said?> Hear(TimeSpan within)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                // The budget shrinks on each pass: with within at 2s and 1.5s already spent on
                // dropped lines, the next wait is 0.5s; past 2s it is zero, so only a line already
                // queued is heard. An infinite wait passes through unchanged.
                TimeSpan left = within == Timeout.InfiniteTimeSpan ? within : Max(within - clock.Elapsed, TimeSpan.Zero);
                if (!await _bell.WaitAsync(left)) return null;
                if (!_said.TryDequeue(out var said)) return null;

                Interlocked.Decrement(ref _waiting);
                // A line from a cord that has since been replaced, or swapped out of every chair,
                // is discarded and the loop waits again.
                if (ChairOf(said.Cord) is { } chair) return new Said(chair, said.Line);
            }
        }

        private static TimeSpan Max(TimeSpan one, TimeSpan other) => one > other ? one : other;

        private static bool Passing(string line) =>
            Lines.Verb(line) is "said" or "threw" or "mood" or "piled" or "squared";

        public void Tell(Seat seat, string line)
        {
            lock (_voice)
                At(seat)?.Tell(line);
        }

        public void TellAll(string line)
        {
            lock (_voice)
            {
                if (!Passing(line)) _everybody.Add(line);
                foreach (Seat seat in Seats.All)
                    At(seat)?.Tell(line);
            }
        }

        public bool Gone(Seat seat)
        {
            Cord? cord = At(seat);
            // An empty chair counts as gone, the same as a broken cord.
            return cord is null || cord.Broke is not null;
        }

        public int Returns(Seat seat)
        {
            lock (_chairs)
                return _returns[(int)seat];
        }

        private async Task Carry(Cord cord)
        {
            try
            {
                // The 250ms poll lets the loop notice Dispose even while the cord stays silent.
                while (!_closing.IsCancellationRequested)
                {
                    string? line = await cord.Hear(TimeSpan.FromMilliseconds(250));
                    if (line is null)
                    {
                        if (cord.Broke is not null) break;
                        continue;
                    }
                    if (ChairOf(cord) is null) break;
                    // With 1000 lines already queued, the next increment reaches 1001; it is
                    // undone and this cord is disposed, so the queue stops growing.
                    if (Interlocked.Increment(ref _waiting) > MostWaiting)
                    {
                        Interlocked.Decrement(ref _waiting);
                        cord.Dispose();
                        break;
                    }
                    _said.Enqueue((cord, line));
                    // One Release per enqueued line, so each successful wait in Hear matches
                    // exactly one queued item.
                    _bell.Release();
                }
            }
            catch (ObjectDisposedException) { }
        }

        private Seat? ChairOf(Cord cord)
        {
            lock (_chairs)
                for (int i = 0; i < _cords.Length; i++)
                    if (ReferenceEquals(_cords[i], cord)) return (Seat)i;
            return null;
        }

        public void Dispose()
        {
            // Cancel first so Carry loops stop at their next poll; the cords are copied under the
            // lock and disposed outside it.
            _closing.Cancel();
            Cord?[] cords;
            lock (_chairs) cords = _cords.ToArray();
            foreach (Cord? cord in cords) cord?.Dispose();
            _closing.Dispose();
            _bell.Dispose();
        }
    }

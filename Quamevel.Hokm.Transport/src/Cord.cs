using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

namespace Quamevel.Hokm.Transport;

/// <summary>
/// A line-at-a-time connection over a <see cref="IWire"/>: lines read from the wire are kept until asked for, lines
/// told are written in order by a writer of its own, and a peer that sends too fast, sends too much unread, or stops
/// reading is cut off.
/// </summary>
/// <remarks>How much a line may weigh, how fast lines may arrive, and how many may go unread are
/// <see cref="Limits"/>’ business.</remarks>
public sealed class Cord : IDisposable
{
    public const int LongestLine = 1 << 20;
    public const int MostUnread = 10_000;                // arrived, and nobody reading them
    public const int MostUnsaid = 10_000;                // told, and the other end not taking them
    public const int MostUnsaidText = 4 << 20;           // and by what they weigh, in characters
    private static readonly TimeSpan LastWords = TimeSpan.FromSeconds(2);
    /// <summary>How long one line may take to be written before the other end is taken to have stopped reading.</summary>
    public static readonly TimeSpan SayingDeadline = TimeSpan.FromSeconds(20);

    private readonly IWire _wire;
    private readonly TimeSpan _sayingDeadline;
    private readonly Limits _limits;
    private readonly ConcurrentQueue<string> _arrived = new();
    private readonly SemaphoreSlim _bell = new(0);
    private int _unread;                                  // arrived and nobody reading: how many,
    private long _unreadText;                             // and how much they weigh
    private long _filled = Stopwatch.GetTimestamp();      // when the reading's token bucket was last refilled
    private double _toSpend;                              // how much of Burst it may still spend
    private readonly Channel<string> _unsaid = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private int _unsaidLines;                             // told but not taken yet: what is waiting on the channel,
    private long _unsaidText;                             // and how much it weighs
    private readonly Task _saying;
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _closing;
    private volatile bool _silenced;

    public Cord(IWire wire) : this(wire, SayingDeadline) { }
    public Cord(IWire wire, Limits? limits) : this(wire, SayingDeadline, limits) { }

    public Cord(IWire wire, TimeSpan sayingDeadline, Limits? limits = null)
    {
        _wire = wire;
        _sayingDeadline = sayingDeadline;
        _limits = limits ?? Limits.FromTheHouse;
        _toSpend = _limits.Burst;
        if (wire is IMeasuredWire measured) measured.LongestLine = _limits.LongestLine;
        _saying = Task.Run(Saying);
        Task.Run(Pump);
    }

    /// <summary>Why this cord stopped taking lines, or null while it still takes them.</summary>
    public string? Broke { get; private set; }
    /// <summary>Completes once the connection has gone and the reading has stopped for good.</summary>
    public Task Finished => _finished.Task;

    /// <summary>The oldest line that arrived, waiting up to <paramref name="within"/> for one, or null if none came.</summary>
    public async Task<string?> Hear(TimeSpan within) =>
        await _bell.WaitAsync(within) && Taken(out var line) ? line : null;

    /// <summary>Whether a line has arrived, taking it without waiting for one.</summary>
    public bool TryTake(out string? line)
    {
        line = string.Empty;
        if (!_bell.Wait(0)) return false;                 // a line is taken with its ring, as Hear takes it
        if (Taken(out line)) return true;
        Ring();                                           // a ring with no line (the cord closing) is put back
        return false;
    }

    private bool Taken(out string? line)
    {
        if (_arrived.TryDequeue(out var arrived))
        {
            Interlocked.Decrement(ref _unread);
            Interlocked.Add(ref _unreadText, -arrived.Length);
            line = arrived;
            return true;
        }
        line = string.Empty;
        return false;
    }

    /// <summary>Puts a line among the arrived ones without charging it against the rate.</summary>
    public void Replay(string line) => Arrive(line, false);

    private bool MaySay()
    {
        // A rate of zero or less turns the check off entirely.
        if (_limits.LinesASecond <= 0) return true;
        // refill the bucket for the time since it was last asked, up to Burst, then spend one
        var now = Stopwatch.GetTimestamp();
        var elapsed = Stopwatch.GetElapsedTime(_filled, now).TotalSeconds;
        _filled = now;
        // Capped at Burst: after 10 idle seconds at 5 lines a second with Burst 20, the bucket
        // holds 20, not 50.
        _toSpend = Math.Min(_limits.Burst, _toSpend + elapsed * _limits.LinesASecond);
        if (_toSpend < 1) return false;
        _toSpend -= 1;
        return true;
    }

    /// <summary>Accepts one line that has just arrived; answers false, and breaks the cord, when the line comes too
    /// fast or too much is already waiting unread.</summary>
    private bool Arrive(string line, bool said = true)
    {
        // Replayed lines skip the rate but still count toward the unread limits below.
        if (said && !MaySay())
        {
            Break($"more than {_limits.LinesASecond} lines a second came in");
            return false;
        }
        // a refused line is taken back out of the counts, so they keep matching the queue
        if (Interlocked.Increment(ref _unread) > _limits.MostUnread)
        {
            Interlocked.Decrement(ref _unread);
            Break($"more than {_limits.MostUnread} lines came in without anybody reading them");
            return false;
        }
        if (Interlocked.Add(ref _unreadText, line.Length) > _limits.MostUnreadText)
        {
            // The line count was raised by the check above it, so it has to come back down here as
            // well.
            Interlocked.Decrement(ref _unread);
            Interlocked.Add(ref _unreadText, -line.Length);
            Break($"more than {_limits.MostUnreadText} characters came in without anybody reading them");
            return false;
        }
        _arrived.Enqueue(line);
        Ring();
        return true;
    }

    /// <summary>
    /// Hands a line to this cord's saying channel and returns without blocking; once the cord is closing, nothing is
    /// taken. Too much waiting to be said breaks the cord.
    /// </summary>
    public void Tell(string line)
    {
        // After closing, told lines are dropped without a word, and they are never counted.
        if (_silenced || Volatile.Read(ref _closing) != 0) return;
        var lines = Interlocked.Increment(ref _unsaidLines);
        var characters = Interlocked.Add(ref _unsaidText, line.Length);
        // The counts are raised before the check, and are not lowered when the cord breaks; by
        // then nothing else is said.
        if (lines > MostUnsaid || characters > MostUnsaidText)
            Break("the other end stopped reading: too much was waiting to be said to it");
        // the channel refuses only once closing has completed it, which can race the check above
        else if (!_unsaid.Writer.TryWrite(line))
        {
            Interlocked.Decrement(ref _unsaidLines);
            Interlocked.Add(ref _unsaidText, -line.Length);
        }
    }

    private async Task Saying()
    {
        try
        {
            while (await _unsaid.Reader.WaitToReadAsync())
                while (_unsaid.Reader.TryRead(out var line))
                {
                    // Counted down as soon as the line is taken, so Tell's limit covers only lines
                    // still waiting on the channel.
                    Interlocked.Decrement(ref _unsaidLines);
                    Interlocked.Add(ref _unsaidText, -line.Length);
                    // Once silenced, the loop stops and whatever remains on the channel is never
                    // written.
                    if (_silenced) return;
                    await Say(line);
                }
        }
        catch (Exception trouble) { Break(trouble.Message); }
    }

    private async Task Say(string line)
    {
        using var clock = new CancellationTokenSource(_sayingDeadline);
        try
        {
            // a patient wire takes the deadline itself; any other is written on the pool and waited on
            if (_wire is IPatientWire patient) await patient.Say(line, clock.Token);
            else await Task.Run(() => _wire.Write(line)).WaitAsync(clock.Token);
        }
        catch (OperationCanceledException) when (clock.IsCancellationRequested)
        {
            throw new TimeoutException("the other end stopped reading: a line was not taken in time");
        }
    }

    private async Task Pump()
    {
        try
        {
            while (true)
            {
                var line = await _wire.Read();
                // Null from the wire means the peer closed; an earlier reason, if any, is kept.
                if (line is null) { Broke ??= "the other end hung up"; break; }
                if (!Arrive(line)) break;
            }
        }
        catch (Exception trouble) { Broke ??= trouble.Message; }
        finally { Ring(); Close(lastWords: false); }
    }

    private void Ring() { try { _bell.Release(); } catch (ObjectDisposedException) { } }

    private void Break(string why)
    {
        Broke ??= why;
        Close(lastWords: false);
    }

    private void Close(bool lastWords)
    {
        // Set before the once-only guard, so a break during a graceful close still silences the
        // writer.
        if (!lastWords) _silenced = true;           // everything still owed is owed to nobody
        // Only the first caller goes past this point; later calls can only silence.
        if (Interlocked.Exchange(ref _closing, 1) != 0) return;
        // Completing the channel lets Saying finish once it has drained whatever is queued.
        _unsaid.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            // what was told before closing gets up to two seconds to go out
            if (lastWords)
            {
                try { await _saying.WaitAsync(LastWords); }
                catch { }
                _silenced = true;                   // what is left goes unsaid
            }
            // The wire is disposed only after the last words are said or their time has run out.
            try { _wire.Dispose(); }
            catch { }
            Ring();
            _finished.TrySetResult();
        });
    }

    /// <summary>Closes the cord, giving what was already told a short while to go out first.</summary>
    public void Dispose()
    {
        // A reason set earlier, such as a break, is kept.
        Broke ??= "this end hung up";
        Close(lastWords: true);
    }
}

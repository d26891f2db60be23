using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm.Transport;

/// <summary>
/// The door a table opens so that players may knock on it.
///
/// Fill takes callers in, hears who is knocking in <see cref="Greeting"/> and sits them down until
/// the table is full; KeepDoor then lets a player who dropped out take his seat back. Join dials a
/// table from the other side.
/// </summary>
public sealed class Doorway : IDisposable
{
    /// <summary>How long a caller may take to say hello.</summary>
    public static readonly TimeSpan Knocking = TimeSpan.FromSeconds(10);

    /// <summary>
    /// This is the port used when an address gives none.
    /// </summary>
    private const int UsualPort = 7787;

    private readonly TcpListener _listener;
    private readonly Limits _from;

    /// <summary>Set once the door is closed, so that the keeper stops taking calls.</summary>
    private volatile bool _shut;

    /// <summary>
    /// How many calls are being answered at once. A caller who opens a connection and says nothing
    /// holds his slot until <see cref="Knocking"/> is spent.
    /// </summary>
    public const int KnocksAtOnce = 8;

    /// <summary>
    /// The same slots are shared by Fill and KeepDoor.
    /// </summary>
    private readonly SemaphoreSlim _knocks = new(KnocksAtOnce, KnocksAtOnce);

    /// <summary>How many seats this table holds.</summary>
    private volatile int _seated;

    /// <summary>Open the door on the given address and port (0 picks a free one).</summary>
    public Doorway(IPAddress on, int port = 0, Limits? from = null)
    {
        // Unless told otherwise, callers are read with a player's caps, including the rate limit.
        _from = from ?? Limits.FromAPlayer;
        _listener = new TcpListener(on, port);
        _listener.Start();
    }

    /// <summary>The door — the one the game listens on.</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>How many seats are taken.</summary>
    public int Seated => _seated;

    /// <summary>
    /// Wait for four to sit.
    ///
    /// Each connection, the moment it is taken, is answered on its own task: it is greeted, and if
    /// a seat is still free the caller is sat down in it. The table is returned once every seat is
    /// taken; if that does not happen <paramref name="within"/>, a <see cref="TimeoutException"/>
    /// is thrown and the callers already seated are let go.
    /// </summary>
    public async Task<SeatedTable> Fill(TimeSpan within)
    {
        // This one deadline covers accepting, waiting for a greeting slot and every caller's
        // greeting, so a slow caller can use up the table's time as well as his own.
        using var clock = new CancellationTokenSource(within);

        var table = new SeatedTable();
        // TrySetResult is called while holding the chairs lock; running continuations
        // asynchronously keeps Fill's loop from resuming on that thread inside the lock.
        var full = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var chairs = new object();
        // Set under the lock once Fill returns or throws, so a greeting that finishes late can
        // never sit down at a table already handed out or disposed.
        var given = false;

        // Accepts are cancelled through this linked source, so stopping them once the table is
        // full leaves the clock, and any greetings still running on it, untouched.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(clock.Token);

        async Task Answer(TcpClient client)
        {
            Cord cord;
            try { cord = Welcome(client); }
            catch (Exception) { return; }

            try
            {
                var heard = await Greeting(cord, clock.Token);
                if (heard is not null)
                {
                    lock (chairs)
                    {
                        if (!given && _seated < Seats.All.Count)
                        {
                            // The lines heard before and including the hello are put back, so the
                            // table's reader sees them in their original order.
                            foreach (var line in heard) cord.Replay(line);
                            table.Sit(Seats.All[_seated], cord);
                            _seated++;
                            if (_seated == Seats.All.Count) full.TrySetResult();
                            return;
                        }
                    }
                    // Told outside the lock, so a slow send never holds up other callers who are
                    // sitting down.
                    cord.Tell(Lines.No("the table is full"));
                }
            }
            catch (Exception) { }
            cord.Dispose();
        }

        try
        {
            while (!full.Task.IsCompleted)
            {
                var knock = _listener.AcceptTcpClientAsync(waiting.Token).AsTask();
                if (await Task.WhenAny(knock, full.Task) != knock)
                {
                    // The table is full: stop the pending accept and let go of whatever it took.
                    waiting.Cancel();
                    // The accept may already have taken a connection before the cancel reached it;
                    // that connection is closed here, and a cancelled accept's exception is
                    // ignored.
                    try { (await knock).Dispose(); }
                    catch (Exception) { }
                    break;
                }
                var client = await knock;

                // Waiting here also stops accepting, so at most KnocksAtOnce callers are heard at
                // once; the clock token lets the timeout end this wait too.
                await _knocks.WaitAsync(clock.Token);
                _ = Task.Run(async () =>
                {
                    try { await Answer(client); }
                    finally { _knocks.Release(); }
                });
            }
        }
        catch (Exception trouble)
        {
            // The flag is raised before disposing, so no answer can add a cord to the table while
            // it is being torn down.
            lock (chairs) { given = true; _seated = 0; }
            table.Dispose();
            if (trouble is OperationCanceledException)
                throw new TimeoutException("the table never filled");
            throw;
        }

        lock (chairs) given = true;
        return table;
    }

    /// <summary>
    /// The lines a caller sent up to and including his hello, or null when he does not say hello
    /// in time, sends a line that is too long, or sends something else first.
    /// </summary>
    private static async Task<List<string>?> Greeting(Cord cord, CancellationToken until)
    {
        var sent = Stopwatch.StartNew();
        var kept = new List<string>();
        // At most 41 lines are read, counting the ones allowed before the hello, so a caller
        // cannot hold the slot with an endless preamble.
        for (var places = 0; places <= 40 && !until.IsCancellationRequested; places++)
        {
            // The ten seconds run for the whole greeting, not for each line: if 3 seconds have
            // gone, the next line gets 7.
            var waited = Knocking - sent.Elapsed;
            if (waited <= TimeSpan.Zero) return null;

            var next = await cord.Hear(waited);
            // A greeting line over 512 characters ends the greeting, even though the cord itself
            // allows much longer lines.
            if (next is null || next.Length > 512) return null;
            kept.Add(next);

            if (Host.ComesBeforeHello(next)) continue;
            return Lines.IsHello(next, out _) ? kept : null;
        }
        return null;
    }

    /// <summary>A cord on a connection just taken; the connection is closed if that fails.</summary>
    private Cord Welcome(TcpClient client)
    {
        try
        {
            return new Cord(new SocketWire(client), _from);
        }
        catch (Exception)
        {
            // Without this, a connection whose cord could not be built would stay open with
            // nothing left to close it.
            client.Dispose();
            throw;
        }
    }

    /// <summary>Take the next caller as he comes, without greeting him.</summary>
    public async Task<Cord> Next(CancellationToken until)
    {
        var client = await _listener.AcceptTcpClientAsync(until);
        _seated++;
        return Welcome(client);
    }

    /// <summary>
    /// Keep the door once the game has begun, so that a player who dropped out can take his seat
    /// back. <paramref name="returning"/> names the seat a hello's name belongs to, or null.
    /// </summary>
    public Task KeepDoor(SeatedTable table, Func<string, Seat?> returning, CancellationToken until)
        => KeepDoor(table, (name, _) => returning(name), until);

    /// <summary>
    /// Keep the door once the game has begun, so that a player who dropped out can take his seat
    /// back. <paramref name="returning"/> names the seat a hello's name and proof belong to, or null.
    /// </summary>
    public async Task KeepDoor(SeatedTable table, Func<string, string?, Seat?> returning, CancellationToken until)
    {
        while (!until.IsCancellationRequested && !_shut)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(until);
            }
            catch (Exception) when (until.IsCancellationRequested || _shut)
            {
                break;
            }
            catch (Exception)
            {
                // The 100 ms pause keeps a listener that fails repeatedly from spinning the loop.
                try { await Task.Delay(TimeSpan.FromMilliseconds(100), until); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try
            {
                await _knocks.WaitAsync(until);
            }
            catch (OperationCanceledException)
            {
                // This connection was accepted but will never be answered, so it is closed here.
                client.Dispose();
                break;
            }

            _ = Task.Run(async () =>
            {
                try { await Answer(table, returning, client, until); }
                finally { _knocks.Release(); }
            });
        }
    }

    /// <summary>
    /// Hear a caller who knocks after the game has begun: if his hello names a seat that is gone,
    /// he takes it back; anyone else is told the table is full.
    /// </summary>
    private async Task Answer(SeatedTable table, Func<string, string?, Seat?> returning, TcpClient client, CancellationToken until)
    {
        Cord cord;
        try { cord = Welcome(client); }
        catch (Exception) { return; }

        try
        {
            var said = await Hello(cord, until);
            // The checks short-circuit in order: only a seat named by the hello and reported gone
            // by the table is offered back through Return.
            var back = said is { } hello
                       && returning(hello.Name, hello.Proof) is { } seat
                       && table.Gone(seat)
                       && table.Return(seat, cord);
            if (back) return;
            cord.Tell(Lines.No("the table is full"));
        }
        catch (Exception) { }
        cord.Dispose();
    }

    /// <summary>
    /// The name and proof a caller says hello with, or null when he does not say hello in time,
    /// sends a line that is too long, or sends something else first. An empty proof is null.
    /// </summary>
    private static async Task<(string Name, string? Proof)?> Hello(Cord cord, CancellationToken until)
    {
        var sent = Stopwatch.StartNew();
        for (var places = 0; places <= 40 && !until.IsCancellationRequested; places++)
        {
            var waited = Knocking - sent.Elapsed;
            if (waited <= TimeSpan.Zero) return null;

            var next = await cord.Hear(waited);
            if (next is null || next.Length > 512) return null;

            if (Host.ComesBeforeHello(next)) continue;
            if (!Lines.IsHello(next, out var name, out var proof)) return null;
            return (name, string.IsNullOrEmpty(proof) ? null : proof);
        }
        return null;
    }

    public void Dispose()
    {
        // Set before Stop, so the accept failure that Stop causes is read as closing rather than
        // as an error to retry.
        _shut = true;
        _listener.Stop();
    }

    /// <summary>Dial a table at an endpoint.</summary>
    public static async Task<Cord> Join(IPEndPoint where, TimeSpan within)
    {
        return new Cord(await SocketWire.Dial(where, within));
    }

    /// <summary>
    /// Dial a table at a ws:// or wss:// address, or at a host with an optional port, trying each
    /// address the host has until one answers or <paramref name="within"/> is spent.
    /// </summary>
    public static async Task<Cord> Join(string where, TimeSpan within)
    {
        if (Uri.TryCreate(where, UriKind.Absolute, out var url) && (url.Scheme == "ws" || url.Scheme == "wss"))
            return new Cord(await WebWire.Dial(url, within));

        // Started before the lookup, so the time spent resolving counts against within.
        var clock = Stopwatch.StartNew();
        var (host, port) = HostAndPort(where, UsualPort);
        var addresses = IPAddress.TryParse(host, out var address)
            ? new[] { address }
            : await LookUp(host, within, where);

        Exception? last = null;
        foreach (var each in addresses)
        {
            // Each address gets only what remains of within, so the total wait never exceeds it.
            var left = within - clock.Elapsed;
            if (left <= TimeSpan.Zero) break;
            try
            {
                return await Join(new IPEndPoint(each, port), left);
            }
            catch (Exception trouble)
            {
                last = trouble;
            }
        }
        // The last connect error is rethrown; the timeout is used only when no address was ever
        // tried.
        throw last ?? new TimeoutException("nothing answered at " + where);
    }

    private static async Task<IPAddress[]> LookUp(string host, TimeSpan within, string where)
    {
        using var clock = new CancellationTokenSource(within);
        IPAddress[] found;
        try
        {
            // WaitAsync bounds the wait even if the lookup does not observe its token.
            found = await Dns.GetHostAddressesAsync(host, clock.Token).WaitAsync(within);
        }
        catch (Exception late) when (late is OperationCanceledException or TimeoutException)
        {
            throw new TimeoutException("nothing answered at " + where);
        }
        catch (SocketException trouble)
        {
            throw new IOException("no such host as " + host, trouble);
        }
        if (found.Length == 0) throw new IOException("no such host as " + host);
        return IPv4First(found);
    }

    /// <summary>
    /// OrderBy is stable, so IPv4 addresses come first and each family keeps the resolver's order.
    /// </summary>
    private static IPAddress[] IPv4First(IEnumerable<IPAddress> addresses)
        => addresses.OrderBy(address => address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();

    /// <summary>The endpoint a host with an optional port names.</summary>
    public static IPEndPoint Endpoint(string where, int fallbackPort = UsualPort)
    {
        var (host, port) = HostAndPort(where, fallbackPort);
        if (IPAddress.TryParse(host, out var address))
            return new IPEndPoint(address, port);

        var found = IPv4First(Dns.GetHostAddresses(host)).FirstOrDefault()
                    ?? throw new IOException("no such host as " + host);
        return new IPEndPoint(found, port);
    }

    /// <summary>
    /// Split "host", "host:port", "[v6]" or "[v6]:port"; a missing or bad port is
    /// <paramref name="fallbackPort"/>.
    /// </summary>
    internal static (string, int) HostAndPort(string where, int fallbackPort)
    {
        var text = where.Trim();
        int close;
        // "[::1]:80" gives ("::1", 80), and "[::1]" gives ("::1", fallbackPort).
        if (text.StartsWith('[') && (close = text.IndexOf(']')) > 0)
        {
            var rest = text.Substring(close + 1);
            return (text.Substring(1, close - 1),
                    rest.StartsWith(':') && IsPort(rest.Substring(1), out var given) ? given : fallbackPort);
        }

        var colon = text.LastIndexOf(':');
        // This applies only when the text has exactly one colon past its first character: "::1" or
        // "a:b:c" is taken whole as the host, and ":80" keeps the fallback port.
        if (colon > 0 && text.IndexOf(':') == colon)
            return (text.Substring(0, colon), IsPort(text.Substring(colon + 1), out var port) ? port : fallbackPort);

        return (text, fallbackPort);
    }

    /// <summary>
    /// Zero is refused, so a port of 0 written in the text falls back.
    /// </summary>
    private static bool IsPort(string word, out int port)
        => int.TryParse(word, out port) && port is >= 1 and <= 65535;
}

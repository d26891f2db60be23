using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Quamevel.Hokm.Transport;

/// <summary>
/// One table heard on the network: its name as the table's owner gave it, the four digits the seats take, the place to
/// reach it — `Where` is the sender's address with the table's port — and the game it is playing.
/// </summary>
public readonly record struct Nearby(string Name, string Code, IPEndPoint Where, string Game = Beacon.Hokm);

/// <summary>
/// A table telling the network around it where it sits, how to take it, and what it is playing — one line, once a
/// second, over UDP broadcast. A shout names one of four games, and a line for any other game is ignored.
/// <see cref="Around(TimeSpan, IPAddress?)"/> listens for a while and lists the tables heard;
/// <see cref="Listening(Action{Nearby}, CancellationToken, IPAddress?)"/> hands out every table heard until it is
/// told to stop.
/// </summary>
public sealed class Beacon : IDisposable
{
    public const int Port = 45_654;
    public const string Hokm = "hokm", Pasur = "pasur", Khabis = "khabis", Shelem = "shelem";
    private static readonly string[] Games = [Hokm, Pasur, Khabis, Shelem];
    public const int LongestName = 16; // in UTF-16 characters
    public const int MostHeard = 50;   // distinct answers one listen takes note of
    public const int LongestShout = 200; // in characters; the network that carries the packet is not trusted
    private readonly byte[] _shout;
    private readonly IPEndPoint _at;
    private readonly UdpClient _speaker = new();
    private readonly CancellationTokenSource _quiet = new();

    public Beacon(string name, int tablePort, string code, IPAddress? target = null, string game = Hokm)
    {
        if (!Games.Contains(game)) throw new ArgumentException($"no game called {game}", nameof(game));
        Name = name; Code = code; TablePort = tablePort; Game = game;
        _at = new IPEndPoint(target ?? IPAddress.Broadcast, Port);
        _speaker.EnableBroadcast = true;
        _shout = Encoding.UTF8.GetBytes(Line(name, tablePort, code, game));
    }

    public string Name { get; }
    public string Code { get; }
    public int TablePort { get; }
    public string Game { get; }

    public static string NewCode() => RandomNumberGenerator.GetInt32(1000, 10000).ToString();

    public static string Line(string name, int tablePort, string code, string game = Hokm) =>
        $"{game} 1 {code} {tablePort} {name}";

    public void Start() => Task.Run(async () =>
    {
        while (!_quiet.IsCancellationRequested)
        {
            // Sending goes on even after a failure; only cancellation in the delay below ends the
            // loop.
            try { await _speaker.SendAsync(_shout, _shout.Length, _at); }
            catch { /* a missed shout is only a longer silence */ }
            // Dispose cancels and then disposes the token source, so either exception can reach
            // this delay.
            try { await Task.Delay(TimeSpan.FromSeconds(1), _quiet.Token); }
            catch (Exception trouble) when (trouble is OperationCanceledException or ObjectDisposedException) { break; }
        }
    });

    public void Dispose()
    {
        // Cancelled before the socket is disposed, so the loop is told to stop before its next
        // send fails.
        _quiet.Cancel();
        _speaker.Dispose();
        _quiet.Dispose();
    }

    /// <summary>Everything heard for <paramref name="within"/>, with repeats caught once — one row per table and the
    /// address that spoke, the latest heard first; a table speaking from two addresses is two answers.</summary>
    public static async Task<IReadOnlyList<Nearby>> Around(TimeSpan within, IPAddress? on = null)
    {
        // Keyed by code and sender address, so repeated shouts from one table overwrite a single
        // row while its order number moves up to the latest shout.
        var found = new Dictionary<(string Code, IPEndPoint Where), (Nearby Table, int Order)>();
        var shouts = 0;
        using var ears = new UdpClient();
        // The port is shared, so several listeners on one machine can hear the same shouts at the
        // same time.
        ears.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ears.Client.Bind(new IPEndPoint(on ?? IPAddress.Any, Port));
        using var clock = new CancellationTokenSource(within);
        try
        {
            // The clock cancels the receive, and the cancellation that follows ends the loop; a
            // window of zero or less returns at once with nothing heard.
            while (!clock.IsCancellationRequested)
            {
                var packet = await ears.ReceiveAsync(clock.Token);
                // Only the first MostHeard distinct answers get a row, but a table already noted
                // is still refreshed, so its place in the order stays current.
                if (Read(Encoding.UTF8.GetString(packet.Buffer), packet.RemoteEndPoint, out var table)
                    && (found.Count < MostHeard || found.ContainsKey((table.Code, table.Where))))
                    found[(table.Code, table.Where)] = (table, ++shouts);
            }
        }
        catch (OperationCanceledException) { }
        // A higher order number means a later shout, so a table heard last comes first; an empty
        // listen gives an empty array.
        return found.Values.OrderByDescending(each => each.Order).Select(each => each.Table).ToArray();
    }

    /// <summary>Every table heard, handed to <paramref name="heard"/> as it comes, until <paramref name="until"/> is
    /// cancelled. It binds the same port Around binds, with the address shared.</summary>
    public static async Task Listening(Action<Nearby> heard, CancellationToken until, IPAddress? on = null)
    {
        using var ears = new UdpClient();
        ears.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ears.Client.Bind(new IPEndPoint(on ?? IPAddress.Any, Port));
        try
        {
            while (!until.IsCancellationRequested)
            {
                var packet = await ears.ReceiveAsync(until);
                if (Read(Encoding.UTF8.GetString(packet.Buffer), packet.RemoteEndPoint, out var table)) heard(table);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Reads one line of shouting: the game the table is playing, the version its line speaks, the four digits
    /// its seats take, the table's port, <c>&lt;name&gt;</c>.</summary>
    /// <param name="line">the decoded text of one packet off the wire — world supplied.</param>
    /// <param name="from">the packet’s datagram source — the network’s, not the line’s claim about itself.</param>
    public static bool Read(string line, IPEndPoint from, out Nearby table)
    {
        table = default;
        // Checked before splitting, so an oversized packet costs no work; 200 characters is far
        // more than a good line needs.
        if (line.Length > LongestShout) return false;
        // At most five fields, so spaces inside the name stay part of the name.
        var fields = line.Split(' ', 5);
        // Version "1" is the only line format understood; a line with no name still has four
        // fields and is accepted with an empty name.
        if (fields.Length < 4 || !Games.Contains(fields[0]) || fields[1] != "1") return false;
        // Exactly four ASCII digits, the same form NewCode produces (1000 to 9999).
        if (fields[2].Length != 4 || !fields[2].All(char.IsAsciiDigit)) return false;
        if (!int.TryParse(fields[3], out var tablePort) || tablePort <= 0 || tablePort > 65_535) return false;
        // the table's own address is the sender's address with the table's port
        var name = fields.Length == 5 ? new string(fields[4].Where(letter => !char.IsControl(letter)).ToArray()) : "";
        // Cut keeps whole text elements, so a name of 15 letters followed by an emoji of two
        // UTF-16 units becomes the 15 letters alone rather than 17 units.
        if (name.Length > LongestName) name = Cut(name, LongestName);
        table = new Nearby(name, fields[2], new IPEndPoint(from.Address, tablePort), fields[0]);
        return true;
    }

    /// <summary>The longest run of whole text elements that fits in <paramref name="most"/> UTF-16 characters, so no
    /// character is cut in half.</summary>
    private static string Cut(string name, int most)
    {
        var kept = new StringBuilder();
        var characters = StringInfo.GetTextElementEnumerator(name);
        while (characters.MoveNext())
        {
            var element = characters.GetTextElement();
            // The first element that would go over the limit stops the copy, and nothing after it
            // is tried.
            if (kept.Length + element.Length > most) break;
            kept.Append(element);
        }
        return kept.ToString();
    }
}

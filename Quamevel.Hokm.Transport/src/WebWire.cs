/*
 * Carries one line per WebSocket text message, so no newline framing is needed. Read gathers
 * frames into _message until a message ends, bounded by LongestLine. It reports a close frame or
 * any failure as null, answering the close first. Write, Say and the close answer all take the
 * same _sending semaphore, so only one send runs at a time. Outside a browser, Dial connects
 * through a shared invoker whose callback tries each resolved address with keepalive set; inside
 * one, it uses the default connect and closes without blocking.
 */
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;

namespace Quamevel.Hokm.Transport;

public sealed class WebWire : IWire, IPatientWire, IMeasuredWire
    {
        private readonly WebSocket _socket;
        private readonly SemaphoreSlim _sending = new(1, 1);
        private readonly byte[] _buffer = new byte[4096];
        /// <summary>
        /// Holds a message's frames until EndOfMessage; cleared at the start of every Read.
        /// </summary>
        private readonly MemoryStream _message = new();

        /// <summary>Longest message Read will hand you before throwing.</summary>
        public int LongestLine { get; set; } = 1024 * 1024;

        /// <summary>Answer a socket the other end opened, the way a seat answers a dialer.</summary>
        public WebWire(WebSocket socket) => _socket = socket;

        /// <summary>
        /// The socket's connect callback: IPv4 addresses first, each tried in turn on a socket with keepalive
        /// set, until one answers.
        /// </summary>
        private static readonly Lazy<HttpMessageInvoker> Knocking = new(() => new HttpMessageInvoker(new SocketsHttpHandler
        {
            ConnectCallback = async (context, cancel) =>
            {
                string host = context.DnsEndPoint.Host;
                // A literal address is used as it is; otherwise DNS results are ordered IPv4
                // first, and the stable sort keeps the resolver's order within each family.
                IPAddress[] addresses = IPAddress.TryParse(host, out IPAddress? literal)
                    ? [literal]
                    : [.. (await Dns.GetHostAddressesAsync(host, cancel)).OrderBy(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1)];
                Exception? last = null;
                foreach (IPAddress address in addresses)
                {
                    // Each address gets its own socket, which is disposed if its connect fails.
                    var socket = new System.Net.Sockets.Socket(address.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp) {NoDelay = true};
                    try
                    {
                        SocketWire.KeepAlive(socket);
                        await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancel);
                        // The stream owns the socket, so disposing the stream closes it.
                        return new System.Net.Sockets.NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception trouble) when (trouble is not OperationCanceledException)
                    {
                        socket.Dispose();
                        last = trouble;
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                }

                // The last address's error is rethrown; an empty address list gives HostNotFound
                // instead.
                throw last ?? new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
            },
        }));

        /// <summary>
        /// Checked once; it decides the dial path, whether keepalive is set, and how Dispose closes
        /// the socket.
        /// </summary>
        private static readonly bool InABrowser = OperatingSystem.IsBrowser();

        /// <summary>
        /// Open a socket to <paramref name="where"/>: opening is all <paramref name="within"/> measures, since
        /// the upgrade might never be answered.
        /// </summary>
        public static async Task<WebWire> Dial(Uri where, TimeSpan within)
        {
            var socket = new ClientWebSocket();
            if (!InABrowser)
            {
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            }
            // Times only the connect and upgrade; disposed in the finally whatever the outcome.
            var clock = new CancellationTokenSource(within);
            try
            {
                try
                {
                    if (InABrowser)
                        await socket.ConnectAsync(where, clock.Token);
                    else
                        await socket.ConnectAsync(where, Knocking.Value, clock.Token);
                }
                catch (Exception trouble)
                {
                    socket.Dispose();
                    // The socket is disposed before the error is rethrown: a timeout becomes
                    // TimeoutException, and anything else becomes an IOException carrying the
                    // original as its inner exception.
                    throw trouble is OperationCanceledException
                        ? new TimeoutException($"nothing answered at {where}")
                        : new IOException($"could not reach {where}: {trouble.Message}", trouble);
                }
                return new WebWire(socket);
            }
            finally
            {
                clock.Dispose();
            }
        }

        /// <summary>Null once the far end has nothing more to say, the way the other wires know a hangup.</summary>
        public async Task<string?> Read()
        {
            try
            {
                // Clears anything left by an earlier Read that threw partway through a message.
                _message.SetLength(0);
                while (true)
                {
                    // No timeout here: Read waits until a frame, a close or a failure arrives.
                    WebSocketReceiveResult got = await _socket.ReceiveAsync(_buffer, CancellationToken.None);
                    if (got.MessageType == WebSocketMessageType.Close)
                    {
                        // Answer the close back so both ends finish the closing handshake.
                        await Answer();
                        return null;
                    }

                    // With LongestLine at 1 MiB and 1,048,000 bytes gathered, a 4096-byte frame
                    // would reach 1,052,096 bytes, so it throws before copying.
                    if (_message.Length + got.Count > LongestLine) throw new LineTooLongException(LongestLine);
                    _message.Write(_buffer, 0, got.Count);
                    if (got.EndOfMessage)
                    {
                        string whole = Encoding.UTF8.GetString(_message.GetBuffer(), 0, (int)_message.Length);
                        _message.SetLength(0);
                        // One outsized message should not buy every later read a buffer that size.
                        if (_message.Capacity > 64 * 1024) _message.Capacity = 0;
                        // Trims every trailing CR and LF, so "pass\r\n" comes back as "pass".
                        return whole.TrimEnd('\r', '\n');
                    }
                }
            }
            catch (LineTooLongException) { throw; }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task Answer()
        {
            try
            {
                // Acts only when the far end closed first and no close has been sent yet. The
                // semaphore keeps the close from overlapping a send, and one second bounds both
                // the wait and the close.
                if (_socket.State == WebSocketState.CloseReceived)
                {
                    using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await _sending.WaitAsync(patience.Token);
                    try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", patience.Token); }
                    finally { _sending.Release(); }
                }
            }
            catch (Exception) { }
        }

        /// <summary>Write bounded by the cord's saying deadline.</summary>
        public void Write(string line)
        {
            // Blocks the caller on Say; the deadline covers both the wait for the semaphore and
            // the send.
            using var patience = new CancellationTokenSource(Cord.SayingDeadline);
            ((IPatientWire)this).Say(line, patience.Token).GetAwaiter().GetResult();
        }

        async Task IPatientWire.Say(string line, CancellationToken until)
        {
            // No newline is added, because the message boundary ends the line.
            byte[] message = Encoding.UTF8.GetBytes(line);
            await _sending.WaitAsync(until);
            try
            {
                await _socket.SendAsync(message, WebSocketMessageType.Text, endOfMessage: true, until);
            }
            finally
            {
                _sending.Release();
            }
        }

        public void Dispose()
        {
            // In a browser, Dispose does not block on the close; Farewell closes and disposes in
            // the background.
            if (InABrowser)
            {
                _ = Farewell();
                return;
            }

            try
            {
                // A close handshake is tried only while the socket is Open, for at most one
                // second; the socket is disposed either way.
                if (_socket.State == WebSocketState.Open)
                {
                    using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", patience.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception)
            {
                // The far end may be gone already.
            }
            _socket.Dispose();
        }

        private async Task Farewell()
        {
            try
            {
                if (_socket.State == WebSocketState.Open)
                {
                    using var patience = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", patience.Token);
                }
            }
            catch (Exception)
            {
            }
            // Disposed after the close attempt, whatever that attempt did.
            _socket.Dispose();
        }
    }

    /// <summary>
    /// A line longer than the bound Read was given. Distinct from a hangup, which is why it is not what
    /// Read returns.
    /// </summary>
    internal sealed class LineTooLongException : IOException
    {
        /// <summary>
        /// Derives from IOException, yet both Reads rethrow it ahead of their catch-all, so callers
        /// see it rather than a null.
        /// </summary>
        public LineTooLongException(int longest) : base($"a line longer than {longest} bytes came down the wire") { }
    }

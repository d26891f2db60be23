/*
 * Carries lines over a TCP stream as UTF-8 text, each ended by a newline. Read scans a fixed
 * 4096-byte buffer for the newline and collects partial lines in _line. It keeps _start and _end
 * between calls, so bytes past one newline serve the next Read. Write and Say share the _sending
 * semaphore, so whole lines never interleave on the stream. Read reports a closed or failing
 * socket as null but lets an overlong line escape as LineTooLongException.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Quamevel.Hokm.Transport;

public sealed class SocketWire : IWire, IPatientWire, IMeasuredWire
    {
        internal const int Roomy = 64 * 1024;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _sending = new(1, 1);
        private readonly byte[] _buffer = new byte[4096];
        private readonly MemoryStream _line = new();
        /// <summary>
        /// The range from _start to _end is the part of _buffer not yet consumed; it is empty when
        /// the two are equal.
        /// </summary>
        private int _start;
        private int _end;

        /// <summary>Longest line Read will buffer before throwing.</summary>
        public int LongestLine { get; set; } = 1024 * 1024;

        /// <summary>Answer a socket the other end opened, the way a seat answers a dialer.</summary>
        public SocketWire(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            // Bounds a blocking Write by the cord's saying deadline, given in milliseconds.
            _client.SendTimeout = (int)Cord.SayingDeadline.TotalMilliseconds;
            KeepAlive(client.Client);
            _stream = client.GetStream();
        }

        internal static void KeepAlive(System.Net.Sockets.Socket socket)
        {
            // If keepalive itself cannot be set, the finer options that follow are not attempted.
            try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
            catch (Exception) { return; }

            // Probes start after 15 seconds idle; a failure here still leaves plain keepalive in
            // place.
            try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15); }
            catch (Exception) { }
            try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.BlockSource, 5); }
            catch (Exception) { }
            try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.DontRoute, 3); }
            catch (Exception) { }
        }

        /// <summary>Connect within <paramref name="within"/>, or throw a TimeoutException.</summary>
        public static async Task<SocketWire> Dial(IPEndPoint where, TimeSpan within)
        {
            var client = new TcpClient(where.AddressFamily);
            // The token bounds only the connect and is disposed when Dial returns or throws.
            using var clock = new CancellationTokenSource(within);
            try
            {
                await client.ConnectAsync(where.Address, where.Port, clock.Token);
                return new SocketWire(client);
            }
            catch (OperationCanceledException)
            {
                // The client is disposed on every failure path, so no socket outlives a failed
                // dial.
                client.Dispose();
                throw new TimeoutException($"nothing answered at {where}");
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }
        }

        /// <summary>Null once the far end has closed.</summary>
        public async Task<string?> Read()
        {
            try
            {
                while (true)
                {
                    // With _buffer holding "ab\ncd" (start 0, end 5), the newline is at 2: "ab" is
                    // returned and _start becomes 3. The next call finds no newline, moves "cd"
                    // into _line and reads more.
                    int newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
                    int upTo = newline >= 0 ? newline : _end;
                    // Checked before copying, counting what _line already holds plus the pending
                    // bytes.
                    if (_line.Length + (upTo - _start) > LongestLine) throw new LineTooLongException(LongestLine);
                    _line.Write(_buffer, _start, upTo - _start);
                    if (newline >= 0)
                    {
                        _start = newline + 1;
                        return TakeLine();
                    }

                    _start = _end = 0;
                    int got = await _stream.ReadAsync(_buffer, default);
                    // Zero bytes means the far end closed: an unterminated last line is returned
                    // first, and the following call returns null.
                    if (got == 0) return _line.Length > 0 ? TakeLine() : null;
                    _end = got;
                }
            }
            catch (LineTooLongException) { throw; }
            catch (Exception)
            {
                return null;
            }
        }

        private string TakeLine()
        {
            // GetBuffer avoids a copy; only the first Length bytes are valid.
            string line = Encoding.UTF8.GetString(_line.GetBuffer(), 0, (int)_line.Length);
            _line.SetLength(0);
            // One outsized line should not buy every later connection a buffer that size.
            if (_line.Capacity > Roomy) _line.Capacity = 0;
            // A line ended by CRLF keeps no trailing carriage return.
            return line.EndsWith('\r') ? line[..^1] : line;
        }

        /// <summary>
        /// The newline is the frame; Read splits on it and strips a carriage return before it.
        /// </summary>
        private static byte[] Bytes(string line) => Encoding.UTF8.GetBytes(line + "\n");

        /// <summary>
        /// Write with no bound beyond the stream's send timeout; use the deadline-bounded Say where a
        /// deadline is needed.
        /// </summary>
        public void Write(string line)
        {
            byte[] message = Bytes(line);
            // Blocks until any Say already in progress finishes.
            _sending.Wait();
            try { _stream.Write(message); }
            finally { _sending.Release(); }
        }

        async Task IPatientWire.Say(string line, CancellationToken until)
        {
            byte[] bytes = Bytes(line);
            // Cancellation can end the wait for the semaphore as well as the write itself.
            await _sending.WaitAsync(until);
            try
            {
                await _stream.WriteAsync(bytes, until);
            }
            finally
            {
                _sending.Release();
            }
        }

        public void Dispose()
        {
            try
            {
                // Close may throw on a broken socket; the error is swallowed so Dispose still
                // runs.
                _client.Close();
            }
            catch
            {
            }
            _client.Dispose();
        }
    }

    /// <summary>A wire whose longest line can be set.</summary>
    internal interface IMeasuredWire
    {
        int LongestLine { get; set; }
    }

    /// <summary>A wire that can write a line within a deadline.</summary>
    internal interface IPatientWire
    {
        Task Say(string line, CancellationToken until);
    }

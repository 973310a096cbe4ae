/*
 * A TCP server that accepts one client at a time and exchanges newline-delimited text with it. A
 * background accept loop replaces any existing client with each new connection and starts a read
 * loop for it. The read loop splits incoming bytes into lines and raises DataReceived for each
 * line that is not empty. Sends are serialized by a semaphore. The loops and methods share a
 * single cancellation source, the current client and a volatile state. Stop cancels everything,
 * and the instance cannot be started again afterwards.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.GH.Components.Automation
{
    public sealed class TcpJsonServer : IAsyncDisposable, IDisposable
    {
        private readonly int _port;
        private TcpListener _listener;
        /// <summary>
        /// Holds the single current connection. It is swapped atomically by the accept loop,
        /// RestartClient and Stop, and cleared by the read loop when that client ends.
        /// </summary>
        private volatile TcpClient _client;
        private volatile Status _state;
        private volatile string _lastError;
        /// <summary>
        /// Set to 1 by the first Start and never reset, so Start runs at most once per instance.
        /// </summary>
        private int _startedFlag;
        private Task _acceptLoopTask;

        public event EventHandler<string> DataReceived;

        /// <summary>
        /// Allows one write at a time, so payloads from concurrent senders are not interleaved on
        /// the stream.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One token stops both the accept loop and every read loop.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public TcpJsonServer(int port)
        {
            _port = port;
            // Construction binds the port immediately. If the bind fails, the exception propagates
            // out of the constructor.
            Start();
        }

        public void Start()
        {
            // Only the caller that flips the flag from 0 to 1 continues, so repeated calls cannot
            // create a second listener.
            if (Interlocked.Exchange(ref _startedFlag, 1) == 1)
                return;

            try
            {
                _state = Status.Starting;
                _listener = new TcpListener(IPAddress.Any, _port);
                // Disabling exclusive use and enabling address reuse lets the port be bound again
                // right after a previous listener closed it.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false);
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _listener.Start();
                _state = Status.Listening;
                _acceptLoopTask = Task.Run(AcceptLoopAsync);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
                throw;
            }
        }

        public void RestartClient()
        {
            try
            {
                // Drops only the current client; the accept loop keeps waiting for the next
                // connection.
                CloseClient(Interlocked.Exchange(ref _client, null));
                _state = Status.Listening;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
        }

        public async Task<bool> SendAsync(string json, bool appendNewline = true, CancellationToken ct = default)
        {
            // Taking a snapshot keeps the client fixed for this call, even if the accept loop
            // swaps _client meanwhile.
            var client = _client;
            if (client == null || !client.Connected)
                return false;

            var stream = client.GetStream();
            try
            {
                await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                // The trailing newline matches the line framing that ReadLoopAsync uses on input.
                string payload = appendNewline ? json + "\n" : json;
                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                await stream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
                return false;
            }
            finally
            {
                // The lock is released only if it is currently held.
                if (_sendLock.CurrentCount == 0)
                    _sendLock.Release();
            }
        }

        public StatusInfo GetStatus()
        {
            string remote = null;
            try
            {
                remote = (_client?.Client?.RemoteEndPoint as IPEndPoint)?.ToString();
            }
            catch
            {
            }

            // A server counts as running while it is starting, listening or connected. The Stopped
            // and Error states both report false.
            bool isRunning = _listener != null
                && !_cts.IsCancellationRequested
                && (_state == Status.Listening || _state == Status.ClientConnected || _state == Status.Starting);

            return new StatusInfo(_state, _port, remote, _lastError, isRunning);
        }

        private async Task AcceptLoopAsync()
        {
            var token = _cts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var incoming = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                    ConfigureClient(incoming);
                    // The new client is installed first and the previous one is closed after it,
                    // which enforces a single connection at a time.
                    CloseClient(Interlocked.Exchange(ref _client, incoming));
                    _state = Status.ClientConnected;
                    // Each client gets its own read loop, bound to that client instance.
                    _ = Task.Run(() => ReadLoopAsync(incoming, token));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
        }

        private static void ConfigureClient(TcpClient client)
        {
            client.NoDelay = true;
            // Linger of 1 second gives unsent data a short window when the socket closes.
            client.LingerState = new LingerOption(true, 1);
            client.ReceiveBufferSize = 1024 * 1024;
            client.SendBufferSize = 1024 * 1024;
        }

        private static void CloseClient(TcpClient client)
        {
            if (client == null)
                return;

            try
            {
                try
                {
                    client.Client?.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                client.Close();
                client.Dispose();
            }
            catch
            {
            }
        }

        private async Task ReadLoopAsync(TcpClient client, CancellationToken token)
        {
            var stream = client.GetStream();
            // The pooled buffer may be larger than 64 KiB, so buffer.Length is the true read
            // capacity.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
            var sb = new StringBuilder(1024);
            try
            {
                while (!token.IsCancellationRequested && client.Connected)
                {
                    int read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                    if (read == 0)
                        break;

                    // Complete lines are cut at each newline byte, and partial text carries over
                    // in sb. For example, the bytes "ab\ncd" fire "ab", and "cd" waits for a later
                    // newline.
                    int lineStart = 0;
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != (byte)'\n')
                            continue;

                        int length = i - lineStart;
                        if (length > 0)
                            sb.Append(Encoding.UTF8.GetString(buffer, lineStart, length));

                        string line = sb.ToString();
                        // Strips a CR so that CRLF-terminated lines arrive the same as
                        // LF-terminated ones.
                        if (line.Length > 0 && line[line.Length - 1] == '\r')
                            line = line.Substring(0, line.Length - 1);

                        if (line.Length > 0)
                        {
                            try
                            {
                                // Exceptions from handlers are swallowed so that one bad
                                // subscriber does not end the connection.
                                DataReceived?.Invoke(this, line);
                            }
                            catch
                            {
                            }
                        }

                        sb.Clear();
                        lineStart = i + 1;
                    }

                    if (lineStart < read)
                        sb.Append(Encoding.UTF8.GetString(buffer, lineStart, read - lineStart));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
                // The field is cleared only if it still holds this client, because the accept loop
                // may already have installed a newer one.
                if (ReferenceEquals(_client, client))
                    _client = null;
                // Keeps the Stopped state set by Stop from being overwritten with Listening.
                if (!_cts.IsCancellationRequested)
                    _state = Status.Listening;
                CloseClient(client);
            }
        }

        public void Stop()
        {
            try
            {
                // Cancelling first makes the read loops' finally blocks skip resetting the state
                // to Listening.
                _cts.Cancel();
                CloseClient(Interlocked.Exchange(ref _client, null));
                // The exchange makes a second Stop find null and skip the listener teardown.
                var listener = Interlocked.Exchange(ref _listener, null);
                if (listener != null)
                {
                    try
                    {
                        listener.Stop();
                    }
                    catch
                    {
                    }
                    try
                    {
                        listener.Server?.Dispose();
                    }
                    catch
                    {
                    }
                }
                _state = Status.Stopped;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        public async ValueTask DisposeAsync()
        {
            // Unlike Dispose, this waits for the accept loop to end before disposing the semaphore
            // and the token source.
            Stop();
            if (_acceptLoopTask != null)
            {
                try
                {
                    await _acceptLoopTask.ConfigureAwait(false);
                }
                catch
                {
                }
            }
            _sendLock.Dispose();
            _cts.Dispose();
        }

        public sealed record StatusInfo(Status State, int Port, string ClientRemoteEndPoint, string LastError, bool IsRunning)
        {
            public override string ToString()
            {
                // Null endpoint and error values are shown as "-". For example: "State=Listening,
                // Running=True, Port=5000, Client=-, Error=-".
                return $"State={State}, Running={IsRunning}, Port={Port}, Client={ClientRemoteEndPoint ?? "-"}, Error={LastError ?? "-"}";
            }
        }

        public enum Status
        {
            Stopped,
            Starting,
            Listening,
            ClientConnected,
            Error
        }
    }
}

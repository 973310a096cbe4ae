using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.GH2.Static;
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.GH2.Components.Automation
{
    #region Component
    /// <summary>
    /// Grasshopper component that starts and manages a TCP server. It listens for incoming JSON messages
    /// from a connecting client and outputs the received data. This component implements IRemovalAware
    /// so it can clean up server resources when it is removed from the Grasshopper document.
    /// </summary>
    [IoId("1e4ea0e3-d088-4932-82e2-0d4143b2c537")]
    public sealed class TCPServerReceiver : Component, IRemovalAware
    {
        private static IIcon _icon;
        // The server instance managed by this component.
        private TcpJsonServer server;
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        private static IIcon CreateIcon()
        {
            // Load the original icon
            var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.tcp_receive.png", typeof(TCPServerReceiver));

            // Check license
            var license = Configuration.LicenseState;
            if (license != null && license.IsValid && !license.IsCommunity)
            {
                return AbstractIcon.FromBitmap(bmp); // full license → normal icon
            }

            // Community or invalid → overlay lock
            var overlay = BitmapOperations.OverlayLockBadge(bmp);
            return AbstractIcon.FromBitmap(overlay);
        }

        // Holds the last received JSON string from the client.
        private string dataReceived = string.Empty;
        // Indicates whether new data has been received that needs to be processed.
        private bool newData = false;

        public TCPServerReceiver() :
          base(new Nomen(
              "TCP Server: Receiver",
              "Creates a TCP server at a given port and outputs data received from the connected client, formatted as a string. Requires license.",
              "ZENTANOR",
              "07 | Automation",
              1,
              Rank.Senary,
              null))
        { }

        public TCPServerReceiver(IReader reader) : base(reader) { }

        /// <summary>
        /// Defines the input parameters for the component.
        /// </summary>
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddInteger("Port", "PORT", "Port number for the TCP server.", Access.Item).Set(5005);
            inputs.AddBoolean("Enable", "ENABLE", "Enable the TCP server.", Access.Item).Set(false);
            inputs.AddBoolean("Reset", "RESET", "Reset the TCP server.", Access.Item).Set(false);
        }

        /// <summary>
        /// Defines the output parameters for the component.
        /// </summary>
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddText("Debug", "DEBUG", "Debug information.", Access.Item);
            outputs.AddText("Data", "DATA", "Data received from the connected client.", Access.Item);
            outputs.AddGeneric("Server Reference", "REFERENCE", "Server Reference. Connect to the 'TCP Server: Sender' component to send data to the connected client.", Access.Item);
        }

        /// <summary>
        /// The main processing method of the component, executed each time the Grasshopper solution is computed.
        /// It sets up the TCP server and handles data reception events.
        /// </summary>
        protected override void Process(IDataAccess access)
        {
            if (!Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.", "");
                return;
            }

            access.GetItem(0, out int port);
            access.GetItem(1, out bool enable);
            access.GetItem(2, out bool reset);

            if (enable)
            {
                // If the server is not running, create a new server instance.
                if (this.server == null || !server.GetStatus().IsRunning)
                {
                    if (this.server != null)
                    {
                        this.server.DataReceived -= OnDataReceived;
                        this.server.Stop();
                        this.server.Dispose();
                    }
                    this.server = new TcpJsonServer(port);
                    // Subscribe to the DataReceived event to catch incoming messages.
                    this.server.DataReceived += OnDataReceived;
                }
                else if (reset) //restart the client information if one is connected
                {
                    server.RestartClient();
                }
                // If new data was received, update the outputs.
                if (newData)
                {
                    if (this.server != null) access.SetItem(0, server.GetStatus().ToString());
                    access.SetItem(1, this.dataReceived);
                    newData = false;
                }
            }
            else
            {
                // If the server is running, stop it.
                if (this.server != null && this.server.GetStatus().IsRunning)
                {
                    this.server.Stop();
                    this.server.Dispose();
                }
            }

            // Always output the current server reference for use by other components.
            access.SetItem(2, server);
        }

        /// <summary>
        /// Event handler for when data is received by the TCP server.
        /// It stores the JSON data and signals that the component needs to recompute.
        /// </summary>
        private void OnDataReceived(object sender, string json)
        {
            // Store the received data and mark it as new.
            this.dataReceived = json;
            this.newData = true;

            // Expire the component. This tells Grasshopper that the data has changed and
            // the component needs to be re-solved, which in turn updates the outputs.
            this.Document?.Solution.DelayedExpire(this);
        }

        /// <summary>
        /// This method is part of the IRemovalAware interface.
        /// It's called by Grasshopper right before the component is deleted from the canvas.
        /// This ensures a graceful shutdown of the TCP server, releasing network resources.
        /// </summary>
        public void PrepareForRemoval(ActionList actions)
        {
            if (server != null)
            {
                // Unsubscribe from the event to prevent memory leaks and disconnect the server.
                server.DataReceived -= OnDataReceived;
                server.Stop();
                server.Dispose();
            }
        }
    }
    #endregion

    /// <summary>
    /// A production-grade TCP JSON server for one client at a time.
    /// - ALWAYS starts (constructor or explicit Start)
    /// - Single active client; new connections replace the previous client
    /// - NDJSON line framing (LF or CRLF); optional per-line send terminator
    /// - No automatic status output — user polls GetStatus()
    /// </summary>
    public sealed class TcpJsonServer : IAsyncDisposable, IDisposable
    {
        #region StatusInfo Record
        public sealed record StatusInfo
        {
            public StatusInfo(Status State, int Port, string ClientRemoteEndPoint, string LastError, bool IsRunning)
            {
                this.State = State;
                this.Port = Port;
                this.ClientRemoteEndPoint = ClientRemoteEndPoint;
                this.LastError = LastError;
                this.IsRunning = IsRunning;
            }

            public Status State { get; init; }
            public int Port { get; init; }
            public string ClientRemoteEndPoint { get; init; }
            public string LastError { get; init; }
            public bool IsRunning { get; init; }

            public override string ToString() =>
                $"State={State}, Running={IsRunning}, Port={Port}, Client={ClientRemoteEndPoint ?? "-"}, Error={LastError ?? "-"}";
        }
        #endregion

        #region Enums & Events
        public enum Status { Stopped = 0, Starting = 1, Listening = 2, ClientConnected = 3, Error = 4 }

        /// <summary>Fires for each complete JSON line received (one per '\n' or '\r\n').</summary>
        public event EventHandler<string> DataReceived; // json line without trailing CR/LF
        #endregion

        #region Fields
        private readonly int _port;

        private TcpListener _listener;

        // Single active client
        private volatile TcpClient _client;
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly CancellationTokenSource _cts = new();

        // State
        private volatile Status _state = Status.Stopped;
        private volatile string _lastError;
        private int _startedFlag; // guard for idempotent start
        private Task _acceptLoopTask;
        #endregion

        #region Constructor
        public TcpJsonServer(int port)
        {
            _port = port;
            Start(); // ALWAYS start
        }
        #endregion

        #region Public API
        /// <summary>Start the server (idempotent). Binds to ANY and begins accept loop.</summary>
        public void Start()
        {
            if (Interlocked.Exchange(ref _startedFlag, 1) == 1) return;

            try
            {
                _state = Status.Starting;

                _listener = new TcpListener(IPAddress.Any, _port);

                // Allow fast rebinding and avoid exclusive lock issues.
                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false);

                _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);

                _listener.Start();
                _state = Status.Listening;

                _acceptLoopTask = Task.Run(AcceptLoopAsync);
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
                throw; // Let caller see fatal bind errors (e.g., port in use)
            }
        }

        /// <summary>
        /// Restarts only the client connection while keeping the server running.
        /// Useful for clearing stuck sockets without restarting the whole server.
        /// </summary>
        public void RestartClient()
        {
            try
            {
                // Atomically take & close the old client
                var old = Interlocked.Exchange(ref _client, null);
                CloseClient(old);

                // Back to waiting for a client
                _state = Status.Listening;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
        }

        /// <summary>
        /// Send a JSON line to the connected client.
        /// If 'appendNewline' is true (default), ensures a trailing LF.
        /// </summary>
        public async Task<bool> SendAsync(string json, bool appendNewline = true, CancellationToken ct = default)
        {
            var client = _client;
            if (client == null || !client.Connected) return false;

            var stream = client.GetStream();
            try
            {
                await _sendLock.WaitAsync(ct).ConfigureAwait(false);
                var payload = appendNewline ? json + "\n" : json;
                var bytes = Encoding.UTF8.GetBytes(payload);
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
                if (_sendLock.CurrentCount == 0) _sendLock.Release();
            }
        }

        /// <summary>
        /// Non-eventing status snapshot for UI to poll on a timer.
        /// </summary>
        public StatusInfo GetStatus()
        {
            string remote = null;
            try { remote = (_client?.Client?.RemoteEndPoint as IPEndPoint)?.ToString(); } catch { }
            var running = _listener != null && !_cts.IsCancellationRequested
                          && (_state == Status.Listening || _state == Status.ClientConnected || _state == Status.Starting);

            return new StatusInfo(
                State: _state,
                Port: _port,
                ClientRemoteEndPoint: remote,
                LastError: _lastError,
                IsRunning: running
            );
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Accept loop runs forever until Stop or Dispose.
        /// Each new client: configure -> replace existing -> start read loop.
        /// </summary>
        private async Task AcceptLoopAsync()
        {
            var token = _cts.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    TcpClient incoming = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);

                    ConfigureClient(incoming);

                    // Replace & close previous client atomically
                    var old = Interlocked.Exchange(ref _client, incoming);
                    CloseClient(old);

                    _state = Status.ClientConnected;

                    // Start reader (do not await; continue accepting)
                    _ = Task.Run(() => ReadLoopAsync(incoming, token));
                }
            }
            catch (OperationCanceledException) { /* normal on Stop/Dispose */ }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
        }

        /// <summary>
        /// Configures client for low-latency, error-friendly behavior.
        /// </summary>
        private static void ConfigureClient(TcpClient client)
        {
            client.NoDelay = true;            // Disable Nagle for low latency
            client.LingerState = new LingerOption(true, 1);

            client.ReceiveBufferSize = 1_048_576;
            client.SendBufferSize = 1_048_576;
        }

        /// <summary>
        /// Gracefully closes a client, ignoring any errors.
        /// </summary>
        private static void CloseClient(TcpClient client)
        {
            if (client == null) return;
            try
            {
                // Try a graceful shutdown before dispose
                try { client.Client?.Shutdown(SocketShutdown.Both); } catch { /* ignore */ }
                client.Close();
                client.Dispose();
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Line-delimited JSON reader. Accumulates bytes until '\n'; strips optional '\r'; fires DataReceived per line.
        /// On exit, keeps accept loop alive and flips state to Listening unless cancellation.
        /// </summary>
        private async Task ReadLoopAsync(TcpClient client, CancellationToken token)
        {
            var stream = client.GetStream();

            const int BUF_SIZE = 64 * 1024;
            byte[] buffer = ArrayPool<byte>.Shared.Rent(BUF_SIZE);
            var sb = new StringBuilder(1024);

            try
            {
                while (!token.IsCancellationRequested && client.Connected)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // Client closed
                        break;
                    }

                    int start = 0;
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] == (byte)'\n')
                        {
                            // decode [start, i)
                            int len = i - start;
                            if (len > 0) sb.Append(Encoding.UTF8.GetString(buffer, start, len));
                            // trim CR
                            var line = sb.ToString();
                            if (line.Length > 0 && line[line.Length - 1] == '\r') line = line.Substring(0, line.Length - 1);

                            // Surface line (no exceptions leaked to caller)
                            if (line.Length > 0)
                            {
                                try { DataReceived?.Invoke(this, line); } catch { /* ignore user handler exceptions */ }
                            }

                            sb.Clear();
                            start = i + 1;
                        }
                    }

                    // collect remainder
                    if (start < read) sb.Append(Encoding.UTF8.GetString(buffer, start, read - start));
                }
            }
            catch (OperationCanceledException) { /* normal on Stop */ }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);

                // If the closed client is still the current one, clear it
                if (ReferenceEquals(_client, client)) _client = null;

                if (!_cts.IsCancellationRequested) _state = Status.Listening;

                CloseClient(client);
            }
        }

        public void Stop()
        {
            try
            {
                _cts.Cancel();

                var c = Interlocked.Exchange(ref _client, null);
                CloseClient(c);

                var l = Interlocked.Exchange(ref _listener, null);
                if (l != null)
                {
                    try { l.Stop(); } catch { }
                    try { l.Server?.Dispose(); } catch { }
                }

                _state = Status.Stopped;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                _state = Status.Error;
                // keep quiet on dispose/stop; consumer can read GetStatus()
            }
        }

        public void Dispose() => Stop();

        public async ValueTask DisposeAsync()
        {
            Stop();
            if (_acceptLoopTask != null)
            {
                try { await _acceptLoopTask.ConfigureAwait(false); } catch { }
            }
            _sendLock.Dispose();
            _cts.Dispose();
        }
        #endregion
    }
}

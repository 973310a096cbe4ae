using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// Drives one LANDALIA LBR iiwa over UDP:
    /// <list type="bullet">
    /// <item><description>sends queued datagrams one at a time, <see cref="SendIntervalMs"/> apart;</description></item>
    /// <item><description>receives robot telegrams and parses them as feedback or as interpreter log
    /// messages.</description></item>
    /// </list>
    /// </summary>
    public sealed class SunriseUdpCommunicator : IDisposable
    {
        /// <summary>
        /// Holds encoded datagrams between Enqueue and the send loop; Stop and Replace empty it, so
        /// nothing queued survives a restart.
        /// </summary>
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Serialises clearing, filling and the check-then-start of the send task, so two callers
        /// never start two send loops on one queue.
        /// </summary>
        private readonly object _sendLock = new object();
        private UdpClient? _client;
        private IPEndPoint? _target;
        private CancellationTokenSource? _cts;
        private Task? _sendTask;
        /// <summary>
        /// Changed only through Interlocked and read through Volatile, since the send loop updates
        /// it on a pool thread.
        /// </summary>
        private int _sent;

        /// <summary>Pause (ms) after each sent datagram.</summary>
        public const int SendIntervalMs = 33;
        /// <summary>
        /// Running means a socket exists; it says nothing about whether the robot answers (see
        /// IsStreaming).
        /// </summary>
        public bool IsRunning => _client != null;
        public SunriseFeedback? LastFeedback { get; private set; }
        public SunriseLogMessage? LastLog { get; private set; }
        public DateTime LastFeedbackUtc => LastFeedback?.ReceivedUtc ?? DateTime.MinValue;
        /// <summary>True while a UDP endpoint is started and feedback has arrived recently (2 s deadman).</summary>
        public bool IsStreaming => IsRunning && LastFeedback != null && (DateTime.UtcNow - LastFeedbackUtc).TotalSeconds < 2;
        /// <summary>Number of datagrams sent so far.</summary>
        public int Sent => Volatile.Read(ref _sent);
        /// <summary>Number of datagrams still waiting to be sent.</summary>
        public int Queued => _queue.Count;
        /// <summary>Key of the endpoint the communicator is started on, empty when stopped.</summary>
        public string Endpoint { get; private set; } = "";

        /// <summary>
        /// Fired on the receive thread for each feedback telegram.
        /// </summary>
        public event Action<SunriseFeedback>? FeedbackReceived;

        /// <summary>Fired on the receive thread for each interpreter log message.</summary>
        public event Action<SunriseLogMessage>? LogReceived;

        public static string EndpointKey(string robotIp, int robotPort, int localPort)
            => (robotIp ?? "").Trim() + ":" + robotPort.ToString(CultureInfo.InvariantCulture)
               + "@" + localPort.ToString(CultureInfo.InvariantCulture);

        public void Start(string robotIp, int robotPort, int localPort)
        {
            // Restarting always tears down the previous socket and drops its queue first, so only
            // one receive loop owns the local port.
            Stop();
            if (!IPAddress.TryParse((robotIp ?? "").Trim(), out var address))
                throw new ArgumentException("'" + robotIp + "' is not an IP address");

            // Created synchronously, otherwise IsRunning would report false until the first await inside the task.
            var client = new UdpClient(new IPEndPoint(IPAddress.Any, localPort));
            // Assigned before the receive loop starts so Enqueue, which reads these fields without
            // a lock, sees a complete set.
            _target = new IPEndPoint(address, robotPort);
            _client = client;
            _cts = new CancellationTokenSource();
            Endpoint = EndpointKey(robotIp, robotPort, localPort);
            // Fire-and-forget: the loop catches its own exceptions, so the unobserved task never
            // faults.
            _ = ReceiveLoop(client, _cts.Token);
        }

        public void Stop()
        {
            var client = _client;
            // Cleared first so IsRunning turns false and Enqueue rejects new work before the
            // socket goes away.
            _client = null;
            // Cancels the pacing delay in the send loop and the pending receive; both loops exit
            // through their catch blocks.
            _cts?.Cancel();
            _cts = null;

            // Closing the socket unblocks any pending ReceiveAsync.
            try { client?.Close(); } catch { /* ignore */ }
            try { client?.Dispose(); } catch { /* ignore */ }

            // Queued datagrams are discarded rather than sent later to a new endpoint.
            while (_queue.TryDequeue(out _)) { /* drop queued datagrams */ }
            lock (_sendLock) _sendTask = null;
            Endpoint = "";
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Queues datagrams for delivery at the send interval.
        /// </summary>
        public void Enqueue(IEnumerable<string> datagrams) => Enqueue(datagrams, replace: false);

        /// <summary>
        /// Queues a fresh motion for delivery, dropping whatever is still
        /// buffered (e.g. stragglers of an aborted motion).
        /// </summary>
        public void Replace(IEnumerable<string> datagrams) => Enqueue(datagrams, replace: true);

        /// <summary>
        /// Does nothing when stopped; datagrams given then are silently dropped.
        /// </summary>
        private void Enqueue(IEnumerable<string> datagrams, bool replace)
        {
            var client = _client;
            var target = _target;
            var cts = _cts;
            // Local copies taken once, so a concurrent Stop cannot leave this call with a mix of
            // old and null fields.
            if (client == null || target == null || cts == null) return;
            lock (_sendLock)
            {
                if (replace)
                {
                    // Clearing inside the lock lets the already running send loop continue
                    // straight on with the new datagrams, without a second loop.
                    _queue.Clear();
                }
                foreach (var datagram in datagrams)
                {
                    // Null and empty entries are skipped, so the robot never receives a
                    // zero-length datagram.
                    if (!string.IsNullOrEmpty(datagram)) _queue.Enqueue(datagram);
                }
                // A loop exits as soon as the queue is empty, so a new one is started only when
                // the previous one has finished.
                if (_sendTask == null || _sendTask.IsCompleted)
                {
                    _sendTask = SendLoop(client, target, cts.Token);
                }
            }
        }

        private async Task SendLoop(UdpClient client, IPEndPoint target, CancellationToken token)
        {
            try
            {
                // Dequeues one at a time, so datagrams added while the loop runs are still sent in
                // order, each 33 ms apart.
                while (!token.IsCancellationRequested)
                {
                    string? datagram;
                    lock (_sendLock)
                    {
                        if (token.IsCancellationRequested) return;
                        if (!_queue.TryDequeue(out datagram)) { _sendTask = null; return; }
                    }
                    var bytes = Encoding.ASCII.GetBytes(datagram);
                    await client.SendAsync(bytes, bytes.Length, target);
                    Interlocked.Increment(ref _sent);
                    // The delay follows every send; at 33 ms that is about 30 datagrams per second
                    // at most.
                    await Task.Delay(SendIntervalMs, token);
                }
            }
            catch (OperationCanceledException) { /* expected on Stop */ }
            catch (ObjectDisposedException) { /* socket closed while waiting */ }
            catch (Exception e)
            {
                Core.Data.Logging.WriteLine("Sunrise communicator send error: " + e.Message, "");
            }
        }

        private async Task ReceiveLoop(UdpClient client, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Each telegram is tried as feedback first and as a log message only if that
                    // parse returns null; unparseable text is ignored.
                    UdpReceiveResult result;
                    try { result = await client.ReceiveAsync(token); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    var text = Encoding.ASCII.GetString(result.Buffer);
                    var feedback = SunriseFeedback.Parse(text);
                    if (feedback != null)
                    {
                        LastFeedback = feedback;
                        // Handler exceptions are logged and swallowed so a faulty subscriber
                        // cannot end the receive loop.
                        try { FeedbackReceived?.Invoke(feedback); }
                        catch (Exception e) { Core.Data.Logging.WriteLine("Sunrise feedback handler error: " + e.Message, ""); }
                    }
                    else
                    {
                        var log = SunriseLogMessage.Parse(text);
                        if (log != null)
                        {
                            LastLog = log;
                            try { LogReceived?.Invoke(log); }
                            catch (Exception e) { Core.Data.Logging.WriteLine("Sunrise log handler error: " + e.Message, ""); }
                        }
                    }
                }
            }
            catch (OperationCanceledException) { /* expected on Stop */ }
            catch (ObjectDisposedException) { /* socket closed while waiting */ }
            catch (SocketException) { /* e.g. interrupted while stopping */ }
            catch (Exception e)
            {
                Core.Data.Logging.WriteLine("Sunrise communicator receive error: " + e.Message, "");
            }
        }
    }
}

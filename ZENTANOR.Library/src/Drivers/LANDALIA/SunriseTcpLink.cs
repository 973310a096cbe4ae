using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// The state the robot reports in a STATE line.
    /// </summary>
    public sealed class SunriseFeedback
    {
        /// <summary>IDLE, PROGRAM or SERVO.</summary>
        public string Mode = "";
        /// <summary>The seven axis values.</summary>
        public float[] AxisValues = new float[7];
        /// <summary>The Cartesian position and orientation.</summary>
        public float[] Cartesian = new float[6];
        /// <summary>The three force components.</summary>
        public float[] Force = new float[3];
        /// <summary>The number of commands of the task which have finished.</summary>
        public int Done;
        /// <summary>The total number of commands of the task.</summary>
        public int Total;
        /// <summary>When the report arrived, by the clock of this programming station.</summary>
        public DateTime ReceivedUtc;

        /// <summary>
        /// The feedback part of a line, or nothing when the line is not one.
        /// </summary>
        public static SunriseFeedback Parse(string line)
        {
            // Returns null rather than throwing, so Dispatch can try each kind of line in turn.
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Trim().Split(',');
            // A state line has exactly 20 fields: tag, mode, done, total and 16 numbers, 7 axes, 6
            // Cartesian and 3 force values; any other count is rejected.
            if (parts.Length != 20 || parts[0] != "STATE") return null;
            // Invariant culture keeps "." as the decimal sign whatever the station's locale, so
            // "1.5" does not become 15.
            if (!int.TryParse(parts[2].Trim(), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out var done) ||
                !int.TryParse(parts[3].Trim(), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out var total))
                return null;

            var v = new double[16];
            // Every field is parsed before the object is built, so one bad number drops the whole
            // line and no half-filled report is produced.
            for (var i = 0; i < 16; i++)
                if (!double.TryParse(parts[i + 4].Trim(), NumberStyles.Float,
                                     CultureInfo.InvariantCulture, out v[i]))
                    return null;

            var feedback = new SunriseFeedback
            {
                Mode = parts[1].Trim(),
                Done = done,
                Total = total,
                ReceivedUtc = DateTime.UtcNow,
            };
            for (var i = 0; i < 7; i++) feedback.AxisValues[i] = (float)v[i];
            for (var i = 0; i < 6; i++) feedback.Cartesian[i] = (float)v[7 + i];
            for (var i = 0; i < 3; i++) feedback.Force[i] = (float)v[13 + i];
            return feedback;
        }

        /// <summary>The targets reached in the program, or those of the servo run.</summary>
        public string ProgressText =>
            Mode == "PROGRAM"
                ? Done.ToString(CultureInfo.InvariantCulture) + "/" +
                  Total.ToString(CultureInfo.InvariantCulture)
                : Mode == "SERVO"
                    ? Done.ToString(CultureInfo.InvariantCulture) + " targets"
                    : "";
    }

    /// <summary>
    /// A message the application logged on the robot.
    /// </summary>
    public sealed class SunriseLogMessage
    {
        /// <summary>The log level.</summary>
        public string Level = "";
        /// <summary>The message text.</summary>
        public string Message = "";
        /// <summary>When the station received the message.</summary>
        public DateTime ReceivedUtc;

        /// <summary>
        /// The log message of a line, or nothing when the line is not one.
        /// </summary>
        public static SunriseLogMessage Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            // The split stops at three parts, so commas inside the message text stay in the
            // message.
            var parts = line.Split(new[] { ',' }, 3);
            if (parts.Length != 3 || parts[0].Trim() != "LOG") return null;
            return new SunriseLogMessage
            {
                Level = parts[1].Trim(),
                Message = parts[2].Trim(),
                ReceivedUtc = DateTime.UtcNow,
            };
        }

        public override string ToString() => "[" + Level + "] " + Message;
    }

    /// <summary>
    /// The identification of the Sunrise end of the link.
    /// </summary>
    public sealed class SunriseWelcome
    {
        /// <summary>The version of the library.</summary>
        public string LibraryVersion = "";
        /// <summary>The version of the link protocol the application speaks.</summary>
        public int ProtocolVersion;
        /// <summary>The name of the robot, or nothing.</summary>
        public string RobotName = "";
        /// <summary>When the station received the identification.</summary>
        public DateTime ReceivedUtc;

        /// <summary>
        /// The identification of a line, or nothing when the line is not one.
        /// </summary>
        public static SunriseWelcome Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Trim().Split(',');
            // Unlike log and program lines, the tag is compared after Trim, so leading spaces do
            // not stop a welcome line from matching.
            if (parts.Length != 4 || parts[0] != "WELCOME") return null;
            if (!int.TryParse(parts[2].Trim(), NumberStyles.Integer,
                              CultureInfo.InvariantCulture, out var protocol)) return null;
            return new SunriseWelcome
            {
                LibraryVersion = parts[1].Trim(),
                ProtocolVersion = protocol,
                RobotName = parts[3].Trim(),
                ReceivedUtc = DateTime.UtcNow,
            };
        }

        public override string ToString() =>
            "ZENTANOR Sunrise library " + LibraryVersion +
            " (link protocol " + ProtocolVersion.ToString(CultureInfo.InvariantCulture) + ")" +
            (RobotName.Length > 0 ? " on " + RobotName : "");
    }

    /// <summary>
    /// What happened to the last program sent: accepted, refused, finished, failed or cancelled.
    /// </summary>
    public sealed class SunriseProgramEvent
    {
        /// <summary>ACCEPTED, REFUSED, FAILED, FINISHED or CANCELLED.</summary>
        public string Event = "";
        /// <summary>The detail of the report, or nothing.</summary>
        public string Detail = "";
        /// <summary>When the station received the report.</summary>
        public DateTime ReceivedUtc;

        public static SunriseProgramEvent Parse(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            // The split stops at three parts so the detail may contain commas; a line with only
            // the tag and event gets an empty detail.
            var parts = line.Split(new[] { ',' }, 3);
            if (parts.Length < 2 || parts[0].Trim() != "PROGRAM") return null;
            return new SunriseProgramEvent
            {
                Event = parts[1].Trim(),
                Detail = parts.Length == 3 ? parts[2].Trim() : "",
                ReceivedUtc = DateTime.UtcNow,
            };
        }

        public override string ToString()
        {
            var what = Event == "ACCEPTED" ? "Accepted"
                     : Event == "REFUSED" ? "Refused"
                     : Event == "FINISHED" ? "Finished"
                     : Event == "CANCELLED" ? "Cancelled"
                     : Event == "FAILED" ? "Failed"
                     : Event;
            return Detail.Length > 0 ? what + ": " + Detail : what;
        }
    }

    /// <summary>
    /// The keep-alive link between this programming station and the LANDALIA.Sunrise.Workbench
    /// application running on the controller.
    /// </summary>
    /// <remarks>
    /// The station connects to the robot, keeps the connection open and reconnects after a drop.
    /// </remarks>
    public sealed class SunriseTcpLink : IDisposable
    {
        /// <summary>How long a dropped connection waits before the next attempt.</summary>
        public const int ReconnectDelayMs = 2000;
        /// <summary>How long one connection attempt may take.</summary>
        public const int ConnectTimeoutMs = 3000;
        /// <summary>How long the link may be silent before it is considered dead.</summary>
        public const int ReadTimeoutMs = 5000;

        /// <summary>
        /// Guards both _outbox and _pendingServo, which the caller's thread and the writer task
        /// change at the same time.
        /// </summary>
        readonly object _outboxLock = new object();
        readonly Queue<byte[]> _outbox = new Queue<byte[]>();
        /// <summary>
        /// The servo target not yet sent. The newest target replaces an unsent one.
        /// </summary>
        byte[] _pendingServo;
        CancellationTokenSource _cts;
        /// <summary>
        /// Each release only wakes the writer; it drains everything queued, so extra releases are
        /// harmless.
        /// </summary>
        SemaphoreSlim _outboxSignal = new SemaphoreSlim(0);
        Task _connectTask;
        volatile bool _connected;
        TcpClient _client;
        int _sent;
        int _connections;
        /// <summary>
        /// Increased in Start and decreased in Stop, so it stays balanced only because Stop ignores
        /// a link which is not running.
        /// </summary>
        static int s_running;

        /// <summary>
        /// How many links are running in this process right now.
        /// </summary>
        public static int RunningLinks => Volatile.Read(ref s_running);

        /// <summary>The host the link connects to.</summary>
        public string Host { get; private set; } = "";
        /// <summary>The port the link connects to.</summary>
        public int Port { get; private set; }
        /// <summary>Whether the link is being kept open.</summary>
        public bool IsRunning => _cts != null;
        /// <summary>Whether the link is connected right now.</summary>
        public bool IsConnected => _connected;
        /// <summary>How many times the link has connected.</summary>
        public int Connections => Volatile.Read(ref _connections);
        /// <summary>The last feedback report received, or <c>null</c>.</summary>
        public SunriseFeedback LastFeedback { get; private set; }
        /// <summary>The last application log message received, or <c>null</c>.</summary>
        public SunriseLogMessage LastLog { get; private set; }
        /// <summary>The last identification of the robot end received, or <c>null</c>.</summary>
        public SunriseWelcome Welcome { get; private set; }
        /// <summary>The last program event received, or <c>null</c>.</summary>
        public SunriseProgramEvent LastProgramEvent { get; private set; }

        /// <summary>
        /// Whether the link is connected and a feedback report arrived within the last two seconds.
        /// </summary>
        public bool IsStreaming =>
            _connected && LastFeedback != null &&
            (DateTime.UtcNow - LastFeedback.ReceivedUtc).TotalSeconds < 2;

        /// <summary>How many command lines have been written to the link.</summary>
        public int Sent => Volatile.Read(ref _sent);
        /// <summary>How many command lines are still waiting to be written.</summary>
        public int Queued { get { lock (_outboxLock) return _outbox.Count + (_pendingServo != null ? 1 : 0); } }

        /// <summary>A feedback report was received. Called from the link thread.</summary>
        public event Action<SunriseFeedback> FeedbackReceived;
        /// <summary>The application logged a message. Called from the link thread.</summary>
        public event Action<SunriseLogMessage> LogReceived;
        /// <summary>The application identified itself. Called from the link thread.</summary>
        public event Action<SunriseWelcome> WelcomeReceived;
        /// <summary>The application reported on a program. Called from the link thread.</summary>
        public event Action<SunriseProgramEvent> ProgramEventReceived;
        /// <summary>The connection state changed. Called from the link thread.</summary>
        public event Action<bool> ConnectionChanged;

        /// <summary>
        /// The host and port of the running link, or empty when it is stopped.
        /// </summary>
        public string Endpoint { get; private set; } = "";

        /// <summary>
        /// Builds the identity of an endpoint from its address and port.
        /// </summary>
        public static string EndpointKey(string host, int port) =>
            (host ?? "").Trim() + ":" + port.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Starts keeping a connection open to the given host and port.
        /// </summary>
        /// <param name="host">The address of the robot.</param>
        /// <param name="port">The TCP port of the application on the robot.</param>
        public void Start(string host, int port)
        {
            // Calling Start twice stops the first link first, so only one connect loop runs per
            // instance.
            Stop();
            host = (host ?? "").Trim();
            if (host.Length == 0)
                throw new ArgumentException("The robot address is empty");
            if (port < 1 || port > 65535)
                throw new ArgumentException("'" + port.ToString(CultureInfo.InvariantCulture) +
                                            "' is not a TCP port");
            Host = host;
            Port = port;
            Endpoint = EndpointKey(host, port);
            _cts = new CancellationTokenSource();
            // A new semaphore is made on each start so releases left over from an earlier run do
            // not wake the new writer.
            _outboxSignal = new SemaphoreSlim(0);
            Interlocked.Increment(ref s_running);
            var token = _cts.Token;
            // The token is copied before the task starts because Stop sets _cts to null.
            _connectTask = Task.Run(() => ConnectLoop(token));
        }

        /// <summary>
        /// Closes the connection and stops the link. Does nothing when it is not running.
        /// </summary>
        public void Stop()
        {
            var cts = _cts;
            // _cts is cleared before anything else, so a second Stop returns at once and IsRunning
            // is false straight away.
            _cts = null;
            if (cts == null) return;
            Interlocked.Decrement(ref s_running);
            cts.Cancel();
            // Closing the socket breaks a pending read or write, which cancellation alone might
            // not do.
            CloseClient();
            // Wake the writer so it returns as cancelled instead of waiting for a signal
            // which is never given again.
            try { _outboxSignal.Release(); } catch (ObjectDisposedException) { }
            // Stop waits at most one second for the loop and goes on even if it has not ended.
            try { _connectTask?.Wait(1000); } catch (Exception) { }
            _connectTask = null;
            lock (_outboxLock)
            {
                _outbox.Clear();
                _pendingServo = null;
            }
            Endpoint = "";
            // The source is disposed last, after the loop has seen the cancellation.
            cts.Dispose();
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Dispose() => Stop();

        /// <summary>
        /// Waits until the link is connected, the timeout passes or the link is stopped.
        /// Returns whether the link is connected.
        /// </summary>
        public async Task<bool> WaitForConnection(int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Returns early when the link is stopped, so a caller does not wait the whole timeout
            // for nothing.
            while (!_connected && _cts != null && DateTime.UtcNow < deadline)
                await Task.Delay(25);
            return _connected;
        }

        /// <summary>
        /// Hands one command line to the link. Returns <c>false</c> when the application is
        /// not connected, in which case the command is not sent at all.
        /// </summary>
        public bool Send(string line)
        {
            // A STOP line also drops the servo target not yet sent, so no streamed target goes out
            // after the stop.
            return Enqueue(Encoding.UTF8.GetBytes(line + "\n"), false,
                           dropsPendingServo: line == "STOP");
        }

        /// <summary>
        /// Hands a program message to the link.
        /// </summary>
        /// <remarks>
        /// A servo target which has not yet been sent is dropped.
        /// </remarks>
        public bool SendProgram(string xml)
        {
            return Enqueue(SunriseLinkProtocol.ProgramMessage(xml), false,
                           dropsPendingServo: true);
        }

        /// <summary>
        /// Hands a servo target line to the link, replacing one which has not been sent yet.
        /// </summary>
        public bool SendServoTarget(string line)
        {
            return Enqueue(Encoding.UTF8.GetBytes(line + "\n"), true);
        }

        bool Enqueue(byte[] message, bool servo, bool dropsPendingServo = false)
        {
            // Messages are never kept for a later connection: while disconnected they are refused,
            // and the queue is cleared on every connect and disconnect.
            if (!_connected) return false;
            lock (_outboxLock)
            {
                // Servo targets do not queue: the newest overwrites the unsent one, so a slow link
                // sends only the latest target.
                if (servo) _pendingServo = message;
                else
                {
                    if (dropsPendingServo) _pendingServo = null;
                    // Ordinary messages always go before the pending servo target, because the
                    // writer drains the queue first.
                    _outbox.Enqueue(message);
                }
            }
            // The release happens outside the lock; if Stop has disposed the semaphore the message
            // counts as not sent.
            try { _outboxSignal.Release(); }
            catch (ObjectDisposedException) { return false; }
            return true;
        }

        void CloseClient()
        {
            var client = _client;
            _client = null;
            _connected = false;
            try { client?.Close(); } catch (Exception) { }
            try { client?.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Connects to the application on the robot, keeps the connection open once it is made
        /// and tries again after a failed attempt or a lost connection.
        /// </summary>
        async Task ConnectLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // NoDelay sends each short command line at once instead of holding it to fill a
                // packet.
                var client = new TcpClient { NoDelay = true };
                var failed = false;
                try
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // The linked source ends the attempt either after the connect timeout or
                        // when the link is stopped.
                        timeout.CancelAfter(ConnectTimeoutMs);
                        await client.ConnectAsync(Host, Port, timeout.Token);
                    }
                }
                catch (Exception)
                {
                    failed = true;
                }

                if (failed)
                {
                    client.Dispose();
                    // After a stop the loop leaves at once without the reconnect delay.
                    if (token.IsCancellationRequested) break;
                    try { await Task.Delay(ReconnectDelayMs, token); }
                    catch (OperationCanceledException) { break; }
                    continue;
                }

                NetworkStream stream;
                try { stream = client.GetStream(); }
                catch (Exception) { client.Dispose(); continue; }
                _client = client;
                // Messages handed in for an earlier connection are dropped so they are not sent
                // over the new one.
                lock (_outboxLock) { _outbox.Clear(); _pendingServo = null; }
                // The first thing sent is the identification.
                Interlocked.Increment(ref _connections);
                // _connected must be true before the hello is queued, since Enqueue refuses
                // everything while it is false.
                _connected = true;
                Enqueue(Encoding.UTF8.GetBytes(SunriseLinkProtocol.HelloLine() + "\n"),
                        false);
                try { ConnectionChanged?.Invoke(true); }
                catch (Exception exception)
                {
                    Logging.WriteLine("Sunrise link handler error: " + exception.Message, "");
                }

                // The writer starts before the reader so the queued hello goes out while the
                // reader waits for replies.
                var writer = WriteLoop(stream, token);
                await ReadLoop(stream, token);

                // Clearing _connected before the release lets the writer's inner loop end instead
                // of writing to a closed socket.
                _connected = false;
                CloseClient();
                // The release wakes a writer blocked on the semaphore so the await below can
                // finish.
                try { _outboxSignal.Release(); } catch (ObjectDisposedException) { }
                try { await writer; } catch (Exception) { }
                lock (_outboxLock) { _outbox.Clear(); _pendingServo = null; }
                try { ConnectionChanged?.Invoke(false); }
                catch (Exception exception)
                {
                    Logging.WriteLine("Sunrise link handler error: " + exception.Message, "");
                }

                // After a lost connection the loop waits the reconnect delay before the next
                // attempt, unless the link was stopped.
                if (token.IsCancellationRequested) break;
                try { await Task.Delay(ReconnectDelayMs, token); }
                catch (OperationCanceledException) { break; }
            }
            _connected = false;
        }

        async Task WriteLoop(NetworkStream stream, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && _connected)
                {
                    // One signal can stand for several messages; the inner loop sends until both
                    // the queue and the pending servo target are empty.
                    await _outboxSignal.WaitAsync(token);
                    while (_connected)
                    {
                        byte[] message;
                        lock (_outboxLock)
                        {
                            if (_outbox.Count > 0) message = _outbox.Dequeue();
                            else if (_pendingServo != null)
                            {
                                message = _pendingServo;
                                _pendingServo = null;
                            }
                            else break;
                        }
                        // Written outside the lock, so callers can queue more while a write is in
                        // progress.
                        await stream.WriteAsync(message, token);
                        await stream.FlushAsync(token);
                        Interlocked.Increment(ref _sent);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
            catch (Exception exception)
            {
                Logging.WriteLine("Sunrise link send error: " + exception.Message, "");
            }
        }

        async Task ReadLoop(NetworkStream stream, CancellationToken token)
        {
            try
            {
                // UTF-8 without byte order mark, matching what Send writes; leaveOpen keeps the
                // stream for the writer, and the client closes it.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false),
                                                     false, 4096, leaveOpen: true))
                {
                    while (!token.IsCancellationRequested)
                    {
                        string line;
                        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                        {
                            // No line within the read timeout means the link is dead even when
                            // the socket is not.
                            deadline.CancelAfter(ReadTimeoutMs);
                            try { line = await reader.ReadLineAsync(deadline.Token); }
                            catch (OperationCanceledException) when (!token.IsCancellationRequested)
                            {
                                Logging.WriteLine("Sunrise link: no message from " + this.Endpoint +
                                                  " for " + (ReadTimeoutMs / 1000).ToString(CultureInfo.InvariantCulture) +
                                                  " s - reconnecting", "");
                                return;
                            }
                        }
                        // A null line means the robot closed the connection.
                        if (line == null) break;
                        if (line.Length == 0) continue;
                        Dispatch(line);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
            catch (Exception exception)
            {
                Logging.WriteLine("Sunrise link receive error: " + exception.Message, "");
            }
        }

        void Dispatch(string line)
        {
            // Feedback is tried first because it is the line which arrives most often.
            var feedback = SunriseFeedback.Parse(line);
            if (feedback != null)
            {
                LastFeedback = feedback;
                Raise(FeedbackReceived, feedback);
                return;
            }
            var log = SunriseLogMessage.Parse(line);
            if (log != null)
            {
                LastLog = log;
                Raise(LogReceived, log);
                return;
            }
            var programEvent = SunriseProgramEvent.Parse(line);
            if (programEvent != null)
            {
                LastProgramEvent = programEvent;
                Raise(ProgramEventReceived, programEvent);
                return;
            }
            var welcome = SunriseWelcome.Parse(line);
            if (welcome != null)
            {
                Welcome = welcome;
                Raise(WelcomeReceived, welcome);
            }
        }

        static void Raise<T>(Action<T> handler, T argument)
        {
            if (handler == null) return;
            // An exception from a handler is logged and not passed on, so a faulty subscriber
            // cannot stop the read loop.
            try { handler(argument); }
            catch (Exception exception)
            {
                Logging.WriteLine("Sunrise link handler error: " + exception.Message, "");
            }
        }
    }
}

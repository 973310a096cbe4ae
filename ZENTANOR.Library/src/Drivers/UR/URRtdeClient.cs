/*
 * Maintains a self-reconnecting RTDE session with a robot controller. A long-running receive loop
 * connects, runs a handshake (protocol version, controller version, output recipe, input recipe,
 * start) and then decodes each matching data package into the latest URState snapshot. Other
 * threads poll Latest, IsReceiving and Generation while the loop owns the socket. Callers and the
 * loop share the stream through writeGate, so handshake frames and speed slider packages never
 * interleave. Any non-cancellation failure clears the stream, records ConnectionError, waits a
 * second and reconnects; nothing is received until Start is called.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Drivers.UR
{
    /// <summary>
    /// Async RTDE client on port 30004. Protocol reference:
    /// https://docs.universal-robots.com/Universal_Robots_ROS_Documentation/doc/ur_client_library/doc/real_time_data_exchange.html
    /// All multi-byte values are big-endian regardless of host byte order.
    /// </summary>
    public class URRtdeClient
    {
        // Control package types
        const byte RTDE_REQUEST_PROTOCOL_VERSION = 86;   // 'V'
        const byte RTDE_GET_URCONTROL_VERSION    = 118;  // 'v'
        const byte RTDE_TEXT_MESSAGE             = 77;   // 'M'
        const byte RTDE_DATA_PACKAGE             = 85;   // 'U'
        const byte RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS = 79; // 'O'
        const byte RTDE_CONTROL_PACKAGE_SETUP_INPUTS = 73;  // 'I'
        const byte RTDE_CONTROL_PACKAGE_START    = 83;   // 'S'

        /// <summary>
        /// Sent as a big-endian UINT16 in the first handshake step; the controller must answer with
        /// 1 to accept it.
        /// </summary>
        const ushort ProtocolVersion = 2;
        /// <summary>
        /// Written as the first 8 bytes of the output setup request, ahead of the comma-separated
        /// variable names.
        /// </summary>
        const double OutputFrequency = 125; // Hz, no slower than base-loop factor.
        /// <summary>
        /// Used by two checks: ReadExactly gives each socket read this long before raising
        /// TimeoutException, and IsReceiving treats Latest as stale once it is this old.
        /// </summary>
        const int PacketTimeoutMs = 3000;
        /// <summary>
        /// Upper bound on the size field of a package header; any larger value is taken as a
        /// desynchronized stream and drops the connection.
        /// </summary>
        const int MaxPackageLen = 4096;

        private readonly string host;
        private readonly int port;
        private readonly string logID;
        private Task? loop;
        private readonly CancellationTokenSource cts = new();
        /// <summary>
        /// Serializes every socket write, so handshake frames from the receive loop and slider
        /// packages from callers cannot interleave bytes on the stream.
        /// </summary>
        private readonly SemaphoreSlim writeGate = new(1, 1);

        /// <summary>
        /// (name, RTDE type) in the order the output package carries them; the recipe string
        /// sent in RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS must be byte-identical.
        /// Required outputs must be exposed by the controller; optional ones are dropped
        /// and the recipe renegotiated if the controller refuses them.
        /// </summary>
        private static readonly (string Name, string Type, bool Required)[] OutputCatalog =
        {
            ("timestamp",             "DOUBLE",   false),
            ("actual_q",              "VECTOR6D", true),
            ("actual_qd",             "VECTOR6D", true),
            ("actual_TCP_pose",       "VECTOR6D", false),
            ("robot_mode",            "INT32",    false),
            ("safety_mode",           "INT32",    false),
            ("runtime_state",         "UINT32",   false),
            ("speed_scaling",         "DOUBLE",   false),
            ("target_speed_fraction",   "DOUBLE",   false)
        };

        /// <summary>
        /// Holds the message of the last exception that broke the session and is cleared once a
        /// handshake succeeds.
        /// </summary>
        public string ConnectionError { get; private set; } = "";
        /// <summary>
        /// Filled as major.minor.bugfix only when the version reply carries at least 12 bytes;
        /// otherwise it keeps its previous value.
        /// </summary>
        public string ControlVersion { get; private set; } = "";

        public URRtdeClient(string host, int port, string logID)
        {
            this.host = host;
            this.port = port;
            this.logID = logID;
        }

        public URState? Latest => latest;
        /// <summary>
        /// A snapshot whose ReceivedTick is, for example, 3200 ms behind the current tick count
        /// reports false even though Latest is still non-null.
        /// </summary>
        public bool IsReceiving => latest != null && Environment.TickCount64 - latest.ReceivedTick < PacketTimeoutMs;
        public bool SpeedSliderAvailable => speedSliderAvailable;
        /// <summary>
        /// The volatile read pairs with Interlocked.Increment in the receive loop, so other threads
        /// see each new handshake count.
        /// </summary>
        public int Generation => Volatile.Read(ref generation);

        volatile URState? latest;
        volatile NetworkStream? activeStream;   // Only the receive loop writes this.
        volatile bool speedSliderAvailable;
        /// <summary>
        /// Recipe id the controller assigned to the slider inputs; it goes into byte 3 of each
        /// slider package and means something only while speedSliderAvailable is true.
        /// </summary>
        byte inputRecipeId;
        int generation;     // Bumped by the receive loop on every handshake, so the consumer flushes state accumulated against a controller that has been power cycled.
        /// <summary>
        /// SetupOutputs writes this on every output setup reply, so after a renegotiation it holds
        /// the id of the second, accepted recipe.
        /// </summary>
        byte lastOutputRecipeId;

        public void Start()
        {
            // The ??= makes repeated calls a no-op; Unwrap returns the task of the async loop
            // itself rather than the outer task that only launches it.
            loop ??= Task.Factory.StartNew(() => ReceiveLoop(cts.Token),
                cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        public void Stop()
        {
            try { TryReleaseSpeedSliderAsync().Wait(300); } catch { }   // Put manual speed control back in the teach pendant's hands.
            // Cancel only after the release attempt, because ending the receive loop nulls
            // activeStream and later slider sends return false.
            cts.Cancel();
        }

        /// <summary>
        /// Overrides the teach pendant's manual speed slider (SPEED_SLIDER_MASK bit 0) with a
        /// fraction in 0.01..1.0 and holds it there until released (disconnect included).
        /// </summary>
        public async Task<bool> TrySetSpeedSliderAsync(double fraction, CancellationToken ct = default)
            => await TrySendSpeedSliderPackage(1, Math.Clamp(fraction, 0.01, 1.0), ct);

        /// <summary>Returns the speed slider to the teach pendant.</summary>
        public Task<bool> TryReleaseSpeedSliderAsync() => TrySendSpeedSliderPackage(0, 0, default);

        /// <summary>
        /// Builds one 16-byte input data package and writes it on the current session's stream.
        /// Returns false without sending when there is no session or the slider inputs were
        /// refused. A write error is logged and returns false rather than throwing. Mask 1 takes
        /// over the slider; release passes mask 0 with value 0.
        /// </summary>
        private async Task<bool> TrySendSpeedSliderPackage(uint mask, double fraction, CancellationToken ct)
        {
            // Reads the volatile field once so a concurrent teardown cannot null it between the
            // check and the write.
            var stream = activeStream;
            if (stream == null || !speedSliderAvailable) return false;

            // Layout: bytes 0-1 size (16), 2 package type, 3 input recipe id, 4-7 mask, 8-15
            // fraction, all big-endian.
            byte[] package = new byte[2 + 1 + 1 + 4 + 8];   // size, 'U', recipe, UINT32 mask, DOUBLE value
            BinaryPrimitives.WriteUInt16BigEndian(package.AsSpan(0, 2), (ushort)package.Length);
            package[2] = RTDE_DATA_PACKAGE;
            package[3] = inputRecipeId;
            BinaryPrimitives.WriteUInt32BigEndian(package.AsSpan(4, 4), mask);
            BinaryPrimitives.WriteDoubleBigEndian(package.AsSpan(8, 8), fraction);

            // The wait sits outside the try, so cancellation while waiting throws instead of
            // returning false, and a gate never taken is not released.
            await writeGate.WaitAsync(ct);
            try
            {
                await stream.WriteAsync(package, ct);
                return true;
            }
            catch (Exception ex)
            {
                Logging.WriteLine($"UR RTDE speed slider write failed: {ex.Message}", logID);
                return false;
            }
            finally
            {
                writeGate.Release();
            }
        }

        /// <summary>
        /// Each pass opens a fresh TCP connection, handshakes, then reads packages until an error
        /// or Stop ends the session.
        /// </summary>
        private async Task ReceiveLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var client = new TcpClient { NoDelay = true };
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Bounds the connect to 5 seconds; the linked token still reacts at once to
                    // Stop.
                    connectCts.CancelAfter(5000);
                    try
                    {
                        await client.ConnectAsync(host, port, connectCts.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Only the timeout reaches this conversion; a cancel from Stop propagates
                        // as OperationCanceledException and ends the loop.
                        throw new TimeoutException($"Could not connect to {host}:{port} within 5000 ms.");
                    }

                    using var stream = client.GetStream();

                    var recipe = await Handshake(stream, ct);
                    // Read after Handshake returns, since a renegotiated output setup replaces the
                    // id from the first attempt.
                    byte outputRecipeId = lastOutputRecipeId;
                    // Published only after the handshake, so slider writes cannot reach a stream
                    // that is still negotiating.
                    activeStream = stream;
                    // Every successful handshake, reconnects to the same controller included,
                    // advances Generation by one.
                    Interlocked.Increment(ref generation);
                    ConnectionError = "";

                    try
                    {
                        while (!ct.IsCancellationRequested)
                        {
                            // Other package types, and data packages with another recipe id, are
                            // read and dropped, which keeps the stream framed.
                            var (type, payload) = await ReadPackage(stream, ct);
                            if (type == RTDE_DATA_PACKAGE && payload.Length > 0 && payload[0] == outputRecipeId)
                            {
                                // Each data package replaces Latest; nothing is queued, so readers
                                // see only the most recent snapshot.
                                latest = ParseDataPackage(payload.AsSpan(1), recipe);
                                continue;
                            }
                        }
                    }
                    finally
                    {
                        // Clearing these on any exit from the read loop makes slider calls return
                        // false until the next handshake.
                        activeStream = null;
                        speedSliderAvailable = false;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    activeStream = null;
                    speedSliderAvailable = false;
                    ConnectionError = ex.Message;
                    Logging.WriteLine($"UR RTDE error: {ex.Message}", logID);
                    // Waits one second before reconnecting; a Stop during the wait leaves the
                    // loop.
                    try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
                }
            }
        }

        /// <summary>Returns the output variables as negotiated with the controller (name, type).</summary>
        private async Task<List<(string Name, string Type)>> Handshake(NetworkStream stream, CancellationToken ct)
        {
            // 1. Protocol version.
            var req = new byte[2];
            // The request frame is 5 bytes: the size, the type and the two version bytes.
            BinaryPrimitives.WriteUInt16BigEndian(req, ProtocolVersion);
            await SendPackage(stream, RTDE_REQUEST_PROTOCOL_VERSION, req, ct);
            var reply = await AwaitReply(stream, RTDE_REQUEST_PROTOCOL_VERSION, ct);
            // An empty reply counts as a refusal, like any first byte other than 1.
            if (reply.Length < 1 || reply[0] != 1)
                throw new InvalidDataException($"Controller rejected RTDE protocol version {ProtocolVersion}.");

            // 2. Controller version (informational; newer controllers support newer RTDE revisions).
            await SendPackage(stream, RTDE_GET_URCONTROL_VERSION, Array.Empty<byte>(), ct);
            reply = await AwaitReply(stream, RTDE_GET_URCONTROL_VERSION, ct);
            if (reply.Length >= 12)
            {
                uint major = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(0, 4));
                uint minor = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(4, 4));
                uint bugfix = BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(8, 4));
                ControlVersion = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", major, minor, bugfix);
            }

            // 3. Output recipe. If the controller rejects any variable the name is echoed back
            //    with an empty type; optional ones are dropped and the recipe renegotiated.
            var requested = new List<(string Name, string Type, bool Required)>(OutputCatalog);
            var types = await SetupOutputs(stream, requested, ct);
            // An index counts as missing whenever the returned type differs from the catalog's, so
            // both a refused name and an unexpected type trigger the fallback.
            var missing = Enumerable.Range(0, requested.Count).Where(i => types[i] != requested[i].Type).ToList();
            if (missing.Count > 0)
            {
                // A refused required output (actual_q or actual_qd) fails the handshake; the
                // receive loop then retries after its one-second pause.
                var missingRequired = missing.Where(i => requested[i].Required).ToList();
                if (missingRequired.Count > 0)
                    throw new InvalidDataException("Controller does not expose required RTDE outputs: " +
                        string.Join(", ", missingRequired.Select(i => $"{requested[i].Name} ({types[i]})")));
                Logging.WriteLine("UR RTDE outputs unavailable, continuing without: " +
                    string.Join(", ", missing.Select(i => requested[i].Name)), logID);
                // Catalog order is kept while missing indices are dropped; for example, if
                // actual_TCP_pose and speed_scaling are refused, seven names are sent again.
                requested = Enumerable.Range(0, requested.Count)
                    .Where(i => !missing.Contains(i)).Select(i => requested[i]).ToList();
                // The second reply must match exactly; any mismatch now fails the handshake.
                types = await SetupOutputs(stream, requested, ct);
                for (int i = 0; i < requested.Count; i++)
                    if (types[i] != requested[i].Type)
                        throw new InvalidDataException($"RTDE output setup failed for {requested[i].Name}: {types[i]}");
            }

            // 4. Input recipe (best-effort: the 'set speed' RPC fallback still works).
            speedSliderAvailable = false;
            try
            {
                // The reply must be a recipe id byte followed by exactly UINT32,DOUBLE, in request
                // order.
                var names = Encoding.UTF8.GetBytes("speed_slider_mask,speed_slider_fraction");
                await SendPackage(stream, RTDE_CONTROL_PACKAGE_SETUP_INPUTS, names, ct);
                reply = await AwaitReply(stream, RTDE_CONTROL_PACKAGE_SETUP_INPUTS, ct);
                string replyTypes = reply.Length > 1 ? Encoding.UTF8.GetString(reply, 1, reply.Length - 1) : "";
                if (replyTypes == "UINT32,DOUBLE")
                {
                    inputRecipeId = reply[0];
                    speedSliderAvailable = true;
                }
                else
                {
                    Logging.WriteLine($"UR RTDE speed slider inputs unavailable ({replyTypes}), falling back to 'set speed'.", logID);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failure here only loses the slider; the filter lets cancellation through so
                // Stop still ends the handshake.
                Logging.WriteLine($"UR RTDE input setup failed: {ex.Message}", logID);
            }

            // 5. Start synchronization.
            await SendPackage(stream, RTDE_CONTROL_PACKAGE_START, Array.Empty<byte>(), ct);
            // A rejected start fails the session before any data is read.
            reply = await AwaitReply(stream, RTDE_CONTROL_PACKAGE_START, ct);
            if (reply.Length < 1 || reply[0] != 1)
                throw new InvalidDataException("Controller rejected RTDE start.");

            // The returned list drives ParseDataPackage, so its order and types must match what
            // the controller sends.
            return requested.Select(r => (r.Name, r.Type)).ToList();
        }

        /// <summary>Sends the recipe and returns the negotiated type per variable.</summary>
        private async Task<string[]> SetupOutputs(NetworkStream stream,
            List<(string Name, string Type, bool Required)> requested, CancellationToken ct)
        {
            // Names are joined in list order, and data packages later carry their values in this
            // same order.
            string recipe = string.Join(",", requested.Select(r => r.Name));
            var recipeBytes = Encoding.UTF8.GetBytes(recipe);
            // Payload is the 8-byte frequency followed by the names; for example,
            // "timestamp,actual_q" gives 8 + 18 = 26 bytes.
            var req = new byte[8 + recipeBytes.Length];
            BinaryPrimitives.WriteDoubleBigEndian(req.AsSpan(0, 8), OutputFrequency);
            recipeBytes.CopyTo(req, 8);
            await SendPackage(stream, RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS, req, ct);

            var reply = await AwaitReply(stream, RTDE_CONTROL_PACKAGE_SETUP_OUTPUTS, ct);
            // A usable reply needs the recipe id byte plus at least one type character.
            if (reply.Length < 2)
                throw new InvalidDataException("Empty RTDE output setup reply.");
            lastOutputRecipeId = reply[0];
            var types = Encoding.UTF8.GetString(reply, 1, reply.Length - 1).Split(',');
            // The count check keeps the index-by-index comparison in Handshake inside the array.
            if (types.Length != requested.Count)
                throw new InvalidDataException($"RTDE output setup replied {types.Length} types for {requested.Count} variables.");
            return types;
        }

        /// <summary>Decodes a data package given the recipe's (name, type) order.</summary>
        private static URState ParseDataPackage(ReadOnlySpan<byte> data, List<(string Name, string Type)> recipe)
        {
            double timestamp = 0;
            double[] q = new double[6], qd = new double[6], pose = new double[6];
            // Values the negotiated recipe lacks keep these defaults: int.MinValue for the modes,
            // NaN for the doubles, and zero for the timestamp and vectors.
            int robotMode = int.MinValue, safetyMode = int.MinValue, programState = int.MinValue;
            double speedScaling = double.NaN, targetSpeedFraction = double.NaN;

            // With the full catalog, the fields start at these offsets: timestamp 0, actual_q 8,
            // actual_qd 56, pose 104, robot_mode 152, safety_mode 156, runtime_state 160,
            // speed_scaling 164, target_speed_fraction 172, for 180 bytes in all.
            int offset = 0;
            foreach (var (name, type) in recipe) {
                switch (name)
                {
                    case "timestamp":           timestamp = BinaryPrimitives.ReadDoubleBigEndian(data.Slice(offset, 8)); break;
                    case "actual_q":            q = ReadVector6(data, offset); break;
                    case "actual_qd":           qd = ReadVector6(data, offset); break;
                    case "actual_TCP_pose":     pose = ReadVector6(data, offset); break;
                    case "robot_mode":          robotMode = BinaryPrimitives.ReadInt32BigEndian(data.Slice(offset, 4)); break;
                    case "safety_mode":         safetyMode = BinaryPrimitives.ReadInt32BigEndian(data.Slice(offset, 4)); break;
                    case "runtime_state":       programState = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4)); break;
                    case "speed_scaling":       speedScaling = BinaryPrimitives.ReadDoubleBigEndian(data.Slice(offset, 8)); break;
                    case "target_speed_fraction": targetSpeedFraction = BinaryPrimitives.ReadDoubleBigEndian(data.Slice(offset, 8)); break;
                    // Unknown names are ignored but still sized below.
                }
                // The offset advances for every entry, matched or not, so later fields stay
                // aligned; an unsupported type throws and ends the session.
                offset += TypeSize(type);
            }
            return new URState(timestamp, q, qd, pose, robotMode, safetyMode, programState, speedScaling, targetSpeedFraction);
        }

        /// <summary>
        /// Byte widths of the four types the handshake can accept; any other type throws
        /// InvalidDataException.
        /// </summary>
        private static int TypeSize(string type) => type switch
        {
            "VECTOR6D" => 6 * 8,
            "DOUBLE"   => 8,
            "INT32"    => 4,
            "UINT32"   => 4,
            _          => throw new InvalidDataException($"Unsupported RTDE type: {type}")
        };

        /// <summary>
        /// Reads six consecutive big-endian doubles starting at offset into a new array.
        /// </summary>
        private static double[] ReadVector6(ReadOnlySpan<byte> data, int offset)
        {
            var v = new double[6];
            for (int i = 0; i < 6; i++)
                v[i] = BinaryPrimitives.ReadDoubleBigEndian(data.Slice(offset + i * 8, 8));
            return v;
        }

        /// <summary>
        /// The 2-byte size counts the 3-byte header too, so an empty payload gives size 3.
        /// </summary>
        private async Task SendPackage(NetworkStream stream, byte type, byte[] payload, CancellationToken ct)
        {
            var package = new byte[3 + payload.Length];
            BinaryPrimitives.WriteUInt16BigEndian(package.AsSpan(0, 2), (ushort)package.Length);
            package[2] = type;
            payload.CopyTo(package, 3);

            // Shares writeGate with the slider writes.
            await writeGate.WaitAsync(ct);
            try
            {
                await stream.WriteAsync(package, ct);
            }
            finally
            {
                writeGate.Release();
            }
        }

        /// <summary>
        /// Skips up to 32 packages of other types; past that it throws and fails the handshake.
        /// </summary>
        private static async Task<byte[]> AwaitReply(NetworkStream stream, byte expectedType, CancellationToken ct)
        {
            for (int i = 0; i < 32; i++)
            {
                var (type, payload) = await ReadPackage(stream, ct);
                if (type == expectedType)
                    return payload;
                // Otherwise stale package (e.g. a late text message); keep reading.
            }
            throw new InvalidDataException($"No RTDE reply of type {expectedType}.");
        }

        private static async Task<(byte Type, byte[] Payload)> ReadPackage(NetworkStream stream, CancellationToken ct)
        {
            var header = new byte[3];
            await ReadExactly(stream, header, 0, 3, ct);
            int size = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(0, 2));
            // The size includes the header, so a size of 16 yields a 13-byte payload. Sizes below
            // 3 or above 4096 mean framing is lost, and the session is dropped.
            if (size < 3 || size > MaxPackageLen)
                throw new InvalidDataException($"RTDE package size {size} out of range, stream desynced.");
            var payload = new byte[size - 3];
            if (payload.Length > 0)
                await ReadExactly(stream, payload, 0, payload.Length, ct);
            return (header[2], payload);
        }

        /// <summary>
        /// Loops until count bytes have arrived, because ReadAsync may return fewer.
        /// </summary>
        private static async Task ReadExactly(NetworkStream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            int read = 0;
            while (read < count)
            {
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout applies per read call and restarts after each partial read, so it
                // limits silence rather than the time for the whole buffer.
                readCts.CancelAfter(PacketTimeoutMs);
                int n;
                try
                {
                    n = await stream.ReadAsync(buffer.AsMemory(offset + read, count - read), readCts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the internal timeout becomes a TimeoutException; a caller's cancel
                    // still propagates as OperationCanceledException.
                    throw new TimeoutException($"No RTDE package within {PacketTimeoutMs} ms.");
                }
                // Zero bytes read means the peer closed the connection.
                if (n == 0)
                    throw new EndOfStreamException("RTDE socket closed by the controller.");
                read += n;
            }
        }
    }
}

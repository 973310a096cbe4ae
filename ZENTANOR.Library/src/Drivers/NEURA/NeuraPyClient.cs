using System;
using System.Buffers;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Data;

namespace ZENTANOR.Library.Drivers.NEURA
{
    /// <summary>
    /// Client for the NeuraPy socket server on the robot: every call opens its own
    /// connection, sends one JSON request and reads one JSON reply. Connecting and waiting
    /// for the reply are bounded by timeouts.
    /// </summary>
    public class NeuraPyClient
    {
        private const int ReceiveBufferSize = 65536;

        /// <summary>Timeout for connecting, and for the reply when a call gives none.</summary>
        public int DefaultTimeoutMs { get; set; } = 5000;

        /// <summary>Log ID robot errors are written under.</summary>
        public string LogID { get; set; } = "";

        public NeuraPyClient(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        /// <summary>
        /// Sends one call and returns the 'result' node of the reply. Robot-side failures
        /// surface as a NeuraPyException carrying the robot's raw 'error' text.
        /// </summary>
        public async Task<JsonNode> CallAsync(string function, JsonNode[]? args = null, JsonObject? kwargs = null, int? timeoutMs = null, CancellationToken ct = default, bool logServerErrors = true)
        {
            var request = new JsonObject
            {
                ["function"] = function,
                ["args"] = args != null ? new JsonArray([.. args.Select(a => a?.DeepClone())]) : new JsonArray(),
                ["kwargs"] = kwargs != null ? (JsonObject)kwargs.DeepClone() : new JsonObject()
            };

            var buffer = Encoding.UTF8.GetBytes(request.ToJsonString());

            // One connection per call, disposed on every exit path, so no state is shared between
            // calls.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.NoDelay = true;

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // connecting is capped: on an unpowered robot the IP exists but nobody answers
            linked.CancelAfter(DefaultTimeoutMs);
            try
            {
                await socket.ConnectAsync(Host, Port, linked.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"Could not connect to {Host}:{Port} within {DefaultTimeoutMs} ms.");
            }

            try
            {
                var sent = 0;
                // SendAsync may send fewer bytes than asked, so the loop advances until the whole
                // request has been written.
                while (sent < buffer.Length)
                    sent += await socket.SendAsync(buffer.AsMemory(sent), SocketFlags.None, ct);
            }
            catch (SocketException e)
            {
                throw new NeuraPyException(function, $"Connection lost while sending the request ({e.Message}). A reset here usually means the request exceeds what the NeuraPy socket server can receive per call — lower 'CP Targets per Call'.");
            }

            // waiting for the reply is capped: a controller process that crashed no longer answers
            using var exchange = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var timeout = timeoutMs ?? DefaultTimeoutMs;
            // Timeout.Infinite (-1) leaves only the caller's token to end the wait.
            if (timeout != Timeout.Infinite)
                exchange.CancelAfter(timeout);

            // the reply is a single JSON value; NeuraPy may still be mid-send when the first
            // bytes arrive, so keep reading until a whole document has been received.
            var reply = new StringBuilder();
            var receiveBuffer = ArrayPool<byte>.Shared.Rent(ReceiveBufferSize);
            // Four spare chars cover what the decoder may still emit from bytes held back from the
            // previous chunk.
            var charBuffer = ArrayPool<char>.Shared.Rent(ReceiveBufferSize + 4);
            // A stateful decoder keeps multi-byte UTF-8 sequences split across reads intact
            // instead of producing replacement characters.
            var decoder = Encoding.UTF8.GetDecoder();
            JsonNode? envelope = null;

            try
            {
                while (true)
                {
                    int read;
                    try
                    {
                        // The pool may hand out a larger array, so each read is limited to the
                        // size asked for.
                        read = await socket.ReceiveAsync(receiveBuffer.AsMemory(0, ReceiveBufferSize), SocketFlags.None, exchange.Token);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException($"No reply from NeuraPy for '{function}' within {timeout} ms.");
                    }
                    catch (SocketException e)
                    {
                        throw new NeuraPyException(function, $"Connection lost while waiting for the reply ({e.Message}). The NeuraPy server thread dies without replying when a request exceeds its receive limit, or when the controller process crashed.");
                    }

                    // Zero bytes means the robot closed the connection before the JSON was
                    // complete.
                    if (read == 0)
                        throw new NeuraPyException(function, "Connection closed by robot before a full reply was received.");

                    var chars = decoder.GetChars(receiveBuffer, 0, read, charBuffer, 0, false);
                    reply.Append(charBuffer, 0, chars);

                    try
                    {
                        // The whole accumulated text is re-parsed after each chunk, so a long
                        // reply costs repeated parses; any parse failure is taken as incomplete
                        // data.
                        envelope = JsonNode.Parse(SanitizeSurrogateEscapes(reply.ToString()));
                        break;
                    }
                    catch (JsonException)
                    {
                        // incomplete JSON: read another chunk from the same connection
                    }
                }
            }
            finally
            {
                // Buffers go back to the pool even when a timeout or lost connection is thrown.
                ArrayPool<char>.Shared.Return(charBuffer);
                ArrayPool<byte>.Shared.Return(receiveBuffer);
            }

            // A JSON null "error" means success; any other value fails the call with its raw text.
            if (envelope?["error"] is { } error && error.GetValueKind() != JsonValueKind.Null)
            {
                var robotError = new NeuraPyException(function, error.ToString());
                if (logServerErrors)
                    Logging.WriteLine($"NEURA {robotError.Message}", LogID);
                throw robotError;
            }

            // Null when the reply has no "result" member or it is JSON null.
            return envelope?["result"];
        }

        public Task<JsonNode> CallAsync(string function, CancellationToken ct)
        {
            return CallAsync(function, null, null, null, ct, true);
        }

        /// <summary>
        /// Replaces lone UTF-16 surrogate escapes in a reply by the escape of U+FFFD, since
        /// the JSON parser rejects them. Escapes of plain characters and valid surrogate
        /// pairs are left untouched.
        /// </summary>
        static readonly Regex LoneSurrogateEscape = new Regex(
            @"(?<=(?:^|[^\\])(?:\\\\)*)
            (?:
                \\u[Dd][89ABab][0-9A-Fa-f]{2}(?<low>\\u[Dd][C-Fc-f][0-9A-Fa-f]{2})?
                |
                \\u[Dd][C-Fc-f][0-9A-Fa-f]{2}
            )",
            RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

        internal static string SanitizeSurrogateEscapes(string json)
        {
            if (!json.Contains(@"\u", StringComparison.Ordinal))
                return json; // cheap path whenever there is no escape at all

            return LoneSurrogateEscape.Replace(json,
                match => match.Groups["low"].Success ? match.Value : @"\uFFFD");
        }

        /// <summary>Reads a result as floats, throwing a NeuraPyException with the raw reply.</summary>
        static float[] ToFloats(string function, JsonNode? result)
        {
            if (result is not JsonArray array)
                throw new NeuraPyException(function, "Unexpected reply: " + (result?.ToJsonString() ?? "null"));

            var values = new float[array.Count];
            for (var i = 0; i < array.Count; i++)
                values[i] = (float)array[i].GetValue<double>();
            return values;
        }

        /// <summary>Current joint angles of the robot.</summary>
        public async Task<float[]> GetCurrentJointAnglesAsync(CancellationToken ct = default)
        {
            var result = await CallAsync("get_current_joint_angles", ct: ct);
            return ToFloats("get_current_joint_angles", result);
        }

        /// <summary>Current TCP pose of the robot as six values.</summary>
        public async Task<float[]> GetTcpPoseAsync(CancellationToken ct = default)
        {
            var result = await CallAsync("get_tcp_pose", ct: ct);
            var pose = ToFloats("get_tcp_pose", result);
            // Any length but six is rejected, so callers can index all six values.
            if (pose.Length != 6)
                throw new NeuraPyException("get_tcp_pose", $"Expected 6 pose values, got {pose.Length}.");
            return pose;
        }
    }

    /// <summary>
    /// One instruction for the NeuraPy socket server.
    /// </summary>
    public class NeuraCommand
    {
        // function called on the server, with its arguments
        public string Function = "";
        public JsonNode[]? Args;
        public JsonObject? Kwargs;

        public string Label = "";
        public float LocalDelaySeconds;

        public bool IsMotion;
        public bool ExpectsBoolResult;
        public int? TimeoutMs;

        public bool NeedsCurrentJointAngles;
        public bool NeedsStartPose;

        public string WaitIOName = "";
        public JsonNode? WaitValue;
    }

    /// <summary>An error reported by the NeuraPy socket server for a command.</summary>
    public class NeuraPyException(string function, string error) : Exception($"{function}: {error}")
    {
        public string Function { get; } = function;
        public string RobotError { get; } = error;
    }
}

using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.Library.Drivers.UR
{
    /// <summary>
    /// Direct robot script push over TCP/30002. Each script starts a new motion program and
    /// aborts whatever is running, the same behaviour as the "Move" button on the teach pendant.
    /// Nothing is read back on this port: program state comes from the RTDE stream.
    /// </summary>
    public class URScriptSender : IDisposable
    {
        private readonly string host;
        private readonly int port;
        private TcpClient? client;
        private NetworkStream? stream;
        private readonly SemaphoreSlim gate = new(1, 1);

        public URScriptSender(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        /// <summary>Sends one script line. The trailing newline is appended if missing.</summary>
        public async Task SendAsync(string script, CancellationToken ct = default)
        {
            // The controller runs a script only once its line ends, so a missing newline would
            // leave it waiting.
            if (!script.EndsWith("\n", StringComparison.Ordinal))
                script += "\n";
            byte[] payload = Encoding.ASCII.GetBytes(script);

            // Serialises sends so two scripts never interleave their bytes or race to reconnect.
            await gate.WaitAsync(ct);
            try
            {
                await EnsureConnected(ct);
                await stream!.WriteAsync(payload, ct);
                await stream.FlushAsync(ct);
            }
            catch
            {
                // Any failure, cancellation included, discards the socket so the next send
                // reconnects rather than writing to a half-broken stream.
                DropConnection();
                throw;
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task EnsureConnected(CancellationToken ct)
        {
            // Connected only reflects the last I/O, so a silently dropped link is found by the
            // failing write and handled by the catch in SendAsync.
            if (client != null && client.Connected && stream != null)
                return;

            DropConnection();
            var newClient = new TcpClient { NoDelay = true };
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Bounds the connect to 5 s, since an unreachable controller can otherwise hang for
            // the OS TCP timeout.
            connectCts.CancelAfter(5000);
            try
            {
                await newClient.ConnectAsync(host, port, connectCts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                newClient.Dispose();
                throw new TimeoutException($"Could not connect to {host}:{port} within 5000 ms.");
            }
            this.client = newClient;
            this.stream = newClient.GetStream();

            // Drain anything the controller sends back on 30002, or the socket's TCP
            // receive buffer fills up over the hours a CamSpy session runs and TCP zero-window stalls all sends.
            _ = Task.Run(() => DrainLoop(newClient, this.stream));
        }

        /// <summary>
        /// Takes the client and stream as arguments so a loop left over from an earlier connection
        /// keeps working on its own socket and ends once that socket is disposed.
        /// </summary>
        private static async Task DrainLoop(TcpClient drainClient, NetworkStream drainStream)
        {
            var discard = new byte[8 * 1024];
            try
            {
                while (drainClient.Connected)
                {
                    // Blocks until data or close; a zero-byte read means the controller closed the
                    // connection.
                    int n = await drainStream.ReadAsync(discard);
                    if (n == 0)
                        break;   
                }
            }
            catch
            {
            }
        }

        private void DropConnection()
        {
            // Disposing the stream also ends any DrainLoop still reading it.
            stream?.Dispose();
            stream = null;
            client?.Dispose();
            client = null;
        }

        public void Dispose()
        {
            DropConnection();
            gate.Dispose();
        }
    }
}

/*
 * Starts the server's own entry point on a background thread at a free loopback port and blocks
 * until it answers, so every test class sharing the fixture gets a running server at Url.
 */
using System.Net;
using System.Net.Sockets;

namespace ZENTANOR.Server.Tests;

/// <summary>The server started in this process on a free loopback port, as `--urls https://127.0.0.1:&lt;port&gt;` starts it.</summary>
public sealed class ServerFixture
{
    public string Url { get; }

    public ServerFixture()
    {
        // Port 0 makes the system pick a free port; the listener stops again at once so the server
        // can bind that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        Url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The entry point gets the same --urls argument as from a command line, and the background
        // thread does not keep the test process alive.
        new Thread(() => typeof(RobotControlService).Assembly.EntryPoint!.Invoke(null, [new[] { "--urls", Url }])) { IsBackground = true }.Start();
        using HttpClient http = Http();
        // Up to 150 tries 200 ms apart, about 30 s. Any HTTP reply, even an error status, ends the
        // wait, while a refused connection surfaces from Wait as an AggregateException. After the
        // last try the constructor returns without an error.
        for (int i = 0; i < 150; i++)
        {
            try { http.GetAsync(Url + "/license").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(200); }
        }
    }

    /// <summary>
    /// Each call builds a new client, which the caller disposes.
    /// </summary>
    public static HttpClient Http() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });
}

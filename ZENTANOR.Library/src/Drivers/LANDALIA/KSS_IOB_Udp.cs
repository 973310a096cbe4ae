/*
 * Links the simulation to an external system over UDP in both directions. SendPosition serializes
 * up to six axis values as JSON and sends them through a socket connected to the external host.
 * Start also binds a receiving socket and runs ReceiveLoop on a background task. The loop keeps
 * only the newest queued datagram and waits until updateMS has passed since the last display. It
 * then hands the datagram to VisualizeReceivedPosition, which turns it into a robot state under
 * Driver.RobotLock and passes it to Driver.Feedback. Stop clears running and disposes both
 * sockets, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.Generic;
using ZENTANOR.Library.Solvers.LANDALIA;

namespace ZENTANOR.Library.Drivers.LANDALIA;

public class KSS_IOB_Udp
{
    private readonly KSS_IOB_Driver Driver;

    private UdpClient sendSocket;
    private UdpClient receiveSocket;
    private Task receiveTask;
    private volatile bool running;
    /// <summary>
    /// Used only by the receive loop; it starts at 0, so the first datagram is shown without delay.
    /// </summary>
    private long lastFeedbackTicks;

    public bool IsConnected { get; private set; }
    /// <summary>
    /// Volatile because SetMaxDisplayRate writes it on the caller's thread while the receive loop
    /// reads it.
    /// </summary>
    private volatile int updateMS = 33;

    public KSS_IOB_Udp(KSS_IOB_Driver driver)
    {
        Driver = driver;
    }

    /// <summary>
    /// E.g. 30 fps gives 33.3 → 33 ms; 2000 fps gives 0.5, which rounds to 0 and is clamped to 1
    /// ms; zero, negative or NaN rates fall back to 33 ms.
    /// </summary>
    public void SetMaxDisplayRate(float framesPerSecond)
    {
        updateMS = framesPerSecond > 0
            ? Math.Max(1, (int)MathF.Round(1000f / framesPerSecond))
            : 33;
    }

    public void Start(string externalIP, int externalPort, int localPort, float maxDisplayRate = 30)
    {
        // Applied before the address is checked, so the rate changes even if Start returns early.
        SetMaxDisplayRate(maxDisplayRate);
        try
        {
            if (!IPAddress.TryParse(externalIP, out var ip))
            {
                try
                {
                    ip = Dns.GetHostAddresses(externalIP).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (Exception) { ip = null; }
                // Failed lookups and hosts with no IPv4 address both end here, returning with no
                // sockets created.
                if (ip == null)
                {
                    WriteMessage("Error IP", $"Could not resolve '{externalIP}' to an IPv4 address.");
                    return;
                }
            }

            sendSocket = new UdpClient();
            // Connecting a UDP client only fixes the default remote endpoint, which lets
            // SendPosition call Send without an address.
            sendSocket.Connect(new IPEndPoint(ip, externalPort));

            receiveSocket = new UdpClient();
            // ReuseAddress has to be set before Bind to take effect.
            receiveSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            receiveSocket.Client.Bind(new IPEndPoint(IPAddress.Any, localPort));

            // Set before the task starts so that the loop's first check passes.
            running = true;
            receiveTask = Task.Run(ReceiveLoop);
            IsConnected = true;
        }
        catch (Exception ex)
        {
            WriteMessage("Exception Start", ex.Message);
            // Releases any socket created before the failure.
            Stop();
        }
    }

    public void Stop()
    {
        // Cleared before the sockets are disposed, so the loop, woken by the disposal, treats a
        // SocketException as shutdown instead of logging it.
        running = false;
        IsConnected = false;
        Task ongoing;
        try
        {
            receiveSocket?.Dispose();
            sendSocket?.Dispose();
        }
        catch (Exception ex)
        {
            WriteMessage("Exception Stop", ex.Message);
        }
        receiveSocket = null;
        sendSocket = null;
        ongoing = receiveTask;
        receiveTask = null;
        if (ongoing != null)
        {
            try
            {
                // Waits at most two seconds for the loop to end; a timeout is ignored.
                ongoing.Wait(TimeSpan.FromSeconds(2));
            }
            catch (AggregateException) { }
        }
    }

    /// <summary>
    /// Streams the current axis position as JSON {"A1":..,"A6":..} to the configured external host.
    /// </summary>
    public void SendPosition(RobotState state)
    {
        // The local copy keeps a concurrent Stop from nulling the socket between the check and
        // Send; a disposed socket throws instead, and the error is logged.
        var socket = sendSocket;
        var axes = state?.AxisPosition?.AxisValues;
        if (!IsConnected || socket == null || axes == null || axes.Length == 0)
            return;
        try
        {
            var dict = new Dictionary<string, float>();
            // Only the first six values are sent, so seven axis values still produce A1..A6.
            for (int i = 0; i < axes.Length && i < 6; i++)
                dict["A" + (i + 1)] = axes[i];
            var datagram = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dict));
            socket.Send(datagram, datagram.Length);
        }
        catch (Exception ex)
        {
            WriteMessage("Exception Send", ex.Message);
        }
    }

    private async Task ReceiveLoop()
    {
        while (running)
        {
            var socket = receiveSocket;
            if (socket == null)
                break;
            byte[] buffer;
            try
            {
                var result = await socket.ReceiveAsync();
                buffer = result.Buffer;

                // keep only the newest datagram queued meanwhile
                while (HasQueuedDatagram(socket))
                    buffer = (await socket.ReceiveAsync()).Buffer;

                // rate-limit the visualization
                var wait = updateMS - (Environment.TickCount64 - lastFeedbackTicks);
                // E.g. with updateMS 33 and the last display 10 ms ago, wait is 23, so the loop
                // sleeps 23 ms and then drains again to show the newest datagram that arrived
                // meanwhile.
                if (wait > 0)
                {
                    await Task.Delay((int)wait);
                    if (!running) break;
                    while (HasQueuedDatagram(socket))
                        buffer = (await socket.ReceiveAsync()).Buffer;
                }
            }
            catch (ObjectDisposedException)
            {
                // The disposal done by Stop ends the loop here.
                break;
            }
            catch (SocketException ex)
            {
                if (!running)
                    break;
                WriteMessage("Exception Socket", ex.Message);
                continue;
            }
            if (buffer == null || buffer.Length == 0)
                continue;
            // Stamped before visualizing, so the gap is measured between the starts of successive
            // displays.
            lastFeedbackTicks = Environment.TickCount64;
            try
            {
                await VisualizeReceivedPosition(buffer);
            }
            catch (Exception ex)
            {
                WriteMessage("Exception Feedback", ex.Message);
            }
        }
    }

    private static bool HasQueuedDatagram(UdpClient socket)
    {
        try
        {
            var inner = socket.Client;
            return inner != null && inner.Available > 0;
        }
        catch (ObjectDisposedException)
        {
            // A disposed socket reports nothing queued, so the next ReceiveAsync throws and the
            // loop ends.
            return false;
        }
    }

    private async Task VisualizeReceivedPosition(byte[] buffer)
    {
        var robot = Driver.Robot;
        var properties = robot?.Properties;
        var settings = Driver.SolverSettings;
        var feedback = Driver.Feedback;
        // Datagrams are dropped silently while robot data is missing; feedback alone may be null.
        if (robot == null || properties == null || settings == null)
            return;
        Dictionary<string, float> dict;
        try
        {
            // Non-numeric values throw a JsonException and are logged.
            dict = JsonSerializer.Deserialize<Dictionary<string, float>>(Encoding.UTF8.GetString(buffer));
        }
        catch (JsonException ex)
        {
            WriteMessage("Error Parse", "Could not parse feedback datagram: " + ex.Message);
            return;
        }
        if (dict == null || dict.Count == 0)
            return;
        // A1..A6 and E1..E6 come from the datagram; missing external axes are NaN
        var position = new JointTarget();
        // Missing A keys stay 0: {"A1":10,"A3":90} gives 10, 0, 90, 0, 0, 0, with every external
        // axis NaN.
        position.AxisValues = new float[6];
        for (int i = 0; i < 6; i++)
            if (dict.TryGetValue("A" + (i + 1), out var a))
                position.AxisValues[i] = a;
        position.ExternalAxisValues = new float[6];
        for (int i = 0; i < 6; i++)
            position.ExternalAxisValues[i] = dict.TryGetValue("E" + (i + 1), out var e) ? e : float.NaN;
        RobotState state;
        // The state is computed and assigned under the driver's lock. The feedback call stays
        // outside it because await is not allowed inside a lock block.
        lock (Driver.RobotLock)
        {
            state = ((Solver)properties.KinematicsSolver).StateFromJointPosition(position, "0", properties.InitialBase, settings);
            state.RobotID = robot.ID;
            state.LogFeedback = false;
            robot.State = state;
        }
        if (feedback != null)
            await feedback.ReturnRobotFeedback(state);
    }

    private void WriteMessage(string title, string message)
    {
        // The robot ID is empty when there is no driver or robot.
        Core.Data.Logging.WriteLine("KSS_IOB " + title + ": " + message, Driver?.Robot?.ID ?? "");
    }
}

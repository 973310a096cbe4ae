using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Grpc.Net.Client.Configuration;
using Grpc.Net.Client.Web;
using Grpc.Net.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GRPC.Converters;
using Status = ZENTANOR.Core.Classes.Status;

namespace ZENTANOR.GRPC.Client
{
    using Task = System.Threading.Tasks.Task; // the message ZENTANOR.GRPC.Task would hide it

    public class Client : IDisposable
    {
        public string clientID { get; internal set; } = "";
        private String ipAddress = "";
        private String actClientName = "";
        private String actRobotDriver = "";

        // The last time any feedback message arrived on the stream. Used as a liveness signal.
        public DateTime LastFeedbackUtc { get; private set; } = DateTime.MinValue;

        // Request deadlines.
        public TimeSpan ShortCallTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan SetupTimeout { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan TaskTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Result of applying a process parameter on the server.
        /// </summary>
        public sealed class VariableUpdateResult
        {
            /// <summary>True only when the server confirmed that it applied the change.</summary>
            public bool Success { get; init; }
            /// <summary>Server-side failure reason; empty when <see cref="Success"/> is true.</summary>
            public string Message { get; init; } = "";
            /// <summary>The server's current robot variables: each machine id holds its own variable list.</summary>
            public Dictionary<string, List<ZENTANOR.Core.Classes.Variable>> Variables { get; init; } = new();
        }

        private ParametricRobotControlService.ParametricRobotControlServiceClient client;

        private CancellationTokenSource? cancellationTokenSource;

        private AsyncServerStreamingCall<RobotFeedback>? dataStreamingCall;

        // Background reader for the feedback stream; the synchronous event handlers handed
        // out by Connect must not delay reading.
        private Task? _feedbackReadTask;

        private volatile int heartBeat; // this reference will be set by the server and polled via other mechanisms.

        // The timeline position of the simulation, as reported by the feedback stream's heartbeat.
        public int SimulationProgress => heartBeat;

        private IRobotProperties? actRobot; // needed for automatically sending the robot settings again when the connection has been lost.
        public IRobotProperties? RobotProperties => actRobot;

        // Replayed on reconnect alongside the last task.
        private Robot? actRobotSetup;

        private ZENTANOR.Core.Commands.Task? actTask;
        
        public ZENTANOR.Core.Primitives.RobotState? robotState { get; internal set; }

        public ConnectivityState connectivityState => grpcChannel == null ? ConnectivityState.Shutdown : grpcChannel.State; // if the grpcChannel was not defined, Shutdown gets returned
        public Dictionary<string, string> actSettings { get; internal set; }
        private GrpcChannel? grpcChannel { get; set; }

        public async Task<TaskFeedback> Connect(string ipAddress = "https://127.0.0.1:5001", bool grpcWeb = false, HttpMessageHandler? customMessageHandler = null)
        {
            try
            {
                // Tear down any previous connection. The DataStreamingCall is stored in a field so
                // that Disconnect()/Dispose() can cancel and dispose the previously running stream.
                cancellationTokenSource?.Cancel();
                dataStreamingCall?.Dispose();
                if (grpcChannel is not null)
                {
                    grpcChannel.Dispose();
                    grpcChannel = null;
                }

                this.ipAddress = ipAddress;
                cancellationTokenSource = new CancellationTokenSource();

                // Add a default retry policy
                var methodConfig = new MethodConfig
                {
                    Names = { MethodName.Default },
                    RetryPolicy = new RetryPolicy
                    {
                        MaxAttempts = 5,
                        InitialBackoff = TimeSpan.FromSeconds(1),
                        MaxBackoff = TimeSpan.FromSeconds(3),
                        BackoffMultiplier = 1.5,
                        RetryableStatusCodes = { StatusCode.Unavailable }
                    }
                };

                var certificateExists = CheckIfCertificateExists();

                if (grpcWeb)
                {
                    if (customMessageHandler is GrpcWebHandler)
                    {
                        // a grpc-web handler supplied by the caller is used as is
                    }
                    else if (customMessageHandler is not null)
                    {
                        customMessageHandler = new GrpcWebHandler(customMessageHandler);
                    }
                    else if (!certificateExists)
                    {
                        // without an installed certificate, the server's certificate is accepted as is
                        customMessageHandler = new GrpcWebHandler(new HttpClientHandler
                        {
                            ServerCertificateCustomValidationCallback =
                                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                        });
                    }
                    else
                    {
                        customMessageHandler = new GrpcWebHandler(new HttpClientHandler()); // when we already have a certificate generated.
                    }

                    grpcChannel = GrpcChannel.ForAddress(ipAddress, new GrpcChannelOptions
                    {
                        ServiceConfig = new ServiceConfig { MethodConfigs = { methodConfig } }, // Apply the retry policy to the channel
                        MaxReceiveMessageSize = null, // With unlimited simulations, the data transfer can get very big. With the old protocol the client has a limit of 32MB
                        MaxSendMessageSize = null, // Same goes for sending messages
                        CompressionProviders = new List<ICompressionProvider>
                            { new GzipCompressionProvider(System.IO.Compression.CompressionLevel.Fastest) }, // Use GZIP compression for sent/received messages,
                        HttpHandler = customMessageHandler
                    });
                }
                else
                {
                    if (customMessageHandler is null)
                    {
                        if (certificateExists)
                        {
                            customMessageHandler =
                                null; // when the ServerCertificateCustomValidationCallback is null, then the certificate generated by the grpc library is being used.
                        }
                        else
                        {
                            // A SocketsHttpHandler, as the channel's connectivity state needs one.
                            customMessageHandler = new SocketsHttpHandler
                            {
                                SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true }
                            };
                        }
                    }

                    grpcChannel = GrpcChannel.ForAddress(ipAddress, new GrpcChannelOptions
                    {
                        ServiceConfig = new ServiceConfig { MethodConfigs = { methodConfig } }, // Apply the retry policy to the channel
                        MaxReceiveMessageSize = null, // With unlimited simulations, the data transfer can get very big. With the old protocol the client has a limit of 32MB
                        MaxSendMessageSize = null, // Same goes for sending messages
                        CompressionProviders = new List<ICompressionProvider>
                            { new GzipCompressionProvider(System.IO.Compression.CompressionLevel.Fastest) }, // Use GZIP compression for sent/received messages,
                        HttpHandler = customMessageHandler
                    });
                }

                client = new ParametricRobotControlService.ParametricRobotControlServiceClient(grpcChannel);
                await Ping();

                if (grpcWeb)
                {
                    return new TaskFeedback(Status.Success, "No connection feedback available with grpc-web.");
                }
                else
                {
                    if (certificateExists)
                    {
                        if (grpcChannel.State == ConnectivityState.Ready)
                        {
                            return new TaskFeedback(Status.Success, "Connected successfully.");
                        }
                        else
                        {
                            return new TaskFeedback(Status.Error, "Connected failed.");
                        }
                    }
                    else
                    {
                        return new TaskFeedback(Status.Success,
                            "Connection state cannot be checked when the certificate is missing.");
                    }
                }
            }
            catch (Exception ex)
            {
                return new TaskFeedback(Status.Error, "Connected failed: " + ex.Message);
            }
        }

        public Task<SetupFeedback> SetupRobot(string clientId, IRobotProperties robot, string robotDriver)
        {
            return SetupRobotCore(clientId, robot, robotDriver, bufferedSetup: null);
        }

        private async Task<SetupFeedback> SetupRobotCore(string clientId, IRobotProperties robot, string robotDriver, Robot? bufferedSetup)
        {
            actClientName = clientId;
            actRobot = robot;
            actRobotDriver = robotDriver;

            var platform = RuntimeInformation.FrameworkDescription; // currently just used for version control

            SetupRobotReply reply;
            ExternalAxis[] exAxes = new ExternalAxis[0];
            if (robot.ExternalAxes is not null)
            {
                exAxes = robot.ExternalAxes.Select(x => x.ToGRPC()).ToArray<ExternalAxis>();
            }

            CustomRobot? customRobot = (robot is CustomRobotProperties customRobotProperties) ? customRobotProperties.ToGRPC() : null;

            try
            {
                Robot robotSetup;
                if (bufferedSetup is not null)
                {
                    // Reconnect: hand the setup back to the server verbatim.
                    robotSetup = bufferedSetup;
                }
                else
                {
                    robotSetup = new Robot
                    {
                        PresetRobotClass = robot.Instance ?? "",
                        RobotDriverClass = robotDriver,
                        ToolDictionary =
                        {
                            robot.ToolDictionary.ToDictionary(x => x.Key, x => x.Value.ToGRPC())
                        },
                        InitialBase = robot.InitialBase.ToGRPC(),
                        CollisionGeometry =
                        {
                            robot.CollisionGeometry.Select(x => x.ToGRPC())
                        },
                        ExternalAxes =
                        {
                            exAxes
                        },
                        FriendlyId = robot.Name,
                        Data = robot.Data.ToGRPC(),
                        CellGeometry =
                            robot.CellGeometry
                                .ToGRPC(), // in here are all the static elements that are not robot related. For collision detection, this is separate from the collision geometry

                        // for future proofing we check if we have custom robots:
                        // customrobot is used for users
                        // predefinedrobot is used for robots defined in this middleware or by other predefined formats e.g. because we don't have the right to implement them. It can be used for controlling external robots as well
                        
                        
                    };

                    if (customRobot != null)
                    {
                        robotSetup.PresetRobotClass = customRobot.PresetRobotClass;
                        robotSetup.CustomRobot = customRobot;
                    }
                }

                actRobotSetup = robotSetup;

                // Deadline: a server that accepted the connection without ever replying would
                // otherwise leave this call waiting forever.
                reply = await client.SetupRobotAsync(new SetupRobotRequest()
                {
                    ClientId = clientId,
                    SoftwareVersion = "0.1",
                    RobotSetup = robotSetup
                }, deadline: DateTime.UtcNow + SetupTimeout);

                if (reply.Id == "")
                {
                    return new SetupFeedback(new TaskFeedback(Status.Error, "Failed to setup: " + reply.Status), new(), null);
                }
                else
                {
                    clientID = reply.Id;
                }
            }
            catch (RpcException exception) when (exception.StatusCode == StatusCode.DeadlineExceeded)
            {
                return new SetupFeedback(new TaskFeedback(Status.Error,
                    "Failed to setup: the server did not respond within " + SetupTimeout.TotalSeconds + "s."),
                    new(), null);
            }
            catch (RpcException exception)
            {
                return new SetupFeedback(new TaskFeedback(Status.Error,
                        "Failed to setup (" + exception.StatusCode + "): " + exception.Status.Detail), new(),
                    null);
            }
            catch (Exception exception)
            {
                return new SetupFeedback(new TaskFeedback(Status.Error, "Failed to setup: " + exception.Message), new(),
                    null);
            }

            try
            {
                // read the information one gets from the server
                dataStreamingCall?.Dispose();
                var streamCts = cancellationTokenSource;
                var streamingCall = client.SubscribeRobotFeedback(new SubscribeRobotFeedbackRequest()
                {
                    Id = clientID
                }, cancellationToken: streamCts.Token);
                dataStreamingCall = streamingCall;

                // Read the stream in the background. The synchronous event handlers returned to
                // the caller must not delay reading.
                _feedbackReadTask = Task.Run(async () =>
                {
                    string? closeReason = null;
                    try
                    {
                        await foreach (var feedback in streamingCall.ResponseStream.ReadAllAsync(streamCts.Token))
                        {
                            // the response can arrive with data == null - ignore such frames instead of
                            // throwing and discarding the rest of the stream
                            if (feedback is null) continue;

                            LastFeedbackUtc = DateTime.UtcNow;

                            switch (feedback.DataPackageCase)
                            {
                                case RobotFeedback.DataPackageOneofCase.None:
                                    break;
                                case RobotFeedback.DataPackageOneofCase.HeartbeatData:
                                    heartBeat = feedback.HeartbeatData.Beat;
                                    OnSimulationProgress(new SimulationProgressEventArgs
                                    {
                                        Progress = feedback.HeartbeatData.Beat
                                    });
                                    break;
                                case RobotFeedback.DataPackageOneofCase.RobotStateData:
                                    var stateArguments = new RobotStateUpdatedEventArgs();
                                    stateArguments.RobotState = feedback.RobotStateData.FromGRPC();
                                    robotState = stateArguments.RobotState;
                                    OnRobotStateUpdated(stateArguments);
                                    break;
                                case RobotFeedback.DataPackageOneofCase.SettingsData:
                                    var arguments = new RobotSettingsUpdatedEventArgs();
                                    arguments.RobotSettings = new(feedback.SettingsData.SettingsDictionary);
                                    OnRobotSettingsUpdated(arguments);
                                    actSettings = arguments.RobotSettings;
                                    break;
                                case RobotFeedback.DataPackageOneofCase.PingData:
                                    var pingArguments = new RobotPingEventArgs();
                                    pingArguments.PingPayload = feedback.PingData.Payload;
                                    OnPing(pingArguments);
                                    break;
                                default:
                                    break;
                            }
                        }

                        closeReason = "The server closed the feedback stream.";
                    }
                    catch (OperationCanceledException)
                    {
                        // the client cancelled the stream on disconnect - expected
                    }
                    catch (RpcException exception) when (exception.StatusCode == StatusCode.Cancelled)
                    {
                        // the client cancelled the stream on disconnect - expected
                    }
                    catch (Exception exception)
                    {
                        Logging.WriteLine("Feedback read error: " + exception.Message, clientID);
                        closeReason = exception.Message;
                    }

                    RaiseFeedbackStreamClosed(closeReason, streamCts);
                }, streamCts.Token);
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Failed to subscribe to robot updates: " + exception.Message, clientID);
                return new SetupFeedback(new TaskFeedback(Status.Error, "Failed to subscribe to robot updates: " + exception.Message), new(), null);
            }

            TaskFeedback taskFeedback=new TaskFeedback(Status.Success, reply.Status);

            // parse and return the license state of the robot
            ZENTANOR.Core.Classes.LicenseState? licenseState = null;
            if (!string.IsNullOrEmpty(reply.LicenseState))
            {
                try
                {
                    licenseState = System.Text.Json.JsonSerializer.Deserialize<ZENTANOR.Core.Classes.LicenseState>(
                        reply.LicenseState);
                }
                catch
                {
                    /* older servers send plain text */
                }
            }

            var setupFeedback = new SetupFeedback(taskFeedback, new(reply.RobotSettings.SettingsDictionary), licenseState);
            return setupFeedback;
        }

        public async Task<ZENTANOR.Core.Primitives.RobotState?> UpdateRobot(float simulationState, bool streamFeedback = false, bool includeVariables=false)
        {
            try
            {
                RobotState reply = await client.GetSimulatedRobotStateAsync(
                    new GetSimulatedRobotStateRequest()
                    {
                        Id = clientID,
                        NormalizedState = simulationState,
                        StreamUpdate = streamFeedback,
                        OmitVariables = !includeVariables
                    }, deadline: DateTime.UtcNow + ShortCallTimeout);
                robotState = reply.FromGRPC();
                return robotState;
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Failed to update robot: " + exception.Message, clientID);
                return null;
            }
        }

        /// <summary>
        /// Applies a per-machine parameter update and reports whether the server confirmed it.
        /// The applied settings come back in the reply.
        /// </summary>
        public async Task<VariableUpdateResult> UpdateVariableChecked(ZENTANOR.Core.Classes.Variable variable)
        {
            try
            {
                UpdateVariableReply reply = await client.UpdateVariableAsync(new UpdateVariableRequest()
                {
                    Id = clientID,
                    Var = variable.ToGRPC()
                }, deadline: DateTime.UtcNow + ShortCallTimeout);

                var variablesDictionary = new Dictionary<string, List<ZENTANOR.Core.Classes.Variable>>();
                if (reply.Id.Count == reply.Variables.Count)
                {
                    for (int i = 0; i < reply.Id.Count; i++)
                    {
                        variablesDictionary.Add(reply.Id[i], reply.Variables[i].FromGRPC());
                    }
                }

                bool success = reply.Id.Contains(clientID);
                return new VariableUpdateResult
                {
                    Success = success,
                    Message = success ? "" : $"The server holds no robot with id '{clientID}' - the variable was not applied.",
                    Variables = variablesDictionary
                };
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Failed to update variable: " + exception.Message, clientID);
                return new VariableUpdateResult { Success = false, Message = exception.Message };
            }
        }

        /// <summary>
        /// Applies a parameter update; returns the variables the server reports (empty on failure).
        /// Callers that have to know whether the change actually landed use
        /// <see cref="UpdateVariableChecked"/> instead.
        /// </summary>
        public async Task<Dictionary<string, List<ZENTANOR.Core.Classes.Variable>>> UpdateVariable(ZENTANOR.Core.Classes.Variable variable)
        {
            return (await UpdateVariableChecked(variable)).Variables;
        }

        public async Task<Dictionary<string, List<ZENTANOR.Core.Classes.Variable>>> QueryVariables()
        {
            try
            {
                UpdateVariableReply reply = await client.UpdateVariableAsync(new UpdateVariableRequest()
                {
                    Id = clientID
                }, deadline: DateTime.UtcNow + ShortCallTimeout);

                if (reply.Id.Count == reply.Variables.Count)
                {
                    var variablesDictionary = new Dictionary<string, List<ZENTANOR.Core.Classes.Variable>>();
                    for (int i = 0; i < reply.Id.Count; i++)
                    {
                        variablesDictionary.Add(reply.Id[i], reply.Variables[i].FromGRPC());
                    }

                    return variablesDictionary;
                }

                return new();
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Failed to query variables: " + exception.Message, clientID);
                return new();
            }
        }
        
        /// <summary>
/// Runs a new task on the server.
/// </summary>
/// <param name="task">The instruction to execute; required.</param>
/// <param name="settings">
/// Per-task execution settings. Pass <c>null</c> to send none and keep the stored settings.
/// </param>
/// <param name="cancellationToken">
/// Cancels the send. A superseded task comes back as a failed <see cref="SimulationFeedback"/>
/// whose status reads <c>"Task superseded by a newer request."</c>.
/// </param>
public async Task<SimulationFeedback> AddTask(ZENTANOR.Core.Commands.Task? task = null, Dictionary<string, string>? settings = null, CancellationToken cancellationToken = default)
{
    try
    {
        if (task is null)
        {
            return new(new TaskFeedback(Status.Error,"No task to send."), new ZENTANOR.Core.Classes.SimulationResult());
        }

        actTask = task;
        
        if (settings != null)
        {
            actSettings = settings;
        }
        else
        {
            settings = new Dictionary<string, string>();
        }

        AddRobotTaskReply reply;
        AddRobotTaskRequest request = new AddRobotTaskRequest()
        {
            Id = clientID,
            RobotTask = task.ToGRPC()
        };

        if (settings.Count > 0)
        {
            request.RobotSettings = new Settings();
            request.RobotSettings.SettingsDictionary.Add(settings);
        }

        // Deadline: single tasks used to wait forever on a server that never answered.
        reply = await client.AddRobotTaskAsync(request, deadline: DateTime.UtcNow + TaskTimeout, cancellationToken: cancellationToken);

        if (reply.Status == "Processed.")
        {
            return new(new TaskFeedback(Status.Success, "Updated"), reply.SimulationResultData.FromGRPC());
        }
        else
        {
            // never return an empty message: callers only see ConnectionFeedback.Message
            string status = string.IsNullOrEmpty(reply.Status)
                ? "The server reported no status for this task. Check the server log."
                : reply.Status;
            return new(new TaskFeedback(Status.Error, status), reply.SimulationResultData.FromGRPC());
        }
    }
    catch (RpcException exception) when (exception.StatusCode == StatusCode.Cancelled
                                         && cancellationToken.IsCancellationRequested)
    {
        return new(new TaskFeedback(Status.Error, "Task superseded by a newer request."),
            new ZENTANOR.Core.Classes.SimulationResult());
    }
    catch (RpcException exception) when (exception.StatusCode == StatusCode.DeadlineExceeded)
    {
        return new(new TaskFeedback(Status.Error,
                "The server did not respond within " + TaskTimeout.TotalSeconds +
                "s. The task may still be processing - check the server."),
            new ZENTANOR.Core.Classes.SimulationResult());
    }
    catch (RpcException exception)
    {
        return new(new TaskFeedback(Status.Error, "Failed to update (" + exception.StatusCode + "): " + exception.Status.Detail),
            new ZENTANOR.Core.Classes.SimulationResult());
    }
    catch (Exception exception)
    {
        return new(new TaskFeedback(Status.Error, "Failed to update: " + exception.Message), new ZENTANOR.Core.Classes.SimulationResult());
    }
}

/// <summary>
/// Fetches the state of the named machine. <paramref name="id"/> defaults to the machine the
/// session holds (the one <see cref="SetupRobot"/> created), so a client that performed a
/// setup gets its own state back.
/// </summary>
/// <param name="id">The machine to fetch; defaults to the session's own.</param>
public async Task<ZENTANOR.Core.Classes.Robot?> GetRobotData(string? id = null)
{
    id = string.IsNullOrEmpty(id) ? clientID : id;
    if (string.IsNullOrEmpty(id))
    {
        Logging.WriteLine("GetRobotData called before SetupRobot and without a machine ID.", clientID);
        return null;
    }

    return await RequestRobotData(nameof(GetRobotData), id, excludeGeometry: false);
}

/// <summary>
/// Fetches the state of any machine, by name - it does not have to be a machine this session uses.
/// </summary>
/// <param name="id">The machine to fetch.</param>
/// <param name="excludeGeometry">
/// Leaves the geometry out. Pollers should pass <c>true</c>; requests without geometry
/// use the short deadline.
/// </param>
public Task<ZENTANOR.Core.Classes.Robot?> GetMachineData(string id, bool excludeGeometry = true)
{
    if (string.IsNullOrEmpty(id))
    {
        Logging.WriteLine("GetMachineData called without a machine ID.", clientID);
        return Task.FromResult<ZENTANOR.Core.Classes.Robot?>(null);
    }

    return RequestRobotData(nameof(GetMachineData), id, excludeGeometry);
}

private async Task<ZENTANOR.Core.Classes.Robot?> RequestRobotData(string caller, string id, bool excludeGeometry)
{
    GetRobotDataReply reply;
    try
    {
        var deadline = DateTime.UtcNow + (excludeGeometry ? ShortCallTimeout : SetupTimeout);
        reply = await client.GetRobotDataAsync(new GetRobotDataRequest() { Id = id, ExcludeGeometry = excludeGeometry }, deadline: deadline);
    }
    catch (Exception exception)
    {
        Logging.WriteLine(caller + ": failed to retrieve the robot data: " + exception.Message, clientID);
        return null;
    }

    // the server reports failures in Status instead of throwing; never claim success blindly
    if (reply.Status != "OK" || reply.RobotData is null)
    {
        Logging.WriteLine(caller + " failed: " + reply.Status, clientID);
        return null;
    }

    try
    {
        return reply.FromGRPC(id);
    }
    catch (Exception exception)
    {
        Logging.WriteLine(caller + ": the reply could not be converted to ZENTANOR.Core types (ZENTANOR.Library must be loaded): " + exception.Message, clientID);
        return null;
    }
}
        /// <summary>
        /// Fetches the robot-library description from the server, optionally for a single
        /// driver class. Connect first.
        /// </summary>
        public async Task<System.Text.Json.Nodes.JsonObject?> DescribeLibrary(string driverClass = "")
        {
            if (client is null || grpcChannel is null)
            {
                Logging.WriteLine("DescribeLibrary called before Connect.", clientID);
                return null;
            }

            try
            {
                var libraryClient = new ParametricRobotControlLibraryService.ParametricRobotControlLibraryServiceClient(grpcChannel);
                DescribeLibraryReply reply = await libraryClient.DescribeLibraryAsync(new DescribeLibraryRequest() { DriverClass = driverClass ?? "" },
                    deadline: DateTime.UtcNow + SetupTimeout);

                if (reply.Status != "OK")
                {
                    Logging.WriteLine("DescribeLibrary failed: " + reply.Status, clientID);
                    return null;
                }

                return FromGRPCConverter.ToJson(reply);
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Failed to describe the library: " + exception.Message, clientID);
                return null;
            }
        }

        public async Task<DateTimeOffset> Ping()
        {
            Ping reply = await client.SendPingAsync(new Ping()
            {
                TimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }, deadline: DateTime.UtcNow + ShortCallTimeout);
            return DateTimeOffset.FromUnixTimeMilliseconds(reply.TimeMs);
        }

        public void SubscribeWithoutControl(string clientId)
        {
            clientID = clientId;

            dataStreamingCall?.Dispose();
            var streamCts = cancellationTokenSource;
            var streamingCall = client.SubscribeRobotFeedback(new SubscribeRobotFeedbackRequest()
            {
                Id = clientID
            }, cancellationToken: streamCts.Token);
            dataStreamingCall = streamingCall;

            _feedbackReadTask = Task.Run(async () =>
            {
                string? closeReason = null;
                try
                {
                    await foreach (var feedback in streamingCall.ResponseStream.ReadAllAsync(streamCts.Token))
                        {
                            // the response can arrive with data == null - ignore such frames instead of throwing and discarding the rest of the stream
                            if (feedback is null) continue;

                            LastFeedbackUtc = DateTime.UtcNow;

                            switch (feedback.DataPackageCase)
                            {
                                case RobotFeedback.DataPackageOneofCase.None:
                                    break;
                                case RobotFeedback.DataPackageOneofCase.HeartbeatData:
                                    heartBeat = feedback.HeartbeatData.Beat;
                                    OnSimulationProgress(new SimulationProgressEventArgs
                                    {
                                        Progress = feedback.HeartbeatData.Beat
                                    });
                                    break;
                                case RobotFeedback.DataPackageOneofCase.RobotStateData:
                                    var stateArguments = new RobotStateUpdatedEventArgs();
                                    stateArguments.RobotState = feedback.RobotStateData.FromGRPC();
                                    robotState = stateArguments.RobotState;
                                    OnRobotStateUpdated(stateArguments);
                                    break;
                                case RobotFeedback.DataPackageOneofCase.SettingsData:
                                    var arguments = new RobotSettingsUpdatedEventArgs();
                                    arguments.RobotSettings = new(feedback.SettingsData.SettingsDictionary);
                                    OnRobotSettingsUpdated(arguments);
                                    actSettings = arguments.RobotSettings;
                                    break;
                                case RobotFeedback.DataPackageOneofCase.PingData:
                                    var pingArguments = new RobotPingEventArgs();
                                    pingArguments.PingPayload = feedback.PingData.Payload;
                                    OnPing(pingArguments);
                                    break;
                                default:
                                    break;
                            }
                        }

                    closeReason = "The server closed the feedback stream.";
                }
                catch (OperationCanceledException)
                {
                    // the client cancelled the stream on disconnect - expected
                }
                catch (RpcException exception) when (exception.StatusCode == StatusCode.Cancelled)
                {
                    // the client cancelled the stream on disconnect - expected
                }
                catch (Exception exception)
                {
                    Logging.WriteLine("Feedback read error: " + exception.Message, clientID);
                    closeReason = exception.Message;
                }

                RaiseFeedbackStreamClosed(closeReason, streamCts);
            }, streamCts.Token);
        }

        /// <summary>
        /// Notifies subscribers that the feedback stream has closed without the client closing it.
        /// Nothing is raised once the stream's token was cancelled by Disconnect, Reconnect or Dispose.
        /// </summary>
        private void RaiseFeedbackStreamClosed(string? closeReason, CancellationTokenSource tokenSource)
        {
            if (closeReason == null || tokenSource.IsCancellationRequested) return;

            try
            {
                OnFeedbackStreamClosed(new FeedbackStreamClosedEventArgs { Reason = closeReason });
            }
            catch (Exception exception)
            {
                Logging.WriteLine("Feedback stream closed handler error: " + exception.Message, clientID);
            }
        }

        public async Task<TaskFeedback> Disconnect()
        {
            try
            {
                bool hadConnection = cancellationTokenSource != null;
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    await Task.Delay(150); // give the background reader a moment to close the stream
                }

                dataStreamingCall?.Dispose();
                dataStreamingCall = null;

                grpcChannel?.Dispose();
                grpcChannel = null;

                return hadConnection
                    ? new TaskFeedback(Status.Success, "Disconnected")
                    : new TaskFeedback(Status.Error, "Failed to disconnect.");
            }
            catch (System.Exception ex)
            {
                return new TaskFeedback(Status.Error, "Failed to disconnect: " + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects to the last address, re-establishes the server-side robot state
        /// (<see cref="SetupRobot"/>) and replays the last task with its settings.
        /// </summary>
        public async Task<TaskFeedback> Reconnect()
        {
            try
            {
                cancellationTokenSource?.Cancel();
                await Task.Delay(300);

                TaskFeedback connect = await Connect(ipAddress);
                if (connect.Status != Status.Success)
                {
                    return connect;
                }

                // SetupRobotCore replays the buffered setup verbatim.
                SetupFeedback setup = await SetupRobotCore(actClientName, actRobot, actRobotDriver, actRobotSetup);
                if (setup.TaskFeedback.Status != Status.Success)
                {
                    return setup.TaskFeedback;
                }

                if (actTask is not null)
                {
                    SimulationFeedback taskFeedback = await AddTask(actTask, actSettings);
                    if (taskFeedback.ConnectionFeedback.Status != Status.Success)
                    {
                        return taskFeedback.ConnectionFeedback;
                    }
                }

                return new TaskFeedback(Status.Success, "Reconnected");
            }
            catch (Exception exception)
            {
                return new TaskFeedback(Status.Error, "Failed to reconnect: " + exception.Message);
            }
        }

        private static bool CheckIfCertificateExists()
        {
            StoreName storeName;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                storeName = StoreName.My;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ||
                     RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                storeName = StoreName.Root;
            }
            else
            {
                return false;
            }

            using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                // Search for certificates with the specific issuer name
                X509Certificate2Collection certificatesByIssuer =
                    store.Certificates.Find(X509FindType.FindByIssuerName, "Parametric Robot Control", false);

                if (certificatesByIssuer.Count > 0)
                {
                    foreach (var cert in certificatesByIssuer)
                    {
                        if (cert.NotBefore <= DateTime.Now && cert.NotAfter >= DateTime.Now)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public void Dispose()
        {
            cancellationTokenSource?.Cancel();
            dataStreamingCall?.Dispose();
            grpcChannel?.Dispose();
            cancellationTokenSource?.Dispose();
            _feedbackReadTask = null;
        }

        public event EventHandler<RobotStateUpdatedEventArgs>? RobotStateUpdatedEventHandler;

        protected virtual void OnRobotStateUpdated(RobotStateUpdatedEventArgs e)
        {
            RobotStateUpdatedEventHandler?.Invoke(this, e);
        }

        public class RobotStateUpdatedEventArgs : EventArgs
        {
            public ZENTANOR.Core.Primitives.RobotState? RobotState { get; set; }
        }
        
        public event EventHandler<RobotSettingsUpdatedEventArgs>? RobotSettingsUpdatedEventHandler;
        protected virtual void OnRobotSettingsUpdated(RobotSettingsUpdatedEventArgs e)
        {
            RobotSettingsUpdatedEventHandler?.Invoke(this, e);
        }

        public class RobotSettingsUpdatedEventArgs : EventArgs
        {
            public Dictionary<string, string> RobotSettings { get; set; }
        }

        public event EventHandler<RobotPingEventArgs>? PingEventHandler;
        protected virtual void OnPing(RobotPingEventArgs e)
        {
            PingEventHandler?.Invoke(this, e);
        }

        public class RobotPingEventArgs : EventArgs
        {
            public string PingPayload { get; set; } = string.Empty;
        }

        public event EventHandler<SimulationProgressEventArgs>? SimulationProgressEventHandler;
        protected virtual void OnSimulationProgress(SimulationProgressEventArgs e)
        {
            SimulationProgressEventHandler?.Invoke(this, e);
        }

        public class SimulationProgressEventArgs : EventArgs
        {
            public int Progress { get; set; }
        }

        /// <summary>
        /// Raised on the background feedback task when the stream that feeds
        /// RobotStateUpdatedEventHandler has ended without the client ordering it
        /// (see RaiseFeedbackStreamClosed). Never raised by Disconnect or Dispose.
        /// </summary>
        public event EventHandler<FeedbackStreamClosedEventArgs>? FeedbackStreamClosedEventHandler;
        protected virtual void OnFeedbackStreamClosed(FeedbackStreamClosedEventArgs e)
        {
            FeedbackStreamClosedEventHandler?.Invoke(this, e);
        }

        public class FeedbackStreamClosedEventArgs : EventArgs
        {
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>Detaches every subscriber so the client can be disposed safely.</summary>
        public void ClearEvents()
        {
            RobotStateUpdatedEventHandler = null;
            RobotSettingsUpdatedEventHandler = null;
            PingEventHandler = null;
            SimulationProgressEventHandler = null;
            FeedbackStreamClosedEventHandler = null;
        }
    }
}

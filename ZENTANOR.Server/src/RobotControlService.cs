/*
 * Serves robot control over gRPC by keeping robots in Core's shared robot directory under an id.
 * SetupRobot builds the robot from the request, refuses drivers that need a licence, and stores
 * the robot under the id it hands back. The other calls look the robot up by that id, so
 * SetupRobot has to run first. Driver reports pass through FeedbackSink into one channel per open
 * SubscribeRobotFeedback call. These channels are registered in the static Subscribers map under
 * the robot id, so every service instance and sink shares them.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Grpc.Core;

namespace ZENTANOR.Server
{
    using ZENTANOR.GRPC;
    using ZENTANOR.GRPC.Converters;
    using Task = System.Threading.Tasks.Task; // the message ZENTANOR.GRPC.Task would hide it

    /// <summary>
    /// ParametricRobotControlService on the Library's drivers: each setup builds a robot with its driver
    /// and keeps it in Core's robot directory under the id the reply hands back. Its feedback streams end when the client
    /// cancels or the server stops.
    /// </summary>
    public class RobotControlService(IHostApplicationLifetime lifetime) : ParametricRobotControlService.ParametricRobotControlServiceBase
    {
        /// <summary>
        /// A feedback stream that has had nothing to send for this long sends a heartbeat instead.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(1);

        // The open feedback streams of each robot id.
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<Channel<RobotFeedback>, byte>> Subscribers = new();

        /// <summary>This server holds no licence and has no way to get one.</summary>
        public static Core.Classes.LicenseState NoLicense() => new()
        {
            IsValid = false,
            Message = "No valid license: this server runs only the drivers that require no license."
        };

        public override Task<Ping> SendPing(Ping request, ServerCallContext context)
        {
            // Echoes the client's time and payload unchanged, adding nothing of the server's own.
            return Task.FromResult(new Ping { TimeMs = request.TimeMs, Payload = request.Payload });
        }

        public override Task<SetupRobotReply> SetupRobot(SetupRobotRequest request, ServerCallContext context)
        {
            Core.Classes.Robot robot;
            try
            {
                // Conversion failures become a Status text rather than an RPC error, and that
                // reply carries no Id.
                robot = request.RobotSetup.FromGRPC();
            }
            catch (Exception exception)
            {
                return Task.FromResult(new SetupRobotReply { Status = exception.Message });
            }

            if (robot.Driver.RequiresLicense)
            {
                // The refused robot is never stored, so its driver is disposed here or nothing
                // would release it.
                robot.Driver.Dispose();
                return Task.FromResult(new SetupRobotReply { Status = "The " + robot.Driver.Name + " driver requires a license, and this server has no valid license." });
            }

            // An empty ClientId gets a fresh GUID in "N" form, 32 hex digits without hyphens. A
            // client that reuses its ClientId replaces its earlier robot.
            string id = request.ClientId != "" ? request.ClientId : Guid.NewGuid().ToString("N");
            robot.ID = id;
            robot.State.RobotID = id;
            // The sink keeps the id, so reports reach streams subscribed under it, including
            // streams opened before this setup.
            robot.Driver.Feedback = new FeedbackSink(id);
            // For an id already in use, the previous robot's driver is disposed and the new robot
            // takes its place.
            Core.Static.Data.RobotDirectory.AddOrUpdate(id, robot, (_, previous) =>
            {
                previous.Driver?.Dispose();
                return robot;
            });

            SetupRobotReply reply = new()
            {
                Status = robot.Name + " is set up with the " + robot.Driver.Name + " driver.",
                Id = id,
                LicenseState = JsonSerializer.Serialize(NoLicense()),
                RobotSettings = new Settings()
            };
            // The reply's settings stay empty when the driver has none.
            if (robot.Driver.Settings != null)
            {
                reply.RobotSettings.SettingsDictionary.Add(robot.Driver.Settings.ToDictionary());
            }
            return Task.FromResult(reply);
        }

        public override async Task<AddRobotTaskReply> AddRobotTask(AddRobotTaskRequest request, ServerCallContext context)
        {
            if (!Core.Static.Data.RobotDirectory.TryGetValue(request.Id, out Core.Classes.Robot? robot))
            {
                // An unknown id is answered with a status text, not an exception.
                return new AddRobotTaskReply { Status = UnknownRobot(request.Id) };
            }

            try
            {
                // The settings the task carries override the driver's.
                if (request.RobotSettings != null && robot.Driver.Settings != null)
                {
                    // The protobuf map is copied into a Dictionary variable because FromDictionary
                    // takes it by ref. The applied settings stay on the driver for later tasks
                    // too.
                    Dictionary<string, string> settings = new(request.RobotSettings.SettingsDictionary);
                    robot.Driver.Settings.FromDictionary(ref settings);
                }

                // A null result becomes a status text. Any exception from the conversion or the
                // driver becomes "The task failed: …" instead of an RPC error.
                Core.Classes.SimulationResult result = await robot.Driver.AddTask(request.RobotTask.FromGRPC());
                return result == null
                    ? new AddRobotTaskReply { Status = "The " + robot.Driver.Name + " driver returned no result." }
                    : new AddRobotTaskReply { Status = "Processed.", SimulationResultData = result.ToGRPC() };
            }
            catch (Exception exception)
            {
                return new AddRobotTaskReply { Status = "The task failed: " + exception.Message };
            }
        }

        public override async Task<RobotState> GetSimulatedRobotState(GetSimulatedRobotStateRequest request, ServerCallContext context)
        {
            if (!Core.Static.Data.RobotDirectory.TryGetValue(request.Id, out Core.Classes.Robot? robot))
            {
                // Unlike the other lookups here, an unknown id ends this call with a NotFound RPC
                // error.
                throw new RpcException(new Status(StatusCode.NotFound, UnknownRobot(request.Id)));
            }

            // The third argument is the negation of OmitVariables, so variables are gathered only
            // when wanted, and the same flag trims the converted state.
            Core.Primitives.RobotState state = await robot.Driver.UpdateSimulation(request.NormalizedState, request.StreamUpdate, !request.OmitVariables);
            return state.ToGRPCRobotState(request.OmitVariables);
        }

        /// <summary>Applies the variable to the robot when the request carries one; answers every robot's variables.</summary>
        public override Task<UpdateVariableReply> UpdateVariable(UpdateVariableRequest request, ServerCallContext context)
        {
            // A missing Var or unknown id still gets the full answer. A variable is stored by
            // name, overwriting any variable with the same name.
            if (request.Var != null && Core.Static.Data.RobotDirectory.TryGetValue(request.Id, out Core.Classes.Robot? robot))
            {
                Core.Classes.Variable variable = request.Var.FromGRPC();
                robot.VariableDirectory[variable.Name] = variable;
            }

            UpdateVariableReply reply = new();
            // Id and Variables are filled in step, so Variables[i] belongs to the robot Id[i].
            foreach ((string id, List<Core.Classes.Variable> variables) in Core.Static.Data.GetAllVariables())
            {
                reply.Id.Add(id);
                reply.Variables.Add(variables.ToGRPCVariableArray());
            }
            return Task.FromResult(reply);
        }

        public override Task<GetRobotDataReply> GetRobotData(GetRobotDataRequest request, ServerCallContext context)
        {
            return Task.FromResult(Core.Static.Data.RobotDirectory.TryGetValue(request.Id, out Core.Classes.Robot? robot)
                ? robot.ToGRPCRobotDataReply(request.ExcludeGeometry)
                : new GetRobotDataReply { Status = UnknownRobot(request.Id) });
        }

        /// <summary>
        /// Streams what the robot's driver reports, and a heartbeat with the simulation progress (0..100)
        /// whenever nothing else was sent for a second, until the client cancels.
        /// </summary>
        public override async Task SubscribeRobotFeedback(SubscribeRobotFeedbackRequest request, IServerStreamWriter<RobotFeedback> responseStream, ServerCallContext context)
        {
            // An unbounded channel lets the sink's TryWrite accept every item without waiting on a
            // slow client; the cost is memory while that client lags.
            Channel<RobotFeedback> channel = Channel.CreateUnbounded<RobotFeedback>();
            // GetOrAdd lets a stream open before its robot is set up. The byte values are unused,
            // because the inner dictionary serves as a concurrent set.
            ConcurrentDictionary<Channel<RobotFeedback>, byte> channels = Subscribers.GetOrAdd(request.Id, _ => new());
            channels[channel] = 0;
            using CancellationTokenSource ended = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, lifetime.ApplicationStopping);
            try
            {
                // The loop leaves only by an exception. Cancellation of the stream is caught
                // below; anything else propagates.
                while (true)
                {
                    using CancellationTokenSource beat = CancellationTokenSource.CreateLinkedTokenSource(ended.Token);
                    // Each read gets a fresh source that cancels after one interval or when the
                    // stream ends.
                    beat.CancelAfter(HeartbeatInterval);
                    RobotFeedback feedback;
                    try
                    {
                        feedback = await channel.Reader.ReadAsync(beat.Token);
                    }
                    catch (OperationCanceledException) when (!ended.IsCancellationRequested)
                    {
                        // The when filter lets only the one-second timeout reach here. A missing
                        // robot, properties or solver gives progress 0. Progress 0.125 gives 12.5,
                        // which the cast truncates to 12.
                        Core.Static.Data.RobotDirectory.TryGetValue(request.Id, out Core.Classes.Robot? robot);
                        double progress = robot?.Properties?.KinematicsSolver?.SimulationProgress ?? 0;
                        feedback = new Core.Primitives.Heartbeat { Beat = (int)(progress * 100) }.ToGRPCRobotFeedbackReply();
                    }
                    // If the stream has ended, a failing write is swallowed by the outer catch.
                    await responseStream.WriteAsync(feedback);
                }
            }
            catch (Exception) when (ended.IsCancellationRequested)
            {
                // the client cancelled the stream, or the server is stopping
            }
            finally
            {
                // Only this stream's channel is removed; the inner dictionary stays under the id,
                // even when empty.
                channels.TryRemove(channel, out _);
            }
        }

        /// <summary>
        /// Status text for an id with no robot in the directory.
        /// </summary>
        private static string UnknownRobot(string id) => "No robot is set up under the id '" + id + "'.";

        /// <summary>The drivers' feedback: relays what a driver reports to the feedback streams of its robot.</summary>
        private sealed class FeedbackSink(string id) : Core.Interfaces.IDriverFeedback
        {
            public string DriverFeedbackType => "gRPC";

            public Task ReturnRobotFeedback(Core.Interfaces.IDriverFeedbackItem feedbackItem)
            {
                // Items of any other type map to null and are dropped.
                RobotFeedback? feedback = feedbackItem switch
                {
                    Core.Primitives.RobotState state => state.ToGRPCRobotFeedbackReply(),
                    Core.Primitives.Heartbeat heartbeat => heartbeat.ToGRPCRobotFeedbackReply(),
                    Core.Settings.SettingsDictionary settings => settings.ToGRPCRobotFeedbackReply(),
                    Core.Commands.Action.Ping ping => ping.ToGRPCRobotFeedbackReply(),
                    _ => null
                };
                if (feedback != null && Subscribers.TryGetValue(id, out ConcurrentDictionary<Channel<RobotFeedback>, byte>? channels))
                {
                    foreach (Channel<RobotFeedback> channel in channels.Keys)
                    {
                        // Every open stream of the robot receives the same message object through
                        // its own channel.
                        channel.Writer.TryWrite(feedback);
                    }
                }
                return Task.CompletedTask;
            }
        }
    }
}

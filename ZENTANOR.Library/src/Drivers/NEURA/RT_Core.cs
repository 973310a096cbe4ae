using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers;

using CommandType = ZENTANOR.Core.Primitives.Enums.CommandType;
using Encoding = System.Text.Encoding;
using Task = System.Threading.Tasks.Task;

namespace ZENTANOR.Library.Drivers.NEURA
{
	public class RT_Core
	{
		private NeuraPyClient client;
		private Task feedbackTask;
		private Task commandTask;
		private volatile NeuraCommand activeCommand;
		// The command that was active when StopMotion() ran, so the exception its controller
		// call raises is recognized as an abort instead of being reported as a controller error.
		private volatile NeuraCommand abortedCommand;
		// Bumped by StopMotion(), so a command dequeued before the stop is not sent after it.
		private int stopGeneration;
		// The most recent target pose for the online-trajectory follow mode. Only ever replaced,
		// never queued — the interpolator should always chase where the TCP is commanded to go now.
		private NeuraCommand onlineTarget;
		// The online-trajectory interpolator is running on the controller. Servo mode and move_*
		// calls are mutually exclusive on the driver, so everything that leaves the Servoing mode
		// gives it back through stop_movelinear_online + deactivate_servo_interface.
		private volatile bool servoActive;
		// After a connection loss the interface may still be up, so the next activation tears it
		// down first.
		private volatile bool servoPossiblyActive;
		// The posture follow mode last sent a priming move for. Reset by StopMotion so switching
		// tasks re-primes.
		private string primedPosture;
		// Follow mode keeps its own target in onlineTarget and must not share the command queue with
		// the ordinary streaming commands.
		private bool followOwnsQueue;
		// Joint angles in degrees last reported by the controller — the priming move is aligned
		// to their revolution.
		private volatile float[] lastActualJointsDeg;
		private bool attributesRead;
		private bool autoModeSent;
		// One-shot error (connection lost) that must be cleared once the controller is reachable
		// again; the string identifies it. Null once cleared.
		private string connectionLostError;
		// Tools on the controller, from get_tools. Used to explain a ToolParamsError raised by
		// set_tool, which spells out the cause on the robot display but would otherwise surface as
		// an opaque "null" in Python.
		private System.Collections.Generic.HashSet<string> controllerTools;
		public NEURA_RT_Driver Driver { get; set; }
		public string NeuraState { get; private set; } = "Offline";
		public SemaphoreSlim RobotSemaphore = new SemaphoreSlim(1, 1);
		private CancellationTokenSource coreCts = new CancellationTokenSource();
		private readonly ConcurrentQueue<NeuraCommand> commandQueue = new ConcurrentQueue<NeuraCommand>();
		private int controllerDof = -1;
		private string lastError = "";
		private string motionStatus = "";
		private string controllerErrors = "";
		private string controllerWarnings = "";
		private string currentToolID = "0";
		private string currentToolName = "";
		private int ovBuffer = int.MinValue;
		private bool resetBuffer;
		private int servoCodeBuffer;
		private volatile Task stopTask;
		private string followCustomCodeSignature = "";
		private const float FollowMaxServoSpeed = 2f;
		private const string FollowErrorPrefix = "Servoing";
		public RT_Core(NEURA_RT_Driver driver)
		{
			Driver = driver;
		}

		public bool IsConnected { get; private set; }

		public void Start()
		{
			NEURA_RT_Settings settings = (NEURA_RT_Settings)Driver.Settings;
			int port;
			if (!int.TryParse(settings.Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
			{
				port = 65432;
			}

			client = new NeuraPyClient(settings.IPAddress, port) { LogID = Driver.Robot?.ID ?? "" };
			IsConnected = true;
			NeuraState = "Connecting";
			feedbackTask = Task.Factory.StartNew(() => FeedbackLoop(coreCts.Token), coreCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
			commandTask = Task.Factory.StartNew(() => CommandLoop(coreCts.Token), coreCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
		}

		public void Stop()
		{
			IsConnected = false;
			StopMotion();
			coreCts.Cancel();
			NeuraState = "Offline";
		}

		public void StopMotion()
		{
			// This records which in-flight command is being aborted. CommandLoop compares against
			// it to log an abort instead of an error, and the wait-for-IO loop uses it to exit.
			abortedCommand = activeCommand;
			commandQueue.Clear();
			Interlocked.Increment(ref stopGeneration);
			autoModeSent = false;
			currentToolName = "";
			primedPosture = null;
			followOwnsQueue = false;
			followCustomCodeSignature = "";
			Interlocked.Exchange(ref onlineTarget, null);

			// If the servo interface may be active it is stopped and handed back first, then the
			// controller gets a plain stop.
			bool wasServoActive = servoActive || servoPossiblyActive;
			servoActive = false;
			servoPossiblyActive = false;
			NeuraPyClient stopClient = client;
			if (stopClient != null)
			{
				// The stop runs on its own task with no cancellation token, so it still reaches
				// the controller after Stop() cancels coreCts. Failures are only logged.
				stopTask = Task.Run(async () =>
				{
					try
					{
						if (wasServoActive)
						{
							await stopClient.CallAsync("stop_movelinear_online", CancellationToken.None);
							// The interface must not be deactivated until the interpolator has
							// stopped moving; WaitForMotionStopAsync gives it at most 3 s.
							await WaitForMotionStopAsync(stopClient, CancellationToken.None);
							await stopClient.CallAsync("deactivate_servo_interface", CancellationToken.None);
						}

						await stopClient.CallAsync("stop", CancellationToken.None);
					}
					catch (Exception ex)
					{
						Logging.WriteLine("NEURA stop failed: " + ex.Message, Driver.Robot?.ID ?? "");
					}
				});
			}
		}

		/// <summary>Stops the motion and waits (at most 5 s) until the stop call has finished, plus a
		/// short grace period, so the next command does not race the stop on the controller.</summary>
		private async Task StopMotionAndAwaitTeardown()
		{
			StopMotion();
			Task pending = stopTask;
			if (pending != null)
			{
				// If the stop call hangs, this wait gives up after 5 s and the caller continues
				// anyway.
				await Task.WhenAny(pending, Task.Delay(5000));
			}
			await Task.Delay(250);
		}

		/// <summary>Waits until the controller no longer reports RUNNING. stop_movelinear_online()
		/// ramps the interpolator's velocity target down but returns immediately — deactivating the
		/// servo interface while it is still moving raises the controller's "robot is moving" error.</summary>
		private static async Task WaitForMotionStopAsync(NeuraPyClient statusClient, CancellationToken ct)
		{
			Stopwatch timer = Stopwatch.StartNew();
			while (timer.ElapsedMilliseconds < 3000 && !ct.IsCancellationRequested)
			{
				try
				{
					JsonNode status = await statusClient.CallAsync("motion_status", ct);
					if (!string.Equals(status?.ToString(), "RUNNING", StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
					await Task.Delay(100, ct);
				}
				catch (Exception)
				{
					break;  // controller unreachable — nothing left to wait for
				}
			}
		}

		private async Task FeedbackLoop(CancellationToken ct)
		{
			Stopwatch statusTimer = Stopwatch.StartNew();
			// The interval is at least 10 ms. It is read again on every pass, so a change in the
			// settings takes effect without a reconnect.
			int currentInterval = Math.Max(10, (int)((NEURA_RT_Settings)Driver.Settings).FeedbackInterval);
			// PeriodicTimer measures from the start of one tick to the start of the next.
			using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromMilliseconds(currentInterval));
			while (!ct.IsCancellationRequested)
			{
				NEURA_RT_Settings settings = (NEURA_RT_Settings)Driver.Settings;
				int interval = Math.Max(10, (int)settings.FeedbackInterval);
				if (interval != currentInterval)
				{
					currentInterval = interval;
					timer.Period = TimeSpan.FromMilliseconds(interval);
				}

				long tickStartMs = Environment.TickCount64;
				try
				{
					if (!attributesRead)
					{
						await ReadAttributes(ct);
					}

					await GetVariables(ct);

					float[] jointsRad = await client.GetCurrentJointAnglesAsync(ct);

					// Status, errors and warnings are polled about once per second rather than on
					// every feedback tick.
					if (statusTimer.ElapsedMilliseconds > 1000)
					{
						statusTimer.Restart();
						string status = await PollStatusSlot("motion_status", motionStatus, async () => (await client.CallAsync("motion_status", null, null, null, ct, false))?.ToString() ?? "");
						motionStatus = status;
						status = await PollStatusSlot("get_errors", controllerErrors, async () => JsonListToString(await client.CallAsync("get_errors", null, null, null, ct, false)));
						controllerErrors = status;
						status = await PollStatusSlot("get_warnings", controllerWarnings, async () => JsonListToString(await client.CallAsync("get_warnings", null, null, null, ct, false)));
						controllerWarnings = status;
					}

					RobotState state = PublishRobotState(jointsRad);
					if (state != null)
					{
						await StreamRobotState(state);
					}

					if (NeuraState == "Connecting")
					{
						NeuraState = "Idle";
					}

					// If a tick has overrun its period, an extra full interval of delay is added,
					// so a slow controller is polled less often instead of back to back.
					if (Environment.TickCount64 - tickStartMs >= currentInterval)
					{
						await Task.Delay(currentInterval, ct);
					}

					if (!await timer.WaitForNextTickAsync(ct))
					{
						return;
					}
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (Exception ex)
				{
					// Any failure in the tick is treated as a lost connection. Attributes, auto
					// mode, tool name, posture priming and custom-code state are reset, so
					// everything is re-sent after reconnecting.
					attributesRead = false;
					autoModeSent = false;
					ovBuffer = int.MinValue;
					currentToolName = "";
					// A servo interface that was active before the failure is marked as possibly
					// still active. The next activation or move then tears it down first.
					if (servoActive)
					{
						servoPossiblyActive = true;
					}
					servoActive = false;
					primedPosture = null;
					followCustomCodeSignature = "";
					lastError = ex.Message;
					// The message is remembered so that ReadAttributes can clear it on reconnect,
					// but only while it is still the last error shown.
					connectionLostError = lastError;
					NeuraState = "Offline: " + ex.Message;
					PublishConnectionVariables();
					try
					{
						await Task.Delay(1000, ct);
					}
					catch (OperationCanceledException)
					{
						return;
					}
				}
			}
		}

		/// <summary>Polls one function for the STATUS panel. A failing function goes stale in the panel only;
		/// the failure is logged once, not every grab — a single connection loss would otherwise spam the log
		/// at the feedback rate. A cancellation still propagates to FeedbackLoop.</summary>
		private async Task<string> PollStatusSlot(string function, string previousValue, Func<Task<string>> read)
		{
			try
			{
				return await read();
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				string value = "unavailable: " + ex.Message;
				if (value != previousValue)
				{
					Logging.WriteLine("NEURA " + function + " poll failed: " + ex.Message, Driver.Robot?.ID ?? "");
				}
				return value;
			}
		}

		private async Task ReadAttributes(CancellationToken ct)
		{
			// Read once per connection; FeedbackLoop clears attributesRead after a connection loss.
			JsonNode attributes = await client.CallAsync("initialize_attributes", ct);

			string robotName = attributes?["robot_name"]?.ToString() ?? "";
			string version = attributes?["version"]?.ToString() ?? "";
			// The value is read as a double and then cast, so a DOF reported as 6.0 still parses.
			// When the DOF is missing it becomes -1, and the mismatch check below is skipped.
			controllerDof = (int?)attributes?["dof"]?.GetValue<double>() ?? -1;
			if (connectionLostError != null)
			{
				if (lastError == connectionLostError)
				{
					lastError = "";
				}
				connectionLostError = null;
			}

			Robot robot = Driver.Robot;
			if (robot != null)
			{
				robot.VariableDirectory["NEURA Robot"] = new Variable("NEURA Robot", robotName);
				robot.VariableDirectory["NEURA Version"] = new Variable("NEURA Version", version);
				robot.VariableDirectory["NEURA DOF"] = new Variable("NEURA DOF", controllerDof);
				int zentanorDof = robot.Properties?.AxisCenter?.Length ?? -1;
				if (controllerDof > 0 && zentanorDof > 0 && controllerDof != zentanorDof)
				{
					lastError = "DOF mismatch: controller reports " + controllerDof + " axes, ZENTANOR robot has " + zentanorDof + ".";
					Logging.WriteLine("NEURA " + lastError, robot.ID ?? "");
				}
			}

			// The tool list is queried once per connection.
			try
			{
				JsonArray tools = (await client.CallAsync("get_tools", ct)) as JsonArray;
				if (tools != null)
				{
					System.Collections.Generic.HashSet<string> names = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
					foreach (JsonNode entry in tools)
					{
						string name = entry?["name"]?.ToString();
						if (!string.IsNullOrEmpty(name))
						{
							names.Add(name);
						}
					}
					// A tool list with no named entries keeps the earlier set, or null, so an
					// empty list never makes every tool look undefined.
					if (names.Count > 0)
					{
						controllerTools = names;
					}
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine("NEURA get_tools unavailable: " + ex.Message, robot?.ID ?? "");
			}

			attributesRead = true;
		}

		private async Task GetVariables(CancellationToken ct)
		{
			Robot robot = Driver.Robot;
			if (robot == null)
			{
				return;
			}

			if (robot.VariableDirectory.TryGetValue("OV", out Variable overrideVariable))
			{
				// The override is clamped to 0..100 and sent as a fraction, so 75 is sent as 0.75.
				// It is sent only when it changes; int.MinValue as the initial buffer forces the
				// first send.
				int ov = Math.Clamp(overrideVariable.GetStateInteger(), 0, 100);
				if (ov != ovBuffer)
				{
					await client.CallAsync("set_override", new JsonNode[] { FloatJson(ov / 100.0) }, null, null, ct);
					ovBuffer = ov;
				}
			}

			if (robot.VariableDirectory.TryGetValue("Reset", out Variable resetVariable))
			{
				bool reset = resetVariable.GetStateBool();
				// An error reset is triggered only on a rising edge of the Reset variable. Holding
				// it true does not send reset_errors repeatedly.
				if (reset && !resetBuffer)
				{
					await client.CallAsync("reset_errors", ct);
					lastError = "";
				}
				resetBuffer = reset;
			}
		}

		private RobotState PublishRobotState(float[] jointsRad)
		{
			Robot robot = Driver.Robot;
			IRobotProperties properties = robot?.Properties;
			if (robot == null || properties == null || Driver.SolverSettings == null)
			{
				return null;
			}

			// The axis count comes from the robot properties. Extra joints reported by the
			// controller are ignored, and missing ones stay at 0.
			int axes = properties.AxisCenter?.Length ?? jointsRad.Length;
			JointTarget jointTarget = new JointTarget();
			jointTarget.AxisValues = new float[axes];
			for (int i = 0; i < axes && i < jointsRad.Length; i++)
			{
				// Joint angles are converted from radians to degrees, so π/2 rad reads as 90.
				jointTarget.AxisValues[i] = jointsRad[i] * (180f / MathF.PI);
			}
			jointTarget.ExternalAxisValues = Array.Empty<float>();
			// This is the same array that goes into the robot state. The LivePose gets a clone, so
			// later changes to the state cannot alter it.
			lastActualJointsDeg = jointTarget.AxisValues;
			Driver.LastActualPosition = new LivePose(jointTarget.AxisValues.Clone() as float[]);

			Dictionary<string, string> data = new Dictionary<string, string>();
			data["State"] = NeuraState;
			data["Motion Status"] = motionStatus;
			NeuraCommand active = activeCommand;
			// A servo interface that is still active counts as moving even when no command is in
			// flight.
			bool moving = (active != null && active.IsMotion) || servoActive ||
						  string.Equals(motionStatus, "RUNNING", StringComparison.OrdinalIgnoreCase);
			data["Moving"] = moving ? "True" : "False";
			data["Queued Commands"] = commandQueue.Count.ToString(CultureInfo.InvariantCulture);
			data["Error"] = lastError;
			data["Controller Errors"] = controllerErrors;
			data["Controller Warnings"] = controllerWarnings;
			for (int i = 0; i < jointTarget.AxisValues.Length; i++)
			{
				data["Axis Position A" + (i + 1)] = jointTarget.AxisValues[i].ToString("0.00", CultureInfo.InvariantCulture);
			}

			// A tool ID the robot does not know falls back to the flange.
			lock (Driver.robotLock)
			{
				string toolID = currentToolID;
				if (!properties.ToolDictionary.ContainsKey(toolID))
				{
					toolID = "0";
				}
				RobotState robotState = ((ZENTANOR.Library.Solvers.Generic.Solver)properties.KinematicsSolver).StateFromJointPosition(jointTarget, toolID, properties.InitialBase, Driver.SolverSettings);

				robotState.Data = data;
				robotState.RobotID = robot.ID;
				robotState.LogFeedback = false;

				robot.State = robotState;
			}

			PublishConnectionVariables();

			for (int i = 0; i < jointTarget.AxisValues.Length; i++)
			{
				robot.VariableDirectory["NEURA Axis Position A" + (i + 1)] = new Variable("NEURA Axis Position A" + (i + 1), jointTarget.AxisValues[i]);
			}

			return robot.State;
		}

		/// <summary>Returns the robot state to the feedback channel; the semaphore keeps the calls
		/// from overlapping.</summary>
		private async Task StreamRobotState(RobotState state)
		{
			if (Driver.Feedback == null)
			{
				return;
			}

			await RobotSemaphore.WaitAsync();
			try
			{
				await Driver.Feedback.ReturnRobotFeedback(state);
			}
			catch (Exception ex)
			{
				Logging.WriteLine("NEURA feedback error: " + ex.Message, Driver.Robot?.ID ?? "");
			}
			finally
			{
				RobotSemaphore.Release();
			}
		}

		public void ReportError(string message)
		{
			lastError = message;
			PublishConnectionVariables();
		}

		private void PublishConnectionVariables()
		{
			Robot robot = Driver.Robot;
			if (robot == null)
			{
				return;
			}

			robot.VariableDirectory["NEURA State"] = new Variable("NEURA State", NeuraState);
			robot.VariableDirectory["NEURA Motion Status"] = new Variable("NEURA Motion Status", motionStatus);
			robot.VariableDirectory["NEURA Queued Commands"] = new Variable("NEURA Queued Commands", commandQueue.Count);
			robot.VariableDirectory["NEURA Last Error"] = new Variable("NEURA Last Error", lastError);
			robot.VariableDirectory["NEURA Controller Errors"] = new Variable("NEURA Controller Errors", controllerErrors);
			robot.VariableDirectory["NEURA Controller Warnings"] = new Variable("NEURA Controller Warnings", controllerWarnings);
		}

		private async Task CommandLoop(CancellationToken ct)
		{
			// Set once a motion was streamed; when the queue runs dry afterwards, stop() is sent.
			bool streamed = false;
			while (!ct.IsCancellationRequested)
			{
				int generation = Volatile.Read(ref stopGeneration);
				if (!commandQueue.TryDequeue(out NeuraCommand command))
				{
					// The follow target is only sent while the command queue is empty, so priming
					// moves and tool changes always run before the next servo target. Exchanging
					// it with null takes each target exactly once.
					NeuraCommand online = Interlocked.Exchange(ref onlineTarget, null);
					if (online != null)
					{
						NeuraState = "Following target";
						try
						{
							await EnsureServoActiveAsync(ct);
							JsonNode reply = await client.CallAsync(online.Function, online.Args, online.Kwargs, null, ct);
							int code = 0;
							if (reply != null && reply.GetValueKind() == JsonValueKind.Number)
							{
								code = (int)reply.GetValue<double>();
							}
							// Servo return codes are logged only when they change, so a repeated
							// nonzero code does not flood the log every step.
							if (code != servoCodeBuffer)
							{
								if (code != 0)
								{
									lastError = "movelinear_online reported servo code " + code;
									Logging.WriteLine("NEURA " + lastError, Driver.Robot?.ID ?? "");
								}
								servoCodeBuffer = code;
							}
						}
						catch (OperationCanceledException)
						{
							break;
						}
						catch (Exception ex)
						{
							lastError = "movelinear_online failed: " + ex.Message;
							NeuraState = "Error";
							Logging.WriteLine("NEURA " + lastError, Driver.Robot?.ID ?? "");
						}
						continue;
					}

					// One stop() is sent when the queue first runs dry after motions were
					// streamed.
					if (streamed)
					{
						streamed = false;
						// While the servo interface is active no stop is sent here.
						if (!servoActive)
						{
							NeuraState = "Streamed";
							try
							{
								await client.CallAsync("stop", ct);
							}
							catch (Exception ex)
							{
								Logging.WriteLine("NEURA stop after streaming failed: " + ex.Message, Driver.Robot?.ID ?? "");
							}
						}
					}

					try
					{
						await Task.Delay(20, ct);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					continue;
				}

				// Local commands produced by the translation, not controller calls — no
				// abort/error handling applies to them.
				if (command.LocalDelaySeconds > 0f)
				{
					NeuraState = "Streaming: " + command.Label;
					try
					{
						await Task.Delay(TimeSpan.FromSeconds(command.LocalDelaySeconds), ct);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					continue;
				}

				// move_* and the servo endpoints are mutually exclusive on the controller.
				if (command.IsMotion && (servoActive || servoPossiblyActive))
				{
					await DeactivateServoAsync(ct);
				}

				NeuraState = "Streaming: " + command.Label;
				if (command.IsMotion)
				{
					streamed = true;
				}
				activeCommand = command;
				try
				{
					if (command.WaitIOName.Length > 0)
					{
						// The IO is polled every 100 ms with no time limit. The wait ends only
						// when the value matches, on cancellation, or when StopMotion marks this
						// command as aborted.
						while (!ct.IsCancellationRequested && command != abortedCommand)
						{
							JsonNode value = await client.CallAsync("io", new JsonNode[] { JsonValue.Create("get") },
								new JsonObject { ["io_name"] = command.WaitIOName }, null, ct);
							if (IOValueMatches(value, command.WaitValue))
							{
								break;
							}
							await Task.Delay(100, ct);
						}
					}
					else
					{
						if (command.NeedsCurrentJointAngles)
						{
							await FillCurrentJointAnglesAsync(command, ct);
						}
						if (command.NeedsStartPose)
						{
							await FillStartPoseAsync(command, ct);
						}
						// A stop after the dequeue means this command must not be sent.
						if (generation != Volatile.Read(ref stopGeneration))
						{
							continue;
						}
						// Motions get no client-side timeout (-1) unless the command sets its own.
						int? timeout = command.TimeoutMs ?? (command.IsMotion ? -1 : (int?)null);

						// The controller sometimes rejects the first move after an idle period with
						// "Motion in error state. Please use reset error state first." — such a call
						// is submitted once more after a short pause.
						for (int attempt = 1; ; attempt++)
						{
							try
							{
								JsonNode reply = await client.CallAsync(command.Function, command.Args, command.Kwargs, timeout, ct);
								// Only an explicit false counts as failure. A null or non-bool
								// reply passes.
								if (command.ExpectsBoolResult && reply != null && reply.GetValueKind() == JsonValueKind.False)
								{
									// set_tool occasionally reports failure although the requested
									// tool is active — accept it when it already is.
									if (command.Function == "set_tool" && await RequestedToolAlreadyActive(command, ct))
									{
										break;
									}
									throw new NeuraPyException(command.Function, "Controller reported failure (returned false).");
								}
								break;
							}
							catch (NeuraPyException ex) when (attempt == 1 && command != abortedCommand &&
								ex.RobotError.IndexOf("reset error state", StringComparison.OrdinalIgnoreCase) >= 0)
							{
								Logging.WriteLine("NEURA " + command.Function + ": " + ex.RobotError + " — retrying.", Driver.Robot?.ID ?? "");
								await Task.Delay(500, ct);
							}
						}
					}
				}
				catch (OperationCanceledException)
				{
					break;
				}
				catch (Exception ex)
				{
					// On failure the auto-mode and tool caches are cleared, so the next task sends
					// these commands again instead of skipping them.
					if (command.Function == "switch_to_automatic_mode")
					{
						autoModeSent = false;
					}
					if (command.Function == "set_tool")
					{
						currentToolName = "";
					}
					if (command == abortedCommand)
					{
						Logging.WriteLine("NEURA motion aborted: " + command.Label, Driver.Robot?.ID ?? "");
					}
					else
					{
						string what = !string.IsNullOrEmpty(command.Function) ? command.Function : command.Label;
						lastError = what + " failed: " + DescribeCommandError(command, ex);
						NeuraState = "Error";
						// A real error drops the rest of the queue and the follow target, so no
						// later motion runs from an unknown state.
						commandQueue.Clear();
						Interlocked.Exchange(ref onlineTarget, null);
						primedPosture = null;
						Logging.WriteLine("NEURA " + lastError, Driver.Robot?.ID ?? "");
					}
				}
				finally
				{
					activeCommand = null;
				}
			}
		}

		/// <summary>Activates the online-trajectory servo interface once. Follow mode keeps it
		/// hot; leaving the mode goes through DeactivateServoAsync because the controller flags
		/// move_* and move-online as mutually exclusive processes.</summary>
		private async Task EnsureServoActiveAsync(CancellationToken ct)
		{
			if (servoActive)
			{
				return;
			}
			if (servoPossiblyActive)
			{
				await DeactivateServoAsync(ct);
			}
			JsonNode reply = await client.CallAsync("activate_servo_interface", new JsonNode[] { JsonValue.Create("position") }, null, null, ct);
			// Only an explicit false counts as a failed activation, and then servoActive stays
			// false.
			if (reply != null && reply.GetValueKind() == JsonValueKind.False)
			{
				throw new NeuraPyException("activate_servo_interface", "Controller reported failure (returned false).");
			}
			servoActive = true;
			servoCodeBuffer = 0;
		}

		private async Task DeactivateServoAsync(CancellationToken ct)
		{
			if (!servoActive && !servoPossiblyActive)
			{
				return;
			}
			// The flags are cleared before the calls, and each failure is only logged, so leaving
			// servo mode never blocks the move that follows.
			servoActive = false;
			servoPossiblyActive = false;
			try
			{
				await client.CallAsync("stop_movelinear_online", ct);
				await WaitForMotionStopAsync(client, ct);
			}
			catch (Exception ex)
			{
				Logging.WriteLine("NEURA stop_movelinear_online failed: " + ex.Message, Driver.Robot?.ID ?? "");
			}
			try
			{
				JsonNode reply = await client.CallAsync("deactivate_servo_interface", ct);
				if (reply != null && reply.GetValueKind() == JsonValueKind.False)
				{
					Logging.WriteLine("NEURA deactivate_servo_interface returned false.", Driver.Robot?.ID ?? "");
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine("NEURA deactivate_servo_interface failed: " + ex.Message, Driver.Robot?.ID ?? "");
			}
		}

		private async Task FillCurrentJointAnglesAsync(NeuraCommand command, CancellationToken ct)
		{
			// The current joint angles are only known at send time.
			float[] angles = await client.GetCurrentJointAnglesAsync(ct);
			JsonArray json = new JsonArray();
			foreach (float angle in angles)
			{
				json.Add(FloatJson(angle));
			}
			command.Kwargs ??= new JsonObject();
			command.Kwargs["current_joint_angles"] = json;
		}

		private async Task FillStartPoseAsync(NeuraCommand command, CancellationToken ct)
		{
			// The first linear segment starts at the current TCP pose, which is only known at
			// send time.
			command.NeedsStartPose = false;
			// NeedsStartPose is cleared before anything else, so a command that is sent again
			// cannot get a second start pose. The pose is inserted only when the first command is
			// a linear segment; a leading circular gets none.
			JsonArray commands = command.Kwargs?["commands"] as JsonArray;
			if (commands == null || commands.Count == 0 || !(commands[0]?["linear"]?["target_pose"] is JsonArray poses))
			{
				return;
			}
			float[] tcp = await client.GetTcpPoseAsync(ct);
			JsonArray json = new JsonArray();
			foreach (float value in tcp)
			{
				json.Add(FloatJson(value));
			}
			poses.Insert(0, json);
		}

		/// <summary>Compares what is really active on the controller after a failed set_tool.</summary>
		private async Task<bool> RequestedToolAlreadyActive(NeuraCommand command, CancellationToken ct)
		{
			string requested = command.Kwargs?["tool_name"]?.ToString() ?? "";
			if (requested.Length == 0)
			{
				return false;
			}
			try
			{
				JsonNode attributes = await client.CallAsync("initialize_attributes", ct);
				// The active tool name is read from "tool_name", or from "current_tool" when that
				// is absent.
				string active = attributes?["tool_name"]?.ToString() ?? attributes?["current_tool"]?.ToString() ?? "";
				if (active == requested)
				{
					Logging.WriteLine("NEURA set_tool returned false, but '" + requested + "' is already the active controller tool — continuing.", Driver.Robot?.ID ?? "");
					return true;
				}
			}
			catch (Exception ex)
			{
				Logging.WriteLine("NEURA set_tool verification failed: " + ex.Message, Driver.Robot?.ID ?? "");
			}
			return false;
		}

		private string DescribeCommandError(NeuraCommand command, Exception ex)
		{
			if (!(ex is NeuraPyException pyEx))
			{
				return ex.Message;
			}
			// The hint about the tool list is only added for set_tool errors that mention
			// tool_params.
			if (command.Function == "set_tool" && pyEx.RobotError.Contains("tool_params", StringComparison.Ordinal))
			{
				string requested = command.Kwargs?["tool_name"]?.ToString() ?? "";
				string available = controllerTools != null ? " Tools on the controller: " + string.Join(", ", controllerTools) + "." : "";
				return "tool '" + requested + "' does not seem to exist on the controller (NeuraPy: " + pyEx.RobotError + ")." + available;
			}
			// The bare controller message is used only when the exception came from this command's
			// own function. Otherwise the full message keeps the name of the function that failed.
			return pyEx.Function == command.Function ? pyEx.RobotError : pyEx.Message;
		}

		public async Task AddData(ZENTANOR.Core.Commands.Task task, List<SimulationDataContainer> simulationData, NEURA_RT_Settings settings)
		{
			if (settings.Mode == StreamingMode.Servoing)
			{
				// The target pose is replaced every simulation step and the interpolator chases it.
				// Claiming the queue from the ordinary streaming modes finishes their pending
				// move first; then this mode is the queue's only user.
				if (!followOwnsQueue)
				{
					if (!commandQueue.IsEmpty || activeCommand != null)
					{
						await StopMotionAndAwaitTeardown();
					}
				}
				followOwnsQueue = true;
				if (settings.AutoMode && !autoModeSent)
				{
					commandQueue.Enqueue(new NeuraCommand() { Function = "switch_to_automatic_mode", Label = "switch to automatic mode", TimeoutMs = 30000, ExpectsBoolResult = true });
					autoModeSent = true;
				}
				SetOnlineTarget(task, settings);
				return;
			}

			// Leaving Servoing drops any unsent follow target and clears the priming and
			// custom-code state, so returning to it primes again.
			Interlocked.Exchange(ref onlineTarget, null);
			followOwnsQueue = false;
			primedPosture = null;
			followCustomCodeSignature = "";

			// A new task cuts off the previous motion instead of queueing behind it.
			if (!commandQueue.IsEmpty || activeCommand != null)
			{
				await StopMotionAndAwaitTeardown();
			}

			if (settings.AutoMode && !autoModeSent)
			{
				commandQueue.Enqueue(new NeuraCommand() { Function = "switch_to_automatic_mode", Label = "switch to automatic mode", TimeoutMs = 30000, ExpectsBoolResult = true });
				autoModeSent = true;
			}

			foreach (ICommand command in task.Commands)
			{
				switch (command.Type)
				{
					case CommandType.PTPGroup:
						TranslatePTPGroup((PTPMotionGroup)command, settings);
						break;
					case CommandType.CPGroup:
						TranslateCPGroup((CPMotionGroup)command, settings);
						break;
					case CommandType.Hold:
					{
						Hold hold = (Hold)command;
						commandQueue.Enqueue(new NeuraCommand() { Label = "hold " + hold.Time.ToString(CultureInfo.InvariantCulture) + "s", LocalDelaySeconds = hold.Time });
						break;
					}
					case CommandType.SetVariable:
					{
						SetVariable setVariable = (SetVariable)command;
						string ioName = VariableToIOName(setVariable.VariableToSet.Name, false);
						commandQueue.Enqueue(new NeuraCommand()
						{
							Function = "io",
							Args = new JsonNode[] { JsonValue.Create("set") },
							Kwargs = new JsonObject { ["io_name"] = ioName, ["target_value"] = VariableStateToJson(setVariable.VariableToSet) },
							Label = "set " + ioName + " = " + setVariable.VariableToSet.State,
							ExpectsBoolResult = true
						});
						break;
					}
					case CommandType.WaitForVariable:
					{
						WaitForVariable waitForVariable = (WaitForVariable)command;
						string ioName = VariableToIOName(waitForVariable.WaitVariable.Name, true);
						commandQueue.Enqueue(new NeuraCommand()
						{
							WaitIOName = ioName,
							WaitValue = VariableStateToJson(waitForVariable.WaitVariable),
							Label = "wait for " + ioName + " = " + waitForVariable.WaitVariable.State
						});
						break;
					}
					case CommandType.InsertCode:
						EnqueueCustomCode((InsertCode)command);
						break;
					// End stops the translation, and commands after it are ignored.
					case CommandType.End:
						return;
				}
			}
		}

		/// <summary>Queues a tool change unless the active controller tool is already the requested one.</summary>
		private void EnqueueToolChange(string toolID)
		{
			// The tool ID is recorded even when no set_tool is queued, so feedback solves with the
			// new tool.
			currentToolID = toolID;
			string toolName = ResolveToolName(toolID);
			// If the name matches the cached tool, nothing is queued. StopMotion, a lost
			// connection and a failed set_tool clear the cache, which forces a resend.
			if (toolName == currentToolName)
			{
				return;
			}
			currentToolName = toolName;

			// A tool missing on the controller only fails once set_tool runs; log it ahead.
			if (controllerTools != null && !controllerTools.Contains(toolName))
			{
				Logging.WriteLine("NEURA tool '" + toolName + "' is not defined on the controller (available: " + string.Join(", ", controllerTools) + ").", Driver.Robot?.ID ?? "");
			}

			commandQueue.Enqueue(new NeuraCommand()
			{
				Function = "set_tool",
				Kwargs = new JsonObject { ["tool_name"] = toolName },
				Label = "set tool " + toolName,
				ExpectsBoolResult = true
			});
		}

		/// <summary>Maps a ZENTANOR tool ID to the controller's tool name; an empty name or "0" means
		/// no tool.</summary>
		private string ResolveToolName(string toolID)
		{
			string toolName = toolID;
			if (Driver.Robot?.Properties?.ToolDictionary is Dictionary<string, Tool> tools && tools.TryGetValue(toolID, out Tool tool) && tool != null)
			{
				toolName = tool.GetToolRobotVariable();
			}
			// An empty name or "0" is sent as "NoTool".
			if (toolName.Length == 0 || toolName == "0")
			{
				toolName = "NoTool";
			}
			return toolName;
		}

		private void TranslatePTPGroup(PTPMotionGroup group, NEURA_RT_Settings settings)
		{
			EnqueueToolChange(group.ToolID);

			// Consecutive targets with the same speed share one move_joint call (radians, speed
			// and acceleration in percent); blending is only requested when the settings and the
			// group's interpolation allow it. Motions other than PTP and Axis are skipped.
			List<List<float[]>> queries = new List<List<float[]>>();
			List<float> speeds = new List<float>();
			for (int i = 0; i < group.PTPMotions.Length; i++)
			{
				IMotion motion = group.PTPMotions[i];
				float speed;
				float[] target;
				if (motion is PTP ptp)
				{
					speed = ptp.Target.Speed[0];
					// PTP targets use the simulated joint solution, while Axis targets use their
					// own axis values.
					target = group.SimulationData[i].JointData.AxisValues;
				}
				else if (motion is Axis axis)
				{
					speed = axis.Target.Speed[0];
					target = axis.Target.AxisValues;
				}
				else
				{
					continue;
				}
				// Only consecutive targets with the same speed are grouped, so speeds 50, 50, 80,
				// 50 give three move_joint calls.
				if (queries.Count == 0 || speeds[^1] != speed)
				{
					queries.Add(new List<float[]>());
					speeds.Add(speed);
				}
				queries[^1].Add(target);
			}
			for (int q = 0; q < queries.Count; q++)
			{
				JsonArray targetJoint = new JsonArray();
				foreach (float[] angles in queries[q])
				{
					JsonArray query = new JsonArray();
					foreach (float angle in angles)
					{
						// move_joint takes radians, so 90 degrees is sent as about 1.5708.
						query.Add(FloatJson(angle * MathF.PI / 180f));
					}
					targetJoint.Add(query);
				}
				JsonObject kwargs = new JsonObject
				{
					["speed"] = FloatJson(Math.Clamp(speeds[q], 0f, 100f)),
					["acceleration"] = FloatJson(Math.Clamp(settings.PTPAcceleration, 0f, 100f)),
					["target_joint"] = targetJoint
				};
				// Blending is requested only when a call has more than one target.
				if (settings.Blending && BlendRule.Blends(group.Interpolation) && queries[q].Count > 1)
				{
					kwargs["enable_blending"] = true;
				}
				commandQueue.Enqueue(new NeuraCommand()
				{
					Function = "move_joint",
					Kwargs = kwargs,
					Label = "move_joint (" + queries[q].Count + " targets)",
					IsMotion = true,
					ExpectsBoolResult = true
				});
			}
		}

		private void TranslateCPGroup(CPMotionGroup group, NEURA_RT_Settings settings)
		{
			EnqueueToolChange(group.ToolID);

			// NeuraPy targets are absolute robot base coordinates, while ZENTANOR targets are relative
			// to the group's base frame.
			System.Numerics.Matrix4x4 baseMatrix = group.Base.BaseFrame.GetMatrix();
			bool baseIsIdentity = baseMatrix.IsIdentity;

			JsonArray commands = new JsonArray();
			// Consecutive LINs with the same speed form one linear segment that starts at the
			// previous segment's last pose; circulars become segments of their own.
			JsonArray linearPoses = null;
			float linearSpeed = float.MinValue;
			JsonArray lastSentPose = null;
			bool needsStartPose = false;
			// Above the configured number of targets per call the group is split into
			// consecutive move_composite calls. A circular is moved into the next call when its
			// three poses would not fit anymore.
			int chunkLimit = settings.CPTargetsPerCall >= 1f ? Math.Max(4, (int)settings.CPTargetsPerCall) : int.MaxValue;
			int posesInChunk = 0;
			int chunksEmitted = 0;

			void FlushLinear()
			{
				if (linearPoses == null)
				{
					return;
				}
				commands.Add(new JsonObject
				{
					["linear"] = new JsonObject
					{
						["velocity"] = FloatJson(linearSpeed),
						["target_pose"] = linearPoses
					}
				});
				linearPoses = null;
			}

			void EmitChunk()
			{
				FlushLinear();
				if (commands.Count == 0)
				{
					return;
				}
				bool blend = settings.Blending && BlendRule.Blends(group.Interpolation);
				JsonObject kwargs = new JsonObject
				{
					["speed"] = FloatJson(settings.CPSpeed),
					["acceleration"] = FloatJson(settings.CPAcceleration),
					["use_children_velocities"] = true,
					["enable_blending"] = blend,
					["commands"] = commands
				};
				if (settings.CPRotationSpeed > 0f)
				{
					kwargs["rotation_speed"] = FloatJson(settings.CPRotationSpeed);
				}
				if (blend && settings.BlendingRadius > 0f)
				{
					kwargs["blending_mode"] = "static";
					kwargs["blend_radius"] = FloatJson(settings.BlendingRadius);
				}
				commandQueue.Enqueue(new NeuraCommand()
				{
					Function = "move_composite",
					Kwargs = kwargs,
					Label = "move_composite (" + commands.Count + " segments)",
					IsMotion = true,
					NeedsCurrentJointAngles = true,
					NeedsStartPose = needsStartPose,
					ExpectsBoolResult = true
				});
				chunksEmitted++;
				commands = new JsonArray();
				needsStartPose = false;
				posesInChunk = 0;
			}

			foreach (IMotion motion in group.CPMotions)
			{
				if (motion is LIN lin)
				{
					float speed = lin.Target.Speed[0];
					if (linearPoses != null && speed != linearSpeed)
					{
						FlushLinear();
					}
					if (linearPoses == null)
					{
						// A new segment adds two poses; the chunk is emitted first when they would not fit.
						if (posesInChunk > 0 && posesInChunk + 2 > chunkLimit)
						{
							EmitChunk();
						}
						linearPoses = new JsonArray();
						linearSpeed = speed;
						// Each new linear segment repeats the previous segment's last pose as its
						// first pose. Only the very first segment of the group has no such pose,
						// and it gets the live TCP pose at send time through NeedsStartPose.
						if (lastSentPose != null)
						{
							// The pose is deep-cloned because the same node is still a child of
							// the earlier segment, and a JsonNode can only have one parent.
							linearPoses.Add(lastSentPose.DeepClone());
						}
						else
						{
							needsStartPose = true;
						}
						// The repeated start pose counts toward the chunk limit as well, whether
						// it is copied or filled in at send time.
						posesInChunk++;
					}
					JsonArray pose = PoseJson(lin.Target.Position, baseMatrix, baseIsIdentity);
					linearPoses.Add(pose);
					lastSentPose = pose;
					posesInChunk++;
					if (posesInChunk >= chunkLimit)
					{
						EmitChunk();
					}
				}
				else if (motion is Circular circular)
				{
					// Circular segments count as three poses and are never split across calls.
					// With a limit of 10 and 8 poses already in the chunk, 8 + 3 = 11 exceeds the
					// limit, so the chunk is emitted first. An empty chunk takes the circular even
					// when the limit is smaller than three.
					if (posesInChunk > 0 && posesInChunk + 3 > chunkLimit)
					{
						EmitChunk();
					}
					FlushLinear();
					JsonArray poses = new JsonArray();
					foreach (CartesianTarget target in circular.Targets)
					{
						poses.Add(PoseJson(target.Position, baseMatrix, baseIsIdentity));
					}
					commands.Add(new JsonObject
					{
						["circular"] = new JsonObject
						{
							["velocity"] = FloatJson(circular.Targets[0].Speed[0]),
							["target_pose"] = poses
						}
					});
					// The circular's end pose becomes the start pose of the next linear segment.
					lastSentPose = poses[^1] as JsonArray;
					posesInChunk += 3;
					if (posesInChunk >= chunkLimit)
					{
						EmitChunk();
					}
				}
			}
			// This sends what is left. EmitChunk does nothing when no segment is pending.
			EmitChunk();
			if (chunksEmitted > 1)
			{
				Logging.WriteLine("NEURA: CP group split into " + chunksEmitted + " move_composite calls of at most " + chunkLimit + " targets each (socket server request limit) — the robot pauses briefly between calls.", Driver.Robot?.ID ?? "");
			}
		}

		private static JsonArray PoseJson(CartesianPosition position, System.Numerics.Matrix4x4 baseMatrix, bool baseIsIdentity)
		{
			return new JsonArray(PoseToXyzRpy(position, baseMatrix, baseIsIdentity).Select(value => FloatJson(value)).ToArray());
		}

		/// <summary>A float literal by its exact value that always reads as a floating-point number
		/// at the receiver.</summary>
		internal static JsonNode FloatJson(float value)
		{
			return FloatJsonText(value.ToString("R", CultureInfo.InvariantCulture));
		}

		internal static JsonNode FloatJson(double value)
		{
			return FloatJsonText(value.ToString("R", CultureInfo.InvariantCulture));
		}

		private static JsonNode FloatJsonText(string text)
		{
			// Round-trip "R" formatting prints 2f as "2", which would arrive as an integer. Values
			// in exponent form such as "1E-05" already parse as floating point and are left
			// unchanged.
			if (text.IndexOf('.') < 0 && text.IndexOf('e') < 0 && text.IndexOf('E') < 0)
			{
				text += ".0";  // integral values print without a dot and would parse as an integer
			}
			return JsonNode.Parse(text);
		}

		private static string JsonListToString(JsonNode node)
		{
			if (!(node is JsonArray array) || array.Count == 0)
			{
				return "";
			}
			// Strings are joined without quotes, while other items are written as JSON.
			return string.Join(" | ", array.Select(item => item == null ? "" : item.GetValueKind() == JsonValueKind.String ? item.ToString() : item.ToJsonString()));
		}

		// Numeric variable names map to the controller's DI_/DO_ names; other names are used as
		// they are.
		private static string VariableToIOName(string name, bool isInput)
		{
			// "3" maps to DI_3 or DO_3, and a name with surrounding spaces such as " 3 " does too.
			if (int.TryParse(name.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
			{
				return (isInput ? "DI_" : "DO_") + index;
			}
			return name.Trim();
		}

		private static JsonNode VariableStateToJson(Variable variable)
		{
			switch (variable.Type)
			{
				case VariableType.Bool:
					return JsonValue.Create(variable.GetStateBool());
				case VariableType.Float:
					return FloatJson(variable.GetStateFloat());
				case VariableType.Integer:
					return JsonValue.Create(variable.GetStateInteger());
				default:
					return JsonValue.Create(variable.GetStateString());
			}
		}

		// Booleans also match 0/1, numbers match within a small tolerance, anything else is
		// compared as text.
		private static bool IOValueMatches(JsonNode actual, JsonNode expected)
		{
			if (actual == null || expected == null)
			{
				// Two null values match, but a null never matches a value.
				return actual == null && expected == null;
			}
			if (TryAsBool(actual, out bool a) && TryAsBool(expected, out bool e))
			{
				return a == e;
			}
			if (actual.GetValueKind() == JsonValueKind.Number && expected.GetValueKind() == JsonValueKind.Number)
			{
				// Numbers match when they differ by less than 1e-6, so 1.0000001 matches 1.
				return Math.Abs(actual.GetValue<double>() - expected.GetValue<double>()) < 1e-6;
			}
			return actual.ToString() == expected.ToString();
		}

		private static bool TryAsBool(JsonNode node, out bool value)
		{
			JsonValueKind kind = node.GetValueKind();
			if (kind == JsonValueKind.True || kind == JsonValueKind.False)
			{
				value = node.GetValue<bool>();
				return true;
			}
			if (kind == JsonValueKind.Number)
			{
				double number = node.GetValue<double>();
				// Only 0 and 1 are read as booleans, so 2 is compared as a number or as text.
				if (number == 0d || number == 1d)
				{
					value = number == 1d;
					return true;
				}
			}
			value = false;
			return false;
		}

		/// <summary>Sets the pending follow target: the last PTP of the task is sent to the online
		/// trajectory. A newer target replaces one that has not been sent yet.</summary>
		private void SetOnlineTarget(ZENTANOR.Core.Commands.Task task, NEURA_RT_Settings settings)
		{
			PTP ptp = null;
			SimulationData simulationData = null;
			System.Numerics.Matrix4x4 baseMatrix = System.Numerics.Matrix4x4.Identity;
			bool baseIsIdentity = true;
			string toolID = "0";
			// Only PTP targets are followed; a CP group just changes the error message.
			bool hasCartesian = false;
			foreach (ICommand command in task.Commands)
			{
				if (command is CPMotionGroup)
				{
					hasCartesian = true;
				}
				else if (command is PTPMotionGroup group)
				{
					System.Numerics.Matrix4x4 matrix = group.Base.BaseFrame.GetMatrix();
					bool isIdentity = matrix.IsIdentity;
					// The last PTP of the last PTP group wins, together with its group's base and
					// tool.
					for (int i = 0; i < group.PTPMotions.Length; i++)
					{
						if (group.PTPMotions[i] is PTP candidate)
						{
							ptp = candidate;
							// When the PTP has no simulation entry, jointsDeg is null below and
							// the target is handled as out of reach.
							simulationData = i < group.SimulationData.Length ? group.SimulationData[i] : null;
							baseMatrix = matrix;
							baseIsIdentity = isIdentity;
							toolID = group.ToolID;
						}
					}
				}
			}
			if (ptp == null)
			{
				SetFollowError(hasCartesian
					? "Servoing mode follows Cartesian PTP targets: replace the LIN/circular target with a PTP so the posture priming has a joint solution. Nothing was streamed."
					: "Servoing mode: the task contains no Cartesian PTP target. Nothing was streamed.");
				return;
			}

			float[] jointsDeg = simulationData?.JointData?.AxisValues;
			if (jointsDeg == null || jointsDeg.Length == 0 || (simulationData.IsOutOfReach != null && simulationData.IsOutOfReach.Any(outOfReach => outOfReach)))
			{
				// Keep the last good target; the interpolator holds its position while the
				// task targets a position the robot cannot reach.
				SetFollowError("Servoing: the target is out of reach — keeping the previous target.");
				return;
			}
			// A follow error is cleared once a usable target arrives. Errors from other sources
			// are kept.
			if (lastError.StartsWith(FollowErrorPrefix, StringComparison.Ordinal))
			{
				lastError = "";
			}

			EnqueueToolChange(toolID);

			// A posture change is primed with a joint move first; subsequent targets of the same
			// posture stream straight into the interpolator.
			string posture = ptp.Target.Posture ?? "";
			// A PTP without a positive speed falls back to the settings' PTP speed.
			float[] postureSpeed = ptp.Target.Speed;
			// A missing or non-positive speed falls back to PTPSpeed.
			float postureSpeedPercent = postureSpeed != null && postureSpeed.Length > 0 ? ptp.Target.Speed[0] : settings.PTPSpeed;
			if (postureSpeedPercent <= 0f)
			{
				postureSpeedPercent = settings.PTPSpeed;
			}
			if (primedPosture == null || !string.Equals(posture, primedPosture, StringComparison.Ordinal))
			{
				EnqueuePosturePriming(jointsDeg, posture, postureSpeedPercent, settings);
				primedPosture = posture;
			}

			EnqueueFollowCustomCode(task);

			float[] pose = PoseToXyzQuaternion(ptp.Target.Position, baseMatrix, baseIsIdentity);
			// The speed percentage scales the linear speed limit of the interpolator.
			float linearSpeed = Math.Clamp(postureSpeedPercent, 0f, 100f) / 100f * FollowMaxServoSpeed;
			float rotationSpeed = settings.CPRotationSpeed > 0f ? settings.CPRotationSpeed : 0.5f;
			// Arguments are the pose, six speed limits (three linear, three rotational) and six
			// acceleration limits; rotation acceleration is fixed at 1.57.
			Interlocked.Exchange(ref onlineTarget, new NeuraCommand()
			{
				Function = "movelinear_online",
				Args = new JsonNode[]
				{
					new JsonArray(pose.Select(value => FloatJson(value)).ToArray()),
					new JsonArray(FloatJson(linearSpeed), FloatJson(linearSpeed), FloatJson(linearSpeed),
						FloatJson(rotationSpeed), FloatJson(rotationSpeed), FloatJson(rotationSpeed)),
					new JsonArray(FloatJson(settings.CPAcceleration), FloatJson(settings.CPAcceleration), FloatJson(settings.CPAcceleration),
						FloatJson(1.57f), FloatJson(1.57f), FloatJson(1.57f))
				},
				Label = "follow target"
			});
		}

		/// <summary>Shifts each joint by whole revolutions towards the actual joint position, as long
		/// as the shifted value stays within the axis limits.</summary>
		public static float[] AlignWithActualRevolution(float[] jointsDeg, float[] actualDeg, float[] rangeMin, float[] rangeMax)
		{
			if (actualDeg == null)
			{
				return jointsDeg;
			}
			float[] aligned = (float[])jointsDeg.Clone();
			for (int i = 0; i < aligned.Length && i < actualDeg.Length; i++)
			{
				// Round picks the whole number of turns nearest the actual angle: target 170,
				// actual -170 gives round(-340/360) = -1, so the candidate is -190, 20 degrees
				// from -170 instead of 340. The shift is taken only when the candidate stays
				// inside the axis limits.
				float candidate = aligned[i] + 360f * MathF.Round((actualDeg[i] - aligned[i]) / 360f);
				if (candidate != aligned[i] && rangeMin != null && rangeMax != null && i < rangeMin.Length && i < rangeMax.Length &&
					candidate >= rangeMin[i] && candidate <= rangeMax[i])
				{
					aligned[i] = candidate;
				}
			}
			return aligned;
		}

		/// <summary>Reports a follow-mode error once per episode — this fires every simulation step
		/// while the condition lasts.</summary>
		private void SetFollowError(string message)
		{
			// The same message is logged only once while it repeats. A different message is logged
			// again.
			if (lastError != message)
			{
				lastError = message;
				Logging.WriteLine("NEURA " + message, Driver.Robot?.ID ?? "");
			}
		}

		/// <summary>Queues a joint move into the target's posture, aligned to the revolution nearest
		/// the actual joint position within the axis limits; skipped when the robot is already
		/// there.</summary>
		private void EnqueuePosturePriming(float[] jointsDeg, string posture, float speedPercent, NEURA_RT_Settings settings)
		{
			// The last actual position is authoritative when it exists.
			float[] start = lastActualJointsDeg;
			if (start == null)
			{
				start = Driver.Robot?.State?.AxisPosition?.AxisValues;
			}
			IRobotProperties properties = Driver.Robot?.Properties;
			jointsDeg = AlignWithActualRevolution(jointsDeg, start, properties?.AxisRangeMin, properties?.AxisRangeMax);
			// The skip test runs only when the actual position has at least as many axes as the
			// target.
			if (start != null && start.Length >= jointsDeg.Length)
			{
				float maxDistance = 0f;
				for (int i = 0; i < jointsDeg.Length; i++)
				{
					maxDistance = Math.Max(maxDistance, Math.Abs(start[i] - jointsDeg[i]));
				}
				// Within half a degree on every axis — nothing to prime.
				if (maxDistance < 0.5f)
				{
					return;
				}
			}
			JsonArray query = new JsonArray();
			foreach (float joint in jointsDeg)
			{
				query.Add(FloatJson(joint * MathF.PI / 180f));
			}
			commandQueue.Enqueue(new NeuraCommand()
			{
				Function = "move_joint",
				Kwargs = new JsonObject
				{
					["speed"] = FloatJson(Math.Clamp(speedPercent, 0f, 100f)),
					["acceleration"] = FloatJson(Math.Clamp(settings.PTPAcceleration, 0f, 100f)),
					["target_joint"] = new JsonArray(query)
				},
				Label = "follow posture PTP" + (posture.Length > 0 ? " (" + posture + ")" : ""),
				IsMotion = true,
				ExpectsBoolResult = true
			});
		}

		private static float[] PoseToXyzQuaternion(CartesianPosition position, System.Numerics.Matrix4x4 baseMatrix, bool baseIsIdentity)
		{
			System.Numerics.Matrix4x4 absolute = baseIsIdentity ? position.Matrix : System.Numerics.Matrix4x4.Multiply(position.Matrix, baseMatrix);
			System.Numerics.Quaternion q = System.Numerics.Quaternion.CreateFromRotationMatrix(absolute);
			return new float[]
			{
				absolute.Translation.X / 1000f, absolute.Translation.Y / 1000f, absolute.Translation.Z / 1000f,
				q.W, q.X, q.Y, q.Z
			};
		}

		private static float[] PoseToXyzRpy(CartesianPosition position, System.Numerics.Matrix4x4 baseMatrix, bool baseIsIdentity)
		{
			// With the identity base the position's own RPY is used directly.
			RPY rpy = baseIsIdentity ? position.GetRPY() : new RPY(System.Numerics.Matrix4x4.Multiply(position.Matrix, baseMatrix));
			return new float[]
			{
				rpy.X / 1000f, rpy.Y / 1000f, rpy.Z / 1000f,
				rpy.A * (float)Math.PI / 180f, rpy.B * (float)Math.PI / 180f, rpy.C * (float)Math.PI / 180f
			};
		}

		private void EnqueueCustomCode(InsertCode insertCode)
		{
			if (insertCode.IsComment || insertCode.Code == null)
			{
				return;
			}
			EnqueueCustomCodeLines(insertCode.Code);
		}

		/// <summary>In servo mode the task arrives every simulation step; its custom code is only
		/// queued again when it has changed.</summary>
		private void EnqueueFollowCustomCode(ZENTANOR.Core.Commands.Task task)
		{
			List<string> lines = null;
			foreach (ICommand command in task.Commands)
			{
				if (command is InsertCode insertCode && !insertCode.IsComment && insertCode.Code != null)
				{
					(lines ??= new List<string>()).AddRange(insertCode.Code);
				}
			}
			if (lines == null)
			{
				return;
			}
			// The signature joins all code lines, so any changed line re-queues the whole block.
			string signature = string.Join("\n", lines);
			if (signature == followCustomCodeSignature)
			{
				return;
			}
			followCustomCodeSignature = signature;
			EnqueueCustomCodeLines(lines);
		}

		private void EnqueueCustomCodeLines(List<string> lines)
		{
			foreach (string line in lines)
			{
				if (TryParseCustomCodeLine(line, out NeuraCommand parsed, out string problem))
				{
					commandQueue.Enqueue(parsed);
				}
				else if (problem != null)
				{
					lastError = problem;
					Logging.WriteLine("NEURA " + problem, Driver.Robot?.ID ?? "");
				}
			}
		}

		public static bool TryParseCustomCodeLine(string line, out NeuraCommand command, out string error)
		{
			command = null;
			error = null;
			if (string.IsNullOrEmpty(line))
			{
				return false;
			}

			int i = 0;
			SkipSpace(line, ref i);
			if (i >= line.Length || line[i] == '#')
			{
				return false;
			}

			string function = ReadIdentifier(line, ref i);
			// Only the prefixes r., robot. and time. are removed. Any other dotted name stops at
			// the dot, fails the '(' check and is reported as not streamable.
			if (function == "r" || function == "robot" || function == "time")
			{
				if (i < line.Length && line[i] == '.')
				{
					i++;
					string attribute = ReadIdentifier(line, ref i);
					if (function == "time" && attribute != "sleep")
					{
						// time.sleep() is the only function of the time module that is handled.
						error = NotStreamable(line);
						return false;
					}
					function = function == "time" ? "time.sleep" : attribute;
				}
			}
			if (function.Length == 0)
			{
				error = NotStreamable(line);
				return false;
			}

			SkipSpace(line, ref i);
			if (i >= line.Length || line[i] != '(')
			{
				error = NotStreamable(line);
				return false;
			}
			i++;

			List<JsonNode> args = new List<JsonNode>();
			JsonObject kwargs = null;
			while (true)
			{
				SkipSpace(line, ref i);
				if (i >= line.Length)
				{
					error = NotStreamable(line);
					return false;
				}
				if (line[i] == ')')
				{
					i++;
					break;
				}

				int argStart = i;
				string name = ReadIdentifier(line, ref i);
				SkipSpace(line, ref i);
				// The second check keeps "a == b" from being read as a keyword argument. When the
				// name is not followed by a single '=', the parser rewinds and reads the text as a
				// positional literal.
				if (name.Length > 0 && i < line.Length && line[i] == '=' && (i + 1 >= line.Length || line[i + 1] != '='))
				{
					i++;
					if (!TryParseLiteral(line, ref i, out JsonNode value, out error))
					{
						return false;
					}
					kwargs ??= new JsonObject();
					kwargs[name] = value;
				}
				else
				{
					// Not a keyword — rewind and read the whole thing as the positional argument.
					i = argStart;
					if (kwargs != null)
					{
						// Python forbids a positional argument after a keyword one.
						error = NotStreamable(line);
						return false;
					}
					if (!TryParseLiteral(line, ref i, out JsonNode value, out error))
					{
						return false;
					}
					args.Add(value);
				}

				SkipSpace(line, ref i);
				if (i < line.Length && line[i] == ',')
				{
					i++;
					continue;
				}
				if (i < line.Length && line[i] == ')')
				{
					i++;
					break;
				}
				error = NotStreamable(line);
				return false;
			}

			SkipSpace(line, ref i);
			// Anything other than a comment after the closing parenthesis rejects the line.
			if (i < line.Length && line[i] != '#')
			{
				error = NotStreamable(line);
				return false;
			}

			if (function == "time.sleep")
			{
				// time.sleep() becomes a local hold instead of a controller call.
				if (args.Count != 1 || kwargs != null || !(args[0] is JsonValue jsonNumber) || jsonNumber.GetValueKind() != JsonValueKind.Number)
				{
					error = NotStreamable(line);
					return false;
				}
				// A sleep of zero or less yields no command and no error, so the line is dropped
				// without any message.
				float seconds = (float)jsonNumber.GetValue<double>();
				if (seconds <= 0f)
				{
					// Nothing to wait for.
					return false;
				}
				command = new NeuraCommand() { Label = "custom sleep " + jsonNumber.ToJsonString() + "s", LocalDelaySeconds = seconds };
				return true;
			}

			// print() is accepted but never sent, and it reports no error.
			if (function == "print")
			{
				return false;
			}

			command = new NeuraCommand()
			{
				Function = function,
				Args = args.Count > 0 ? args.ToArray() : null,
				Kwargs = kwargs,
				Label = "custom " + function,
				TimeoutMs = 30000
			};
			return true;
		}

		private static string NotStreamable(string line)
		{
			return "custom code line was not streamed \u2014 the RT driver executes a single NeuraPy call per line, e.g. r.set_led_mode(2, [1, 2, 4], 2.5): " + line.Trim();
		}

		private static void SkipSpace(string s, ref int i)
		{
			while (i < s.Length && (s[i] == ' ' || s[i] == '\t'))
			{
				i++;
			}
		}

		private static string ReadIdentifier(string s, ref int i)
		{
			int start = i;
			while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
			{
				// An identifier cannot start with a digit. For such input this returns an empty
				// string, and the caller then falls through to number parsing.
				if (i == start && char.IsDigit(s[i]))
				{
					break;
				}
				i++;
			}
			return s.Substring(start, i - start);
		}

		private static bool TryParseLiteral(string s, ref int i, out JsonNode value, out string error)
		{
			value = null;
			error = null;
			SkipSpace(s, ref i);
			if (i >= s.Length)
			{
				error = NotStreamable(s);
				return false;
			}
			char c = s[i];

			if (c == '[' || c == '(')
			{
				char closing = c == '[' ? ']' : ')';
				i++;
				JsonArray array = new JsonArray();
				while (true)
				{
					SkipSpace(s, ref i);
					if (i >= s.Length)
					{
						error = NotStreamable(s);
						return false;
					}
					if (s[i] == closing)
					{
						i++;
						break;
					}
					if (!TryParseLiteral(s, ref i, out JsonNode item, out error))
					{
						return false;
					}
					array.Add(item);
					SkipSpace(s, ref i);
					if (i < s.Length && s[i] == ',')
					{
						i++;
						continue;
					}
					if (i < s.Length && s[i] == closing)
					{
						i++;
						break;
					}
					error = NotStreamable(s);
					return false;
				}
				value = array;
				return true;
			}

			if (c == '{')
			{
				i++;
				JsonObject dict = new JsonObject();
				while (true)
				{
					SkipSpace(s, ref i);
					if (i >= s.Length)
					{
						error = NotStreamable(s);
						return false;
					}
					if (s[i] == '}')
					{
						i++;
						break;
					}
					if (s[i] != '\'' && s[i] != '"')
					{
						error = NotStreamable(s);
						return false;
					}
					if (!TryParseString(s, ref i, out string key, out error))
					{
						return false;
					}
					SkipSpace(s, ref i);
					if (i >= s.Length || s[i] != ':')
					{
						error = NotStreamable(s);
						return false;
					}
					i++;
					if (!TryParseLiteral(s, ref i, out JsonNode item, out error))
					{
						return false;
					}
					dict[key] = item;
					SkipSpace(s, ref i);
					if (i < s.Length && s[i] == ',')
					{
						i++;
						continue;
					}
					if (i < s.Length && s[i] == '}')
					{
						i++;
						break;
					}
					error = NotStreamable(s);
					return false;
				}
				value = dict;
				return true;
			}

			if (c == '\'' || c == '"')
			{
				if (!TryParseString(s, ref i, out string text, out error))
				{
					return false;
				}
				value = JsonValue.Create(text);
				return true;
			}

			if (char.IsLetter(c) || c == '_')
			{
				string name = ReadIdentifier(s, ref i);
				switch (name)
				{
					case "True":
						value = JsonValue.Create(true);
						return true;
					case "False":
						value = JsonValue.Create(false);
						return true;
					case "None":
						// None becomes a null node. In the argument list it is sent as a JSON
						// null, and as a kwargs value it becomes null.
						value = null;
						return true;
					default:
						error = NotStreamable(s);
						return false;
				}
			}

			return TryParseNumber(s, ref i, out value, out error);
		}

		private static bool TryParseString(string s, ref int i, out string text, out string error)
		{
			text = "";
			error = null;
			char quote = s[i];
			i++;
			StringBuilder builder = new StringBuilder();
			while (i < s.Length && s[i] != quote)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					i++;
					switch (s[i])
					{
						case 'n':
							builder.Append('\n');
							break;
						case 't':
							builder.Append('\t');
							break;
						case 'r':
							builder.Append('\r');
							break;
						case 'b':
							builder.Append('\b');
							break;
						case 'f':
							builder.Append('\f');
							break;
						case '0':
							builder.Append('\0');
							break;
						default:
							// Unknown escapes keep the escaped character itself, so \' and \\ give
							// ' and \. A backslash as the last character is kept literally, and
							// the missing closing quote then fails below.
							builder.Append(s[i]);
							break;
					}
				}
				else
				{
					builder.Append(c);
				}
				i++;
			}
			if (i >= s.Length)
			{
				error = NotStreamable(s);
				return false;
			}
			i++;
			text = builder.ToString();
			return true;
		}

		/// <summary>Valid JSON grammar needs digits on both sides of a decimal point — a bare
		/// ".5", a trailing "-.5" or "123." fragment would be Parse-rejected as invalid JSON.</summary>
		private static bool TryParseNumber(string s, ref int i, out JsonNode value, out string error)
		{
			value = null;
			error = null;
			int start = i;
			if (i < s.Length && (s[i] == '+' || s[i] == '-'))
			{
				i++;
			}
			int digits = 0;
			// Underscores are Python digit separators. They are skipped here and removed below, so
			// "1_000" becomes 1000. The digit count ensures that "_" or "." alone is rejected.
			while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '_'))
			{
				if (char.IsDigit(s[i]))
				{
					digits++;
				}
				i++;
			}
			if (i < s.Length && s[i] == '.')
			{
				i++;
				while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '_'))
				{
					if (char.IsDigit(s[i]))
					{
						digits++;
					}
					i++;
				}
			}
			if (digits == 0)
			{
				error = NotStreamable(s);
				return false;
			}
			if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
			{
				i++;
				if (i < s.Length && (s[i] == '+' || s[i] == '-'))
				{
					i++;
				}
				int exponentDigits = 0;
				while (i < s.Length && char.IsDigit(s[i]))
				{
					exponentDigits++;
					i++;
				}
				if (exponentDigits == 0)
				{
					error = NotStreamable(s);
					return false;
				}
			}
			string text = s.Substring(start, i - start).Replace("_", "");
			if (text[0] == '+')
			{
				text = text.Substring(1);
			}
			// Python accepts ".5" and "-.5", but JSON needs a digit before the point, so they
			// become "0.5" and "-0.5". A leading '+' was stripped above because JSON does not
			// allow it either.
			if (text[0] == '.')
			{
				text = "0" + text;
			}
			else if (text.StartsWith("-.", StringComparison.Ordinal))
			{
				text = "-0" + text.Substring(1);
			}
			int dot = text.IndexOf('.');
			// This covers "123." and "1.e5", which JSON rejects. They become "123.0" and "1.0e5".
			if (dot >= 0 && (dot + 1 == text.Length || !char.IsDigit(text[dot + 1])))
			{
				text = text.Insert(dot + 1, "0");
			}
			try
			{
				value = JsonNode.Parse(text);
			}
			catch (Exception)
			{
				error = NotStreamable(s);
				return false;
			}
			return true;
		}
	}
}

using ZENTANOR.GRPC.Converters;
using Google.Protobuf;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZENTANOR.Core.Classes;

namespace ZENTANOR.GRPC;

/// <summary>
/// The shareable robot archive: one robot's setup, its applied settings, and
/// (optionally) its task list. Re-running these tasks on the rebuilt robot reproduces the result.
///
/// Serialization is JSON. Unknown members are ignored on read, missing members take defaults.
/// Bump <see cref="CurrentFormatVersion"/> only when a change can't be read by an older build.
/// </summary>
public class RobotPackage
{
    /// <summary>The archive format revision this build writes and natively understands.</summary>
    public const int CurrentFormatVersion = 1;

    /// <summary>Format revision of this archive. Readers reject newer-than-supported revisions.</summary>
    public int FormatVersion = CurrentFormatVersion;
    /// <summary>Application version that wrote the archive (informational).</summary>
    public string SavedByVersion = CurrentAppVersion;
    /// <summary>UTC timestamp the archive was written (informational).</summary>
    public string SavedAtUtc = string.Empty;
    /// <summary>
    /// Identity of the robot carried through the archive. Archives without one decode to empty.
    /// </summary>
    public string RobotId = string.Empty;

    /// <summary>Protobuf JSON parser that ignores unknown fields.</summary>
    private static readonly JsonParser ProtoParser = new(JsonParser.Settings.Default.WithIgnoreUnknownFields(true));

    public SetupRobotRequest Setup = null!;
    public Settings Settings;
    public Task Task;

    public static readonly string CurrentAppVersion = typeof(RobotPackage).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is disposed, which flushes it, before the stream is read below. Reading
        // inside this block could return truncated JSON.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("formatVersion", FormatVersion);
            writer.WriteString("savedByVersion", SavedByVersion);
            writer.WriteString("savedAtUtc", SavedAtUtc);
            writer.WriteString("robotId", RobotId);
            writer.WritePropertyName("setup");
            // Each protobuf message is written as nested JSON rather than as an escaped string.
            // Input validation stays on, so malformed formatter output throws instead of producing
            // a broken archive.
            writer.WriteRawValue(JsonFormatter.Default.Format(Setup), skipInputValidation: false);
            // Settings and task are omitted when null. FromJson leaves them null when the members
            // are absent, so a save and load round-trip keeps them null.
            if (Settings != null)
            {
                writer.WritePropertyName("settings");
                writer.WriteRawValue(JsonFormatter.Default.Format(Settings), skipInputValidation: false);
            }
            if (Task != null)
            {
                writer.WritePropertyName("task");
                writer.WriteRawValue(JsonFormatter.Default.Format(Task), skipInputValidation: false);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static RobotPackage FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Only "setup" is required. Every other header member may be absent, and absent strings
        // decode to empty.
        if (!root.TryGetProperty("setup", out var setupEl))
            throw new FormatException("Not a ZENTANOR robot package: missing \"setup\".");

        var package = new RobotPackage
        {
            FormatVersion = root.TryGetProperty("formatVersion", out var v) ? v.GetInt32() : CurrentFormatVersion,
            SavedByVersion = root.TryGetProperty("savedByVersion", out var sb) ? sb.GetString() ?? "" : "",
            SavedAtUtc = root.TryGetProperty("savedAtUtc", out var sa) ? sa.GetString() ?? "" : "",
            RobotId = root.TryGetProperty("robotId", out var rid) ? rid.GetString() ?? "" : "",
            Setup = ProtoParser.Parse<SetupRobotRequest>(setupEl.GetRawText())
        };
        // Checked after the header fields and setup are parsed, so an archive from a newer format
        // fails here even when its setup happens to parse.
        if (package.FormatVersion > CurrentFormatVersion)
            throw new FormatException($"Robot package format {package.FormatVersion} is newer than supported ({CurrentFormatVersion}).");
        if (root.TryGetProperty("settings", out var sEl))
            package.Settings = ProtoParser.Parse<Settings>(sEl.GetRawText());
        if (root.TryGetProperty("task", out var tEl))
            package.Task = ProtoParser.Parse<Task>(tEl.GetRawText());
        return package;
    }

    /// <summary>
    /// Materializes the robot for local replay: build from <see cref="Setup"/>, then overlay the
    /// archive's applied settings values.
    /// </summary>
    public ZENTANOR.Core.Classes.Robot BuildRobot()
    {
        if (Setup?.RobotSetup == null)
            throw new InvalidOperationException("Robot package carries no robot setup.");

        // The setup presence check comes first, so a missing setup and a failed build report
        // different errors.
        var robot = Setup.RobotSetup.FromGRPC()
                    ?? throw new InvalidOperationException("Failed to build the robot from the package's setup request.");

        // Settings are overlaid only when the archive has entries and the built robot's driver
        // exposes settings. Otherwise the setup's own defaults stand.
        if (Settings != null && Settings.SettingsDictionary.Count > 0 && robot.Driver?.Settings != null)
        {
            // The values are copied into a plain Dictionary because FromDictionary takes its
            // argument by ref.
            var values = Settings.SettingsDictionary.ToDictionary(kv => kv.Key, kv => kv.Value);
            robot.Driver.Settings.FromDictionary(ref values);
        }
        return robot;
    }

    /// <summary>
    /// Runs the recorded task list on a built robot, returning the result (null when the
    /// package carries no task list).
    /// </summary>
    public async System.Threading.Tasks.Task<ZENTANOR.Core.Classes.SimulationResult?> RunTaskAsync(ZENTANOR.Core.Classes.Robot robot) =>
        Task != null ? await robot.Driver.AddTask(Task.FromGRPC()) : null;

    /// <summary>Builds the robot and runs its task list in one step.</summary>
    public async System.Threading.Tasks.Task<(ZENTANOR.Core.Classes.Robot Robot, ZENTANOR.Core.Classes.SimulationResult? Result)> ReplayAsync()
    {
        // The robot is built before the task runs, and the robot is returned even when there is no
        // task, in which case the result is null.
        var robot = BuildRobot();
        var result = await RunTaskAsync(robot);
        return (robot, result);
    }
}

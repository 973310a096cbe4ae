/*
 * Snapshot of streamed robot data: a timestamp, optional joint and Cartesian positions, and an
 * execution state whose IsRunning is true only for Running.
 */
using System.Globalization;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Models;

public enum ExecutionState { Unknown, Running, Stopped }

/// <summary>Streaming snapshot of joints, Cartesian position and execution state.</summary>
public sealed class RWSRobotState
{
    public DateTimeOffset Timestamp { get; init; }
    public JointPosition? Joints { get; init; }
    public CartesianPosition? Cartesian { get; init; }
    public ExecutionState ExecutionState { get; init; }

    public bool IsRunning => ExecutionState == ExecutionState.Running;

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"[{Timestamp:HH:mm:ss.fff}] ");
        // Unknown prints as STOPPED, since anything other than Running takes the second branch.
        sb.Append(ExecutionState == ExecutionState.Running ? "RUNNING" : "STOPPED");
        // Null positions are omitted; joints print to two decimals and Cartesian XYZ to one.
        if (Joints != null) sb.Append(CultureInfo.InvariantCulture, $"  J=[{Joints.J1:F2},{Joints.J2:F2},{Joints.J3:F2},{Joints.J4:F2},{Joints.J5:F2},{Joints.J6:F2}]°");
        if (Cartesian != null) sb.Append(CultureInfo.InvariantCulture, $"  XYZ=[{Cartesian.X:F1},{Cartesian.Y:F1},{Cartesian.Z:F1}]mm");
        return sb.ToString();
    }
}

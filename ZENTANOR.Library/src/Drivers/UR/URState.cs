/*
 * Holds one immutable telemetry sample, stamped with the local tick count when built, and derives
 * the fastest joint speed that the core compares with its onset and settle thresholds.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Drivers.UR;

namespace ZENTANOR.Library.Drivers.UR
{
    /// <summary>
    /// Decoded RTDE telemetry.
    /// </summary>
    public sealed class URState
    {
        public URState(double controllerTime, double[] jointsRad, double[] jointSpeedsRad, double[] tcpPose,
                       int robotMode, int safetyMode, int runtimeState, double speedScaling, double targetSpeedFraction)
        {
            ControllerTime = controllerTime;
            JointsRad = jointsRad;
            JointSpeedsRad = jointSpeedsRad;
            TcpPose = tcpPose;
            RobotMode = robotMode;
            SafetyMode = safetyMode;
            RuntimeState = runtimeState;
            SpeedScaling = speedScaling;
            TargetSpeedFraction = targetSpeedFraction;
            // ReceivedTick comes from the local clock, while ControllerTime is the value carried
            // in the sample.
            ReceivedTick = Environment.TickCount64;
        }

        public double ControllerTime { get; }
        public double[] JointsRad { get; }
        public double[] JointSpeedsRad { get; }
        public double[] TcpPose { get; }
        public int RobotMode { get; }
        public int SafetyMode { get; }
        public int RuntimeState { get; }
        public double SpeedScaling { get; }
        public double TargetSpeedFraction { get; }
        public long ReceivedTick { get; }

        public double MaxJointSpeed
        {
            get
            {
                // Largest absolute joint speed; for example speeds of 0.1, -0.3 and 0.02 give 0.3,
                // and an empty array gives 0.
                double max = 0;
                foreach (double v in JointSpeedsRad)
                {
                    double av = Math.Abs(v);
                    if (av > max) { max = av; }
                }
                return max;
            }
        }
    }
}

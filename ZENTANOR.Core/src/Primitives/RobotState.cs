using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Feedback snapshot of a robot's joints, frames, IDs and status.
    /// </summary>
    public class RobotState : IDriverFeedbackItem
    {
        /// <summary>
        /// Variables is not touched by the constructor and relies on its initializer for a non-null
        /// value.
        /// </summary>
        public Dictionary<string, List<Variable>> Variables { get; set; } = new Dictionary<string, List<Variable>>();
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public bool LogFeedback = true;
        /// <summary>
        /// Every reference-typed member gets an empty non-null value and every frame the identity,
        /// so a fresh state holds empty strings and arrays, not null. Status is not set and keeps
        /// its enum zero value.
        /// </summary>
        public RobotState()
        {
            AxisPosition = new JointTarget();
            RootFrame = System.Numerics.Matrix4x4.Identity;
            ToolFrame = System.Numerics.Matrix4x4.Identity;
            FlangeFrame = System.Numerics.Matrix4x4.Identity;
            ToolID = "";
            NormalizedToolpathFactor = -1;
            // Replaces the dictionary created by the field initializer. LogFeedback below is
            // likewise assigned twice with the same value.
            Data = new Dictionary<string, string>();
            // The empty outer array means no axis has transformations yet.
            RobotTransformations = Array.Empty<System.Numerics.Matrix4x4[]>();
            AxisAlarm = Array.Empty<bool>();
            ExternalAxisAlarm = Array.Empty<bool>();
            CommandID = "";
            TaskID = "";
            RobotID = "";
            ConnectionFeedback = "";
            LogFeedback = true;
        }

        /// <summary>
        /// The current joint configuration of the robot.
        /// </summary>
        public JointTarget AxisPosition { get; set; }

        /// <summary>
        ///  The alarm flags of the robot axes.
        /// </summary>
        public bool[] AxisAlarm { get; set; }

        /// <summary>
        ///  The alarm flags of the axes external to the robot kinematics.
        /// </summary>
        public bool[] ExternalAxisAlarm { get; set; }

        /// <summary>
        /// The root of the robot.
        /// </summary>
        public System.Numerics.Matrix4x4 RootFrame { get; set; }

        /// <summary>
        /// The center of the tool attached to the last link of the robot.
        /// </summary>
        public System.Numerics.Matrix4x4 ToolFrame { get; set; }

        /// <summary>
        /// The center of the flange of the robot. For 6-axis robots this is typically the base of the tool.
        /// </summary>
        /// <remarks>
        /// For robots with more the six axes like a robot sitting on a track this is usually the host link of the last axis of the robot even it is not part of the specs kinematics.
        /// </remarks>
        public System.Numerics.Matrix4x4 FlangeFrame { get; set; }

        /// <summary>
        /// Sets the arrays of transformations for each axis of the robot.
        /// </summary>
        public System.Numerics.Matrix4x4[][] RobotTransformations { get; set; }

        /// <summary>
        /// Sets the name of the tool.
        /// </summary>
        public string ToolID { get; set; }

        /// <summary>
        /// Sets the normalized toolpath factor during the execution of the toolpath.
        /// </summary>
        public float NormalizedToolpathFactor { get; set; }

        /// <summary>
        /// Sets the last recieved command ID.
        /// </summary>
        public string CommandID { get; set; }

        /// <summary>
        /// Sets the last recieved task ID.
        /// </summary>
        public string TaskID { get; set; }

        /// <summary>
        /// Sets the last recieved robot ID.
        /// </summary>
        public string RobotID { get; set; }

        /// <summary>
        /// Sets the last recieved robot status.
        /// </summary>
        public RobotStatus Status { get; set; }

        /// <summary>
        /// Sets the feedback from establishing a new connection.
        /// </summary>
        public string ConnectionFeedback { get; set; }

        public FeedbackType FeedbackType => FeedbackType.RobotState;
    }
}

using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

using System;
using System.Numerics;

namespace ZENTANOR.Library.Solvers.ABB
{
    /// <summary>
    /// The settings for the ABB 6DOF kinematic solver
    /// </summary>
    public class ABB_6DOF_Settings : IKinematicSolverSettings
    {
        /// <summary>
        /// The robot that this settings object is associated with
        /// </summary>
        public Robot Robot { get; set; }

        /// <summary>
        /// The status turn configuration of the robot
        /// </summary>
        public String StatusTurn { get; set; } = String.Empty;

        /// <summary>
        /// The collision checking variable of the robot
        /// </summary>
        public String CollisionChecking { get; set; } = String.Empty;

        /// <summary>
        /// The save path for the ABB program
        /// </summary>
        public String SavePath { get; set; } = String.Empty;

        /// <summary>
        /// Whether the motion times can change or should be held constant throughout the simulation
        /// </summary>
        public Boolean UseExplicitMotionTimes { get; set; }

        /// <summary>
        /// The blend rule for the ABB program
        /// </summary>
        public BlendRule BlendRule { get; set; } = BlendRule.Default;

        /// <summary>
        /// Whether to use spline interpolation or not
        /// </summary>
        public Boolean SplineInterpolation { get; set; }
    }
}

using System;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.LANDALIA
{
    /// <summary>
    /// Option bag for the LANDALIA six-axis solver. String options default to empty rather than null,
    /// and both flags start false.
    /// </summary>
    public class LANDALIA_6DOF_Settings : IKinematicSolverSettings
    {
        public Robot Robot { get; set; }
        public string StatusTurn { get; set; } = String.Empty;
        public string CollisionChecking { get; set; } = String.Empty;
        public bool UseExplicitMotionTimes { get; set; }
        /// <summary>
        /// Starts at BlendRule.Default when no blending rule is set.
        /// </summary>
        public BlendRule BlendRule { get; set; } = BlendRule.Default;
        public bool SplineInterpolation { get; set; } = false;
        public string SavePath { get; set; } = String.Empty;
        public bool IntegerJointSpeedPercent { get; set; } = false;
    }
}

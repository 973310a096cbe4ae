/*
 * Mutable settings for a FANUC six-axis solver: the robot, string options that default to empty,
 * two motion flags, a save path and a blend rule.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.FANUC
{
    public class FANUC_6DOF_Settings : IKinematicSolverSettings
    {
        public Robot? Robot { get; set; }
        public string StatusTurn { get; set; } = string.Empty;

        public string CollisionChecking { get; set; } = string.Empty;

        public bool SplineInterpolation { get; set; }
        public bool UseExplicitMotionTimes { get; set; }

        public string SavePath { get; set; } = string.Empty;

        public BlendRule BlendRule { get; set; } = BlendRule.Default;
    }
}

/*
 * Holds mutable configuration values for a six-axis robot solver behind IKinematicSolverSettings,
 * with flags off, text options empty and a preset joint acceleration.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.UR;

public class UR_6DOF_Settings : IKinematicSolverSettings
{
    /// <summary>
    /// JointAcceleration starts from this constant, so changing it changes every new instance's
    /// default.
    /// </summary>
    public const float DefaultJointAcceleration = 1.4f;

    public Robot Robot { get; set; }

    public bool UseExplicitMotionTimes { get; set; } = false;

    public bool SplineInterpolation { get; set; } = false;

    public string StatusTurn { get; set; } = string.Empty;

    public string CollisionChecking { get; set; } = string.Empty;

    public string SavePath { get; set; } = string.Empty;

    public BlendRule BlendRule { get; set; } = BlendRule.Default;

    public float JointAcceleration { get; set; } = DefaultJointAcceleration;
}

/*
 * Holds the options a kinematic solver reads: the target robot, string settings that start empty
 * rather than null, and blending and interpolation choices.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.NEURA;

public class NEURA_7DOF_Settings : IKinematicSolverSettings
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned.
    /// </summary>
    public Core.Classes.Robot Robot { get; set; }
    public string StatusTurn { get; set; } = string.Empty;
    public string CollisionChecking { get; set; } = string.Empty;
    public string SavePath { get; set; } = string.Empty;
    public bool UseExplicitMotionTimes { get; set; }
    public BlendRule BlendRule { get; set; } = BlendRule.Default;
    public bool SplineInterpolation { get; set; }
}

/*
 * Holds options for a kinematic solver behind IKinematicSolverSettings: the target robot, string
 * choices that start empty rather than null, two flags and a blend rule that defaults to
 * BlendRule.Default.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.NEURA;

public class NEURA_6DOF_Settings : IKinematicSolverSettings
{
    public Robot Robot { get; set; }
    // Settings
    public string StatusTurn { get; set; } = string.Empty;
    public bool UseExplicitMotionTimes { get; set; }
    public bool SplineInterpolation { get; set; }
    public string CollisionChecking { get; set; } = string.Empty;
    public string SavePath { get; set; } = string.Empty;
    public BlendRule BlendRule { get; set; } = BlendRule.Default;
}

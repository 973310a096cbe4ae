using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Solvers.LANDALIA;

/// <summary>
/// Seven-axis LANDALIA kinematic solver settings.
/// </summary>
public class LANDALIA_7DOF_Settings : IKinematicSolverSettings
{
    /// <summary>
    /// Robot definition.
    /// </summary>
    public Robot Robot { get; set; }

    /// <summary>
    /// Turn data (i.e. +x, -x, +y, -y)
    /// </summary>
    public string StatusTurn { get; set; } = string.Empty;

    /// <summary>
    /// Collision checking setting.
    /// </summary>
    public string CollisionChecking { get; set; } = string.Empty;

    /// <summary>
    /// Determines whether to include explicit motion times in program or not.
    /// </summary>
    public bool UseExplicitMotionTimes { get; set; } = false;

    /// <summary>
    /// Optional path to save program to.
    /// </summary>
    public string SavePath { get; set; } = string.Empty;

    /// <summary>
    /// Velocity blending rule to use when not using explicit motion times.
    /// </summary>
    public BlendRule BlendRule { get; set; } = BlendRule.Default;

    /// <summary>
    /// Only calculate solution where joint rotations of joints 5 and 6 are both small enough to allow 
    /// axis-spline interpolation.
    /// </summary>
    public bool SplineInterpolation { get; set; } = false;
}

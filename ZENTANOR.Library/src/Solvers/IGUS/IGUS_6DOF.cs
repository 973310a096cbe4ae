using ZENTANOR.Core.Primitives;

namespace ZENTANOR.Library.Solvers.IGUS;

/// <summary>
/// Six-axis kinematic solver for IGUS robots; external axes always run at full speed.
/// </summary>
public class IGUS_6DOF : LANDALIA.LANDALIA_6DOF
{
    /// <inheritdoc />
    protected override float ExternalAxisJointSpeedPercent(JointTarget target) => 100;
}

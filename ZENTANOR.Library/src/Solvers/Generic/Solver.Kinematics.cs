using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;

namespace ZENTANOR.Library.Solvers.Generic
{
    /// <summary>
    /// What every solver supplies for its robot family: its name, its collision check, and the kinematics of a single
    /// target, which the simulation above runs for every sample.
    /// </summary>
    public abstract partial class Solver
    {
        /// <inheritdoc />
        public abstract string Name { get; }

        /// <inheritdoc />
        public abstract ICollisionCheck CollisionCheck { get; }

        /// <inheritdoc />
        public abstract SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion = null);

        /// <inheritdoc />
        public abstract SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion, List<List<CoordinateSystem>> visualizationXForms = null);
    }
}

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Represents a Cartesian target position with optional speed and auxiliary axis data.
    /// </summary>
    public class CartesianTarget
    {
        /// <summary>The target coordinate system position.</summary>
        public CartesianPosition Position = null!;

        /// <summary>Optional configuration string for robot-specific arm geometry matching.</summary>
        public string Posture = string.Empty;

        /// <summary>Speed values.</summary>
        public float[] Speed = Array.Empty<float>();

        /// <summary>Acceleration values.</summary>
        public float[] Acceleration = Array.Empty<float>();

        /// <summary>Auxiliary (external) axis values associated with this target.</summary>
        public float[] ExternalAxisValues = Array.Empty<float>();

        /// <summary>
        /// When true, <see cref="Speed"/> is not authoritative.
        /// </summary>
        public bool SpeedUndefined;

        /// <summary>
        /// When true, <see cref="ExternalAxisValues"/> are not authoritative.
        /// </summary>
        public bool ExternalAxisValuesUndefined;

        /// <summary>Turn value for multi-turn redundancy resolution.</summary>
        public float Redundancy;

        /// <summary>
        /// Position stays null until it is assigned. The copy constructor dereferences it, so it
        /// must be set first.
        /// </summary>
        public CartesianTarget()
        {
        }

        /// <summary>
        /// Creates a target with an explicit scalar speed.
        /// A NaN or non-positive speed marks the target as <see cref="SpeedUndefined"/>.
        /// </summary>
        public CartesianTarget(CartesianPosition position, float speed, string posture = "")
        {
            Position = position;
            Posture = posture;
            Speed = new[] { speed };
            // Example: 0, -1 or NaN mark the speed undefined, but the value is still stored in
            // Speed.
            SpeedUndefined = float.IsNaN(speed) || speed <= 0;
        }

        /// <summary>
        /// Copies another target; the position is cloned, the arrays are shared.
        /// </summary>
        public CartesianTarget(CartesianTarget target)
        {
            // Copying Position keeps the two targets' poses independent. Changing a Speed element
            // still affects both targets.
            Position = new CartesianPosition(target.Position);
            Posture = target.Posture;
            Speed = target.Speed;
            Acceleration = target.Acceleration;
            ExternalAxisValues = target.ExternalAxisValues;
            SpeedUndefined = target.SpeedUndefined;
            ExternalAxisValuesUndefined = target.ExternalAxisValuesUndefined;
            Redundancy = target.Redundancy;
        }
    }
}

using System;
using System.Linq;

namespace ZENTANOR.Core.Primitives
{
    /// <summary>
    /// Joint values with optional speed and acceleration. Copies share their arrays with the
    /// source.
    /// </summary>
    public class JointTarget
    {
        /// <summary>
        /// Sets the axis values.
        /// </summary>
        public float[] AxisValues = Array.Empty<float>();

        /// <summary>
        /// Sets the speed values.
        /// </summary>
        private float[] speed = Array.Empty<float>();

        /// <summary>
        /// Set or get the speed of the Joint Target.
        /// Values always need to be positive.
        /// Setting the speed to a value smaller than 0 or NAN will
        /// set the Float to "undefined".
        /// </summary>
        public float[] Speed
        {
            get { return speed; }
            set 
            { 
                speed = value;
                // Only the first element decides. A null or empty array, or a first value of 0,
                // negative or NaN, marks the speed undefined; the array is stored either way.
                SpeedUndefined = speed == null || speed.Length == 0 || speed[0] <= 0 || float.IsNaN(speed[0]);
            }
        }

        /// <summary>
        /// Sets the speed undefined value for the Float.
        /// </summary>
        public bool SpeedUndefined = true;

        /// <summary>
        /// Sets the acceleration. Only valid for the robot axes, not external axes.
        /// </summary>
        public float[] Acceleration = Array.Empty<float>();

        /// <summary>
        /// Sets the external axes.
        /// </summary>
        public float[] ExternalAxisValues = System.Array.Empty<float>();

        /// <summary>
        /// Sets the the external axis value Undefined.
        /// </summary>
        public bool ExternalAxisValuesUndefined = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="JointTarget"/> class.
        /// </summary>
        public JointTarget() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="JointTarget"/> class.
        /// </summary>
        /// <param name="axisValues">Sets the axis values.</param>
        /// <param name="speed">Sets the maximum absolute Array speed of the joints in <c>deg/s</c> or <c>mm/s</c>.</param>
        public JointTarget(float[] axisValues, float speed)
        {
            AxisValues = axisValues;
            Speed = new float[1] { speed };
            // Sets the flag by the same rule the Speed setter applied.
            if (float.IsNaN(speed) || speed <= 0)
            {
                SpeedUndefined = true;
            }
            else
            {
                SpeedUndefined = false;
            }
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JointTarget"/> class.
        /// </summary>
        /// <param name="jointTarget">The other joint target to copy all values from to the new joint target.</param>
        public JointTarget(JointTarget jointTarget)
        {
            // Arrays are shared by reference, so writing an element through one target changes the
            // other. The source flag is assigned last and overrides the one the Speed setter
            // computed.
            AxisValues = jointTarget.AxisValues;
            Speed = jointTarget.Speed;
            Acceleration = jointTarget.Acceleration;
            ExternalAxisValues = jointTarget.ExternalAxisValues;
            SpeedUndefined = jointTarget.SpeedUndefined;
            ExternalAxisValuesUndefined = jointTarget.ExternalAxisValuesUndefined;
        }

        /// <summary>
        /// Calculated the total joint difference between this and a given joint target.
        /// </summary>
        /// <param name="target">The target to check the joint difference against.</param>
        /// <returns>The axis distance (sum of all same axes distances)</returns>
        public float GetJointTargetDifference(JointTarget target)
        {
            // If the axis count mismatch, return NaN
            if (AxisValues.Length != target.AxisValues.Length)
            {
                // NaN compares false against any threshold, so a target with a different axis
                // count never passes a less-than check.
                return float.NaN;
            }
            float axisDistance = 0;
            for (int i = 0; i < AxisValues.Length; i++)
            {
                // Sum of absolute differences over robot axes only; external axes are ignored.
                // Example: (10, 20) against (13, 15) gives 3 + 5 = 8.
                axisDistance += Math.Abs(AxisValues[i] - target.AxisValues[i]); 
            }

            return axisDistance;
        }
    }
}

using System;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    /// <summary>
    /// One order of a servo move: the joint target, its velocity percentage, whether it ends the
    /// move, and whether it starts from rest.
    /// </summary>
    public readonly struct ServoStep
    {
        /// <summary>
        /// The target array is stored as given, not copied, so the planner always hands in a fresh
        /// clone.
        /// </summary>
        public ServoStep(float[] target, int velocity, bool landing, bool fromRest = false)
        {
            Target = target;
            Velocity = velocity;
            Landing = landing;
            FromRest = fromRest;
        }

        public float[] Target { get; }
        public int Velocity { get; }
        public bool Landing { get; }
        /// <summary>Nothing was in flight when the order was planned: the robot starts from rest.</summary>
        public bool FromRest { get; }
    }

    /// <summary>
    /// Splits the way to a joint goal into orders of one schedule step each. Every joint is scaled
    /// by one factor, so the motion stays on the straight line in joint space.
    /// </summary>
    public sealed class ServoPlanner
    {
        /// <summary>The lowest velocity percentage an order carries.</summary>
        private const int MinimumVelocity = 1;
        /// <summary>The highest velocity percentage an order carries.</summary>
        private const int MaximumVelocity = 100;
        /// <summary>Tolerance of the fraction comparisons.</summary>
        private const float BrakeSlack = 1e-5f;

        /// <summary>
        /// Null when no stepped order is in flight. Brake passes scale this vector, so the
        /// direction of the committed motion is kept.
        /// </summary>
        private float[] lastStep; // the displacement the last order ordered
        public float[] Commanded { get; private set; } // where the committed orders will leave every joint
        public bool AtRest { get; set; } = true; // the robot is not moving since the last targets stream ended
        /// <summary>
        /// Fraction of the schedule step the last order spans; 0 when no stepped order is in flight.
        /// </summary>
        public float Fraction { get; private set; }
        /// <summary>The velocity percentage of the current goal.</summary>
        public int Percent { get; private set; } = 10;
        public float[] Goal { get; private set; }
        public bool Braking { get; private set; }
        public bool GoalMoving { get; set; }

        public ServoPlanner(float[] maxSpeeds, float rampTime, float stepTime, float tolerance)
        {
            // Cloned so later changes to the caller's array leave the speeds unchanged. Its length
            // sets the joint count of every vector here.
            MaxSpeeds = (float[])maxSpeeds.Clone();
            Commanded = new float[maxSpeeds.Length];
            Configure(rampTime, stepTime, tolerance);
        }

        public float[] MaxSpeeds { get; }

        public float RampTime { get; private set; }
        public float StepTime { get; private set; }
        public float Tolerance { get; private set; }
        /// <summary>
        /// The ramp shrinks with the velocity percentage: a 0.5 s ramp at 10 % gives 0.05 s. The
        /// floor keeps the divisions in NextStep finite.
        /// </summary>
        public float EffectiveRampTime => Math.Max(0.0001f, RampTime * Percent / 100f);

        /// <summary>
        /// A change applies to the next schedule step.
        /// </summary>
        public void Configure(float rampTime, float stepTime, float tolerance)
        {
            // Math.Max passes NaN through, so NaN is replaced by a default before the lower bound
            // is applied.
            RampTime = float.IsNaN(rampTime) ? 0.5f : Math.Max(0.01f, rampTime);
            StepTime = float.IsNaN(stepTime) ? 0.2f : Math.Max(0.01f, stepTime);
            Tolerance = float.IsNaN(tolerance) ? 0.5f : Math.Max(0, tolerance);
        }

        /// <summary>
        /// The current actual position: the plan resumes here instead of jumping to the last
        /// Commanded. Only valid at rest: while orders are in flight the actual position trails the
        /// commanded one.
        /// </summary>
        public void Seed(float[] commanded)
        {
            // Fit pads or truncates to the joint count. Clearing Fraction and lastStep drops any
            // brake state belonging to the old position.
            Commanded = Fit(commanded);
            Fraction = 0;
            lastStep = null;
            Braking = false;
            AtRest = true;
        }

        /// <summary>
        /// Takes effect on the next schedule step.
        /// </summary>
        public void SetGoal(float[] goal, int percent)
        {
            Goal = Fit(goal);
            Percent = Math.Clamp(percent, MinimumVelocity, MaximumVelocity);
        }

        public float Remaining
        {
            get
            {
                if (Goal == null) return 0;
                float max = 0;
                // The largest single-joint distance, not the Euclidean distance, is compared
                // against Tolerance.
                for (int i = 0; i < Goal.Length; i++) max = Math.Max(max, Math.Abs(Goal[i] - Commanded[i]));
                return max;
            }
        }

        public bool AtGoal => Goal != null && Remaining <= Tolerance;
        /// <summary>
        /// A goal reached while a stepped order is still in flight is not settled yet.
        /// </summary>
        public bool Settled => Goal == null || (AtGoal && Fraction == 0);

        /// <summary>
        /// The largest fraction the last order can still be scaled down to and stop the robot in
        /// the time left to the goal.
        /// </summary>
        private float StoppableFraction(float timeToGoal, float rampStep, float ramp) =>
            Math.Min(1f, -rampStep + MathF.Sqrt(rampStep * rampStep + 2 * timeToGoal / ramp));

        /// <summary>
        /// The next order of this schedule step, or null at the goal. Three shapes, in order:
        /// a brake pass over the step already committed, a landing that ends the move, and an even
        /// step of StepTime that the move continues past.
        /// </summary>
        public ServoStep? NextStep()
        {
            float[] goal = Goal;
            if (goal == null) return null;
            int count = Commanded.Length;
            float[] remaining = new float[count];
            float max = 0, maxTime = 0, dot = 0;
            for (int i = 0; i < count; i++)
            {
                remaining[i] = goal[i] - Commanded[i];
                max = Math.Max(max, Math.Abs(remaining[i]));
                float speed = i < MaxSpeeds.Length ? MaxSpeeds[i] : 0;
                // The time the slowest-bound joint needs at the goal's percentage. 30° left at 100
                // °/s and 10 % takes 3 s. Joints with a zero or NaN speed never bound the time.
                if (speed > 0 && !float.IsNaN(speed)) maxTime = Math.Max(maxTime, Math.Abs(remaining[i]) / ((Percent / 100f) * speed));
                if (lastStep != null) dot += remaining[i] * lastStep[i];
            }
            float ramp = EffectiveRampTime;
            float rampStep = StepTime / ramp;
            // The smallest fraction whose velocity rounds to at least 1 %: at 10 % it is 0.1.
            float minimumFraction = 1f / Percent;
            Braking = false;
            if (Fraction > 0 && lastStep != null)
            {
                // A brake pass restates the committed step over a smaller fraction. One starts whenever
                // the goal turned around mid-step (the dot product against the old direction is
                // negative) or the momentum is no longer stoppable, and passes repeat until the pass
                // would fall below the slowest velocity.
                bool turnedAround = dot < 0;
                bool immovable = StoppableFraction(maxTime, rampStep, ramp) < Fraction - rampStep - BrakeSlack;
                if (turnedAround || immovable)
                {
                    float brakeFraction = Fraction - rampStep;
                    if (brakeFraction >= minimumFraction)
                    {
                        // One ratio for all joints, so the braked step stays on the same line in
                        // joint space.
                        float ratio = brakeFraction / Fraction;
                        var commanded = new float[count];
                        var step = new float[count];
                        for (int i = 0; i < count; i++) { step[i] = lastStep[i] * ratio; commanded[i] = Commanded[i] + step[i]; }
                        Fraction = brakeFraction;
                        lastStep = step;
                        Commanded = commanded;
                        Braking = true;
                        AtRest = false;
                        // The velocity scales with the fraction: fraction 0.5 at 10 % gives 5 %,
                        // clamped to 1..100.
                        return new ServoStep((float[])commanded.Clone(), Math.Clamp((int)MathF.Round(brakeFraction * Percent), MinimumVelocity, MaximumVelocity), false);
                    }
                    // the momentum already crawls: the step starts over
                    Fraction = 0;
                    lastStep = null;
                }
            }
            // Null only when the goal is within tolerance and nothing is in flight, so a running
            // step is always finished first.
            if (max <= Tolerance && Fraction == 0) return null;
            bool fresh = AtRest && Fraction == 0; // nothing in flight: the order starts from rest
            float fraction;
            bool landing;
            float velocity;
            if (maxTime <= 0)
            {
                // No joint with a known speed has a way left: land at once.
                fraction = Math.Max(Fraction, minimumFraction);
                velocity = fraction;
                landing = true;
            }
            else
            {
                // From rest any fraction up to a whole step is allowed. Otherwise the fraction may
                // grow by at most rampStep per order.
                float cap = fresh ? 1f : Math.Min(1f, Fraction + rampStep);
                float approach;
                if (GoalMoving)
                {
                    // A moving goal is chased at the speed that reaches it in one step, and it
                    // lands only when that needs no more than one ramp step.
                    approach = maxTime / StepTime;
                    landing = approach <= Math.Min(cap, rampStep) && approach >= Fraction - rampStep - BrakeSlack;
                }
                else
                {
                    // A fixed goal is approached on a deceleration curve: the square root of
                    // 2·time/ramp is the fraction that still stops at the goal.
                    approach = Math.Min(cap, MathF.Sqrt(2f * maxTime / ramp));
                    landing = maxTime <= approach * StepTime && approach >= Fraction - rampStep - BrakeSlack;
                }
                // Never below minimumFraction, so the velocity sent is never rounded to 0 %.
                float stoppable = Math.Clamp(Math.Min(cap, StoppableFraction(maxTime, rampStep, ramp)), minimumFraction, 1f);
                fraction = stoppable;
                if (!landing && maxTime <= stoppable * StepTime)
                {
                    landing = true;
                    // A moving goal lands no faster than the pace that reaches it in exactly one
                    // step.
                    velocity = GoalMoving ? Math.Min(stoppable, maxTime / StepTime) : stoppable;
                }
                else velocity = approach;
            }
            var target = new float[count];
            if (landing)
            {
                // A landing copies the goal exactly, so Commanded ends on the goal without
                // accumulated rounding.
                Array.Copy(goal, target, count);
                int velocityPercent = Math.Clamp((int)MathF.Round(velocity * Percent), MinimumVelocity, MaximumVelocity);
                Fraction = 0;
                lastStep = null;
                Commanded = target;
                AtRest = false;
                return new ServoStep((float[])target.Clone(), velocityPercent, true, fresh);
            }
            // One scale for every joint keeps the path straight. With maxTime 3 s, fraction 0.5
            // and StepTime 0.2 s the scale is 1/30, so 30° left becomes a 1° step.
            float scale = fraction * StepTime / maxTime;
            var up = new float[count];
            for (int i = 0; i < count; i++) { up[i] = remaining[i] * scale; target[i] = Commanded[i] + up[i]; }
            int stepPercent = Math.Clamp((int)MathF.Round(fraction * Percent), MinimumVelocity, MaximumVelocity);
            Fraction = fraction;
            lastStep = up;
            Commanded = target;
            AtRest = false;
            return new ServoStep((float[])target.Clone(), stepPercent, false, fresh);
        }

        private float[] Fit(float[] values)
        {
            // Extra values are dropped and missing joints stay 0.
            var fitted = new float[Commanded.Length];
            Array.Copy(values, fitted, Math.Min(values.Length, fitted.Length));
            return fitted;
        }
    }
}

using System;

namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA
{
    /// <summary>
    /// The state of a targets stream, and the whole of its pacing.
    /// Whether the goal is still moving is the time since the last goal change: a change within
    /// two schedule steps of the previous one keeps it moving, and over two steps of no change
    /// means it stopped.
    /// </summary>
    public sealed class ServoSession
    {
        /// <summary>How many schedule steps after the last goal change the goal still counts as moving.</summary>
        public const float GoalMovingWindow = 2f;

        /// <summary>
        /// Guards the planner: Feed, SetGoal and the reads may come from different threads.
        /// </summary>
        private readonly object sync = new();
        private bool starved;
        /// <summary>
        /// Prevents a starvation being counted for the not-busy gap before the controller first
        /// picks up an order.
        /// </summary>
        private bool busySeen; // this session already ran a busy order: whatever busy reads now is its tail
        private bool firstOrderPending = true; // the next stepped order is the first of the session
        private double lastBusySeconds = double.NegativeInfinity;
        private bool goalChanged;
        private double lastGoalChangeSeconds = double.NegativeInfinity;

        public string TaskName { get; private set; } = "";

        public ServoSession(ServoPlanner planner, int lookahead)
        {
            Planner = planner;
            Lookahead = Math.Max(1, lookahead);
        }

        public ServoPlanner Planner { get; }
        public int Lookahead { get; set; }
        public int StepsEmitted { get; private set; }
        public int Starvations { get; private set; }
        public int LastVelocity { get; private set; }

        public void SetGoal(float[] goal, int percent, string taskName)
        {
            lock (sync)
            {
                var old = Planner.Goal;
                Planner.SetGoal(goal, percent);
                // Only a real change restarts the moving-goal window. Resending the same goal lets
                // the goal count as stopped.
                if (old == null || !old.AsSpan().SequenceEqual(Planner.Goal)) goalChanged = true;
                TaskName = taskName;
            }
        }

        public void Configure(float rampTime, float stepTime, float tolerance, int lookahead)
        {
            lock (sync)
            {
                Planner.Configure(rampTime, stepTime, tolerance);
                Lookahead = Math.Max(1, lookahead);
            }
        }

        /// <summary>
        /// A clone, so callers cannot alter the planner's state.
        /// </summary>
        public float[] Commanded { get { lock (sync) return (float[])Planner.Commanded.Clone(); } }
        public float Remaining { get { lock (sync) return Planner.Remaining; } }
        public bool Settled { get { lock (sync) return Planner.Settled; } }

        /// <summary>Whether every commanded order has finished and the goal is reached.</summary>
        public bool AtTarget(int inFlight)
        {
            // The planner settling is not enough: queued orders must also have drained.
            lock (sync) return Planner.Settled && inFlight == 0;
        }

        /// <summary>
        /// Tops the queue up to the lookahead. A starvation is counted when orders are in flight
        /// but the controller has not been busy for longer than a step since it last was.
        /// </summary>
        public int Feed(int inFlight, bool controllerBusy, double nowSeconds, Action<ServoStep, bool> enqueue)
        {
            lock (sync)
            {
                if (controllerBusy)
                {
                    lastBusySeconds = nowSeconds;
                    starved = false;
                    busySeen = true;
                }
                else if (inFlight == 0)
                {
                    busySeen = false; // the tail ended: not-busy readings count again
                }
                else if (busySeen && !starved && nowSeconds - lastBusySeconds > Planner.StepTime)
                {
                    Starvations++;
                    starved = true;
                }
                if (goalChanged)
                {
                    // Moving only if this change comes within two steps of the previous one: with
                    // StepTime 0.2 s, changes up to 0.4 s apart. The first change of a session
                    // never counts as moving.
                    Planner.GoalMoving = nowSeconds - lastGoalChangeSeconds <= GoalMovingWindow * Planner.StepTime;
                    lastGoalChangeSeconds = nowSeconds;
                    goalChanged = false;
                }
                else if (nowSeconds - lastGoalChangeSeconds > GoalMovingWindow * Planner.StepTime)
                {
                    Planner.GoalMoving = false;
                }
                // With nothing in flight and the controller idle, the next order plans from rest,
                // which allows a full first fraction.
                if (inFlight == 0 && !controllerBusy) Planner.AtRest = true;
                int emitted = 0;
                // Tops up only to Lookahead, so at most Lookahead orders are queued ahead of the
                // controller.
                while (inFlight + emitted < Lookahead)
                {
                    var step = Planner.NextStep();
                    if (step == null) break;
                    // True only for the very first order enqueued in this session.
                    enqueue(step.Value, firstOrderPending);
                    firstOrderPending = false;
                    emitted++;
                    StepsEmitted++;
                    LastVelocity = step.Value.Velocity;
                }
                return emitted;
            }
        }
    }
}

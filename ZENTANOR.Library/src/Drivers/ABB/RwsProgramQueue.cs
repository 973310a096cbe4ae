using System.Collections.Generic;
using ZENTANOR.Library.Drivers.ABB.RWS.Models;

namespace ZENTANOR.Library.Drivers.ABB
{
    /// <summary>The controller side of Queue mode: programs sent before the robot stopped run one after the
    /// other, each waiting until the program before it has stopped — and, when that program was ZENTANOR's, until
    /// the robot stands where it was to end (StreamingModes.StartMismatch). The queue advances only once the
    /// poll has read the stopped state twice in a row (StoppedPolls) and the running program has either been
    /// seen running or a grace period has passed since its start request (StartGraceMs).</summary>
    public sealed class RwsProgramQueue
    {
        /// <summary>
        /// A program whose run was never seen by a poll still counts as finished once Stopped is
        /// read this long after its start request. Example: if Started(10000) was called, a Stopped
        /// read at 12999 keeps it running, and one at 13000 releases it.
        /// </summary>
        public const long StartGraceMs = 3000;
        /// <summary>
        /// Two Stopped reads in a row are needed before the next program starts, so a single
        /// Stopped poll does not advance the queue.
        /// </summary>
        public const int StoppedPolls = 2;

        /// <summary>
        /// Follows is filled in by Enqueue and compared by Observe against the live joints.
        /// </summary>
        public sealed class Program
        {
            public string Code = "";
            public string ModuleName = "";
            public string Name = "";
            /// <summary>Joints the program ends at, deg.</summary>
            public float[] End;
            /// <summary>Joints it must start at, where the previous one ended, deg (null: no constraint).</summary>
            public float[] Follows;
        }

        private readonly object gate = new object();
        private readonly List<Program> pending = new List<Program>();
        private Program running;
        private bool runningSeen;
        /// <summary>
        /// long.MaxValue keeps now - runningSince negative until Started arms it, so the grace
        /// cannot run out before the start request has gone out.
        /// </summary>
        private long runningSince = long.MaxValue;
        /// <summary>
        /// The end joints of the last program that finished here. Null means no known end, so the
        /// next enqueued program gets no start constraint.
        /// </summary>
        private float[] lastEnded;
        private int stoppedPolls;

        /// <summary>Programs not yet started.</summary>
        public int Pending
        {
            get { lock (gate) return pending.Count; }
        }

        /// <summary>Nothing queued and nothing running.</summary>
        public bool Idle
        {
            get { lock (gate) return pending.Count == 0 && running == null; }
        }

        /// <summary>The queued programs plus one for the running program or a busy controller.</summary>
        public int Depth(bool controllerBusy)
        {
            // Example: 3 programs pending while the controller is busy gives a depth of 4.
            lock (gate) return pending.Count + ((running != null || controllerBusy) ? 1 : 0);
        }

        public void Enqueue(Program program)
        {
            lock (gate)
            {
                // the program starts where the one before it ends: the last queued one, else the running
                // one, else the last finished one
                program.Follows = pending.Count > 0 ? pending[pending.Count - 1].End
                    : running != null ? running.End
                    : lastEnded;
                pending.Add(program);
            }
        }

        /// <summary>The queue runs nothing, so the executor's own program takes the machine: it is registered
        /// as the running one so the queue's start check aims at it instead of the last finished program.</summary>
        public void Begin(Program program)
        {
            lock (gate)
            {
                running = program;
                runningSeen = false;
                runningSince = long.MaxValue;   // armed by Started
                lastEnded = null;
            }
        }

        /// <summary>The load/reset/start request went out — start the grace the pre-existing poll must
        /// fit in (see <see cref="StartGraceMs"/>).</summary>
        public void Started(long now)
        {
            lock (gate)
            {
                if (running != null) runningSince = now;
            }
        }

        /// <returns>The next queued program the controller may start right now, or null. The running program
        /// must have been seen running and then stopped, or be stopped once <see cref="StartGraceMs"/> has
        /// passed since its start request; the stopped state must have been read <see cref="StoppedPolls"/>
        /// times in a row. <paramref name="joints"/> is the controller's state (null while unreadable —
        /// retried next poll). <paramref name="stopped"/> is set when the queued programs were dropped because
        /// the robot does not stand where the next one is to start.</returns>
        public Program Observe(ExecutionState state, float[] joints, long now, out string stopped)
        {
            stopped = null;
            lock (gate)
            {
                // consecutive polls that read the stopped state
                stoppedPolls = state == ExecutionState.Stopped ? stoppedPolls + 1 : 0;
                if (running != null)
                {
                    if (state == ExecutionState.Running) runningSeen = true;
                    else if (state == ExecutionState.Stopped
                        && (runningSeen || now - runningSince >= StartGraceMs))
                    {
                        lastEnded = running.End;   // the follower's check aims at where this one ended
                        running = null;
                    }
                    // Nothing starts while the running program is not yet confirmed as finished.
                    if (running != null) return null;   // still running, or not yet seen running within the grace
                }
                else if (state == ExecutionState.Running) lastEnded = null;   // a foreign program runs: the last end no longer holds
                // A running program that was just released still waits here until StoppedPolls
                // consecutive Stopped reads have been seen.
                if (pending.Count == 0 || stoppedPolls < StoppedPolls) return null;
                var next = pending[0];
                if (next.Follows != null)
                {
                    // the controller stopped somewhere unrelated — a FlexPendant stop, an error, an abort:
                    // the queued modules cannot continue where the robot is
                    if (joints == null) return null;   // unreadable this poll — retried next one
                    // The 6 compares the first six joints.
                    string mismatch = StreamingModes.StartMismatch(next.Follows, joints, 6);
                    if (mismatch != null)
                    {
                        // A mismatch drops the whole queue, not only the head, because every
                        // follower chains its Follows from the one before it.
                        int dropped = pending.Count;
                        pending.Clear();
                        lastEnded = null;
                        stopped = StreamingModes.QueueStopped("ABB_RWS", next.Name, mismatch, dropped);
                        return null;
                    }
                }
                // The program stays in pending until TakeNext removes it, so Observe may return
                // the same program on several polls.
                return next;
            }
        }

        /// <summary>Claim the next program for the driver to start — removal and registration under the same
        /// lock a concurrent task's <see cref="Begin"/> would take. Returns the program the caller may load,
        /// null when something else went first (abort, reset, or an earlier driver step still between
        /// observing and starting); the caller abandons its round then.</summary>
        public Program TakeNext(Program expected)
        {
            lock (gate)
            {
                // ReferenceEquals makes sure the program being claimed is the exact instance this
                // caller observed. A Clear/Forget or another claim in between makes the call
                // return null.
                if (running != null || pending.Count == 0 || !ReferenceEquals(pending[0], expected)) return null;
                pending.RemoveAt(0);
                running = expected;
                runningSeen = false;
                // Reset here so a stale runningSince from an earlier program cannot shorten this
                // program's grace.
                runningSince = long.MaxValue;   // armed by Started
                lastEnded = null;
                return expected;
            }
        }

        /// <summary>Drops the programs not yet started; returns how many were dropped.</summary>
        public int Clear()
        {
            lock (gate)
            {
                int dropped = pending.Count;
                // The running program and lastEnded are kept, so a later enqueue still chains to
                // the running program's end.
                pending.Clear();
                return dropped;
            }
        }

        /// <summary>Drop everything, the running program included — the driver aborted it.</summary>
        public int Forget()
        {
            lock (gate)
            {
                int dropped = pending.Count;
                pending.Clear();
                running = null;
                runningSeen = false;
                runningSince = long.MaxValue;
                lastEnded = null;
                return dropped;
            }
        }
    }
}

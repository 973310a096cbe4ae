namespace ZENTANOR.Library.Drivers.LANDALIA
{
    using System.Collections.Generic;

    /// <summary>
    /// The Streaming Mode Queue's bookkeeping, shared by the executor's streaming loop.
    /// Plain data and decisions, not socket I/O: the loop owns the wire, and answers
    /// Forget() on a lost link — the controller drops its own queue then.
    /// </summary>
    public sealed class SunriseProgramQueue
    {
        /// <summary>
        /// One queued program: the documents to send, its end (what the next program has to
        /// start from), and the name the messages speak of.
        /// </summary>
        public sealed class Program
        {
            /// <summary>
            /// Defaults keep Xml and Name non-null; EndInFlight reads Name.Length and would fail on
            /// null.
            /// </summary>
            public string Xml = "";
            /// <summary>
            /// Null means the program has no planned start, and Next sends it without comparing it
            /// with the robot's joints.
            /// </summary>
            public float[] Start;
            public float[] End;
            public string Name = "";
            /// <summary>
            /// Reset to false whenever Next releases the program, so an acceptance is never carried
            /// over from an earlier send.
            /// </summary>
            public bool Accepted;
        }

        /// <summary>
        /// Every member takes this one lock, so the streaming loop and the thread submitting tasks
        /// see a consistent pending/inFlight pair.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<Program> pending = new List<Program>();
        private Program inFlight;

        public int Pending
        {
            get
            {
                lock (gate)
                    return pending.Count;
            }
        }

        public Program InFlight
        {
            get
            {
                lock (gate)
                    return inFlight;
            }
        }

        /// <summary>
        /// True when nothing waits: the loop can be paused without losing anything.
        /// </summary>
        public bool Idle
        {
            get
            {
                lock (gate)
                    return pending.Count == 0 && inFlight == null;
            }
        }

        /// <summary>
        /// The name of the task whose program waits first, or null.
        /// </summary>
        public string Head
        {
            get
            {
                lock (gate)
                    return pending.Count > 0 ? pending[0].Name : null;
            }
        }

        /// <summary>
        /// The queue's depth, the in-flight program included, as the next task may count it:
        /// a program in flight or a busy controller counts as one.
        /// </summary>
        public int Depth(bool controllerBusy)
        {
            lock (gate)
                return pending.Count + ((inFlight != null || controllerBusy) ? 1 : 0);
        }

        /// <summary>
        /// The end of the last queued (or in-flight) program, or null for an empty queue: the
        /// only place a later program may start from.
        /// </summary>
        public float[] Tail
        {
            get
            {
                lock (gate)
                    return (pending.Count > 0 ? pending[pending.Count - 1] : inFlight)?.End;
            }
        }

        public void Submit(Program program)
        {
            lock (gate)
                pending.Add(program);
        }

        /// <summary>
        /// Releases the next program to send — only while nothing is in flight, the controller
        /// is not running a program, and the robot stands where the program was planned to
        /// start. A head that does not start where the robot stands empties the queue rather
        /// than be sent anyway: the controller would re-plan it from the robot's first reported
        /// position, silently off-path. <paramref name="joints"/> may be null while the robot
        /// is off the line (never connected): it cannot be checked then, and will be once a
        /// state has arrived.
        /// </summary>
        public Program Next(string controllerMode, float[] joints, out string stopped)
        {
            stopped = null;
            lock (gate)
            {
                // At most one program is ever in flight; the next waits for FINISHED.
                if (inFlight != null || pending.Count == 0)
                    return null;
                // A controller already running a program, ours or another, holds the send.
                if (controllerMode == SunriseLinkProtocol.ModeProgram)
                    return null;
                Program head = pending[0];
                if (head.Start != null)
                {
                    // no reported position yet: hold the send until one arrives
                    if (joints == null)
                        return null;
                    // Seven joints are compared, one per axis of this robot.
                    string mismatch = StreamingModes.StartMismatch(head.Start, joints, 7);
                    if (mismatch != null)
                    {
                        // Counted before clearing; the head itself is among the dropped.
                        int dropped = pending.Count;
                        pending.Clear();
                        // the robot stops where it stands; nothing here is sent
                        stopped = StreamingModes.QueueStopped("LANDALIA_SUNRISE", head.Name, mismatch, dropped);
                        return null;
                    }
                }

                // Removed only once every check has passed, so a held send leaves the queue
                // untouched.
                pending.RemoveAt(0);
                head.Accepted = false;
                inFlight = head;
                return head;
            }
        }

        /// <summary>
        /// Applies the controller's acknowledgements, finish and failure to the program in
        /// flight. Returns the reason the queue stopped or null: a controller program is never
        /// resent (it may have run part of it), so everything queued after it is dropped — it
        /// was planned from where it would have left the robot. A refusal only counts before
        /// the program has been accepted; finish, cancel and failure only after.
        /// </summary>
        public string ProgramEvent(string programEvent, string detail)
        {
            lock (gate)
            {
                if (inFlight == null)
                    return null;
                switch (programEvent)
                {
                    case SunriseLinkProtocol.ProgramAccepted:
                        inFlight.Accepted = true;
                        return null;
                    // A late REFUSED after ACCEPTED falls to the default branch and is ignored.
                    case SunriseLinkProtocol.ProgramRefused when !inFlight.Accepted:
                        return EndInFlight("was refused", detail);
                    case SunriseLinkProtocol.ProgramFinished when inFlight.Accepted:
                        // A plain finish drops nothing, unlike the other endings.
                        inFlight = null;
                        return null; // the next in line is released by Next
                    case SunriseLinkProtocol.ProgramCancelled when inFlight.Accepted:
                        return EndInFlight("was cancelled", detail);
                    case SunriseLinkProtocol.ProgramFailed when inFlight.Accepted:
                        return EndInFlight("failed", detail);
                    default:
                        // unknown events and answers out of order are ignored
                        return null;
                }
            }
        }

        private string EndInFlight(string what, string detail)
        {
            // Must run under the lock: both callers hold it already.
            string name = inFlight.Name;
            inFlight = null;
            int dropped = pending.Count;
            pending.Clear();
            // detail must not be null here, since its Length is read; e.g. "Queue stopped: 'A'
            // failed (x); 2 tasks dropped (LANDALIA_SUNRISE)."
            return "Queue stopped: " + (name.Length > 0 ? "'" + name + "'" : "the program") + " " + what
                + (detail.Length > 0 ? " (" + detail + ")" : "") + "; "
                + dropped.ToString() + (dropped == 1 ? " task" : " tasks") + " dropped (LANDALIA_SUNRISE).";
        }

        /// <summary>
        /// Drops the programs not yet sent — the Reset variable. The one in flight is on the
        /// controller and runs to its own end. Returns the count dropped.
        /// </summary>
        public int Clear()
        {
            lock (gate)
            {
                int dropped = pending.Count;
                // inFlight is left set, so Idle stays false until its FINISHED or another ending
                // arrives.
                pending.Clear();
                return dropped;
            }
        }

        /// <summary>
        /// Drops everything — a lost link or a halt, where the controller dropped its own
        /// queue too. The in-flight program counts among what was dropped: nothing will become
        /// of it.
        /// </summary>
        public int Forget()
        {
            lock (gate)
            {
                // The program in flight counts as one dropped, unlike in Clear.
                int dropped = pending.Count + (inFlight != null ? 1 : 0);
                pending.Clear();
                inFlight = null;
                return dropped;
            }
        }
    }
}

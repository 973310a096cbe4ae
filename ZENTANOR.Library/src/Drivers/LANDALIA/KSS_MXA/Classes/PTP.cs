/*
 * Puts the IMXACommand surface in front of an MxA.KRC_MOVEDIRECTABSOLUTE command, just as AXIS and
 * LIN do. Status getters read the wrapped cmd on each access. The three input properties write
 * through to it, and OnCycle forwards the cycle call. TaskSequence lives only on the wrapper and
 * is not passed to cmd.
 */
namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes
{
    public class PTP: IMXACommand
    {
        public bool BUSY
        { get {
                return cmd.BUSY;
            }
        }

        /// <summary>
        /// Always a real value taken from cmd.ACTIVE. Only the output wrappers answer null here.
        /// </summary>
        public bool? ACTIVE
        {
            get
            {
                bool componentvalue = cmd.ACTIVE;
                return componentvalue;
            }
        }

        public bool DONE
        {
            get
            {
                bool componentvalue = cmd.DONE;
                return componentvalue;
            }
        }

        public bool ABORTED
        {
            get
            {
                bool componentvalue = cmd.ABORTED;
                return componentvalue;
            }
        }

        public bool ERROR
        {
            get
            {
                bool componentvalue = cmd.ERROR;
                return componentvalue;
            }
        }

        public int ERRORID
        {
            get
            {
                int componentvalue = cmd.ERRORID;
                return componentvalue;
            }
        }

        public short AXISGROUPIDX
        { get { return cmd.AXISGROUPIDX; } set { cmd.AXISGROUPIDX = value; }
          }

        public short BUFFERMODE
        { get { return cmd.BUFFERMODE; } set { cmd.BUFFERMODE = value; }
        }

        public bool EXECUTECMD
        { get { return cmd.EXECUTECMD; } set { cmd.EXECUTECMD = value; }
        }

        /// <summary>
        /// Sequence number of the driver task this order belongs to.
        /// </summary>
        public int TaskSequence { get; set; }

        /// <summary>
        /// Forwards the cycle call to cmd. The wrapper holds no status of its own that would need
        /// updating.
        /// </summary>
        public void OnCycle() { cmd.OnCycle(); }
        /// <summary>
        /// Public and created with the wrapper. Move inputs without a mirrored property are set on
        /// this object.
        /// </summary>
        public MxA.KRC_MOVEDIRECTABSOLUTE cmd = new MxA.KRC_MOVEDIRECTABSOLUTE();
    }
}

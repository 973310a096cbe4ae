/*
 * Queues a command that sets the tool, base and interpolation mode for one axis group. OnCycle
 * checks the group index, steps an owned MXA_EXECUTECOMMAND with the caller's BUFFERMODE, writes
 * the three coordinate values into integer slots 3 to 5 when that block raises WRITECMDPAR, and
 * copies the block's status back to the outputs.
 */
namespace MxA
{
    public class KRC_SETCOORDSYS
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public bool BUSY
        {
            get; private set;
        }
        public bool DONE
        {
            get; private set;
        }
        public bool ABORTED
        {
            get; private set;
        }
        public bool ERROR
        {
            get; private set;
        }
        public int ERRORID
        {
            get; private set;
        }
        public int ORDERID
        {
            get; private set;
        }

        public short AXISGROUPIDX = 0;
        public bool EXECUTECMD = false;
        /// <summary>
        /// This instance belongs to the block. The COORDINATESYSTEM setter fills it through
        /// CopyFrom instead of replacing the reference, and the getter returns this same instance,
        /// so edits made through the getter change what gets sent.
        /// </summary>
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        public COORDSYS COORDINATESYSTEM
        {
            set
            {
                _COORDINATESYSTEM.CopyFrom(value);
            }
            get
            {
                return _COORDINATESYSTEM;
            }
        }
        public short BUFFERMODE = 0;

        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            // A group outside 1 to 5 gives error 506 and the command block is not stepped on that
            // cycle.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 33;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // These values are read through the property, so they are whatever
                // _COORDINATESYSTEM holds on the cycle WRITECMDPAR is true.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.TOOL);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.BASE);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.IPO_MODE);
            }

            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = (ERRORID != 0);
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

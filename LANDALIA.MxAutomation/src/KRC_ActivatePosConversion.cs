/*
 * Queues one command that switches position conversion on or off for an axis group and sends a
 * coordinate system to display with it. Each OnCycle call steps an owned MXA_EXECUTECOMMAND once.
 * It writes the parameters into that group's command slots in GLOBAL.KRC_AXISGROUPREFARR only when
 * the block raises WRITECMDPAR, then copies the block's status to its own outputs.
 */
namespace MxA
{
    public class KRC_ACTIVATEPOSCONVERSION
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public short AXISGROUPIDX = 0;
        public bool EXECUTECMD = false;
        public bool ACTIVATECONVERSION = false;
        /// <summary>
        /// Only its TOOL, BASE and IPO_MODE members are sent, into integer slots 3, 4 and 5.
        /// </summary>
        public COORDSYS COORDSYSTODISPLAY;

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

        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            // A group outside 1 to 5 sets error 506 and returns before the command block is
            // stepped, so BUSY, DONE and ABORTED keep the values from the last valid cycle.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 68;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 2;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // Slots are written only on a cycle where WRITECMDPAR is true, so a value changed
                // on another cycle is not written until the block raises it again.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = ACTIVATECONVERSION;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(COORDSYSTODISPLAY.TOOL);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(COORDSYSTODISPLAY.BASE);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(COORDSYSTODISPLAY.IPO_MODE);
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

/*
 * Sends a command that carries three integer settings, COUNT, MAXWAITTIME and MODE, to one axis
 * group. OnCycle steps an owned MXA_EXECUTECOMMAND with both direct and queued execution enabled.
 * The settings go into integer slots 1 to 3 only on the cycle the block raises WRITECMDPAR, and
 * then its BUSY, DONE, ABORTED, error and order outputs are copied.
 */
namespace MxA
{
    public class KRC_SETADVANCE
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
        /// None of these three values is range-checked here, and each passes through
        /// GLOBAL.INT_TO_DINT when it is written.
        /// </summary>
        public short COUNT = 0;
        public short MAXWAITTIME = 0;
        public short MODE = 0;
        public short BUFFERMODE = 0;

        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            // A group out of range gives error 506 and skips the command block completely.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 36;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            // Both direct and queued execution are enabled, so the order is not limited to the
            // queue path.
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(COUNT);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(MAXWAITTIME);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(MODE);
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

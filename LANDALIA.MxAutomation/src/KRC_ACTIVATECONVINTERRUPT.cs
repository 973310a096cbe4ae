/*
 * Queues command 46 for one axis group through an embedded MXA_EXECUTECOMMAND, passing
 * CONVEYORNUMBER as integer parameter 1. Each OnCycle call checks AXISGROUPIDX, then configures
 * and steps the inner block. It writes the parameter when the inner block asks for it and mirrors
 * the inner block's status flags.
 */
namespace MxA
{
    public class KRC_ACTIVATECONVINTERRUPT
    {
        public bool BUSY { get; private set; }

        public bool ACTIVE { get; private set; }

        public bool DONE { get; private set; }

        public bool ABORTED { get; private set; }

        public bool ERROR { get; private set; }

        public int ERRORID { get; private set; }

        public short AXISGROUPIDX;

        public bool EXECUTECMD;

        public short CONVEYORNUMBER;

        public short BUFFERMODE;

        public void OnCycle()
        {
            // Indices outside 1..5 give ERRORID 506 before KRC_AXISGROUPREFARR is touched; the
            // inner block is not stepped, and the other outputs keep their last values.
            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 0x1FA;//506;
                ERROR = true;
            }
            else
            {
                ERRORID = 0;
                ERROR = false;

                MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
                MXA_EXECUTECOMMAND_1.CMDID = 46;
                MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
                MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;

                // Only queued execution is enabled for this command, and IGNOREINIT is set to
                // true.
                MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
                MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
                MXA_EXECUTECOMMAND_1.IGNOREINIT = true;

                MXA_EXECUTECOMMAND_1.OnCycle();

                // Checked after the inner block has been stepped, so the parameter is written only
                // on cycles where that block raises WRITECMDPAR.
                if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORNUMBER);
                }

                BUSY = MXA_EXECUTECOMMAND_1.BUSY;
                ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
                DONE = MXA_EXECUTECOMMAND_1.DONE;
                ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
                // Recomputed from the inner block on each valid cycle, so ERROR clears as soon as
                // the inner code returns to 0.
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
                ERROR = ERRORID != 0;
            }
        }

        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    }
}

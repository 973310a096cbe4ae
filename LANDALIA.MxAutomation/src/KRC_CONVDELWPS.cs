/*
 * Sends command 69 for one axis group through an embedded MXA_EXECUTECOMMAND, with CONVEYORNUMBER
 * and PIECENUMBER as integer parameters 1 and 2. The per-cycle entry point here is named OnCyle,
 * and callers must use that name. It validates the index, steps the inner block, writes the
 * parameters on request and mirrors the inner block's status.
 */
namespace MxA
{
    public class KRC_CONVDELWPS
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

        public short PIECENUMBER;

        public void OnCyle()
        {
            // Indices outside 1..5 give ERRORID 506 and skip the inner block, so
            // KRC_AXISGROUPREFARR is never indexed out of range; the other outputs keep their last
            // values.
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
                MXA_EXECUTECOMMAND_1.CMDID = 69;
                // BUFFERMODE is fixed at 0 here rather than taken from an input, and both direct
                // and queued execution are enabled.
                MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
                MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;

                MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
                MXA_EXECUTECOMMAND_1.IGNOREINIT = false;

                MXA_EXECUTECOMMAND_1.OnCycle();

                // Both slots are filled only on cycles where the inner block raises WRITECMDPAR
                // after being stepped.
                if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORNUMBER);
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(PIECENUMBER);
                }

                BUSY = MXA_EXECUTECOMMAND_1.BUSY;
                ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
                DONE = MXA_EXECUTECOMMAND_1.DONE;
                ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
                // Error state is copied from the inner block, so ERROR clears once the inner code
                // is back to 0.
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
                ERROR = ERRORID != 0;
            }
        }

        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    }
}

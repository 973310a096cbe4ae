/*
 * Sends command 42 for one axis group through an embedded MXA_EXECUTECOMMAND, with both direct and
 * queued execution enabled. CONVEYORNUMBER goes to integer slot 1, and STARTDISTANCE and
 * MAXDISTANCE go to real slots 1 and 2. Each OnCycle call validates the index, steps the inner
 * block and writes the parameters when the inner block requests them. It then mirrors the inner
 * block's flags, exposing its CMDSPECIFIC1 flag as MAXDISTANCEREACHED.
 */
namespace MxA
{
    public class KRC_CONVFOLLOW
    {
        public bool BUSY { get; private set; }

        public bool ACTIVE { get; private set; }

        public bool DONE { get; private set; }

        public bool ABORTED { get; private set; }

        public bool MAXDISTANCEREACHED { get; private set; }

        public bool ERROR { get; private set; }

        public int ERRORID { get; private set; }

        public short AXISGROUPIDX;

        public bool EXECUTECMD;

        public short CONVEYORNUMBER;

        public float STARTDISTANCE;

        public float MAXDISTANCE;

        public short BUFFERMODE;

        public void OnCycle()
        {
            // Indices outside 1..5 give ERRORID 506 before the global array is indexed; the inner
            // block is not stepped, and the other outputs, MAXDISTANCEREACHED included, keep their
            // last values.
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
                MXA_EXECUTECOMMAND_1.CMDID = 42;
                MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
                MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;

                MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
                MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
                MXA_EXECUTECOMMAND_1.IGNOREINIT = false;

                MXA_EXECUTECOMMAND_1.OnCycle();

                // Written only on cycles where the stepped inner block raises WRITECMDPAR; the
                // float inputs are copied unchanged into the real slots.
                if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORNUMBER);
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = STARTDISTANCE;
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = MAXDISTANCE;
                }

                BUSY = MXA_EXECUTECOMMAND_1.BUSY;
                ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
                DONE = MXA_EXECUTECOMMAND_1.DONE;
                ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
                // MAXDISTANCEREACHED is just the inner block's first command-specific flag,
                // refreshed on every valid cycle.
                MAXDISTANCEREACHED = MXA_EXECUTECOMMAND_1.CMDSPECIFIC1;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
                // ERROR is derived from the copied code, so it drops as soon as the inner block
                // reports 0.
                ERROR = ERRORID != 0;
            }
        }

        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
    }
}

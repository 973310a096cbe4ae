/*
 * Issues command 78 for one axis group through an internal MXA_EXECUTECOMMAND, queued rather than
 * executed directly, and mirrors that block's status flags. No data is read back. The outputs
 * report only BUSY, DONE, ABORTED, the error code and the order ID that the command block
 * assigned.
 */
namespace MxA
{
    public class KRC_GETALLMESSAGES
    {
        #region Internal Subroutine(s)

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        #endregion

        #region Application Properties

        // Inputs
        public short AXISGROUPIDX;
        public bool EXECUTECMD;

        // Outputs
        public bool BUSY { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }

        #endregion

        public void OnCycle()
        {
            ORDERID = 0;

            // An index outside 1 to 5 sets error 506 and returns before the command block runs.
            // BUSY, DONE and ABORTED stay as the last cycle left them.
            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 78;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 2;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

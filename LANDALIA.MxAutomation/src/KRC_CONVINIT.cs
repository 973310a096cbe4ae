/*
 * Issues command id 39 for one axis group, using queued execution only, with no parameters and no
 * returned data. The entry point is named OnCyle; it checks AXISGROUPIDX, configures and runs the
 * owned MXA_EXECUTECOMMAND with EXECUTECMD and BUFFERMODE, then mirrors that command's status and
 * ORDERID.
 */
using MxInt;

namespace MxA
{
    public class KRC_CONVINIT
    {
        /// <summary>
        /// Created once in the constructor and driven on each OnCyle call.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CONVINIT()
        {
            this.MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        }
        public bool BUSY { get; private set; }
        public bool ACTIVE { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; values outside 1 to 5 are rejected.
        /// </summary>
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short BUFFERMODE;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCyle()
        {
            this.ORDERID = 0;
            // An index outside 1 to 5 gives ERRORID 506 and ERROR true, returns before the inner
            // command runs, and leaves ACTIVE, BUSY, DONE and ABORTED as last set.
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return ;
            }
            this.ERRORID = 0;
            this.ERROR = false;
            this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
            this.MXA_EXECUTECOMMAND_1.CMDID = 39;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            // Only queued execution is allowed, and the caller's BUFFERMODE is forwarded with it.
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            this.ACTIVE = this.MXA_EXECUTECOMMAND_1.ACTIVE;
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR is derived from the copied ERRORID, so an inner id of 0 clears it.
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

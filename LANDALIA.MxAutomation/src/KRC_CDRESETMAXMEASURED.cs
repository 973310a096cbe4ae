/*
 * Issues command id 73 for one axis group through one owned MXA_EXECUTECOMMAND, with no parameters
 * and no returned data. OnCycle checks AXISGROUPIDX, forwards EXECUTECMD and the caller's
 * BUFFERMODE, and allows both direct and queued execution. It then runs the inner command and
 * mirrors its BUSY, ACTIVE, DONE, ABORTED, ERRORID and ORDERID.
 */
using MxInt;

namespace MxA
{
    public class KRC_CDRESETMAXMEASURED
    {
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CDRESETMAXMEASURED()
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
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        /// <summary>
        /// Forwarded to the inner command; the read-only blocks instead fix buffer mode at 0.
        /// </summary>
        public short BUFFERMODE;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            this.ORDERID = 0;
            // An index outside 1 to 5 sets ERRORID 506 and returns before the inner command runs,
            // leaving ACTIVE and the other flags unchanged.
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
            this.MXA_EXECUTECOMMAND_1.CMDID = 73;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            // Both execution paths are enabled here, while the read blocks allow direct execution
            // only.
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.ACTIVE = this.MXA_EXECUTECOMMAND_1.ACTIVE;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR follows ERRORID, so it clears as soon as the inner command reports id 0.
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

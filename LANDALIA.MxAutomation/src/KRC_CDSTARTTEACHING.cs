/*
 * Sends command id 75 with two integer parameters, DATASETINDEX and TEACHINGOFFSET, for one axis
 * group, using queued execution only. OnCycle rejects an AXISGROUPIDX outside 1 to 5, then
 * configures and runs the owned MXA_EXECUTECOMMAND. While WRITECMDPAR is raised, it writes both
 * parameters into the group's shared CMDPARINT slots 1 and 2. Finally it mirrors the inner status
 * flags and ORDERID.
 */
using MxInt;

namespace MxA
{
    public class KRC_CDSTARTTEACHING
    {
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CDSTARTTEACHING()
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
        /// Used as the inner command's buffer mode; direct execution is disabled, so the command
        /// only goes through the queue.
        /// </summary>
        public short BUFFERMODE;
        public short DATASETINDEX;
        public short TEACHINGOFFSET;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            this.ORDERID = 0;
            // On a bad index the result is ERRORID 506, ERROR true and ORDERID 0, and the inner
            // command is left untouched.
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
            this.MXA_EXECUTECOMMAND_1.CMDID = 75;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            // Both values go into the group's shared parameter block in the cycle WRITECMDPAR is
            // seen: slot 1 takes the dataset index and slot 2 the offset.
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = this.DATASETINDEX;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[2] = this.TEACHINGOFFSET;
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.ACTIVE = this.MXA_EXECUTECOMMAND_1.ACTIVE;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR is rebuilt from the inner ERRORID, so on this path it ends true only when the
            // inner command reports a nonzero id.
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

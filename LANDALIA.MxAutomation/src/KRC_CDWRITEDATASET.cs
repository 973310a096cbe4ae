/*
 * Sends a dataset index plus twelve short values for one axis group with command id 72, allowing
 * both direct and queued execution. OnCycle checks AXISGROUPIDX, forwards EXECUTECMD and
 * BUFFERMODE to the owned MXA_EXECUTECOMMAND and runs it. While WRITECMDPAR is raised, it copies
 * the inputs into the group's shared CMDPARINT slots 1 to 13: slot 1 holds the index, so the
 * twelve values occupy slots 2 to 13. Status outputs and ORDERID are then copied from the inner
 * command.
 */
using MxInt;

namespace MxA
{
    public class KRC_CDWRITEDATASET
    {
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CDWRITEDATASET()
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
        public short BUFFERMODE;
        /// <summary>
        /// Goes into CMDPARINT slot 1, ahead of the twelve threshold values.
        /// </summary>
        public short DATASETINDEX;
        /// <summary>
        /// Plain input fields that are read only while WRITECMDPAR is set: A1 to A6 fill slots 2 to
        /// 7 and E1 to E6 fill slots 8 to 13.
        /// </summary>
        public short THRESHOLD_A1;
        public short THRESHOLD_A2;
        public short THRESHOLD_A3;
        public short THRESHOLD_A4;
        public short THRESHOLD_A5;
        public short THRESHOLD_A6;
        public short THRESHOLD_E1;
        public short THRESHOLD_E2;
        public short THRESHOLD_E3;
        public short THRESHOLD_E4;
        public short THRESHOLD_E5;
        public short THRESHOLD_E6;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            this.ORDERID = 0;
            // Index check: 0 or anything above 5 gives ERRORID 506, ERROR true and ORDERID 0, and
            // no parameters are written.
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
            this.MXA_EXECUTECOMMAND_1.CMDID = 72;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            // Both direct and queued execution are enabled here, unlike the read blocks, which
            // allow direct execution only.
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            // Values are taken in the cycle the inner command requests parameters, so the inputs
            // must already hold the intended numbers by then.
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = this.DATASETINDEX;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[2] = this.THRESHOLD_A1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[3] = this.THRESHOLD_A2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[4] = this.THRESHOLD_A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[5] = this.THRESHOLD_A4;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[6] = this.THRESHOLD_A5;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[7] = this.THRESHOLD_A6;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[8] = this.THRESHOLD_E1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[9] = this.THRESHOLD_E2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[10] = this.THRESHOLD_E3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[11] = this.THRESHOLD_E4;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[12] = this.THRESHOLD_E5;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[13] = this.THRESHOLD_E6;
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.ACTIVE = this.MXA_EXECUTECOMMAND_1.ACTIVE;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR mirrors ERRORID != 0 after the copy.
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

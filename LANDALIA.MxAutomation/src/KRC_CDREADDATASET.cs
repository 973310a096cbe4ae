/*
 * Reads one stored dataset of twelve short values for an axis group through a single direct-only
 * command, id 71. Each OnCycle call checks AXISGROUPIDX, loads the fixed command settings and
 * EXECUTECMD into the owned MXA_EXECUTECOMMAND and runs it. It then reacts to that command's two
 * handshake flags: WRITECMDPAR puts DATASETINDEX into the group's shared command parameters, and
 * READCMDDATARET copies the returned values out of the group's shared command state. Status
 * outputs are mirrored from the inner command last, so results and status only advance while
 * OnCycle keeps being called.
 */
using MxInt;

namespace MxA
{
    public class KRC_CDREADDATASET
    {
        /// <summary>
        /// Created once in the constructor and reused on every OnCycle call, so whatever state the
        /// inner command keeps survives from cycle to cycle.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CDREADDATASET()
        {
            this.MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        }
        public bool BUSY { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; only values 1 to 5 pass the check in OnCycle.
        /// </summary>
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        /// <summary>
        /// Copied into CMDPARINT slot 1 only while the inner command raises WRITECMDPAR.
        /// </summary>
        public short DATASETINDEX;
        /// <summary>
        /// A1 to A6 come from CMDDATARETURN slots 1 to 6 and E1 to E6 from slots 7 to 12; they keep
        /// their last values until a later READCMDDATARET overwrites them.
        /// </summary>
        public short THRESHOLD_A1 { get; private set; }
        public short THRESHOLD_A2 { get; private set; }
        public short THRESHOLD_A3 { get; private set; }
        public short THRESHOLD_A4 { get; private set; }
        public short THRESHOLD_A5 { get; private set; }
        public short THRESHOLD_A6 { get; private set; }
        public short THRESHOLD_E1 { get; private set; }
        public short THRESHOLD_E2 { get; private set; }
        public short THRESHOLD_E3 { get; private set; }
        public short THRESHOLD_E4 { get; private set; }
        public short THRESHOLD_E5 { get; private set; }
        public short THRESHOLD_E6 { get; private set; }

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            // ORDERID is cleared first so that a rejected index reports order 0, while BUSY, DONE
            // and ABORTED keep their previous values on that path. Example: AXISGROUPIDX 0 gives
            // ERRORID 506, ERROR true and ORDERID 0, and the inner command is not run at all.
            this.ORDERID = 0;
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return ;
            }
            // These are cleared before the run; their final values come from the inner command at
            // the end.
            this.ERRORID = 0;
            this.ERROR = false;
            this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
            // Fixed settings: command id 71, buffer mode 0, one command slot, direct execution
            // only, with queued execution off.
            this.MXA_EXECUTECOMMAND_1.CMDID = 71;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            // The flag is read right after the inner OnCycle, so the parameter lands in the shared
            // command block in the same cycle it is requested.
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = this.DATASETINDEX;
            }
            // Return values are read only when the inner command flags them, and each real is
            // converted through GLOBAL.REAL_TO_INT to fit the short outputs.
            if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                this.THRESHOLD_A1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1])));
                this.THRESHOLD_A2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2])));
                this.THRESHOLD_A3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3])));
                this.THRESHOLD_A4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4])));
                this.THRESHOLD_A5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5])));
                this.THRESHOLD_A6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6])));
                this.THRESHOLD_E1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7])));
                this.THRESHOLD_E2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8])));
                this.THRESHOLD_E3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9])));
                this.THRESHOLD_E4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10])));
                this.THRESHOLD_E5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11])));
                this.THRESHOLD_E6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12])));
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            // ERROR is derived from ERRORID, so an inner error id of 0 always reads as no error.
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

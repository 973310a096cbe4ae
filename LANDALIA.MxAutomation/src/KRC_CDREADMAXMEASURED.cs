/*
 * Fetches twelve per-axis measured values for one axis group with a direct-only command, id 74,
 * that sends no parameters. OnCycle checks AXISGROUPIDX, configures and runs the owned
 * MXA_EXECUTECOMMAND with EXECUTECMD as its trigger, and copies the returned reals from the
 * group's shared CMDSTATE into the MAX_MEASURED outputs when that command raises READCMDDATARET.
 * Status outputs are copied from the inner command afterwards, so both results and status only
 * move forward across repeated OnCycle calls.
 */
using MxInt;

namespace MxA
{
    public class KRC_CDREADMAXMEASURED
    {
        /// <summary>
        /// The single inner command is created in the constructor and driven on every OnCycle call.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;

        public KRC_CDREADMAXMEASURED()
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
        /// Selects the entry of GLOBAL.KRC_AXISGROUPREFARR that is used both for the command and
        /// for its results; the valid range is 1 to 5.
        /// </summary>
        public short AXISGROUPIDX;
        /// <summary>
        /// Forwarded unchanged to the inner command's EXECUTE on each cycle.
        /// </summary>
        public bool EXECUTECMD;
        /// <summary>
        /// CMDDATARETURN slots 1 to 6 feed A1 to A6, and slots 7 to 12 feed E1 to E6; the values
        /// persist between reads.
        /// </summary>
        public short MAX_MEASURED_A1 { get; private set; }
        public short MAX_MEASURED_A2 { get; private set; }
        public short MAX_MEASURED_A3 { get; private set; }
        public short MAX_MEASURED_A4 { get; private set; }
        public short MAX_MEASURED_A5 { get; private set; }
        public short MAX_MEASURED_A6 { get; private set; }
        public short MAX_MEASURED_E1 { get; private set; }
        public short MAX_MEASURED_E2 { get; private set; }
        public short MAX_MEASURED_E3 { get; private set; }
        public short MAX_MEASURED_E4 { get; private set; }
        public short MAX_MEASURED_E5 { get; private set; }
        public short MAX_MEASURED_E6 { get; private set; }

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            // On a bad index the method exits early with ERRORID 506, ERROR true and ORDERID 0,
            // while BUSY, DONE, ABORTED and the results stay as last set. Example: AXISGROUPIDX 6
            // fails the upper bound and the command never runs.
            this.ORDERID = 0;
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
            // Command id 74 runs with buffer mode 0 and direct execution only; this block has no
            // BUFFERMODE input.
            this.MXA_EXECUTECOMMAND_1.CMDID = 74;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            // This command carries no parameters, so there is no WRITECMDPAR branch; results are
            // copied only while READCMDDATARET is set, each one converted with GLOBAL.REAL_TO_INT.
            if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                this.MAX_MEASURED_A1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1])));
                this.MAX_MEASURED_A2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2])));
                this.MAX_MEASURED_A3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3])));
                this.MAX_MEASURED_A4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4])));
                this.MAX_MEASURED_A5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5])));
                this.MAX_MEASURED_A6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6])));
                this.MAX_MEASURED_E1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7])));
                this.MAX_MEASURED_E2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8])));
                this.MAX_MEASURED_E3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9])));
                this.MAX_MEASURED_E4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10])));
                this.MAX_MEASURED_E5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11])));
                this.MAX_MEASURED_E6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12])));
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY;
            this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED;
            this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR is recomputed from the ERRORID just taken from the inner command.
            this.ERROR = this.ERRORID != 0;
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
        }

    }
}

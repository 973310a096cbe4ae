/*
 * Chains two commands on one axis group: a queued command id 76 carrying two boolean flags, then a
 * direct command id 77 whose twelve returned values fill the TEACHING_RESULT outputs. Each OnCycle
 * call checks AXISGROUPIDX, runs the first command, and enables the second only while EXECUTECMD
 * is set and the first is DONE. Errors from either command are stored in ERRORID, with the second
 * command's error taking precedence. NSTATE moves to 9 on completion or error. BUSY, ACTIVE and
 * ABORTED combine both commands, while DONE follows the second.
 */
using MxInt;

namespace MxA
{
    /// <summary>
    /// Stops teaching with queued command 76 and reads the teaching result with direct command 77;
    /// the result read is driven by EXECUTECMD once the stop command is done.
    /// </summary>
    public class KRC_CDSTOPTEACHING
    {
        /// <summary>
        /// The first inner command, id 76, queued only; its DONE gates the second command.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1;
        /// <summary>
        /// The second inner command, id 77, direct only; it supplies the values copied into the
        /// TEACHING_RESULT outputs.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2;

        public KRC_CDSTOPTEACHING()
        {
            this.MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
            this.MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();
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
        /// Written to CMDPARBOOL slot 1 while the first command raises WRITECMDPAR; APPLYHIGHERONLY
        /// goes to slot 2.
        /// </summary>
        public bool APPLY;
        public bool APPLYHIGHERONLY;
        public short TEACHING_RESULT_A1 { get; private set; }
        public short TEACHING_RESULT_A2 { get; private set; }
        public short TEACHING_RESULT_A3 { get; private set; }
        public short TEACHING_RESULT_A4 { get; private set; }
        public short TEACHING_RESULT_A5 { get; private set; }
        public short TEACHING_RESULT_A6 { get; private set; }
        public short TEACHING_RESULT_E1 { get; private set; }
        public short TEACHING_RESULT_E2 { get; private set; }
        public short TEACHING_RESULT_E3 { get; private set; }
        public short TEACHING_RESULT_E4 { get; private set; }
        public short TEACHING_RESULT_E5 { get; private set; }
        public short TEACHING_RESULT_E6 { get; private set; }
        /// <summary>
        /// Sequence step, 0 at construction; it is set to 9 when the first command is done in step
        /// 0 or when either command errors, and the end of OnCycle uses it to choose which ORDERID
        /// to report.
        /// </summary>
        private short NSTATE;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            // A bad index returns with ERRORID 506 before either inner command runs, so NSTATE and
            // both commands keep their state.
            this.ORDERID = 0;
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return ;
            }
            // ERRORID starts each valid cycle at 0 and is set below only by an inner command's
            // error.
            this.ERRORID = 0;
            this.ERROR = false;
            this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
            this.MXA_EXECUTECOMMAND_1.CMDID = 76;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = this.APPLY;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARBOOL[2] = this.APPLYHIGHERONLY;
            }
            // Example: when the first command reports DONE with NSTATE 0, NSTATE becomes 9; in
            // later cycles the NSTATE test fails, so this branch fires only from step 0.
            if (this.MXA_EXECUTECOMMAND_1.DONE && this.NSTATE == 0)
            {
                this.NSTATE = 9;
            }
            // An error from the first command also forces NSTATE to 9 and takes that command's
            // ERRORID.
            if (this.MXA_EXECUTECOMMAND_1.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            }
            this.MXA_EXECUTECOMMAND_2.AXISGROUPIDX = this.AXISGROUPIDX;
            // Gating on the first command's DONE makes the result read start only after the queued
            // command completes, and dropping EXECUTECMD releases both commands together.
            this.MXA_EXECUTECOMMAND_2.EXECUTE = this.EXECUTECMD && this.MXA_EXECUTECOMMAND_1.DONE;
            this.MXA_EXECUTECOMMAND_2.CMDID = 77;
            this.MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_2.OnCycle();
            // CMDDATARETURN slots 1 to 6 give A1 to A6 and slots 7 to 12 give E1 to E6, each
            // converted through GLOBAL.REAL_TO_INT.
            if (this.MXA_EXECUTECOMMAND_2.READCMDDATARET)
            {
                this.TEACHING_RESULT_A1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1])));
                this.TEACHING_RESULT_A2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2])));
                this.TEACHING_RESULT_A3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3])));
                this.TEACHING_RESULT_A4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4])));
                this.TEACHING_RESULT_A5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5])));
                this.TEACHING_RESULT_A6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6])));
                this.TEACHING_RESULT_E1 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7])));
                this.TEACHING_RESULT_E2 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8])));
                this.TEACHING_RESULT_E3 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9])));
                this.TEACHING_RESULT_E4 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10])));
                this.TEACHING_RESULT_E5 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11])));
                this.TEACHING_RESULT_E6 = GLOBAL.REAL_TO_INT(((GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12])));
            }
            // This check comes after the first command's error check, so if both fail in one
            // cycle, ERRORID ends as the second command's id.
            if (this.MXA_EXECUTECOMMAND_2.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_2.ERRORID;
            }
            // BUSY, ACTIVE and ABORTED are true if either command reports them, but DONE comes
            // only from the second, so the block reports done only once the results were read.
            this.BUSY = this.MXA_EXECUTECOMMAND_1.BUSY || this.MXA_EXECUTECOMMAND_2.BUSY;
            this.ACTIVE = this.MXA_EXECUTECOMMAND_1.ACTIVE || this.MXA_EXECUTECOMMAND_2.ACTIVE;
            this.DONE = this.MXA_EXECUTECOMMAND_2.DONE;
            this.ABORTED = this.MXA_EXECUTECOMMAND_1.ABORTED || this.MXA_EXECUTECOMMAND_2.ABORTED;
            // ERROR is recomputed from ERRORID, which keeps any value set in the error branches
            // above.
            this.ERROR = this.ERRORID != 0;
            // ORDERID defaults to the first command's order; with EXECUTECMD set, NSTATE 0 returns
            // that value, and NSTATE 1 or 2 switches it to the second command's order.
            this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
            if (this.EXECUTECMD && this.NSTATE == 0)
            {
                this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
                return ;
            }
            if (this.EXECUTECMD)
            {
                if (this.NSTATE == 1 || this.NSTATE == 2)
                {
                    this.ORDERID = this.MXA_EXECUTECOMMAND_2.ORDERID;
                }
            }
        }

    }
}

/*
 * Runs a three-step command sequence on one axis group that sends a set of axis values and reads
 * back a position for them. Step 0 queues command 52 with the soft-end flag and axis values and
 * keeps the order id the group provides. Steps 1 and 2 send command 53 directly with that id and
 * selector 1 or 2: step 1 reads X to C, STATUS, TURN and an error status, and step 2 reads E1 to
 * E6. NSTATE is 0, 1, 2, 3, or 9 after any sub-block error; it chooses which MXA_EXECUTECOMMAND is
 * enabled and whose parameters are written, and only a cycle with EXECUTECMD false returns it to
 * 0. In state 3 the collected position is published and the returned error status is mapped to
 * ERRORID.
 */
namespace MxA
{
    public class KRC_FORWARD
    {
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; values outside 1 to 5 make OnCycle report 506 and
        /// return before any command runs.
        /// </summary>
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool CHECKSOFTEND;
        /// <summary>
        /// Passed only to the queued first command; the two read-back commands always use 0.
        /// </summary>
        public short BUFFERMODE;
        public E6AXIS _AXIS_VALUES = new E6AXIS();
        readonly MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
        readonly MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        readonly MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();
        public E6POS _POSITION = new E6POS();
        readonly E6POS _M_POSITION = new E6POS();
        /// <summary>
        /// Sequence step; 9 is left only through the reset branch when EXECUTECMD is false.
        /// </summary>
        private short NSTATE;
        /// <summary>
        /// Order id of the queued command 52, sent as CMDPARINT[2] by both read-back commands to
        /// name which command's result to return.
        /// </summary>
        private int NORDERID;
        /// <summary>
        /// Raw error status from return slot 9 of step 1, evaluated once step 3 is reached.
        /// </summary>
        private float ERR_STATUS;
        private short NERR;

        /// <summary>
        /// input: Achswerte, an die gefahren werden soll
        /// </summary>
        public E6AXIS AXIS_VALUES
        {
            // Hands the value to CopyFrom on the existing instance, so _AXIS_VALUES keeps the same
            // object.
            set
            {
                this._AXIS_VALUES.CopyFrom(value); 
            }
            get { return this._AXIS_VALUES; }
        }
        /// <summary>
        /// output: Baustein in Bearbeitung
        /// </summary>
        public bool BUSY { get; private set; }
        /// <summary>
        /// output: Ausführung abgeschlossen
        /// </summary>
        public bool DONE { get; private set; }
        /// <summary>
        /// output: Position nach dem Positioniervorgang
        /// </summary>
        public E6POS POSITION
        {
            get { return this._POSITION; }
            private set
            { 
                this._POSITION.CopyFrom(value); 
            }
        }
        /// <summary>
        /// output: Befehl abgebrochen
        /// </summary>
        public bool ABORTED { get; private set; }
        /// <summary>
        /// output: Fehler bei der Befehls-Ausführung
        /// </summary>
        public bool ERROR { get; private set; }
        /// <summary>
        /// output: Angefordeter Fehlercode
        /// </summary>
        public int ERRORID { get; private set; }
        /// <summary>
        /// output: Kommandoauftrags-Kennung, von KRC generiert
        /// </summary>
        public int ORDERID { get; private set; }

        /// <summary>
        /// Working copy filled across steps 1 and 2, copied to POSITION only in state 3 or on
        /// reset.
        /// </summary>
        private E6POS M_POSITION
        {
            set
            { 
                this._M_POSITION.CopyFrom(value); 
            }
            get { return this._M_POSITION; }
        }

        /// <summary>
        /// This function block is intended for the call in the CYCLE PROGRAM. 
        /// It is a problem-specific block with KRC-specific conversion of the input and output information.
        /// </summary>
        public void OnCycle()
        {
            // Both outputs are recomputed every cycle; ORDERID stays 0 unless a running step
            // supplies one.
            this.ORDERID = 0;
            this.ERRORID = 0;
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return;
            }
            if (!this.EXECUTECMD)
            {
                this.ERRORID = 0;
            }
            // Dropping EXECUTECMD is the only way back to state 0; the zeroed position is also
            // pushed to POSITION.
            if (!this.EXECUTECMD)
            {
                this.NSTATE = 0;
                this.NORDERID = 0;
                this.M_POSITION.X = 0f;
                this.M_POSITION.Y = 0f;
                this.M_POSITION.Z = 0f;
                this.M_POSITION.A = 0f;
                this.M_POSITION.B = 0f;
                this.M_POSITION.C = 0f;
                this.M_POSITION.STATUS = 0;
                this.M_POSITION.TURN = 0;
                this.M_POSITION.E1 = 0f;
                this.M_POSITION.E2 = 0f;
                this.M_POSITION.E3 = 0f;
                this.M_POSITION.E4 = 0f;
                this.M_POSITION.E5 = 0f;
                this.M_POSITION.E6 = 0f;
                this.POSITION = this.M_POSITION;
            }
            this.MXA_EXECUTECOMMAND_0.AXISGROUPIDX = this.AXISGROUPIDX;
            // Each sub-block's EXECUTE is true only in its own state, so moving NSTATE ends one
            // command's request and starts the next in the same cycle.
            this.MXA_EXECUTECOMMAND_0.EXECUTE = this.EXECUTECMD && this.NSTATE == 0;
            this.MXA_EXECUTECOMMAND_0.CMDID = 52;
            this.MXA_EXECUTECOMMAND_0.BUFFERMODE = this.BUFFERMODE;
            this.MXA_EXECUTECOMMAND_0.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = false;
            this.MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = true;
            this.MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_0.OnCycle();
            // Parameters are written only in the cycle the sub-block asks for them: CMDPARBOOL[1]
            // holds CHECKSOFTEND, and CMDPARREAL[1] to [12] hold A1 to A6 then E1 to E6.
            if (this.MXA_EXECUTECOMMAND_0.WRITECMDPAR && this.NSTATE == 0)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = this.CHECKSOFTEND;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[1] = this.AXIS_VALUES.A1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[2] = this.AXIS_VALUES.A2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[3] = this.AXIS_VALUES.A3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[4] = this.AXIS_VALUES.A4;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[5] = this.AXIS_VALUES.A5;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[6] = this.AXIS_VALUES.A6;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[7] = this.AXIS_VALUES.E1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[8] = this.AXIS_VALUES.E2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[9] = this.AXIS_VALUES.E3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[10] = this.AXIS_VALUES.E4;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[11] = this.AXIS_VALUES.E5;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARREAL[12] = this.AXIS_VALUES.E6;
                this.NORDERID = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID;
            }
            if (this.MXA_EXECUTECOMMAND_0.DONE && this.NSTATE == 0)
            {
                this.NSTATE = 1;
            }
            // An error from any step sets state 9, which disables all three sub-blocks until
            // EXECUTECMD is released.
            if (this.MXA_EXECUTECOMMAND_0.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_0.ERRORID;
            }
            this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD && this.NSTATE == 1;
            this.MXA_EXECUTECOMMAND_1.CMDID = 53;
            this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_1.OnCycle();
            if (this.MXA_EXECUTECOMMAND_1.WRITECMDPAR && this.NSTATE == 1)
            {
                // Selector 1 asks for the first block of returned data for order NORDERID.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = 1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[2] = this.NORDERID;
            }
            if (this.MXA_EXECUTECOMMAND_1.READCMDDATARET && this.NSTATE == 1)
            {
                // Returned data is read as reals; STATUS and TURN are converted with REAL_TO_INT
                // from slots 7 and 8.
                this.M_POSITION.X = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                this.M_POSITION.Y = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                this.M_POSITION.Z = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                this.M_POSITION.A = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                this.M_POSITION.B = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                this.M_POSITION.C = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                this.M_POSITION.STATUS = global::MxA.GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7]);
                this.M_POSITION.TURN = global::MxA.GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8]);
                this.ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                this.NSTATE = 2;
            }
            if (this.MXA_EXECUTECOMMAND_1.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
            }
            this.MXA_EXECUTECOMMAND_2.AXISGROUPIDX = this.AXISGROUPIDX;
            // Stays enabled in state 3 so this sub-block can finish and supply DONE.
            this.MXA_EXECUTECOMMAND_2.EXECUTE = this.EXECUTECMD && (this.NSTATE == 2 || this.NSTATE == 3);
            this.MXA_EXECUTECOMMAND_2.CMDID = 53;
            this.MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            this.MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_2.OnCycle();
            if (this.MXA_EXECUTECOMMAND_2.WRITECMDPAR && this.NSTATE == 2)
            {
                // Selector 2 asks for the second block, holding E1 to E6 in slots 1 to 6.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[1] = 2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[2] = this.NORDERID;
            }
            if (this.MXA_EXECUTECOMMAND_2.READCMDDATARET && this.NSTATE == 2)
            {
                this.M_POSITION.E1 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                this.M_POSITION.E2 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                this.M_POSITION.E3 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                this.M_POSITION.E4 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                this.M_POSITION.E5 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                this.M_POSITION.E6 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                this.NSTATE = 3;
            }
            if (this.MXA_EXECUTECOMMAND_2.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_2.ERRORID;
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_0.BUSY || this.MXA_EXECUTECOMMAND_1.BUSY || this.MXA_EXECUTECOMMAND_2.BUSY;
            // Completion is taken from the last step only, so DONE can't be set before both
            // read-backs have run.
            this.DONE = this.MXA_EXECUTECOMMAND_2.DONE;
            if (this.NSTATE == 3)
            {
                this.POSITION = this.M_POSITION;
                // REAL_TO_INT turns the returned status into NERR. -1, -3, -4, 1 and 2 map to 533
                // to 537 and are also copied to the group's INTFBERRORID. 0 gives no error, and
                // any other value leaves ERRORID as already set this cycle.
                this.NERR = global::MxA.GLOBAL.REAL_TO_INT(this.ERR_STATUS);
                switch (this.NERR)
                {
                    case -1:
                        {
                            this.ERRORID = 533;
                            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                            break;
                        }
                    case -3:
                        {
                            this.ERRORID = 534;
                            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                            break;
                        }
                    case -4:
                        {
                            this.ERRORID = 535;
                            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                            break;
                        }
                    case 1:
                        {
                            this.ERRORID = 536;
                            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                            break;
                        }
                    case 2:
                        {
                            this.ERRORID = 537;
                            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                            break;
                        }
                    case 0: this.ERRORID = 0; break;
                }
            }
            // ERROR is finally taken from ERRORID, replacing the flag set by any sub-block error
            // branch above.
            this.ERROR = this.ERRORID != 0;
            // ORDERID comes from whichever sub-block belongs to the current step; in state 9 or
            // with EXECUTECMD false it stays 0.
            if (this.EXECUTECMD && this.NSTATE == 0)
            {
                this.ORDERID = this.MXA_EXECUTECOMMAND_0.ORDERID;
            }
            else
            if (this.EXECUTECMD && this.NSTATE == 1)
            {
                this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
            }
            else
            if (this.EXECUTECMD && (this.NSTATE == 2 || this.NSTATE == 3))
            {
                this.ORDERID = this.MXA_EXECUTECOMMAND_2.ORDERID;
            }
        }
    }
}

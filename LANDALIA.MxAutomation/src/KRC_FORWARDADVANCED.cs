/*
 * Sends axis values, the soft-end flag, an order id, and tool, base and IPO_MODE numbers to one
 * axis group as a single direct command 56. It reads the resulting position back from that
 * command's reply. NSTATE moves from 0 to 1 when the reply is read, from 1 to 2 once the command
 * reports DONE, and to 9 on a command error; only a cycle with EXECUTECMD false resets it to 0. In
 * state 2 the position is published and the reply's error status is mapped to ERRORID. The
 * sequence advances only across repeated OnCycle calls, with state kept in NSTATE, ERR_STATUS and
 * the working position.
 */
namespace MxA
{
    public class KRC_FORWARDADVANCED
    {
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; values outside 1 to 5 make OnCycle report 506 and
        /// return before the command runs.
        /// </summary>
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool CHECKSOFTEND;
        public E6AXIS _AXIS_VALUES = new E6AXIS();
        /// <summary>
        /// Supplies TOOL, BASE and IPO_MODE, written as CMDPARINT[3] to [5].
        /// </summary>
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        readonly MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
        public E6POS _POSITION = new E6POS();
        readonly E6POS _M_POSITION = new E6POS();
        private short NSTATE;
        private int NORDERID;
        /// <summary>
        /// Error status from return slot 12, evaluated once state 2 is reached.
        /// </summary>
        private float ERR_STATUS;
        private short NERR;

        /// <summary>
        /// input: Achswerte, an die gefahren werden soll
        /// </summary>
        public E6AXIS AXIS_VALUES
        {
            set
            {
                this._AXIS_VALUES.CopyFrom(value); 
            }
            get { return this._AXIS_VALUES; }
        }
        /// <summary>
        /// input: Koordinatensysteme für den Fahrsatz
        /// </summary>
        public COORDSYS COORDINATESYSTEM
        {
            // Hands the value to CopyFrom on the existing instance, so _COORDINATESYSTEM keeps the
            // same object.
            set
            { 
                this._COORDINATESYSTEM.CopyFrom(value); 
            }
            get { return this._COORDINATESYSTEM; }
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
        /// Working position filled from the reply and copied to POSITION in state 2 or on reset.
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
            // Releasing EXECUTECMD is the only exit from state 9; it also zeroes the working
            // position and POSITION.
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
            this.MXA_EXECUTECOMMAND_0.EXECUTE = this.EXECUTECMD && this.NSTATE == 0;
            this.MXA_EXECUTECOMMAND_0.CMDID = 56;
            this.MXA_EXECUTECOMMAND_0.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_0.COMMANDSIZE = 1;
            // The command runs directly (not queued) with buffer mode 0, unlike the queued first
            // step of KRC_FORWARD.
            this.MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
            this.MXA_EXECUTECOMMAND_0.OnCycle();
            // Written only in the cycle the sub-block requests parameters. CMDPARINT[2] takes the
            // group's current COMMAND.ORDERID, and the short tool, base and IPO_MODE values are
            // widened with INT_TO_DINT.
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
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[3] = global::MxA.GLOBAL.INT_TO_DINT(this.COORDINATESYSTEM.TOOL);
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[4] = global::MxA.GLOBAL.INT_TO_DINT(this.COORDINATESYSTEM.BASE);
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.CMDPARINT[5] = global::MxA.GLOBAL.INT_TO_DINT(this.COORDINATESYSTEM.IPO_MODE);
            }
            // Reply layout: slots 1 to 6 hold X to C, 7 and 8 hold STATUS and TURN (converted with
            // REAL_TO_INT), 9 to 11 hold E1 to E3, and 12 holds the error status. E4 to E6 are not
            // filled here.
            if (this.MXA_EXECUTECOMMAND_0.READCMDDATARET && this.NSTATE == 0)
            {
                this.M_POSITION.X = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                this.M_POSITION.Y = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                this.M_POSITION.Z = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                this.M_POSITION.A = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                this.M_POSITION.B = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                this.M_POSITION.C = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                this.M_POSITION.STATUS = global::MxA.GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7]);
                this.M_POSITION.TURN = global::MxA.GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8]);
                this.M_POSITION.E1 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                this.M_POSITION.E2 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
                this.M_POSITION.E3 = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
                this.ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
                this.NSTATE = 1;
            }
            // Reaching state 2 requires both the reply read and DONE, in that order; a DONE seen
            // while still in state 0 does not advance.
            if (this.MXA_EXECUTECOMMAND_0.DONE && this.NSTATE == 1)
            {
                this.NSTATE = 2;
            }
            // Sets state 9, which disables the command until EXECUTECMD is released.
            if (this.MXA_EXECUTECOMMAND_0.ERROR)
            {
                this.NSTATE = 9;
                this.ERROR = true;
                this.ERRORID = this.MXA_EXECUTECOMMAND_0.ERRORID;
            }
            this.BUSY = this.MXA_EXECUTECOMMAND_0.BUSY;
            this.DONE = this.MXA_EXECUTECOMMAND_0.DONE;
            if (this.NSTATE == 2)
            {
                this.POSITION = this.M_POSITION;
                // REAL_TO_INT turns the stored status into NERR. -1, -3, -4, 1, 2 and 4 map to
                // 533, 534, 535, 536, 537 and 549, and 0 gives no error. Other values leave
                // ERRORID as already set this cycle. Unlike KRC_FORWARD, INTFBERRORID is not
                // updated.
                this.NERR = global::MxA.GLOBAL.REAL_TO_INT(this.ERR_STATUS);
                switch (this.NERR)
                {
                    case -1:
                        {
                            this.ERRORID = 533;
                            break;
                        }
                    case -3:
                        {
                            this.ERRORID = 534;
                            break;
                        }
                    case -4:
                        {
                            this.ERRORID = 535;
                            break;
                        }
                    case 1:
                        {
                            this.ERRORID = 536;
                            break;
                        }
                    case 2:
                        {
                            this.ERRORID = 537;
                            break;
                        }
                    case 4:
                        {
                            this.ERRORID = 549;
                            break;
                        }
                    case 0: this.ERRORID = 0; break;
                }
            }
            // ERROR is finally taken from ERRORID, replacing the flag set by the error branch
            // above.
            this.ERROR = this.ERRORID != 0;
            // With a single sub-block, its ORDERID is passed through in every state.
            this.ORDERID = this.MXA_EXECUTECOMMAND_0.ORDERID;
        }
    }
}

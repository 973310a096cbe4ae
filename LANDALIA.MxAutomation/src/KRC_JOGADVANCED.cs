/*
 * Drives continuous jogging of one axis group from pairs of per-axis button flags, once per
 * OnCycle call. Each cycle it validates the group index, the flag pairs and MOVETYPE, encodes the
 * set flag as a number in the group's shared JOG_ADVANCED record, and feeds an owned KRC_MOVE
 * block. When the move type, base, tool or IPO mode differs from the previous cycle, it holds the
 * move off and runs an owned KRC_ABORT block until that block reports done or error. Outputs
 * combine both blocks, and the abort block's error and order id take precedence.
 */
namespace MxA
{
    public class KRC_JOGADVANCED
    {
        public KRC_JOGADVANCED()
        {
        }
        /// <summary>
        /// Index into GLOBAL.KRC_AXISGROUPREFARR; OnCycle accepts only 1 to 5, and any other value
        /// gives error 506 before any shared state is touched.
        /// </summary>
        public short AXISGROUPIDX = 0;
        /// <summary>
        /// Only 1 and 2 are accepted; OnCycle maps them to KRC_MOVE move types 20 and 21, and any
        /// other value gives error 590.
        /// </summary>
        public short MOVETYPE = 0;
        public short VELOCITY = 0;
        public short ACCELERATION = 0;
        /// <summary>
        /// The setter copies values into the owned _COORDINATESYSTEM, so later edits to the
        /// caller's object do not reach this block; the getter returns that owned instance.
        /// </summary>
        public COORDSYS COORDINATESYSTEM
        {
            get
            {
                return this._COORDINATESYSTEM;
            }
            set
            {
                this._COORDINATESYSTEM.CopyFrom(value);
            }
        }
        /// <summary>
        /// Enable input: while false, the button state is not updated and the move command is not
        /// issued.
        /// </summary>
        public bool JOGADVANCED = false;
        /// <summary>
        /// Set true while jogging is enabled and the move is not aborted, and false once the move
        /// reports ABORTED; with JOGADVANCED false neither branch runs and the last value stays.
        /// </summary>
        public bool BUSY
        {
            get;
            private set;
        }
        public bool ACTIVE
        {
            get;
            private set;
        }
        public bool ERROR
        {
            get;
            private set;
        }
        public int ERRORID
        {
            get;
            private set;
        }
        public int ORDERID
        {
            get;
            private set;
        }
        /// <summary>
        /// One _P and one _M flag per axis A1-A6, E1-E6, X, Y, Z, A, B, C; setting both flags of
        /// any pair in the same cycle is rejected with error 548.
        /// </summary>
        public bool B_A1_JA_P = false;
        public bool B_A1_JA_M = false;
        public bool B_A2_JA_P = false;
        public bool B_A2_JA_M = false;
        public bool B_A3_JA_P = false;
        public bool B_A3_JA_M = false;
        public bool B_A4_JA_P = false;
        public bool B_A4_JA_M = false;
        public bool B_A5_JA_P = false;
        public bool B_A5_JA_M = false;
        public bool B_A6_JA_P = false;
        public bool B_A6_JA_M = false;
        public bool B_E1_JA_P = false;
        public bool B_E1_JA_M = false;
        public bool B_E2_JA_P = false;
        public bool B_E2_JA_M = false;
        public bool B_E3_JA_P = false;
        public bool B_E3_JA_M = false;
        public bool B_E4_JA_P = false;
        public bool B_E4_JA_M = false;
        public bool B_E5_JA_P = false;
        public bool B_E5_JA_M = false;
        public bool B_E6_JA_P = false;
        public bool B_E6_JA_M = false;
        public bool B_X_JA_P = false;
        public bool B_X_JA_M = false;
        public bool B_Y_JA_P = false;
        public bool B_Y_JA_M = false;
        public bool B_Z_JA_P = false;
        public bool B_Z_JA_M = false;
        public bool B_A_JA_P = false;
        public bool B_A_JA_M = false;
        public bool B_B_JA_P = false;
        public bool B_B_JA_M = false;
        public bool B_C_JA_P = false;
        public bool B_C_JA_M = false;
        /// <summary>
        /// Number of the set flag, from 1 for B_A1_JA_P up to 36 for B_C_JA_M, or 0 when none is
        /// set; published to the group's JOG_ADVANCED.JOG_AD_STATE_VAL.
        /// </summary>
        private int JA_STATE_VAL = 0;
        private short M_MOVETYPE = 0;
        /// <summary>
        /// Pending abort request: raised by any change of move type, base, tool or IPO mode, it
        /// keeps the move command off and drives KRC_ABORT_1 until that block reports DONE or
        /// ERROR.
        /// </summary>
        private bool M_EXECUTEABORT = false;
        private bool JA_ButtonActive = false;
        private bool JA_ButtonChanged = false;
        /// <summary>
        /// Any-flag value from the previous cycle, used to detect the release of all flags.
        /// </summary>
        private bool JA_ButtonLast = false;
        private int JA_MoveTypeActive = 0;
        /// <summary>
        /// Previous move type for change detection; it starts at 0, so the first cycle with a valid
        /// MOVETYPE always counts as a change and requests an abort.
        /// </summary>
        private int JA_MoveTypeLast = 0;
        private bool JA_MoveTypeChanged = false;
        private bool JA_BaseChanged = false;
        private bool JA_ToolChanged = false;
        private bool JA_IpoChanged = false;
        /// <summary>
        /// Backing instance for COORDINATESYSTEM; it is public, so it can also be written directly
        /// without the setter's copy.
        /// </summary>
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        private KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
        private KRC_ABORT KRC_ABORT_1 = new KRC_ABORT();
        private E6POS _M_POSITION = new E6POS();
        private E6AXIS _M_AXISPOSITION = new E6AXIS();
        private COORDSYS _JA_CoordSysActive = new COORDSYS();
        private COORDSYS JA_CoordSysActive
        {
            get
            {
                return this._JA_CoordSysActive;
            }
            set
            {
                this._JA_CoordSysActive.CopyFrom(value);
            }
        }
        private COORDSYS _JA_CoordSysLast = new COORDSYS();
        private COORDSYS JA_CoordSysLast
        {
            get
            {
                return this._JA_CoordSysLast;
            }
            set
            {
                this._JA_CoordSysLast.CopyFrom(value);
            }
        }
        private E6POS M_POSITION
        {
            get
            {
                return this._M_POSITION;
            }
            set
            {
                this._M_POSITION.CopyFrom(value);
            }
        }
        private E6AXIS M_AXISPOSITION
        {
            get
            {
                return this._M_AXISPOSITION;
            }
            set
            {
                this._M_AXISPOSITION.CopyFrom(value);
            }
        }
        /// <summary>
        /// Call once per cycle with the inputs set; the order is validate, publish button state,
        /// run the move, run the abort, derive outputs, then store this cycle's values for the next
        /// comparison.
        /// </summary>
        public void OnCycle()
        {
            // Order and error ids are per-cycle outputs and start at 0; ERROR is not cleared here
            // and is reassigned only after the move block runs.
            this.ORDERID = 0;
            this.ERRORID = 0;
            if (((this.AXISGROUPIDX < 1) || (this.AXISGROUPIDX > 5)))
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return;
            }
            // This check runs before MOVETYPE is checked, so a conflicting pair reports 548 even
            // when MOVETYPE is also invalid; it is the only early error also written to the
            // group's INTFBERRORID.
            if (((this.B_A1_JA_P && this.B_A1_JA_M)
                || ((this.B_A2_JA_P && this.B_A2_JA_M)
                || ((this.B_A3_JA_P && this.B_A3_JA_M)
                || ((this.B_A4_JA_P && this.B_A4_JA_M)
                || ((this.B_A5_JA_P && this.B_A5_JA_M)
                || ((this.B_A6_JA_P && this.B_A6_JA_M)
                || ((this.B_E1_JA_P && this.B_E1_JA_M)
                || ((this.B_E2_JA_P && this.B_E2_JA_M)
                || ((this.B_E3_JA_P && this.B_E3_JA_M)
                || ((this.B_E4_JA_P && this.B_E4_JA_M)
                || ((this.B_E5_JA_P && this.B_E5_JA_M)
                || ((this.B_E6_JA_P && this.B_E6_JA_M)
                || ((this.B_X_JA_P && this.B_X_JA_M)
                || ((this.B_Y_JA_P && this.B_Y_JA_M)
                || ((this.B_Z_JA_P && this.B_Z_JA_M)
                || ((this.B_A_JA_P && this.B_A_JA_M)
                || ((this.B_B_JA_P && this.B_B_JA_M) || (this.B_C_JA_P && this.B_C_JA_M)))))))))))))))))))
            {
                this.ERRORID = 548;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTFBERRORID = this.ERRORID;
                this.ERROR = true;
                return;
            }
            switch (this.MOVETYPE)
            {
                case 1:
                    this.M_MOVETYPE = 20;
                    this.JA_MoveTypeActive = 1;
                    break;
                case 2:
                    this.M_MOVETYPE = 21;
                    this.JA_MoveTypeActive = 2;
                    break;
                default:
                    this.ERRORID = 590;
                    this.ERROR = true;
                    return;
            }
            // Each comparison below only sets the abort request and never clears it, so a single
            // change keeps the move off until the abort block finishes.
            this.JA_MoveTypeChanged = !(this.JA_MoveTypeActive == this.JA_MoveTypeLast);
            if (this.JA_MoveTypeChanged)
            {
                this.M_EXECUTEABORT = true;
            }
            // Only BASE, TOOL and IPO_MODE are copied and compared; other COORDSYS members can
            // change without triggering an abort.
            this.JA_CoordSysActive.BASE = this.COORDINATESYSTEM.BASE;
            this.JA_BaseChanged = !(this.JA_CoordSysLast.BASE == this.JA_CoordSysActive.BASE);
            if (this.JA_BaseChanged)
            {
                this.M_EXECUTEABORT = true;
            }
            this.JA_CoordSysActive.TOOL = this.COORDINATESYSTEM.TOOL;
            this.JA_ToolChanged = !(this.JA_CoordSysLast.TOOL == this.JA_CoordSysActive.TOOL);
            if (this.JA_ToolChanged)
            {
                this.M_EXECUTEABORT = true;
            }
            this.JA_CoordSysActive.IPO_MODE = this.COORDINATESYSTEM.IPO_MODE;
            this.JA_IpoChanged = !(this.JA_CoordSysLast.IPO_MODE == this.JA_CoordSysActive.IPO_MODE);
            if (this.JA_IpoChanged)
            {
                this.M_EXECUTEABORT = true;
            }
            if (this.JOGADVANCED)
            {
                this.JA_ButtonActive = (this.B_A1_JA_P || this.B_A1_JA_M
                    || this.B_A2_JA_P || this.B_A2_JA_M
                    || this.B_A3_JA_P || this.B_A3_JA_M
                    || this.B_A4_JA_P || this.B_A4_JA_M
                    || this.B_A5_JA_P || this.B_A5_JA_M
                    || this.B_A6_JA_P || this.B_A6_JA_M
                    || this.B_E1_JA_P || this.B_E1_JA_M
                    || this.B_E2_JA_P || this.B_E2_JA_M
                    || this.B_E3_JA_P || this.B_E3_JA_M
                    || this.B_E4_JA_P || this.B_E4_JA_M
                    || this.B_E5_JA_P || this.B_E5_JA_M
                    || this.B_E6_JA_P || this.B_E6_JA_M
                    || this.B_X_JA_P || this.B_X_JA_M
                    || this.B_Y_JA_P || this.B_Y_JA_M
                    || this.B_Z_JA_P || this.B_Z_JA_M
                    || this.B_A_JA_P || this.B_A_JA_M
                    || this.B_B_JA_P || this.B_B_JA_M
                    || this.B_C_JA_P || this.B_C_JA_M);
                if (this.JA_ButtonActive)
                {
                    // Later assignments overwrite earlier ones, so when several flags are set the
                    // one furthest down wins; for example, B_A1_JA_P and B_A2_JA_M together give
                    // 4.
                    this.JA_STATE_VAL = (this.B_A1_JA_P ? 1 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A1_JA_M ? 2 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A2_JA_P ? 3 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A2_JA_M ? 4 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A3_JA_P ? 5 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A3_JA_M ? 6 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A4_JA_P ? 7 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A4_JA_M ? 8 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A5_JA_P ? 9 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A5_JA_M ? 10 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A6_JA_P ? 11 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A6_JA_M ? 12 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E1_JA_P ? 13 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E1_JA_M ? 14 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E2_JA_P ? 15 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E2_JA_M ? 16 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E3_JA_P ? 17 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E3_JA_M ? 18 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E4_JA_P ? 19 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E4_JA_M ? 20 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E5_JA_P ? 21 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E5_JA_M ? 22 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E6_JA_P ? 23 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_E6_JA_M ? 24 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_X_JA_P ? 25 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_X_JA_M ? 26 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_Y_JA_P ? 27 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_Y_JA_M ? 28 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_Z_JA_P ? 29 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_Z_JA_M ? 30 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A_JA_P ? 31 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_A_JA_M ? 32 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_B_JA_P ? 33 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_B_JA_M ? 34 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_C_JA_P ? 35 : this.JA_STATE_VAL);
                    this.JA_STATE_VAL = (this.B_C_JA_M ? 36 : this.JA_STATE_VAL);
                }
                else
                {
                    this.JA_STATE_VAL = 0;
                }
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].JOG_ADVANCED.JOG_AD_STATE_VAL = this.JA_STATE_VAL;
                // Edge detection on the any-flag value: when it goes from true to false, the state
                // value is forced to 0 and published again.
                this.JA_ButtonChanged = !(this.JA_ButtonLast == this.JA_ButtonActive);
                this.JA_ButtonLast = this.JA_ButtonActive;
                if ((this.JA_ButtonChanged && !this.JA_ButtonActive))
                {
                    this.JA_STATE_VAL = 0;
                    GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].JOG_ADVANCED.JOG_AD_STATE_VAL = this.JA_STATE_VAL;
                }
            }
            // Written every cycle, including while jogging is disabled, so the shared record
            // always follows the current enable input.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].JOG_ADVANCED.JOG_AD_ACTIVE = this.JOGADVANCED;
            this.KRC_MOVE_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.KRC_MOVE_1.CMDID = 1;
            // The move command follows JOGADVANCED only while no abort is pending, so a change
            // cycle drops the command first.
            this.KRC_MOVE_1.EXECUTECMD = (this.JOGADVANCED && (this.ERRORID == 0 && !this.M_EXECUTEABORT));
            this.KRC_MOVE_1.MOVETYPE = this.M_MOVETYPE;
            this.KRC_MOVE_1.POSITION = this.M_POSITION;
            this.KRC_MOVE_1.AXISPOSITION = this.M_AXISPOSITION;
            this.KRC_MOVE_1.VELOCITY = this.VELOCITY;
            this.KRC_MOVE_1.ACCELERATION = this.ACCELERATION;
            this.KRC_MOVE_1.COORDINATESYSTEM = this.COORDINATESYSTEM;
            // Fixed move settings: orientation type 0 and buffer mode 1. All Cartesian and
            // external-axis components are flagged valid, while S and T are not.
            this.KRC_MOVE_1.ORITYPE = 0;
            this.KRC_MOVE_1.POSVALIDX = true;
            this.KRC_MOVE_1.POSVALIDY = true;
            this.KRC_MOVE_1.POSVALIDZ = true;
            this.KRC_MOVE_1.POSVALIDA = true;
            this.KRC_MOVE_1.POSVALIDB = true;
            this.KRC_MOVE_1.POSVALIDC = true;
            this.KRC_MOVE_1.POSVALIDE1 = true;
            this.KRC_MOVE_1.POSVALIDE2 = true;
            this.KRC_MOVE_1.POSVALIDE3 = true;
            this.KRC_MOVE_1.POSVALIDE4 = true;
            this.KRC_MOVE_1.POSVALIDE5 = true;
            this.KRC_MOVE_1.POSVALIDE6 = true;
            this.KRC_MOVE_1.POSVALIDS = false;
            this.KRC_MOVE_1.POSVALIDT = false;
            this.KRC_MOVE_1.BUFFERMODE = 1;
            this.KRC_MOVE_1.OnCycle();
            // ACTIVE comes from the move block here, but further down it may be replaced by the
            // group's PRO_MOVE state.
            this.ACTIVE = this.KRC_MOVE_1.ACTIVE;
            // Move error replaces the error from this cycle's checks, then is itself overwritten
            // by a nonzero abort block error below.
            this.ERRORID = this.KRC_MOVE_1.ERRORID;
            this.ERROR = (this.ERRORID != 0);
            this.KRC_ABORT_1.AXISGROUPIDX = this.AXISGROUPIDX;
            // The abort block runs after the move block, so in a change cycle the move command is
            // already off when the abort is issued.
            this.KRC_ABORT_1.EXECUTECMD = this.M_EXECUTEABORT;
            this.KRC_ABORT_1.OnCycle();
            // The request is dropped on either outcome, so a failed abort is not retried; the next
            // cycle re-enables the move if nothing changes again.
            if ((this.KRC_ABORT_1.ERROR || this.KRC_ABORT_1.DONE))
            {
                this.M_EXECUTEABORT = false;
            }
            // An abort error replaces a move error when both are nonzero; ERROR still reflects
            // only the move error set above.
            this.ERRORID = ((this.KRC_ABORT_1.ERRORID != 0) ? this.KRC_ABORT_1.ERRORID : this.ERRORID);
            if ((this.JOGADVANCED && !this.KRC_MOVE_1.ABORTED))
            {
                this.BUSY = true;
            }
            else
            {
                if ((this.JOGADVANCED && this.KRC_MOVE_1.ABORTED))
                {
                    this.BUSY = false;
                }
            }
            // While busy jogging with a valid move type, ACTIVE mirrors the group's
            // AUTEXTSTATE.PRO_MOVE instead of the move block's ACTIVE.
            if (this.JOGADVANCED)
            {
                if (((this.MOVETYPE == 1) || (this.MOVETYPE == 2)))
                {
                    if (this.BUSY)
                    {
                        this.ACTIVE = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PRO_MOVE;
                    }
                }
            }
            // These values are stored after all comparisons, so the next cycle compares against
            // this cycle's values.
            this.JA_MoveTypeLast = this.JA_MoveTypeActive;
            this.JA_CoordSysLast.BASE = this.JA_CoordSysActive.BASE;
            this.JA_CoordSysLast.TOOL = this.JA_CoordSysActive.TOOL;
            this.JA_CoordSysLast.IPO_MODE = this.JA_CoordSysActive.IPO_MODE;
            // While an abort is pending, ORDERID reports the abort block's order id and the move
            // order id is skipped.
            if (this.M_EXECUTEABORT)
            {
                this.ORDERID = this.KRC_ABORT_1.ORDERID;
                return;
            }
            // Otherwise the move order id is reported only while jogging without error; in every
            // other case ORDERID stays 0.
            if ((this.JOGADVANCED && this.ERRORID == 0))
            {
                this.ORDERID = this.KRC_MOVE_1.ORDERID;
            }
        }
    }
}

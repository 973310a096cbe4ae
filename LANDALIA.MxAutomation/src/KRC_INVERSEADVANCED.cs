/*
 * Runs command 57 through an inner MXA_EXECUTECOMMAND block, one step per OnCycle call. It writes
 * a Cartesian POSITION, START_AXIS values, COORDINATESYSTEM indices and three flags into the axis
 * group's shared GLOBAL command parameters, and reads back axis values and a status number.
 * OnCycle must be called repeatedly while EXECUTECMD is held true. NSTATE then moves from 0 (write
 * parameters and wait for data) to 1 (data captured), and then to 2 (inner DONE, result published)
 * or 9 (inner ERROR). Dropping EXECUTECMD resets the state, ERRORID and the published
 * AXISPOSITION, and ERROR and DONE are derived again at the end of every cycle.
 */
namespace MxA
{
    public class KRC_INVERSEADVANCED
    {
        public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public bool POSVALIDS;
		public bool POSVALIDT;
		public bool CHECKSOFTEND;
		/// <summary>
		/// The inner block does the command handshake and keeps its own state between calls, so it
		/// is cycled on every pass after its inputs are set.
		/// </summary>
		MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
		/// <summary>
		/// NSTATE is set back to 0 only while EXECUTECMD is false, so states 2 and 9 persist until
		/// the command is released.
		/// </summary>
		short NSTATE;
		int NORDERID;
		/// <summary>
		/// Holds return slot 12 as captured in state 0; it is converted to an error number only
		/// once NSTATE reaches 2.
		/// </summary>
		float ERR_STATUS;
		short NERR;
		int ACTUALPOSITION;
        /// <summary>
        /// The setter copies fields into the existing _POSITION instance, so the reference handed
        /// out by the getter stays the same; the values are read when parameters are written.
        /// </summary>
        public E6POS POSITION
        {
            set
            {
                _POSITION.CopyFrom(value);
            }
            get
            {
                return _POSITION;
            }
        }
        public E6POS _POSITION = new E6POS();
        public E6AXIS START_AXIS
        {
            set
            {
                _START_AXIS.CopyFrom(value);
            }
            get
            {
                return _START_AXIS;
            }
        }
        public E6AXIS _START_AXIS = new E6AXIS();
        public COORDSYS COORDINATESYSTEM
        {
            set
            {
                _COORDINATESYSTEM.CopyFrom(value);
            }
            get
            {
                return _COORDINATESYSTEM;
            }
        }
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        public bool BUSY
        {
            get;
            private set;
        }
        public bool DONE
        {
            get;
            private set;
        }
        public bool ABORTED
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
        /// Copied from M_POSITION only on reset and in state 2, so it shows either zeros or the
        /// last completed result.
        /// </summary>
        public E6AXIS AXISPOSITION
        {
            get
            {
                return _AXISPOSITION;
            }
            private set
            {
                _AXISPOSITION.CopyFrom(value);
            }
        }
        public E6AXIS _AXISPOSITION = new E6AXIS();
        /// <summary>
        /// This is scratch storage for returned axis values; the getter returns the instance
        /// itself, so the field writes below change it in place.
        /// </summary>
        E6AXIS M_POSITION
        {
            get
            {
                return _M_POSITION;
            }
            set
            {
                _M_POSITION.CopyFrom(value);
            }
        }
        E6AXIS _M_POSITION = new E6AXIS();



        public void OnCycle()
        {
            // Reste auf Null
            ORDERID = 0;
            // Gruppen-Nr. 端berpr端fen
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                // An index outside 1..5, such as 0 or 6, fails with 506 before
                // GLOBAL.KRC_AXISGROUPREFARR is touched; the early return leaves BUSY and DONE at
                // their last values and skips the inner block.
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // Fehler nach Reset zur端cksetzen
            if (!EXECUTECMD)
            {
                // ERROR is not cleared here; it is recomputed from ERRORID at the end of the
                // cycle.
                ERRORID = 0;
            }

            // External Execution/Reset
            if (!EXECUTECMD)
            {
                // Releasing EXECUTECMD is the only way back to state 0; it also zeroes the scratch
                // position so that a stale result is not published.
                NSTATE = 0;
                NORDERID = 0;
                M_POSITION.A1 = 0;
                M_POSITION.A2 = 0;
                M_POSITION.A3 = 0;
                M_POSITION.A4 = 0;
                M_POSITION.A5 = 0;
                M_POSITION.A6 = 0;
                M_POSITION.E1 = 0;
                M_POSITION.E2 = 0;
                M_POSITION.E3 = 0;
                M_POSITION.E4 = 0;
                M_POSITION.E5 = 0;
                M_POSITION.E6 = 0;
                // The setter copies, so AXISPOSITION and M_POSITION stay separate instances.
                AXISPOSITION = M_POSITION;
            }

            #region Command call at command no 57

            // All inputs are assigned again every cycle; EXECUTE follows EXECUTECMD, so the inner
            // block sees its edges.
            this.MXA_EXECUTECOMMAND_0.AXISGROUPIDX = AXISGROUPIDX;
            this.MXA_EXECUTECOMMAND_0.EXECUTE = EXECUTECMD;
            this.MXA_EXECUTECOMMAND_0.CMDID = 57;
            this.MXA_EXECUTECOMMAND_0.BUFFERMODE = 0;
            this.MXA_EXECUTECOMMAND_0.COMMANDSIZE = 2;
            this.MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = true;
            this.MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = false;
            this.MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
            // This must run after the inputs are set and before its WRITECMDPAR, READCMDDATARET,
            // DONE and ERROR outputs are checked below.
            this.MXA_EXECUTECOMMAND_0.OnCycle();
            if (this.MXA_EXECUTECOMMAND_0.WRITECMDPAR == true && NSTATE == 0)
            {
                // Parameter layout: bool slots 1-3 hold the flags, int slots 1-2 hold status and
                // turn, real slots 1-12 hold the pose and E1-E6, real slots 13-24 hold the start
                // axes, and int slots 3-5 hold tool, base and IPO mode. This is written only in
                // state 0.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = CHECKSOFTEND;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[2] = POSVALIDS;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[3] = POSVALIDT;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = POSITION.STATUS;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = POSITION.TURN;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = POSITION.X;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = POSITION.Y;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = POSITION.Z;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = POSITION.A;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = POSITION.B;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = POSITION.C;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = POSITION.E1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = POSITION.E2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = POSITION.E3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10] = POSITION.E4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11] = POSITION.E5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12] = POSITION.E6;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[13] = START_AXIS.A1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[14] = START_AXIS.A2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[15] = START_AXIS.A3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[16] = START_AXIS.A4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[17] = START_AXIS.A5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[18] = START_AXIS.A6;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[19] = START_AXIS.E1;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[20] = START_AXIS.E2;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[21] = START_AXIS.E3;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[22] = START_AXIS.E4;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[23] = START_AXIS.E5;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[24] = START_AXIS.E6;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.TOOL);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.BASE);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(COORDINATESYSTEM.IPO_MODE);
            }
            if (this.MXA_EXECUTECOMMAND_0.READCMDDATARET == true && NSTATE == 0)
            {
                // Return slots 1-6 fill A1-A6 and slots 9-11 fill E1-E3; slots 7 and 8 are not
                // read. E4-E6 are not filled here, so they keep what the reset wrote.
                M_POSITION.A1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                M_POSITION.A2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                M_POSITION.A3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                M_POSITION.A4 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                M_POSITION.A5 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                M_POSITION.A6 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                M_POSITION.E1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                M_POSITION.E2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
                M_POSITION.E3 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
                ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
                // Moving to state 1 stops the return data from being read again on later cycles.
                NSTATE = 1;
            }
            if (MXA_EXECUTECOMMAND_0.DONE == true && NSTATE == 1)
            {
                // DONE advances only from state 1, so completion is published only after return
                // data has been captured.
                NSTATE = 2;
            }
            if (MXA_EXECUTECOMMAND_0.ERROR == true)
            {
                // State 9 blocks the move to state 2, and the inner block's error number is passed
                // out.
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_0.ERRORID;
            }
            if (NSTATE == 2)
            {
                // This runs on every cycle while in state 2, republishing the same captured values
                // until EXECUTECMD drops.
                AXISPOSITION = M_POSITION;
                NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);
                // Maps the returned status to an error number; values not listed leave ERRORID
                // unchanged. For example, a status of -3 gives 539, which makes ERROR true and
                // DONE false, although AXISPOSITION has still been copied.
                switch (NERR)
                {
                    case -1:
                        {
                            ERRORID = 538;
                        }
                        break;
                    case -3:
                        {
                            ERRORID = 539;
                        }
                        break;
                    case -4:
                        {
                            ERRORID = 540;
                        }
                        break;
                    case 1:
                        {
                            ERRORID = 541;
                        }
                        break;
                    case 2:
                        {
                            ERRORID = 542;
                        }
                        break;
                    case 3:
                        {
                            ERRORID = 547;
                        }
                        break;
                    case 4:
                        {
                            ERRORID = 549;
                        }
                        break;
                    case 0:
                        {
                            ERRORID = 0;
                        }
                        break;
                }
            }
            // ERROR is finally set from ERRORID alone, overriding the assignments made earlier in
            // this cycle.
            ERROR = ERRORID != 0;
            #endregion
            BUSY = MXA_EXECUTECOMMAND_0.BUSY;
            // DONE is suppressed whenever ERROR is set, including for the status-mapped errors.
            DONE = MXA_EXECUTECOMMAND_0.DONE && !ERROR;
            // ORDERID is zeroed at the start of every call, so it stays 0 when the group index
            // check returns early.
            ORDERID = MXA_EXECUTECOMMAND_0.ORDERID;
        }

    }
}

/*
 * Reads one workspace entry for an axis group from the controller. It does this in three requests
 * in a row, all using command 51 and differing only in the selector written to the third integer
 * parameter. OnCycle is meant to be called every cycle: it checks the axis group, restarts the
 * sequence while EXECUTECMD is false, and enables only the command block whose stage matches
 * NSTATE. The first request returns the mode, the second fills the twelve A limits of a private
 * AXBOX buffer, and the third fills its twelve E limits. The mode and the buffer are published,
 * and DONE raised, only once all three have returned; a failed request parks the sequence in state
 * 9 until EXECUTECMD drops.
 */
namespace MxA
{
    /// <summary>
    /// Read the extended workspace parameters for a specific<para/>
    /// Position index of the extended workspace monitoring <para/>
    /// (rectangular and cuboid),<para/>
    /// Cone index of the axis-specific workspace monitoring <para/>
    /// (axis 1 - 6)
    /// </summary>
    public class KRC_READAXWORKSPACE
    {
        /// <summary>
        /// One command block per stage, so each keeps its own handshake state; stage 0 uses this
        /// one and stages 1 and 2 use the next two.
        /// </summary>
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();

        #region Inputs

        /// <summary>
        /// 1: robot<para/>
        /// 2: positioner 1<para/>
        /// 3: positioner 2<para/>
        /// 4: positioner 3<para/>
        /// 5: positioner 4<para/>
        /// </summary>
        public short AXISGROUPIDX = 0;

        /// <summary>
        /// Execute
        /// </summary>
        public bool EXECUTECMD = false;

        /// <summary>
        /// Number of the entry to read; every stage writes it, widened by INT_TO_DINT, into
        /// CMDPARINT[1] of the axis group's command.
        /// </summary>
        public short WORKSPACENO = 0;
        #endregion

        #region Outputs

        /// <summary>
        /// The read function is complete if DONE =TRUE<para/>
        /// DONE = (StateMachineFinishd)<para/>
        /// output DONE is set when the function is finished<para/>
        /// function is finished when state machine is in 3
        /// </summary>
        public bool DONE
        {
            get;
            private set;
        } = false;

        public short WORKSPACEMODE
        {
            get;
            private set;
        } = 0;
        /// <summary>
        /// The setter passes the value to CopyFrom of the existing object and never replaces the
        /// reference, so a caller holding the returned AXBOX sees it change in place.
        /// </summary>
        public AXBOX WORKSPACEDATA
        {
            get
            {
                return _WORKSPACEDATA;
            }
            private set
            {
                _WORKSPACEDATA.CopyFrom(value);
            }
        }
        public AXBOX _WORKSPACEDATA = new AXBOX();

        /// <summary>
        /// then an error has occurred
        /// </summary>
        public bool ERROR
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// if an error is occurred,the function outputs ERROR=TRUE and<para/>
        /// indicates an error number by ERRORID.<para/>
        /// </summary>
        public int ERRORID
        {
            get;
            private set;
        } = 0;

        /// <summary>
        /// Order number of the active stage; because it is cleared at the start of every cycle, it
        /// reads 0 while idle, after completion and in state 9.
        /// </summary>
        public int ORDERID
        {
            get;
            private set;
        } = 0;
        #endregion

        #region Locales
        /// <summary>
        /// Stage counter: 0 waits for the mode, 1 for the A limits, 2 for the E limits, 3 means
        /// finished and 9 means a request failed. Only a cycle with EXECUTECMD false sets it back
        /// to 0.
        /// </summary>
        private short NSTATE = 0;
        /// <summary>
        /// Holds the mode until state 3, so WORKSPACEMODE never shows a value from an unfinished
        /// sequence.
        /// </summary>
        private short M_WORKSPACEMODE = 0;
        /// <summary>
        /// Collects the limits across stages 1 and 2 before they are published; like the output
        /// property, its setter hands the value to CopyFrom of the single backing object.
        /// </summary>
        private AXBOX M_WORKSPACEDATA
        {
            get
            {
                return _M_WORKSPACEDATA;
            }
            set
            {
                _M_WORKSPACEDATA.CopyFrom(value);
            }
        }
        private AXBOX _M_WORKSPACEDATA = new AXBOX();
        #endregion

        /// <summary>
        /// Called every cycle
        /// </summary>
        public void OnCycle()
        {
            #region Default
            // Both are recomputed every cycle, so an error number shows only in cycles where a
            // failing command block still reports ERROR.
            ORDERID = 0;
            ERRORID = 0;
            #endregion

            #region Input Arguments
            // Valid groups are 1 to 5. For any other value the call returns before any command
            // block is cycled, and DONE and the data outputs keep their last values.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            #endregion

            #region Reset
            // Dropping EXECUTECMD restarts the sequence and clears the buffer; the assignment at
            // the end of this block also zeroes the published limits.
            if (!EXECUTECMD)
            {
                NSTATE = 0;
                M_WORKSPACEMODE = 0;
                M_WORKSPACEDATA.A1_N = 0f;
                M_WORKSPACEDATA.A2_N = 0f;
                M_WORKSPACEDATA.A3_N = 0f;
                M_WORKSPACEDATA.A4_N = 0f;
                M_WORKSPACEDATA.A5_N = 0f;
                M_WORKSPACEDATA.A6_N = 0f;
                M_WORKSPACEDATA.A1_P = 0f;
                M_WORKSPACEDATA.A2_P = 0f;
                M_WORKSPACEDATA.A3_P = 0f;
                M_WORKSPACEDATA.A4_P = 0f;
                M_WORKSPACEDATA.A5_P = 0f;
                M_WORKSPACEDATA.A6_P = 0f;
                M_WORKSPACEDATA.E1_N = 0f;
                M_WORKSPACEDATA.E2_N = 0f;
                M_WORKSPACEDATA.E3_N = 0f;
                M_WORKSPACEDATA.E4_N = 0f;
                M_WORKSPACEDATA.E5_N = 0f;
                M_WORKSPACEDATA.E6_N = 0f;
                M_WORKSPACEDATA.E1_P = 0f;
                M_WORKSPACEDATA.E2_P = 0f;
                M_WORKSPACEDATA.E3_P = 0f;
                M_WORKSPACEDATA.E4_P = 0f;
                M_WORKSPACEDATA.E5_P = 0f;
                M_WORKSPACEDATA.E6_P = 0f;
                WORKSPACEDATA = M_WORKSPACEDATA;
            }
            #endregion

            #region State 0 read mode
            MXA_EXECUTECOMMAND_0.AXISGROUPIDX = AXISGROUPIDX;
            // The NSTATE condition enables this block only in stage 0; once the stage advances,
            // its EXECUTE drops and control passes to the next block.
            MXA_EXECUTECOMMAND_0.EXECUTE = EXECUTECMD && (NSTATE == 0);
            MXA_EXECUTECOMMAND_0.CMDID = 51;
            MXA_EXECUTECOMMAND_0.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_0.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_0.OnCycle();
            // The NSTATE check stops this block from overwriting the axis group's shared command
            // parameters after a later stage has taken over.
            if (MXA_EXECUTECOMMAND_0.WRITECMDPAR && (NSTATE == 0))
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(WORKSPACENO);
                // prepare for get global area
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = 1; // read mode
            }
            // Return values arrive as reals, and REAL_TO_INT turns the first one into the mode.
            // Setting NSTATE to 1 here lets the next block, which runs further down, see EXECUTE
            // true in this same cycle.
            if (MXA_EXECUTECOMMAND_0.READCMDDATARET && (NSTATE == 0))
            {
                M_WORKSPACEMODE = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
                NSTATE = 1;
            }
            // State 9 matches no stage, so no block is enabled again until a reset.
            if (MXA_EXECUTECOMMAND_0.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_0.ERRORID;
            }
            #endregion

            #region State 2 read mode
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD && (NSTATE == 1);
            MXA_EXECUTECOMMAND_1.CMDID = 51;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            // Writes the same slots as stage 0, but selector 2 requests the A limits.
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR && (NSTATE == 1))
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(WORKSPACENO);
                //request area
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = 2;
            }
            // Return slots 1 to 6 are the negative limits and slots 7 to 12 the positive ones, in
            // axis order; for example, slot 9 is 9 - 6 = 3, so it lands in A3_P.
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET && (NSTATE == 1))
            {
                M_WORKSPACEDATA.A1_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                M_WORKSPACEDATA.A2_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                M_WORKSPACEDATA.A3_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                M_WORKSPACEDATA.A4_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                M_WORKSPACEDATA.A5_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                M_WORKSPACEDATA.A6_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                M_WORKSPACEDATA.A1_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
                M_WORKSPACEDATA.A2_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
                M_WORKSPACEDATA.A3_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                M_WORKSPACEDATA.A4_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
                M_WORKSPACEDATA.A5_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
                M_WORKSPACEDATA.A6_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
                NSTATE = 2;
            }
            if (MXA_EXECUTECOMMAND_1.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }
            #endregion

            #region State 3 read mode
            MXA_EXECUTECOMMAND_2.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_2.EXECUTE = EXECUTECMD && (NSTATE == 2);
            MXA_EXECUTECOMMAND_2.CMDID = 51;
            MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_2.OnCycle();
            // Selector 3 requests the E limits, again guarded by NSTATE so that only this stage
            // writes the shared parameters.
            if (MXA_EXECUTECOMMAND_2.WRITECMDPAR && (NSTATE == 2))
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(WORKSPACENO);
                //request area
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = 3;
            }
            // Uses the same layout as stage 1: slot 4 fills E4_N and slot 10 fills E4_P.
            if (MXA_EXECUTECOMMAND_2.READCMDDATARET && (NSTATE == 2))
            {
                M_WORKSPACEDATA.E1_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                M_WORKSPACEDATA.E2_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                M_WORKSPACEDATA.E3_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                M_WORKSPACEDATA.E4_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                M_WORKSPACEDATA.E5_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                M_WORKSPACEDATA.E6_N = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                M_WORKSPACEDATA.E1_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
                M_WORKSPACEDATA.E2_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
                M_WORKSPACEDATA.E3_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                M_WORKSPACEDATA.E4_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
                M_WORKSPACEDATA.E5_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
                M_WORKSPACEDATA.E6_P = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
                NSTATE = 3;
            }
            if (MXA_EXECUTECOMMAND_2.ERROR)
            {
                NSTATE = 9;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_2.ERRORID;
            }
            #endregion

            #region Output
            // DONE follows NSTATE alone, so it stays true in every cycle after completion until
            // EXECUTECMD drops.
            DONE = (NSTATE == 3) ? true : false;
            if (NSTATE == 3)
            {
                // WORKSPACEMODE is written only here, and WORKSPACEDATA only here and at reset, so
                // the outputs change only when all three requests have succeeded.
                WORKSPACEMODE = M_WORKSPACEMODE;
                WORKSPACEDATA = M_WORKSPACEDATA;
                ERROR = false;
                ERRORID = 0;
            }
            // Derives the final ERROR from ERRORID, overriding the earlier assignments; in state
            // 3, ERRORID was just cleared, so ERROR ends false.
            ERROR = (ERRORID == 0) ? false : true;
            #endregion

            #region Select/collect output orders
            // Picks the order number of the block whose stage is active after this cycle's
            // transitions; for example, if stage 0 finished in this cycle, NSTATE is 1 and the
            // second block's number is reported.
            if (EXECUTECMD && (NSTATE == 0)) // State 0 read mode
                ORDERID = MXA_EXECUTECOMMAND_0.ORDERID;
            else if (EXECUTECMD && (NSTATE == 1)) // State 2 read mode
                ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
            else if (EXECUTECMD && (NSTATE == 2)) // State 3 read mode
                ORDERID = MXA_EXECUTECOMMAND_2.ORDERID;
            #endregion

        }
    }
}

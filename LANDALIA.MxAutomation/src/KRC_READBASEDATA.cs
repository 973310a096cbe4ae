namespace MxA
{
    /// <summary>
    /// Reads the specified base.<para/>
    /// 
    /// </summary>
    public class KRC_READBASEDATA
    {
        /// <summary>
        /// Single command instance driven directly by EXECUTECMD, so its own edge handling decides
        /// when a new read starts.
        /// </summary>
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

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

        public short BASENO = 0;
        #endregion

        #region Outputs

        /// <summary>
        /// The function is complete if DONE =TRUE<para/>
        /// DONE = (StateMachineFinishd)<para/>
        /// output DONE is set when the function is finished, therefore the state machine is in 3
        /// </summary>
        public bool DONE
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Return the read Basedata.
        /// </summary>
        public FRAME BASEDATA
        {
            get
            {
                return _BASEDATA;
            }
            private set
            {
                _BASEDATA.CopyFrom(value);
            }
        }
        public FRAME _BASEDATA = new FRAME();

        /// <summary>
        /// If an error has occurred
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

        public int ORDERID
        {
            get;
            private set;
        } = 0;
        #endregion

        #region Locales
        #endregion

        /// <summary>
        /// Called every cycle
        /// </summary>
        public void OnCycle()
        {
            #region Default
            ORDERID = 0;
            ERRORID = 0;
            #endregion

            #region Input Arguments
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                // Returns before the command runs, so ERROR stays true while DONE keeps its last
                // value.
                ERRORID = 506;// wrong AXISGROUPNO
                ERROR = true;
                return;
            }
            #endregion

            #region write and read action
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            // Command 22 takes the base number in CMDPARINT[1] and returns X, Y, Z, A, B, C in
            // return slots 1 to 6.
            MXA_EXECUTECOMMAND_1.CMDID = 22;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // Written only in the cycle the command asks for parameters, as the parameter
                // array is shared by all commands of the group.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(BASENO);
            }
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                // Writes straight into the instance behind BASEDATA; the private setter is not
                // used, so values appear as soon as the data returns, before DONE.
                BASEDATA.X = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
                BASEDATA.Y = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
                BASEDATA.Z = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
                BASEDATA.A = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
                BASEDATA.B = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                BASEDATA.C = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
            }
            #endregion

            #region Output
            // Status is taken from the command each cycle, so DONE and ERROR follow it and are not
            // latched here.
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = (ERRORID == 0) ? false : true;
            #endregion

            #region Select/collect output orders
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
            #endregion

        }
    }
}

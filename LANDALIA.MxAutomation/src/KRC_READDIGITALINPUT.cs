namespace MxA
{
    /// <summary>
    /// Reads the specified digital input.<para/>
    /// 
    /// </summary>
    public class KRC_READDIGITALINPUT
    {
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
        /// Execute, each rising edge gets order
        /// </summary>
        public bool EXECUTECMD = false;

        public short NUMBER = 0;
        #endregion

        #region Outputs

        /// <summary>
        /// The command is complete if DONE =TRUE<para/>
        /// DONE = (StateMachineFinishd)<para/>
        /// output DONE is set when the command has ended (without error), therefore the state machine is in state "ENDE_A"
        /// </summary>
        public bool DONE
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Value of the read digital input.
        /// </summary>
        public bool VALUE
        {
            get;
            private set;
        } = false;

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
                // Returns before the command runs, so ERROR stays true while DONE and VALUE keep
                // their last values.
                ERRORID = 506;// wrong AXISGROUPNO
                ERROR = true;
                return;
            }
            #endregion

            #region write and read action
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 8; //Command Number for INPUT(x)
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // The input number goes into CMDPARINT[1] only in the cycle the command requests
                // parameters.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(NUMBER);
            }
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                // The value comes back as a real and is converted to bool; VALUE keeps its last
                // state until the next read returns.
                VALUE =  GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
            }
            #endregion

            #region Output
            // DONE, ERROR and ORDERID mirror the command every cycle and are not latched here.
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

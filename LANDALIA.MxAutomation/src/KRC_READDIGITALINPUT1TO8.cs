namespace MxA
{
    /// <summary>
    /// Reads the status of the digital inputs 1-8.
    /// Updated each IPO-tick.
    /// </summary>
    public class KRC_READDIGITALINPUT1TO8
    {
        #region Inputs

        /// <summary>
        /// 1: robot<para/>
        /// 2: positioner 1<para/>
        /// 3: positioner 2<para/>
        /// 4: positioner 3<para/>
        /// 5: positioner 4<para/>
        /// </summary>
        public short AXISGROUPIDX = 0;

        #endregion

        #region Outputs

        /// <summary>
        /// The axis group is online and initialized.
        /// </summary>
        public bool VALID
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN1
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN2
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN3
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN4
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN5
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN6
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN7
        {
            get;
            private set;
        } = false;

        /// <summary>
        /// Physical input is set by PLC.
        /// </summary>
        public bool IN8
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
        #endregion

        #region Locales
        #endregion

        /// <summary>
        /// Called every cycle
        /// </summary>
        public void OnCycle()
        {
            #region Input Arguments
            // No command is issued: the states come straight from the shared group state, and an
            // invalid index returns before any of it is read.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;// wrong AXISGROUPNO
                ERROR = true;
                return;
            }
            #endregion

            #region read datas

            // Error is cleared only once the index is valid, so after a bad index it stays set
            // until a valid one is given.
            ERRORID = 0;
            ERROR = false;

            // VALID needs both ONLINE and INITIALIZED; the inputs below are read regardless, so
            // they only mean something while VALID is true.
            VALID = ((GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE == true) && (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED == true)) ? true : false;

            // Bit 0 of IN_VAL_1TO8 is input 1 up to bit 7 for input 8; for example a value of 5
            // sets IN1 and IN3.
            IN1 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 0);
            IN2 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 1);
            IN3 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 2);
            IN4 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 3);
            IN5 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 4);
            IN6 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 5);
            IN7 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 6);
            IN8 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8, 7);
            #endregion
        }
    }
}

/*
 * Reads three values from the controller for one axis group by issuing command 37 for direct
 * execution through an internal MXA_EXECUTECOMMAND instance. OnCycle is called cyclically with
 * EXECUTECMD held. When the command block signals READCMDDATARET, slots 1 to 3 of the group's
 * shared CMDDATARETURN array are converted into COUNT, MAXWAITTIME and MODE.
 */
namespace MxA
{
    public class KRC_GETADVANCE
    {
        #region Internal Subroutine(s)

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        #endregion

        #region Application Properties

        // Inputs
        public short AXISGROUPIDX;
        public bool EXECUTECMD;

        // Outputs
        public bool DONE { get; private set; }
        public short COUNT { get; private set; }
        public short MAXWAITTIME { get; private set; }
        public short MODE { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }

        #endregion

        public void OnCycle()
        {
            ORDERID = 0;

            // Valid group indices are 1 to 5. Outside that range the call stops here with error
            // 506, so DONE and the three values keep what an earlier cycle left.
            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 37;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            // In cycles that do not flag returned data, the three outputs keep their previous
            // values.
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                COUNT = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
                MAXWAITTIME = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2]);
                MODE = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3]);
            }

            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

/*
 * Brings an axis group into the initialized state by sending command 31 whenever the group is
 * online. It then checks the version numbers the controller returns against the constants held
 * here. The block writes its own version into the group's shared record and resets that record
 * while the group is offline. On a matching reply it stores the returned velocity and acceleration
 * values in the shared record and sets INITIALIZED.
 */
namespace MxA
{
    public class KRC_INITIALIZE
    {
        #region Internal Subroutine(s)

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        MXA_RESETCOMMAND MXA_RESETCOMMAND_1 = new MXA_RESETCOMMAND();

        #endregion

        #region Application Properties

        // Inputs
        public short AXISGROUPIDX;

        // Outputs
        public bool DONE { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int KRC_SERIAL { get; private set; }
        public int KRC_MAJOR { get; private set; }
        public int KRC_MINOR { get; private set; }
        public int KRC_REVISION { get; private set; }
        public int KRC_ABSACCUR { get; private set; }
        public int PLC_MAJOR { get; private set; }
        public int PLC_MINOR { get; private set; }
        public int PLC_REVISION { get; private set; }
        public int ORDERID { get; private set; }

        #endregion

        public void OnCycle()
        {
            ORDERID = 0;

            // These constants are written before the index check, so they are set as outputs even
            // when the call fails with 506.
            PLC_MAJOR = 6;
            PLC_MINOR = 0;
            PLC_REVISION = 0;

            if ((AXISGROUPIDX < 1) || (AXISGROUPIDX > 5))
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].PLC_MAJOR = PLC_MAJOR;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].PLC_MINOR = PLC_MINOR;

            // While the group is offline, INITIALIZED is cleared and the reset block runs for the
            // group on every cycle. ERRORID is also cleared here; elsewhere in this method it is
            // only set or kept.
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE)
            {
                ERRORID = 0;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED = false;
                MXA_RESETCOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                MXA_RESETCOMMAND_1.OnCycle();
            }

            // Before initialization, any pending command in the shared slot other than command 31
            // is discarded by zeroing its ID and order ID. A command ID of 0 is left as it is.
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED &&
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID > 0 &&
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID != 31)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID = 0;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID = 0;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            // EXECUTE follows ONLINE, so the command starts by itself once the group is online,
            // with no separate trigger input.
            MXA_EXECUTECOMMAND_1.EXECUTE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
            MXA_EXECUTECOMMAND_1.CMDID = 31;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = true;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                // Return slots 1 to 7, 11 and 12 are read; slots 8 to 10 are not used. The serial
                // and version values go through REAL_TO_DINT, while KRC_ABSACCUR uses a plain
                // cast, which truncates toward zero.
                KRC_SERIAL = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
                KRC_MAJOR = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2]);
                KRC_MINOR = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3]);
                KRC_REVISION = GLOBAL.REAL_TO_DINT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4]);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_VEL_CP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].DEF_ACC_CP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
                KRC_ABSACCUR = (int)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].VEL_MAX_CP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ACC_MAX_CP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];

                // The controller's major version must equal PLC_MAJOR and its minor version must
                // be at least PLC_MINOR. For example, a reply of 6 and 2 passes, while 7 and 0
                // fails with 503, which is also copied into the shared INTERRORID.
                if ((KRC_MAJOR == PLC_MAJOR) && (KRC_MINOR >= PLC_MINOR))
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED = true;
                }
                else
                {
                    ERRORID = 503;
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID = ERRORID;
                }

            }

            DONE = MXA_EXECUTECOMMAND_1.DONE;

            // A 503 raised above takes precedence. The command block's error code is used only
            // when no local error is set.
            if (ERRORID == 0)
            {
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }

            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

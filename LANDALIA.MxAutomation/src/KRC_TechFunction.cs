/*
 * Sends a technology function call to one axis group, with up to 40 boolean, integer and real
 * parameters and a function number, over both direct and queued execution. OnCycle first checks
 * the group index and the parameter count, then checks that every slot past the count is empty.
 * Next it steps an owned MXA_EXECUTECOMMAND with a command size of 3, and when that block raises
 * WRITECMDPAR it copies all 40 slots of each array into the group's command parameters.
 */
namespace MxA
{
    public class KRC_TECHFUNCTION
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public bool BUSY
        {
            get; private set;
        }
        public bool ACTIVE
        {
            get; private set;
        }
        public bool DONE
        {
            get; private set;
        }
        public bool ABORTED
        {
            get; private set;
        }
        public bool ERROR
        {
            get; private set;
        }
        public int ERRORID
        {
            get; private set;
        }
        public int ORDERID
        {
            get; private set;
        }



        public short AXISGROUPIDX = 0;
        public bool EXECUTECMD = false;
        public short TECHFUNCTIONID = 0;
        public short PARAMETERCOUNT = 0;
        public short BUFFERMODE = 0;
        public BOOL_ARRAY_40 BOOL_DATA;
        public INT32_ARRAY_40 INT_DATA;
        public REAL_ARRAY_40 REAL_DATA;
        /// <summary>
        /// This is the loop counter for both loops in OnCycle, and each loop sets it before use.
        /// </summary>
        private short I;

        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // A count outside 1 to 40 gives error 521, which is also stored in the group's
            // INTFBERRORID, and the command block is not stepped.
            if (PARAMETERCOUNT < 1 || PARAMETERCOUNT > 40)
            {
                ERRORID = 521;
                ERROR = true;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                return;
            }

            // Slots run from 1 to 40, so with PARAMETERCOUNT 3, slots 4 to 40 must all be false, 0
            // and 0. INT_DATA[5] = 7 would stop the cycle here with error 522.
            for (I = (short)(PARAMETERCOUNT + 1); I <= 40; I++)
            {
                if (BOOL_DATA[I] || INT_DATA[I] != 0 || REAL_DATA[I] != 0)
                {
                    ERRORID = 522;
                    ERROR = true;
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                    return;
                }
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 35;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 3;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // The function number goes in integer slot 41, after the 40 parameter slots. All
                // 40 slots are copied whatever PARAMETERCOUNT is, and the check above keeps the
                // unused ones zeroed.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[41] = GLOBAL.INT_TO_DINT(TECHFUNCTIONID);
                for (I = 1; I <= 40; I++)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[I] = BOOL_DATA[I];
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[I] = INT_DATA[I];
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[I] = REAL_DATA[I];
                }
            }

            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = (ERRORID != 0);
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

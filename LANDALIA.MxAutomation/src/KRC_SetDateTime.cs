/*
 * Queues a command that sets the controller's date and time through one axis group. OnCycle checks
 * the group index and steps an owned MXA_EXECUTECOMMAND with a fixed buffer mode of 2 and queued
 * execution only. YEAR through SECOND go into integer slots 1 to 6 on the cycle WRITECMDPAR is
 * raised, and the command block's status is copied to the outputs.
 */
namespace MxA
{
    public class KRC_SETDATETIME
    {
        private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

        public bool BUSY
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
        /// <summary>
        /// The six fields are sent as given, with no check that they make a real date, so MONTH 13
        /// or DAY 0 would be written unchanged.
        /// </summary>
        public short YEAR = 0;
        public short MONTH = 0;
        public short DAY = 0;
        public short HOUR = 0;
        public short MINUTE = 0;
        public short SECOND = 0;

        public void OnCycle()
        {
            ORDERID = 0;

            // A group outside 1 to 5 sets error 506 and returns before the command block runs,
            // which leaves BUSY, DONE and ABORTED at their previous values.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 80;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 2;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // The slot order sets the mapping: slot 1 is the year, 2 the month, 3 the day, 4
                // the hour, 5 the minute and 6 the second.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(YEAR);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(MONTH);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(DAY);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(HOUR);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5] = GLOBAL.INT_TO_DINT(MINUTE);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[6] = GLOBAL.INT_TO_DINT(SECOND);
            }

            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = (ERRORID != 0);
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}

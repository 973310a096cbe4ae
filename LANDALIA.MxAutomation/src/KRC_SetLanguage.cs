/*
 * Queues a command that changes the language through one axis group and sends the single LANGUAGE
 * value in integer slot 1. OnCycle checks the group index and steps an owned MXA_EXECUTECOMMAND
 * with a fixed buffer mode of 2 and queued execution only. It writes the slot when WRITECMDPAR is
 * raised and copies the command block's status.
 */
namespace MxA
{
    public class KRC_SETLANGUAGE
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
        /// This value is sent as given, with no range check in this block.
        /// </summary>
        public short LANGUAGE = 0;

        public void OnCycle()
        {
            ORDERID = 0;

            // An invalid group gives error 506 and skips the command block, and ERROR then stays
            // true until a later valid cycle sets it again from the block's ERRORID.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 79;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 2;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(LANGUAGE);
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

/*
 * Queues a distance-based output trigger for one axis group. OnCycle checks the group and steps an
 * owned MXA_EXECUTECOMMAND with the caller's BUFFERMODE and queued execution only. On the cycle
 * that block raises WRITECMDPAR, the trigger settings are spread over the boolean, integer and
 * real parameter slots, and then the block's status is copied to the outputs.
 */
namespace MxA
{
    public class KRC_SETDISTANCETRIGGER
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
        /// DISTANCE, DELAY and OUTPUT are sent as integers and PULSE as a real, and none of them is
        /// range-checked in this block.
        /// </summary>
        public short DISTANCE = 0;
        public short DELAY = 0;
        public short OUTPUT = 0;
        public bool VALUE = false;
        public float PULSE = 0;
        public short BUFFERMODE = 0;

        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            // A group outside 1 to 5 ends the cycle with error 506, and the command block is not
            // stepped.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 3;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // Slot layout: boolean 1 holds VALUE, integers 1 to 3 hold DISTANCE, DELAY and
                // OUTPUT, and real 1 holds PULSE.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = VALUE;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(DISTANCE);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(DELAY);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(OUTPUT);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = PULSE;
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

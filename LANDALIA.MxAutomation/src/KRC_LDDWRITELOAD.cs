/*
 * Queues command 66 with TOOL as a parameter, then sends command 67 for direct execution with the
 * first command's order id, stepping through NSTATE on each OnCycle call. Unlike the other
 * two-step blocks, it has no override check and passes the caller's BUFFERMODE to the queued
 * command. The direct command's returned element 9 is only checked for -1. That value is reported
 * as MXA_CMD_DEFAULT and also written into the shared axis-group entry.
 */
namespace MxA
{
    public class KRC_LDDWRITELOAD
    {
        /// <summary>
        /// The two blocks hold their handshake state across calls, so they must not be recreated
        /// between cycles.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short BUFFERMODE;
        public short TOOL;
        public bool BUSY { get; private set; }
        public bool DONE { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        /// <summary>
        /// NSTATE uses 0 idle, 1 waiting for the direct command, 2 status received and 9 error.
        /// </summary>
        short NSTATE;
        short COPY_OF_NSTATE;
        short NERR;
        float ERR_STATUS;
        int NORDERID;
        const short RX_IDLE = 0;
        const short RX_EXECUTE = 1;
        const short RX_ACTIVE = 2;
        const short RX_ERROR = 9;



        public void OnCycle()
        {
            // Cleared per call, so the outputs only reflect this cycle.
            ORDERID = 0;
            ERRORID = 0;

            //-------------------------------------
            //      Plausibilisierung
            //-------------------------------------
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                // The index is checked before it is used to address KRC_AXISGROUPREFARR. The
                // return skips the command blocks and the state handling.
                ERRORID = (int)ERR.MXA_WRONGAXISGRPIDX;
                ERROR = true;
                return;
            }

            if (!EXECUTECMD)
            {
                ERRORID = 0;
            }

            //-------------------------------------
            //      Reset
            //-------------------------------------
            if (!EXECUTECMD)
            {
                // A low EXECUTECMD is the only path out of state 9 and back to idle.
                NSTATE = RX_IDLE;
                NORDERID = 0;
            }

            //---------------------------------------------
            //      Execute
            //---------------------------------------------
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = (EXECUTECMD) && (NSTATE == RX_IDLE);
            MXA_EXECUTECOMMAND_1.CMDID = 66;
            // The caller's BUFFERMODE decides how the queued command is placed, while direct
            // execution stays disabled for it.
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if ((MXA_EXECUTECOMMAND_1.WRITECMDPAR) && (NSTATE == RX_IDLE))
            {
                // TOOL is widened with INT_TO_DINT into CMDPARINT[2], and the order id assigned to
                // this command is saved.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(TOOL);
                NORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
            }

            if ((MXA_EXECUTECOMMAND_1.DONE) && (NSTATE == RX_IDLE))
            {
                // The state moves on before block 2 is set up, so the direct command is requested
                // in the same cycle.
                NSTATE = RX_EXECUTE;
            }

            if (MXA_EXECUTECOMMAND_1.ERROR)
            {
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }




            //----------------------------------------------------
            //      Execute CommandExec
            //----------------------------------------------------
            MXA_EXECUTECOMMAND_2.AXISGROUPIDX = AXISGROUPIDX;
            // The request is held through states 1 and 2 until reset or error.
            MXA_EXECUTECOMMAND_2.EXECUTE = (EXECUTECMD) && ((NSTATE == RX_EXECUTE) || (NSTATE == RX_ACTIVE));
            MXA_EXECUTECOMMAND_2.CMDID = 67;
            MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_2.OnCycle();

            if ((MXA_EXECUTECOMMAND_2.WRITECMDPAR) && (NSTATE == RX_EXECUTE))
            {
                // The saved order id goes into CMDPARINT[2] of the direct command.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = NORDERID;
            }

            if ((MXA_EXECUTECOMMAND_2.READCMDDATARET) && (NSTATE == RX_EXECUTE))
            {
                // The status is read once, on the change to state 2.
                ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                NSTATE = RX_ACTIVE;
            }

            if (MXA_EXECUTECOMMAND_2.ERROR)
            {
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_2.ERRORID;
            }


            BUSY = MXA_EXECUTECOMMAND_1.BUSY || MXA_EXECUTECOMMAND_2.BUSY;
            // BUSY covers both commands, while DONE comes only from the direct one.
            DONE = MXA_EXECUTECOMMAND_2.DONE;

            if (NSTATE == RX_ACTIVE)
            {
                NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);
                // For example, a status that converts to -1 gives MXA_CMD_DEFAULT. Any other
                // value, such as 0 or -100, clears ERRORID.
                if (NERR == -1)
                {
                    ERRORID = (int)ERR.MXA_CMD_DEFAULT;
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                }
                else
                {
                    ERRORID = 0;
                }
            }



            // ERROR is derived only from the final ERRORID.
            ERROR = (ERRORID == 0) ? false : true;

            // The first block's order id is shown while idle and the second's in states 1 and 2.
            // Otherwise ORDERID stays 0.
            if ((EXECUTECMD) && (NSTATE == 0))
            {
                ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
            }
            else if (EXECUTECMD)
            {
                if ((NSTATE == 1) || (NSTATE == 2))
                {
                    ORDERID = MXA_EXECUTECOMMAND_2.ORDERID;
                }
            }
        }
    }
}

/*
 * Runs a job as a queued command 62 followed by a direct command 63, both handled by
 * MXA_EXECUTECOMMAND blocks and sequenced by NSTATE across repeated OnCycle calls. The queued
 * command's order id is captured when its parameters are written and is passed to the direct
 * command. The direct command's returned element 9 is later decoded into ERRORID. A start is
 * refused while the shared override value is above 10. Errors found here are also written into the
 * shared axis-group entry.
 */
namespace MxA
{
    public class KRC_LDDTESTRUN
    {
        /// <summary>
        /// Both blocks keep their own progress between calls and must persist for the whole run.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_2 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY { get; private set; }
        public bool DONE { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        /// <summary>
        /// The states are 0 idle, 1 waiting for the direct command, 2 status received and 9 error.
        /// Only a false EXECUTECMD returns the state to 0.
        /// </summary>
        short NSTATE;
        short NERR;
        /// <summary>
        /// ERR_STATUS keeps the status captured on entry to state 2. NORDERID keeps the queued
        /// command's order id.
        /// </summary>
        float ERR_STATUS;
        int NORDERID;
        const short RX_IDLE = 0;
        const short RX_EXECUTE = 1;
        const short RX_ACTIVE = 2;
        const short RX_ERROR = 9;




        public void OnCycle()
        {
            // Both values are rebuilt on each call and are not kept from the previous cycle.
            ORDERID = 0;
            ERRORID = 0;

            //-------------------------------------
            //      Plausibilisierung
            //-------------------------------------
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                // An index outside 1..5 stops the call before any use of KRC_AXISGROUPREFARR. The
                // command blocks are not cycled, and BUSY and DONE are left unchanged.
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
                // The reset also clears the saved order id, so a new run cannot reuse one from an
                // earlier run.
                NSTATE = RX_IDLE;
                NORDERID = 0;
            }

            //-------------------------------------
            //      Kein Start bei "Start"
            //-------------------------------------
            if ((EXECUTECMD) && (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OVERRIDE > 10))
            {
                // This check mirrors the start block: here an override of 11 or more is refused.
                // For example, override 10 passes and override 50 returns MXA_NOTESTRUN. The error
                // is also stored in INTFBERRORID.
                ERRORID = (int)ERR.MXA_NOTESTRUN;
                ERROR = true;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                return;
            }




            //---------------------------------------------
            //      Execute
            //---------------------------------------------
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            // The queued command is only requested while idle, so each run sends it once.
            MXA_EXECUTECOMMAND_1.EXECUTE = (EXECUTECMD) && (NSTATE == RX_IDLE);
            MXA_EXECUTECOMMAND_1.CMDID = 62;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 1;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if ((MXA_EXECUTECOMMAND_1.WRITECMDPAR) && (NSTATE == RX_IDLE))
            {
                // Only the order id is captured here. Unlike the start block, no tool parameter is
                // written.
                NORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
            }

            if ((MXA_EXECUTECOMMAND_1.DONE) && (NSTATE == RX_IDLE))
            {
                // The change to state 1 is made before block 2 is configured, so the direct
                // command is requested in the same call.
                NSTATE = RX_EXECUTE;
            }

            if (MXA_EXECUTECOMMAND_1.ERROR)
            {
                // A failing block sets state 9. There both EXECUTE inputs stay false until
                // EXECUTECMD is cleared.
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }




            //---------------------------------------------
            //      Execute CommandExec
            //---------------------------------------------
            MXA_EXECUTECOMMAND_2.AXISGROUPIDX = AXISGROUPIDX;
            // The request stays raised in states 1 and 2 and is released by reset or error.
            MXA_EXECUTECOMMAND_2.EXECUTE = (EXECUTECMD) && ((NSTATE == RX_EXECUTE) || (NSTATE == RX_ACTIVE));
            MXA_EXECUTECOMMAND_2.CMDID = 63;
            MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_2.OnCycle();

            if ((MXA_EXECUTECOMMAND_2.WRITECMDPAR) && (NSTATE == RX_EXECUTE))
            {
                // The direct command receives the queued command's order id through CMDPARINT[2].
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = NORDERID;
            }

            if ((MXA_EXECUTECOMMAND_2.READCMDDATARET) && (NSTATE == RX_EXECUTE))
            {
                // The status is captured only once, because leaving state 1 blocks any further
                // read.
                ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                NSTATE = RX_ACTIVE;
            }

            if (MXA_EXECUTECOMMAND_2.ERROR)
            {
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_2.ERRORID;
            }


            // DONE depends on the direct command only.
            BUSY = MXA_EXECUTECOMMAND_1.BUSY || MXA_EXECUTECOMMAND_2.BUSY;
            DONE = MXA_EXECUTECOMMAND_2.DONE;


            if (NSTATE == RX_ACTIVE)
            {
                // Only -100, -101, -102 and -105 give an error here, and each is mirrored into
                // INTFBERRORID. For example, -101 gives KRC_CANCELED. Unlike the start block, -1
                // is not treated as an error.
                NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);
                switch (NERR)
                {
                    case -100:
                        ERRORID = (int)ERR.KRC_ACTIVE;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -101:
                        ERRORID = (int)ERR.KRC_CANCELED;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -102:
                        ERRORID = (int)ERR.KRC_INTERRUPTED;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -105:
                        ERRORID = (int)ERR.KRC_PATH_LOGIC_MISSING;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;


                    case -1:
                    case -107:
                    case -106:
                    case -104:
                    case -103:
                    default:
                        ERRORID = 0;
                        break;
                }
            }



            // ERROR is derived from ERRORID at the end, replacing the earlier assignments.
            ERROR = (ERRORID == 0) ? false : true;

            // States 0, 1 and 2 report the order id of the block that is currently active. State 9
            // and an idle EXECUTECMD report 0.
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

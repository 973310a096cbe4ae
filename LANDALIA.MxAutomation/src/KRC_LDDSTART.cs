/*
 * Runs one job as two robot commands in a row, advanced by a small state machine that is called
 * once per cycle. The first MXA_EXECUTECOMMAND block queues command 64 and passes TOOL. When it
 * reports DONE, the state moves to RX_EXECUTE and the second block sends command 65 for direct
 * execution, carrying the order id that the first command was given. Element 9 of that command's
 * returned data is then mapped to ERRORID while the state is RX_ACTIVE. Every cycle reads and
 * writes the shared entry of GLOBAL.KRC_AXISGROUPREFARR selected by AXISGROUPIDX, so that index
 * must be set before OnCycle is called.
 */
using System.Collections.Generic;
namespace MxA
{
    public class KRC_LDDSTART
    {
        /// <summary>
        /// Block 1 carries the queued command and block 2 the direct command. Each keeps its own
        /// handshake state between cycles, so the same instances must be reused on every call.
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
        /// NSTATE goes from RX_IDLE to RX_EXECUTE to RX_ACTIVE, or to RX_ERROR from either command
        /// block. It leaves RX_ERROR only through the reset when EXECUTECMD is false.
        /// </summary>
        short NSTATE;
        short NERR;
        /// <summary>
        /// ERR_STATUS is read once, when the state steps to RX_ACTIVE, and is decoded again on each
        /// later cycle. NORDERID keeps the queued command's order id until EXECUTECMD drops.
        /// </summary>
        float ERR_STATUS;
        int NORDERID;
        const short RX_IDLE = 0;
        const short RX_EXECUTE = 1;
        const short RX_ACTIVE = 2;
        const short RX_ERROR = 9;



        public void OnCycle()
        {
            // Both outputs are cleared at the start of each call, so they only show values found
            // in this cycle.
            ORDERID = 0;
            ERRORID = 0;

            //-------------------------------------
            //      Plausibilisierung
            //-------------------------------------
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                // An index outside 1..5 would fall outside the axis-group entries this code uses.
                // The early return also skips both command blocks and leaves BUSY, DONE and NSTATE
                // as they were.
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
                // Dropping EXECUTECMD is the only way back to idle. This also lets the next rising
                // EXECUTECMD start the first command again.
                NSTATE = RX_IDLE;
                NORDERID = 0;
            }

            //-------------------------------------
            //      Kein Start bei "Prüfstart"
            //-------------------------------------
            if ((EXECUTECMD) && (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OVERRIDE < 100))
            {
                // For example, with EXECUTECMD set and an override of 80, the call reports
                // MXA_NOSTART, copies it into the shared INTFBERRORID and returns before either
                // command block runs. An override of 100 passes this check.
                ERRORID = (int)ERR.MXA_NOSTART;
                ERROR = true;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                return;
            }




            //---------------------------------------------
            //      Execute LDD Start
            //---------------------------------------------
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            // EXECUTE is only held true while idle, so the queued command is requested once per
            // run and released as soon as the state moves on.
            MXA_EXECUTECOMMAND_1.EXECUTE = (EXECUTECMD) && (NSTATE == RX_IDLE);
            MXA_EXECUTECOMMAND_1.CMDID = 64;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 1;		//muss in Queue, d.h. nach letztem Säulen-Positioniervorgang
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();

            if ((MXA_EXECUTECOMMAND_1.WRITECMDPAR) && (NSTATE == RX_IDLE))
            {
                // TOOL is written while the first block asks for parameters. The order id taken
                // from the shared COMMAND entry at that moment is kept for the second command.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(TOOL);
                NORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
            }

            if ((MXA_EXECUTECOMMAND_1.DONE) && (NSTATE == RX_IDLE))
            {
                // The second block is set up later in this same call, so its EXECUTE rises in the
                // cycle in which the first command reports DONE.
                NSTATE = RX_EXECUTE;
            }

            if (MXA_EXECUTECOMMAND_1.ERROR)
            {
                // An error from either block parks the state in RX_ERROR. There both EXECUTE
                // inputs are false until EXECUTECMD is reset.
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            }






            //----------------------------------------------------
            //      Execute CommandExec
            //----------------------------------------------------
            MXA_EXECUTECOMMAND_2.AXISGROUPIDX = AXISGROUPIDX;
            // EXECUTE stays true through RX_ACTIVE, so the direct command stays requested until
            // EXECUTECMD drops or an error occurs.
            MXA_EXECUTECOMMAND_2.EXECUTE = (EXECUTECMD) && ((NSTATE == RX_EXECUTE) || (NSTATE == RX_ACTIVE));
            MXA_EXECUTECOMMAND_2.CMDID = 65;
            MXA_EXECUTECOMMAND_2.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_2.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_2.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_2.ENABLEQUEUEEXE = false;
            MXA_EXECUTECOMMAND_2.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_2.OnCycle();

            if ((MXA_EXECUTECOMMAND_2.WRITECMDPAR) && (NSTATE == RX_EXECUTE))
            {
                // The saved order id of the queued command goes into CMDPARINT[2] of the direct
                // command.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = NORDERID;
            }

            if ((MXA_EXECUTECOMMAND_2.READCMDDATARET) && (NSTATE == RX_EXECUTE))
            {
                // The returned status is only captured on the transition out of RX_EXECUTE,
                // because the state check blocks later reads.
                ERR_STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
                NSTATE = RX_ACTIVE;
            }

            if (MXA_EXECUTECOMMAND_2.ERROR)
            {
                NSTATE = RX_ERROR;
                ERROR = true;
                ERRORID = MXA_EXECUTECOMMAND_2.ERRORID;
            }


            // BUSY is true while either block is busy. DONE follows only the second command, since
            // the job ends there.
            BUSY = MXA_EXECUTECOMMAND_1.BUSY || MXA_EXECUTECOMMAND_2.BUSY;
            DONE = MXA_EXECUTECOMMAND_2.DONE;


            if (NSTATE == RX_ACTIVE)
            {
                // For example, a status that converts to -110 gives ERRORID 552, and one that
                // converts to -100 gives KRC_ACTIVE, which is also published to INTFBERRORID.
                NERR = GLOBAL.REAL_TO_INT(ERR_STATUS);
                switch (NERR)
                {
                    case -108:
                        ERRORID = 550;
                        break;
                    case -109:
                        ERRORID = 551;
                        break;
                    case -110:
                        ERRORID = 552;
                        break;
                    case -111:
                        ERRORID = 553;
                        break;
                    case -112:
                        ERRORID = 554;
                        break;
                    case -113:
                        ERRORID = 555;
                        break;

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
                        ERRORID = (int)ERR.MXA_CMD_DEFAULT;
                        GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID = ERRORID;
                        break;
                    case -107:
                    case -106:
                    case -104:
                    case -103:
                    // The listed codes and any value not matched above clear ERRORID, so they are
                    // not reported as errors.
                    default:
                        ERRORID = 0;
                        break;
                }
            }



            // ERROR is recomputed from ERRORID alone, so it overrides the ERROR assignments made
            // earlier in this call.
            ERROR = (ERRORID == 0) ? false : true;

            // In RX_IDLE the first block's order id is reported, and in RX_EXECUTE or RX_ACTIVE
            // the second block's. In RX_ERROR, or without EXECUTECMD, ORDERID stays 0.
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

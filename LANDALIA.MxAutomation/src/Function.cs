/*
 * Defines two cycle-driven helpers that work on the entry of the shared GLOBAL.KRC_AXISGROUPREFARR
 * picked by AXISGROUPIDX, which must be set before OnCycle runs. One zeroes the COMMAND block's
 * CMDPAR arrays and its COMMANDID, ORDERID, BUFFERMODE and COMMANDSIZE. The other scans the
 * CMDSTATE entry for the state reported under ORDERID.
 */
using System;

namespace MxA
{
    using INT16 = System.Int16;
    using INT32 = System.Int32;
    using REAL = System.Single;

    public class MXA_RESETCOMMAND
    {
        public INT16 AXISGROUPIDX;
        private INT16 I;
        public void OnCycle()
        {
            // Starts at 1, so index 0 of each CMDPAR array keeps its value.
            for (I = 1; I <= 50; I++)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[I] = false;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[I] = 0;
            }

            for (I = 1; I <= 100; I++)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[I] = 0.0f;
            }

            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID = 0;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID = 0;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE = 0;
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDSIZE = 0;
        }
    }

    public class MXA_GETORDERSTATE
    {
        public INT16 AXISGROUPIDX;
        public INT32 ORDERID;
        public INT16 ORDERSTATE { get; private set; }
        private INT16 I;
        private INT16 M_ORDERSTATE;
        public void OnCycle()
        {
            // Reset every cycle, so ORDERSTATE is 0 when none of STATERETURN slots 1 to 10 carries
            // ORDERID. For example, matching slots with states 2 and 3 yield 3, the highest.
            M_ORDERSTATE = 0;
            for (I = 1; I <= 10; I++)
            {
                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[I].SR_ORDERID == ORDERID &&
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[I].SR_STATE > M_ORDERSTATE)
                {
                    M_ORDERSTATE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[I].SR_STATE;
                }
            }
            ORDERSTATE = M_ORDERSTATE;
        }
    }
}

/*
 * Wraps numbered robot commands for one of axis groups 1 to 5 as cyclic blocks, plus a diagnostics
 * block that reads that group's shared state. Each command class's OnCycle checks AXISGROUPIDX,
 * copies its settings into a private MXA_EXECUTECOMMAND and cycles it. When the inner block raises
 * WRITECMDPAR, it writes parameters into the COMMAND arrays of the shared
 * GLOBAL.KRC_AXISGROUPREFARR entry. When the inner block raises READCMDDATARET, it reads
 * CMDSTATE.CMDDATARETURN, and it then mirrors the inner status flags. The inner block is cycled
 * before those reads and writes, so its flags are current within the same call. KRC_DIAG instead
 * measures how fast two heartbeat counters advance, over self-restarting one-second windows.
 */
namespace MxA
{
    /// <summary>
    /// Issues command 40 with conveyor, scene and area-offset parameters and reports the first
    /// return slot as a bool in EXISTS; outputs change only when OnCycle runs.
    /// </summary>
    public class KRC_CONVSCENEEXISTS
    {

        /// <summary>
        /// Private handshake block that carries command state from one OnCycle call to the next;
        /// each wrapper instance creates and owns its own.
        /// </summary>
        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short CONVEYORINDEX;
        public short SCENESELECTION;
        public short SCENESTEPOFFSET;
        public short SCENEABSOLUTEID;
        public float STARTOFWORKAREAOFFSET;
        public float ENDOFSYNCAREAOFFSET;
        public float ALARMDISTANCEOFFSET;
        public float ENDOFWORKAREAOFFSET;
        public bool EXISTS {get; private set;}
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            // Cleared first so that an index rejection below reports ORDERID 0 rather than an
            // earlier order.
            ORDERID = 0;
            // Only groups 1 to 5 are accepted; anything else sets ERRORID 506 and returns without
            // cycling the inner block, so BUSY, DONE, ABORTED and EXISTS keep their last values.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            // Reset here, but overwritten from the inner block at the end of a successful call.
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            // Buffer mode is fixed at 0, and direct and queue execution are both enabled, unlike
            // the tracking and interrupt wrappers, which take BUFFERMODE from the caller and set
            // ENABLEDIRECTEXE false.
            MXA_EXECUTECOMMAND_1.CMDID = 40;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            // Cycling here updates WRITECMDPAR and READCMDDATARET, which the two blocks below test
            // in this same call.
            MXA_EXECUTECOMMAND_1.OnCycle();
            // Parameters go into the group's shared COMMAND slots, numbered from 1: four integers
            // widened with INT_TO_DINT, then four reals copied as they are.
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORINDEX);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(SCENESELECTION);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(SCENESTEPOFFSET);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(SCENEABSOLUTEID);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = STARTOFWORKAREAOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = ENDOFSYNCAREAOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = ALARMDISTANCEOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = ENDOFWORKAREAOFFSET;
            }
            // EXISTS is refreshed only in calls where return data is flagged; otherwise it keeps
            // its previous value.
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                // The first return slot is a real, turned into the output flag by REAL_TO_BOOL.
                EXISTS = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
            }
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            // ERROR is derived rather than copied, so it is true exactly when the inner ERRORID is
            // nonzero.
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Issues command 41 with conveyor, scene, area-offset and retract-motion parameters, queued
    /// with the caller's BUFFERMODE; unlike the query wrappers it also reports ACTIVE.
    /// </summary>
    public class KRC_CONVTRACKINGON
    {

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool ACTIVE {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short CONVEYORINDEX;
        public short SCENESELECTION;
        public short SCENESTEPOFFSET;
        public short SCENEABSOLUTEID;
        public bool MOVETOSTANDBY;
        public float STARTOFWORKAREAOFFSET;
        public float ENDOFSYNCAREAOFFSET;
        public float ALARMDISTANCEOFFSET;
        public float ENDOFWORKAREAOFFSET;
        public float RETRACTMOTIONVELOCITY;
        public float RETRACTMOTIONACCELERATION;
        public float RETRACTMOTIONVECTORX;
        public float RETRACTMOTIONVECTORY;
        public float RETRACTMOTIONVECTORZ;
        public short BUFFERMODE;
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            ORDERID = 0;
            // Same 1 to 5 check as the other wrappers: error 506 and an early return, with every
            // other output left as it was.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 41;
            // The caller's buffer mode is passed straight through to the inner block; no range
            // check is made here.
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            // Slot layout: integers 1 to 4 hold the conveyor and scene values, boolean 1 holds
            // MOVETOSTANDBY, reals 1 to 4 hold the area offsets, and reals 5 to 9 hold the retract
            // velocity, acceleration and X, Y, Z vector.
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORINDEX);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(SCENESELECTION);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(SCENESTEPOFFSET);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4] = GLOBAL.INT_TO_DINT(SCENEABSOLUTEID);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = MOVETOSTANDBY;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1] = STARTOFWORKAREAOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2] = ENDOFSYNCAREAOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3] = ALARMDISTANCEOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4] = ENDOFWORKAREAOFFSET;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5] = RETRACTMOTIONVELOCITY;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6] = RETRACTMOTIONACCELERATION;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7] = RETRACTMOTIONVECTORX;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8] = RETRACTMOTIONVECTORY;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9] = RETRACTMOTIONVECTORZ;
            }
            // No return data is read; the results are only the status flags and order number
            // copied from the inner block.
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Issues command 42 with EXECUTIONTYPE as its single integer parameter, queued with the
    /// caller's BUFFERMODE.
    /// </summary>
    public class KRC_CONVTRACKINGOFF
    {

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool ACTIVE {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short EXECUTIONTYPE;
        public short BUFFERMODE;
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            ORDERID = 0;
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 42;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                // Only integer slot 1 is written; the other shared slots keep whatever an earlier
                // command on this group left in them.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(EXECUTIONTYPE);
            }
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Queries command 43 for one conveyor index and returns the first return slot as SPEED, copied
    /// without conversion.
    /// </summary>
    public class KRC_GETCONVSPEED
    {

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short CONVEYORINDEX;
        public float SPEED {get; private set;}
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            ORDERID = 0;
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            // As in the scene query, buffer mode is fixed at 0 and both direct and queue execution
            // are enabled.
            MXA_EXECUTECOMMAND_1.CMDID = 43;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.OnCycle();
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(CONVEYORINDEX);
            }
            // SPEED holds the last value read; it is not refreshed in calls without
            // READCMDDATARET, nor after an index rejection.
            if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
            {
                SPEED = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
            }
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Issues command 7 with the INTERRUPT number as its only parameter, queued with the caller's
    /// BUFFERMODE.
    /// </summary>
    public class KRC_DEACTIVATEINTERRUPT
    {

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short INTERRUPT;
        public short BUFFERMODE;
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            ORDERID = 0;
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 7;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(INTERRUPT);
            }
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Issues command 5 with INTERRUPT, INPUT, INPUTVALUE and REACTION as parameters, queued with
    /// the caller's BUFFERMODE.
    /// </summary>
    public class KRC_DECLAREINTERRUPT
    {

        MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public bool BUSY {get; private set;}
        public bool DONE {get; private set;}
        public bool ABORTED {get; private set;}
        public short INTERRUPT;
        public short INPUT;
        public bool INPUTVALUE;
        public short REACTION;
        public short BUFFERMODE;
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public int ORDERID {get; private set;}
        public void OnCycle()
        {
            ORDERID = 0;
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
            MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
            MXA_EXECUTECOMMAND_1.CMDID = 5;
            MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
            MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
            MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
            MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
            MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
            MXA_EXECUTECOMMAND_1.OnCycle();
            // The integer slots are not in field order: slot 1 is INTERRUPT, 2 is REACTION and 3
            // is INPUT, while INPUTVALUE goes to boolean slot 1.
            if (MXA_EXECUTECOMMAND_1.WRITECMDPAR)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1] = INPUTVALUE;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(INTERRUPT);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2] = GLOBAL.INT_TO_DINT(REACTION);
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = GLOBAL.INT_TO_DINT(INPUT);
            }
            BUSY = MXA_EXECUTECOMMAND_1.BUSY;
            DONE = MXA_EXECUTECOMMAND_1.DONE;
            ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
            ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
            ERROR = ERRORID != 0;
            ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
        }
    }
}
namespace MxA
{
    /// <summary>
    /// Mirrors one axis group's shared state. While the group is online, it turns the counted
    /// advance of two heartbeat counters into current, minimum, maximum and running-average cycle
    /// values once per window. It writes SHOWTRACE, and MAXSUBMITCYCLE when positive, back into the
    /// group.
    /// </summary>
    public class KRC_DIAG
    {
        /// <summary>
        /// One-second window timer whose Q output triggers the per-window calculation.
        /// </summary>
        private TON TON_1SEC = new TON();
        public short AXISGROUPIDX;
        public bool SHOWTRACE;
        public short MAXSUBMITCYCLE;
        public bool VALID {get; private set;}
        public short QUEUECOUNT {get; private set;}
        public bool POSACTVALID {get; private set;}
        public bool BRAKEACTIVE {get; private set;}
        public short SUBMITHEARTBEAT {get; private set;}
        public short SUBMITCYC_ACT {get; private set;}
        public short SUBMITCYC_MIN {get; private set;}
        public short SUBMITCYC_MAX {get; private set;}
        public short SUBMITCYC_AVG {get; private set;}
        /// <summary>
        /// Previous submit heartbeat sample, and the steps accumulated in the current window; the
        /// window total is held in a short.
        /// </summary>
        private short HBLAST;
        private short HBCYCDIFF;
        /// <summary>
        /// Running totals across windows, cleared after more than 3600 windows or when a total
        /// exceeds the elapsed milliseconds.
        /// </summary>
        private int HBSUM;
        private int CYCLCNT;
        public int ACTIVEPOSORDERID {get; private set;}
        public int ACTIVEORDERIDB {get; private set;}
        public int AVG_DURATION {get; private set;}
        public short PROCONOSHEARTBEAT {get; private set;}
        public short PROCONOSCYC_ACT {get; private set;}
        public short PROCONOSCYC_MIN {get; private set;}
        public short PROCONOSCYC_MAX {get; private set;}
        public short PROCONOSCYC_AVG {get; private set;}
        private int PCOSHBLAST;
        private int PCOSHBCYCDIFF;
        private int PCOSHBSUM;
        private int SECSUM;
        private int HBCYCDIFF1000;
        private int CYCLCNT1000;
        private int PCOSHBCYCDIFF1000;
        public int ERRORID_RI {get; private set;}
        public int ERRORID_SI {get; private set;}
        public int ERRORID_PLC {get; private set;}
        public int ERRORID_PCOS {get; private set;}
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        public void OnCycle()
        {
            // On a bad index only ERROR and ERRORID change; every measurement and accumulator is
            // left as it was.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }
            
            ERRORID = 0;
            ERROR = false;
            
            GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.SHOWTRACE = SHOWTRACE;
            // Zero or negative leaves the group's HEARTBEATTO untouched; that value also seeds the
            // minimum outputs below.
            if (MAXSUBMITCYCLE > 0)
            {
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].HEARTBEATTO = MAXSUBMITCYCLE;
            }
            // VALID requires the group to be both initialized and online.
            VALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
            QUEUECOUNT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.QUEUECOUNT;
            POSACTVALID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.POSACTVALID;
            BRAKEACTIVE = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.BRAKEACTIVE;
            SUBMITHEARTBEAT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.HEARTBEAT;
            PROCONOSHEARTBEAT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS;
            ACTIVEPOSORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ACTIVEPOSORDERID;
            ACTIVEORDERIDB = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ACTIVEORDERIDB;
            ERRORID_RI = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORID;
            ERRORID_SI = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORIDSUB;
            ERRORID_PCOS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORIDPCOS;
            ERRORID_PLC = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID;
            // Positive controller error numbers are shifted by 700, so 5 is reported as 705; zero
            // and negative values pass unchanged.
            if (ERRORID_PCOS > 0)
            {
                ERRORID_PCOS += 700;
            }
            // Under on-delay timer behaviour, IN falls for one call after Q fires, which resets
            // the timer so the next window starts; going offline also holds it reset.
            TON_1SEC.IN = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE && !TON_1SEC.Q;
            TON_1SEC.PT = GLOBAL.MKTIME(1, 0, 1, 0, 0, 0);// TIME#1S;
            TON_1SEC.OnCycle();
            // Counts OnCycle calls in the current window; cleared at each window end.
            CYCLCNT++;
            // Adds the counter's advance since the last call to the window total. A sample lower
            // than the last is treated as a wrap: last 250 and now 3 add 255 - 250 + 3 = 8. HBLAST
            // starts at 0, so the first call adds the counter's whole current value.
            if (HBLAST <= SUBMITHEARTBEAT)
            {
                HBCYCDIFF = (short)(HBCYCDIFF + (SUBMITHEARTBEAT - HBLAST));
            }
            else
            {
                HBCYCDIFF = (short)(HBCYCDIFF + (255 - HBLAST + SUBMITHEARTBEAT));
            }
            HBLAST = SUBMITHEARTBEAT;
            // Same wrap handling for the second counter, but its window total is an int rather
            // than a short.
            if (PCOSHBLAST <= PROCONOSHEARTBEAT)
            {
                PCOSHBCYCDIFF = PCOSHBCYCDIFF + (PROCONOSHEARTBEAT - PCOSHBLAST);
            }
            else
            {
                PCOSHBCYCDIFF = PCOSHBCYCDIFF + (255 - PCOSHBLAST + PROCONOSHEARTBEAT);
            }
            PCOSHBLAST = PROCONOSHEARTBEAT;
            // Runs once per window; every rate below is computed from integer counts of heartbeat
            // steps seen in that window.
            if (TON_1SEC.Q)
            {
                HBCYCDIFF1000 = HBCYCDIFF;
                PCOSHBCYCDIFF1000 = PCOSHBCYCDIFF;
                CYCLCNT1000 = CYCLCNT;
                if (HBCYCDIFF > 0)
                {
                    // Integer division of 1000 by the steps in the window: 250 steps give 4 and 3
                    // steps give 333, while a window with no steps reports -1.
                    SUBMITCYC_ACT = (short)(1000 / HBCYCDIFF);
                }
                else
                {
                    SUBMITCYC_ACT = -1;
                }
                // A minimum of 0 means unset, so it is seeded from HEARTBEATTO; after that, only
                // positive current values can lower it.
                if (SUBMITCYC_MIN == 0)
                {
                    SUBMITCYC_MIN = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].HEARTBEATTO);
                }
                if (SUBMITCYC_ACT < SUBMITCYC_MIN && SUBMITCYC_ACT > 0)
                {
                    SUBMITCYC_MIN = SUBMITCYC_ACT;
                }
                // The maximum only ever rises within a run; it returns to -1 only through the
                // offline branch at the end.
                if (SUBMITCYC_ACT > SUBMITCYC_MAX)
                {
                    SUBMITCYC_MAX = SUBMITCYC_ACT;
                }
                if (PCOSHBCYCDIFF > 0)
                {
                    // 1000 / PCOSHBCYCDIFF is integer division done before 0.5f is added, so 300
                    // steps give 3, and 3.5f is passed to REAL_TO_DINT.
                    PROCONOSCYC_ACT = GLOBAL.DINT_TO_INT(GLOBAL.REAL_TO_DINT(1000/ PCOSHBCYCDIFF + 0.5f));
                }
                else
                {
                    PROCONOSCYC_ACT = -1;
                }
                if (PROCONOSCYC_MIN == 0)
                {
                    PROCONOSCYC_MIN = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].HEARTBEATTO);
                }
                if (PROCONOSCYC_ACT < PROCONOSCYC_MIN && PROCONOSCYC_ACT > 0)
                {
                    PROCONOSCYC_MIN = PROCONOSCYC_ACT;
                }
                if (PROCONOSCYC_ACT > PROCONOSCYC_MAX)
                {
                    PROCONOSCYC_MAX = PROCONOSCYC_ACT;
                }
                // Window totals feed the running averages; AVG_DURATION counts 1000 milliseconds
                // per completed window, so 3 windows give 3000.
                HBSUM = HBSUM + HBCYCDIFF;
                PCOSHBSUM = PCOSHBSUM + PCOSHBCYCDIFF;
                SECSUM++;
                AVG_DURATION = (SECSUM * 1000);
                if (HBSUM > 0)
                {
                    // For example, 3000 milliseconds over 750 steps gives 4; as above, the
                    // division is done on integers before the 0.5f is added.
                    SUBMITCYC_AVG = GLOBAL.DINT_TO_INT(GLOBAL.REAL_TO_DINT(AVG_DURATION / HBSUM + 0.5f));
                }
                else
                {
                    SUBMITCYC_AVG = -1;
                }
                if (PCOSHBSUM > 0)
                {
                    // Plain integer division with no 0.5f term: 3000 over 900 steps gives 3.
                    PROCONOSCYC_AVG = GLOBAL.DINT_TO_INT(AVG_DURATION / PCOSHBSUM);
                }
                else
                {
                    PROCONOSCYC_AVG = -1;
                }
                // Accumulators restart after more than 3600 windows, or whenever a total exceeds
                // the elapsed milliseconds; the minimums drop to 0 so the next window reseeds them
                // from HEARTBEATTO.
                if (SECSUM > 3600 || AVG_DURATION < HBSUM || AVG_DURATION < PCOSHBSUM)
                {
                    HBSUM = 0;
                    PCOSHBSUM = 0;
                    SECSUM = 0;
                    PROCONOSCYC_MIN = 0;
                    SUBMITCYC_MIN = 0;
                }
                // Per-window counts restart at the end of every window, whether or not the running
                // totals were reset.
                CYCLCNT = 0;
                HBCYCDIFF = 0;
                PCOSHBCYCDIFF = 0;
            }
            // While offline, the outputs are forced every call to -1 and the minimums to
            // HEARTBEATTO. HBSUM, PCOSHBSUM and SECSUM are not cleared here, so averaging resumes
            // from them when the group comes back online.
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE)
            {
                SUBMITCYC_ACT = -1;
                SUBMITCYC_MIN = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].HEARTBEATTO);
                SUBMITCYC_MAX = -1;
                SUBMITCYC_AVG = -1;
                AVG_DURATION = 0;
                PROCONOSCYC_ACT = -1;
                PROCONOSCYC_MIN = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].HEARTBEATTO);
                PROCONOSCYC_MAX = -1;
                PROCONOSCYC_AVG = -1;
            }
        }
    }
}

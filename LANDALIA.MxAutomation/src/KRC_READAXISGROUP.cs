/*
 * Decodes one axis group's cyclic input image from the robot controller and publishes it into the
 * shared GLOBAL.KRC_AXISGROUPREFARR entry selected by AXISGROUPIDX, while supervising the link.
 * KRC_READAXISGROUP.OnCycle is meant to run once per cycle. It validates the index, claims the
 * entry, clears request flags, and then judges the connection from two heartbeat counters with TON
 * timers, flagging a falling ONLINE edge. A third timer watches the current command and, on
 * timeout, raises a one-call error and can run MXA_RESETCOMMAND. Finally it unpacks KRC4_INPUT at
 * fixed byte offsets, copies the values into the entry's AUTEXTSTATE, KRCSTATE and CMDSTATE, and
 * recomputes a checksum over matching command return data.
 */
namespace MxA
{
    using System;
    using System.Linq;

    /// <summary>
    /// Keeps per-instance memory between calls: decoded copies of each input field, previous
    /// heartbeat and order id values, the timer and edge blocks, and a startup counter. The caller
    /// sets KRC4_INPUT to the raw input bytes before each OnCycle. It must be non-null and at least
    /// 59 bytes for the direct bit reads, and it must reach byte 245 for the last DINT at offset
    /// 242. Use one instance per axis group, because a second instance on the same index reports
    /// 505.
    /// </summary>
    public class KRC_READAXISGROUP
    {
        // read axisgroup apperlink to KRC -> connect forms and fb-s in application
        public byte[] KRC4_INPUT;
        /// <summary>
        /// Selects the shared entry. OnCycle accepts only 1 to 5 and otherwise reports 506 without
        /// writing any shared state. Changing the index after the first call does not repeat the
        /// duplicate-reader check, because M_INITOK is already set by then.
        /// </summary>
        public System.Int16 AXISGROUPIDX;
        /// <summary>
        /// Decoded status bits from bytes 0 to 3 of KRC4_INPUT, eight flags per byte. They are
        /// copied unchanged into AUTEXTSTATE, or into KRCSTATE for the brake, abort and touch-up
        /// flags.
        /// </summary>
        private bool M_AE_RC_RDY1;
        private bool M_AE_ALARM_STOP;
        private bool M_AE_USER_SAF;
        private bool M_AE_PERI_RDY;
        private bool M_AE_ROB_CAL;
        private bool M_AE_IO_ACTCONF;
        private bool M_AE_STOPMESS;
        private bool M_AE_PGNO_FBIT_REFL;
        private bool M_AE_INT_ESTOP;
        private bool M_AE_PRO_ACT;
        private bool M_AE_PGNO_REQ;
        private bool M_AE_APPL_RUN;
        private bool M_AE_PRO_MOVE;
        private bool M_AE_IN_HOME;
        private bool M_AE_ON_PATH;
        private bool M_AE_NEAR_POSRET;
        private bool M_AE_ROB_STOPPED;
        private bool M_AE_T1;
        private bool M_AE_T2;
        private bool M_AE_AUT;
        private bool M_AE_EXT;
        private bool M_BRAKETEST_MONTIME;
        private bool M_BRAKETEST_REQ_INT;
        private bool M_BRAKETEST_WORK;
        private bool M_BRAKES_OK;
        private bool M_BRAKETEST_WARN;
        private bool M_ABORTACTIVE;
        private bool M_BRAKEACTIVE;
        private bool M_KCP_CONNECT;
        private bool M_TOUCHUP;
        private bool M_MASTEST_REQ_INT;
        private bool M_MASTESTSWITCH_OK;
        /// <summary>
        /// Bit 0 of byte 58. It is published as POSACTVALID only when the connection is also online
        /// and initialized.
        /// </summary>
        private bool M_POS_ACT_VALID;
        /// <summary>
        /// Submit-side heartbeat counter from byte 4. It is stored into KRCSTATE.HEARTBEAT, which
        /// the heartbeat check at the start of the next call compares against M_HEARTBEATLAST.
        /// </summary>
        private short M_HEARTBEATSUBMIT;
        private short M_IN_VAL_1TO8;
        private short M_TOUCHUP_POSNO;
        /// <summary>
        /// Ten status-return slots. The order ids are DINTs at offsets 8 to 44 in steps of 4, and
        /// their states are single bytes at 48 to 57. Both go into CMDSTATE.STATERETURN entries 1
        /// to 10.
        /// </summary>
        private int M_SR_ORDER1_ID;
        private int M_SR_ORDER2_ID;
        private int M_SR_ORDER3_ID;
        private int M_SR_ORDER4_ID;
        private int M_SR_ORDER5_ID;
        private int M_SR_ORDER6_ID;
        private int M_SR_ORDER7_ID;
        private int M_SR_ORDER8_ID;
        private int M_SR_ORDER9_ID;
        private int M_SR_ORDER10_ID;
        private short M_SR_ORDER1_STATE;
        private short M_SR_ORDER2_STATE;
        private short M_SR_ORDER3_STATE;
        private short M_SR_ORDER4_STATE;
        private short M_SR_ORDER5_STATE;
        private short M_SR_ORDER6_STATE;
        private short M_SR_ORDER7_STATE;
        private short M_SR_ORDER8_STATE;
        private short M_SR_ORDER9_STATE;
        private short M_SR_ORDER10_STATE;
        /// <summary>
        /// Second heartbeat counter from byte 59. TON_1_PCOS watches it independently of the submit
        /// heartbeat.
        /// </summary>
        private short M_HEARTBEATPCOS;
        private short M_OVERRIDE;
        /// <summary>
        /// Cartesian actual position, read as REALs at offsets 61 to 81. M_POSACT_STATUS is a DINT
        /// at 85 that is narrowed with DINT_TO_INT when published, and M_POSACT_TURN is byte 89.
        /// </summary>
        private float M_POSACT_X;
        private float M_POSACT_Y;
        private float M_POSACT_Z;
        private float M_POSACT_A;
        private float M_POSACT_B;
        private float M_POSACT_C;
        private int M_POSACT_STATUS;
        private short M_POSACT_TURN;
        /// <summary>
        /// Signed single-byte tool and base numbers at offsets 90 and 91.
        /// </summary>
        private sbyte M_TOOLACT;
        private sbyte M_BASEACT;
        private short M_IPOMODE;
        /// <summary>
        /// Twelve axis values read as REALs at 93 to 137. A1 to A6 fill AXISACT A1 to A6, while A7
        /// to A12 fill the E1 to E6 members of both AXISACT and POSACT.
        /// </summary>
        private float M_AXISACT_A1;
        private float M_AXISACT_A2;
        private float M_AXISACT_A3;
        private float M_AXISACT_A4;
        private float M_AXISACT_A5;
        private float M_AXISACT_A6;
        private float M_AXISACT_A7;
        private float M_AXISACT_A8;
        private float M_AXISACT_A9;
        private float M_AXISACT_A10;
        private float M_AXISACT_A11;
        private float M_AXISACT_A12;
        private float M_VELACT;
        private short M_WORKSTATES;
        private short M_AXWORKSTATES;
        private short M_GROUPSTATE;
        private short M_ERRORID;
        private short M_ERRORIDSUB;
        private int M_ACTIVEPOSORDERID;
        private int M_ACTIVEORDERIDB;
        private short M_QUEUECOUNT;
        /// <summary>
        /// Eight interrupt states packed two per byte at offsets 171 to 174. MXA_GETIO_NIBBLE
        /// splits them, and they are published to INTERRUPTSTATE[1..8] at the end of OnCycle.
        /// </summary>
        private short M_IR_STATUS1;
        private short M_IR_STATUS2;
        private short M_IR_STATUS3;
        private short M_IR_STATUS4;
        private short M_IR_STATUS5;
        private short M_IR_STATUS6;
        private short M_IR_STATUS7;
        private short M_IR_STATUS8;
        private short M_ERRORIDPCOS;
        private short M_FREE_FOR_WOV;
        private short M_TRANSMISSIONNORET;
        /// <summary>
        /// Command return block: order id, command id, controller checksum and a reserve DINT at
        /// 178 to 190, then twelve REAL values at 194 to 238. These reach CMDSTATE only when the
        /// returned order id matches the current command.
        /// </summary>
        private int M_ORDERIDRET;
        private int M_CMDIDRET;
        private int M_CMDDATARETCS;
        private int M_RESERVE190;
        private float M_CMDDATARET1;
        private float M_CMDDATARET2;
        private float M_CMDDATARET3;
        private float M_CMDDATARET4;
        private float M_CMDDATARET5;
        private float M_CMDDATARET6;
        private float M_CMDDATARET7;
        private float M_CMDDATARET8;
        private float M_CMDDATARET9;
        private float M_CMDDATARET10;
        private float M_CMDDATARET11;
        private float M_CMDDATARET12;
        private int M_RESERVE242;
        private uint NCHECKSUM;
        private float FTMP;
        private int NTMP1;
        private float FTMP1;
        private bool BTMP1;
        private short I;
        /// <summary>
        /// True for exactly one call when ONLINE goes from true to false. It is derived from
        /// M_F_TRIG, which holds the previous call's ONLINE.
        /// </summary>
        private bool ONF_TRIG;
        /// <summary>
        /// Timer enables. Each is true while its heartbeat counter is unchanged since the previous
        /// call and positive, so the timer measures how long the counter has been stuck.
        /// </summary>
        private bool ENABLETONSUBMIT;
        private bool ENABLETONPCOS;
        /// <summary>
        /// Set on the first call. It guards the one-time check that no other reader has already
        /// claimed the same axis group.
        /// </summary>
        private bool M_INITOK;
        /// <summary>
        /// Heartbeat values from the previous call. They are taken from KRCSTATE before this call's
        /// input is decoded, so they hold values decoded one call earlier than the stored ones.
        /// </summary>
        private short M_HEARTBEATLAST;
        private short M_HEARTBEATLASTPCOS;
        /// <summary>
        /// Heartbeat timeout converted with GLOBAL.DINT_TO_TIME from the entry's HEARTBEATTO. It is
        /// the preset for both heartbeat timers.
        /// </summary>
        private int HEARTBEATTO;
        /// <summary>
        /// Command order id seen on the previous call. TON_2 runs only while the order id stays the
        /// same across calls.
        /// </summary>
        private int M_LASTORDERID;
        /// <summary>
        /// True only while ONLINE and INITIALIZED are both true. It gates POSACTVALID and
        /// AXISACTVALID.
        /// </summary>
        private bool M_CONNECTIONOK;
        private bool M_F_TRIG;
        /// <summary>
        /// Counts the first 100 calls and then stays at 100. During that window ONLINE is held
        /// false and error ids are cleared.
        /// </summary>
        private short M_FIRSTCYCLES;
        /// <summary>
        /// Receives each GETIO helper's return value; each assignment overwrites the previous one.
        /// </summary>
        private bool RETB;
        /// <summary>
        /// Local error output, cleared at the start of every call with a valid index. Errors 505
        /// and 511 are visible only in the call that raises them, while 506 repeats on every call
        /// while the index stays out of range.
        /// </summary>
        public bool ERROR {get; private set;}
        public int ERRORID {get; private set;}
        /// <summary>
        /// Stall timers for the two heartbeats. When either output Q becomes true, ONLINE ends.
        /// </summary>
        TON TON_1_SUBMIT = new TON();
        TON TON_1_PCOS = new TON();
        /// <summary>
        /// Times how long a sent command stays unanswered. R_TRIG_1 turns its Q into a single-call
        /// pulse.
        /// </summary>
        TON TON_2 = new TON();
        R_TRIG R_TRIG_1 = new R_TRIG();
        /// <summary>
        /// Runs only while the command timeout persists and no internal error is pending.
        /// </summary>
        MXA_RESETCOMMAND MXA_RESETCOMMAND_1 = new MXA_RESETCOMMAND();
        /// <summary>
        /// Clears the KRCCONTROL and AUTEXTCONTROL requests, so it must run before code that sets
        /// them. It reads heartbeat values that the previous call published, so the connection
        /// state lags the input by one call.
        /// </summary>
        public void OnCycle() // E Side Programming Read AXISGROUP
        { 
            // Returns before any shared state is written. The global array is indexed directly by
            // AXISGROUPIDX, so this bound also keeps every later access within entries 1 to 5.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                // axis group index out of limits
                ERRORID = 506;
                ERROR = true;
                return;
            }
            // Clears the previous call's local error, so an error raised below lasts only one call
            // unless it is raised again.
            this.ERRORID = 0;
            this.ERROR = false;
           
            // Runs once per instance. If another instance already set READAXISGROUPINIT for this
            // index, 505 goes to ERROR and to the entry's INTERRORID; otherwise this instance
            // claims the entry.
            if (this.M_INITOK == false)
            {
                // and once only for each connection with an axisgroup
                this.M_INITOK = true;
                
                // check only one read for each axisgroup
                if (GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].READAXISGROUPINIT == true) //First Cycle Only
                {
                    // read axisgroup ID-Fehler - a second axis group read has happend to the same axisgroup - not allowed
                    ERRORID = 505;
                    ERROR = true;
                    GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTERRORID = ERRORID;
                }
                else
                {
                    GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].READAXISGROUPINIT = true;
                }
            }
            // after a controller reboot - start up of connection with axisgroup with ID-Error until it is online
            if (this.M_FIRSTCYCLES < 100)
            {
                // During the first 100 calls ONLINE is forced false and M_HEARTBEATLAST is synced
                // to the stored heartbeat. The change test below therefore cannot see a change and
                // cannot set ONLINE yet.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE = false;
                this.M_HEARTBEATLAST = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT;
            }
            // Set on every call, not just the first, so the entry stays marked as read while this
            // block runs.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].READAXISGROUPINIT = true; //right now the block is active
            //reset all requests
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.BRAKEF = false;
            // Together with BRAKEF above, these request flags are cleared on every call. A request
            // therefore survives only if code running after this call sets it again in the same
            // cycle.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.BRAKE = false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.RELEASEBRAKE = false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.MESSAGERESET = false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.BRAKETEST_REQ_EXT=false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.MASTERINGTEST_REQ_EXT=false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.WRITE_OUT_1TO8 = false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.CONF_MESS=false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.RESET = false;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTCONTROL.DRIVESON=false;
            
            // Never cleared in this method, so it stays true after the first valid call.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].READDONE = true; // enable cmd command basic blocks
                                                                 
            //this is the check of the heartbeats
            if (GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].HEARTBEATTO <= 0)
            {
                // A non-positive timeout is replaced with 1000 in the shared entry itself, so
                // other readers of HEARTBEATTO see the default too.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].HEARTBEATTO = 1000;
            }
            
            this.HEARTBEATTO = GLOBAL.DINT_TO_TIME(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].HEARTBEATTO);
            
            // start T_ON timers - to check heartbeat running with actual timeout time
            this.ENABLETONSUBMIT = (this.M_HEARTBEATLAST == GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT > 0);
            // Example: a stored heartbeat of 7 on the previous call and 7 now gives true, and the
            // timer keeps counting. A change from 7 to 8 gives false and resets the timer. A value
            // of 0 also gives false, so a zero counter keeps the timer off.
            this.ENABLETONPCOS = (this.M_HEARTBEATLASTPCOS == GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS > 0);
            
            // ONLINE becomes true only in a call where both heartbeats changed and both are
            // positive. A single live counter is not enough to bring the link up.
            if (this.M_HEARTBEATLAST != GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT > 0 && this.M_HEARTBEATLASTPCOS != GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS &&  GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS > 0)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE = true; // this is the statement, that the connection is running fine
            }
            
            // Both timers use the same preset, so a stall on either heartbeat is detected after
            // the same timeout.
            this.TON_1_SUBMIT.IN = this.ENABLETONSUBMIT;
            this.TON_1_SUBMIT.PT = this.HEARTBEATTO;
            this.TON_1_SUBMIT.OnCycle();
            
            this.TON_1_PCOS.IN = this.ENABLETONPCOS;
            this.TON_1_PCOS.PT = this.HEARTBEATTO;
            this.TON_1_PCOS.OnCycle();
            
            // These are updated only after the enables and the change test were computed. If they
            // were updated earlier, the values would always compare equal and the timers would
            // start on every call.
            this.M_HEARTBEATLAST = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT;
            this.M_HEARTBEATLASTPCOS = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS;
            // if one of both timers is ending - it is no longer online - e.g. KRC is not running of one of both processes are not active anymore
            if (this.TON_1_SUBMIT.Q || this.TON_1_PCOS.Q)
            {
                // A stalled heartbeat ends ONLINE, overriding any true set above in the same call.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE = false;
            }
            
            //no heartbeat
            this.ONF_TRIG = !GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE && this.M_F_TRIG;
            // Stores this call's ONLINE only after ONF_TRIG is computed, which is what makes
            // ONF_TRIG a falling-edge pulse.
            this.M_F_TRIG = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE;
            
            if (this.ONF_TRIG)
            {
                // On the falling edge the entry records 510 and drops INITIALIZED. This also makes
                // M_CONNECTIONOK false and clears both position-valid flags later in this call.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTERRORID = 510;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INITIALIZED = false;
            }
            
            //restart a request - when there was not response of KRC after the heartbeat timeout time
            //no answer of KRC within the heartbeat timeout time - issue loops of command block request again - but only once
            this.TON_2.IN = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.COMMANDID > 0  && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID == this.M_LASTORDERID && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID != GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.ORDERIDRET;
            // TON_2 runs only while the link is online, a command id is set, the order id equals
            // the one seen on the previous call, and no return for that order id has arrived. It
            // uses the same timeout as the heartbeats, read directly from the entry.
            this.TON_2.PT = GLOBAL.DINT_TO_TIME(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].HEARTBEATTO);
            this.TON_2.OnCycle();
            // set to old for next cycle
            this.M_LASTORDERID = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID;
            
            // R_TRIG_1 fires once when TON_2 expires, so 511 is raised once per stuck order rather
            // than on every call.
            this.R_TRIG_1.CLK = this.TON_2.Q;
            this.R_TRIG_1.OnCycle();
            if (this.R_TRIG_1.Q)
            {
                // communication problem to KRC 
                // the local error makes the cmdblock to do their cycle again - it overwrite the error
                this.ERRORID = 511;
                this.ERROR = true;
                // Writing 511 into INTERRORID also blocks the reset branch below in this same
                // call.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTERRORID = this.ERRORID;
            }
            // this is a reset of the local error - if the trigger FB had seen the problem - only for heartbeat error in MXA_RESETCOMMAND FB
            // if another cmdblock has seen the ERROR - it run a retry but the this error happens - an axisgroup stop action can be necessary from user
            if (this.TON_2.Q && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTERRORID == 0)
            {
                // While TON_2.Q stays true and INTERRORID is back at 0, the local error is cleared
                // and MXA_RESETCOMMAND_1 runs for this axis group on each such call.
                this.ERRORID = 0;
                this.ERROR = false;
                this.MXA_RESETCOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
                this.MXA_RESETCOMMAND_1.OnCycle();
            }
            // first get all feedback global
            this.M_AE_RC_RDY1=BitUtil.IsBitSet(this.KRC4_INPUT[0],0);
            // These bit reads index KRC4_INPUT directly with bit numbers 0 to 7, so an array
            // shorter than 59 bytes throws at these reads.
            this.M_AE_ALARM_STOP=BitUtil.IsBitSet(this.KRC4_INPUT[0],1);
            this.M_AE_USER_SAF=BitUtil.IsBitSet(this.KRC4_INPUT[0],2);
            this.M_AE_PERI_RDY=BitUtil.IsBitSet(this.KRC4_INPUT[0],3);
            this.M_AE_ROB_CAL=BitUtil.IsBitSet(this.KRC4_INPUT[0],4);
            this.M_AE_IO_ACTCONF=BitUtil.IsBitSet(this.KRC4_INPUT[0],5);
            this.M_AE_STOPMESS=BitUtil.IsBitSet(this.KRC4_INPUT[0],6);
            this.M_AE_PGNO_FBIT_REFL=BitUtil.IsBitSet(this.KRC4_INPUT[0],7);
            this.M_AE_INT_ESTOP=BitUtil.IsBitSet(this.KRC4_INPUT[1],0);
            this.M_AE_PRO_ACT=BitUtil.IsBitSet(this.KRC4_INPUT[1],1);
            this.M_AE_PGNO_REQ=BitUtil.IsBitSet(this.KRC4_INPUT[1],2);
            this.M_AE_APPL_RUN=BitUtil.IsBitSet(this.KRC4_INPUT[1],3);
            this.M_AE_PRO_MOVE=BitUtil.IsBitSet(this.KRC4_INPUT[1],4);
            this.M_AE_IN_HOME=BitUtil.IsBitSet(this.KRC4_INPUT[1],5);
            this.M_AE_ON_PATH=BitUtil.IsBitSet(this.KRC4_INPUT[1],6);
            this.M_AE_NEAR_POSRET=BitUtil.IsBitSet(this.KRC4_INPUT[1],7);
            this.M_AE_ROB_STOPPED=BitUtil.IsBitSet(this.KRC4_INPUT[2],0);
            this.M_AE_T1=BitUtil.IsBitSet(this.KRC4_INPUT[2],1);
            this.M_AE_T2=BitUtil.IsBitSet(this.KRC4_INPUT[2],2);
            this.M_AE_AUT=BitUtil.IsBitSet(this.KRC4_INPUT[2],3);
            this.M_AE_EXT=BitUtil.IsBitSet(this.KRC4_INPUT[2],4);
            this.M_BRAKETEST_MONTIME=BitUtil.IsBitSet(this.KRC4_INPUT[2],5);
            this.M_BRAKETEST_REQ_INT=BitUtil.IsBitSet(this.KRC4_INPUT[2],6);
            this.M_BRAKETEST_WORK=BitUtil.IsBitSet(this.KRC4_INPUT[2],7);
            this.M_BRAKES_OK=BitUtil.IsBitSet(this.KRC4_INPUT[3],0);
            this.M_BRAKETEST_WARN=BitUtil.IsBitSet(this.KRC4_INPUT[3],1);
            this.M_ABORTACTIVE=BitUtil.IsBitSet(this.KRC4_INPUT[3],2);
            this.M_BRAKEACTIVE=BitUtil.IsBitSet(this.KRC4_INPUT[3],3);
            this.M_KCP_CONNECT=BitUtil.IsBitSet(this.KRC4_INPUT[3],4);
            this.M_TOUCHUP=BitUtil.IsBitSet(this.KRC4_INPUT[3],5);
            this.M_MASTEST_REQ_INT=BitUtil.IsBitSet(this.KRC4_INPUT[3],6);
            this.M_MASTESTSWITCH_OK=BitUtil.IsBitSet(this.KRC4_INPUT[3],7);
            // Byte 58 lies between the status-return states, which end at 57, and the second
            // heartbeat at 59.
            this.M_POS_ACT_VALID=BitUtil.IsBitSet(this.KRC4_INPUT[58],0);
            // Each GETIO call reads the field at the given byte offset into an out variable.
            // Offsets advance by the field width: a DINT at 8 is followed by the next at 12, and a
            // REAL at 61 by the next at 65.
            this.RETB=GLOBAL.MXA_GETIO_BYTE(4,this.KRC4_INPUT,out this.M_HEARTBEATSUBMIT);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(5,this.KRC4_INPUT,out this.M_IN_VAL_1TO8);
            this.RETB=GLOBAL.MXA_GETIO_INT(6,this.KRC4_INPUT,out this.M_TOUCHUP_POSNO);
            this.RETB=GLOBAL.MXA_GETIO_DINT(8,this.KRC4_INPUT,out this.M_SR_ORDER1_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(12,this.KRC4_INPUT,out this.M_SR_ORDER2_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(16,this.KRC4_INPUT,out this.M_SR_ORDER3_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(20,this.KRC4_INPUT,out this.M_SR_ORDER4_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(24,this.KRC4_INPUT,out this.M_SR_ORDER5_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(28,this.KRC4_INPUT,out this.M_SR_ORDER6_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(32,this.KRC4_INPUT,out this.M_SR_ORDER7_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(36,this.KRC4_INPUT,out this.M_SR_ORDER8_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(40,this.KRC4_INPUT,out this.M_SR_ORDER9_ID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(44,this.KRC4_INPUT,out this.M_SR_ORDER10_ID);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(48,this.KRC4_INPUT,out this.M_SR_ORDER1_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(49,this.KRC4_INPUT,out this.M_SR_ORDER2_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(50,this.KRC4_INPUT,out this.M_SR_ORDER3_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(51,this.KRC4_INPUT,out this.M_SR_ORDER4_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(52,this.KRC4_INPUT,out this.M_SR_ORDER5_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(53,this.KRC4_INPUT,out this.M_SR_ORDER6_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(54,this.KRC4_INPUT,out this.M_SR_ORDER7_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(55,this.KRC4_INPUT,out this.M_SR_ORDER8_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(56,this.KRC4_INPUT,out this.M_SR_ORDER9_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(57,this.KRC4_INPUT,out this.M_SR_ORDER10_STATE);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(59,this.KRC4_INPUT,out this.M_HEARTBEATPCOS);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(60,this.KRC4_INPUT,out this.M_OVERRIDE);
            this.RETB=GLOBAL.MXA_GETIO_REAL(61,this.KRC4_INPUT,out this.M_POSACT_X);
            this.RETB=GLOBAL.MXA_GETIO_REAL(65,this.KRC4_INPUT,out this.M_POSACT_Y);
            this.RETB=GLOBAL.MXA_GETIO_REAL(69,this.KRC4_INPUT,out this.M_POSACT_Z);
            this.RETB=GLOBAL.MXA_GETIO_REAL(73,this.KRC4_INPUT,out this.M_POSACT_A);
            this.RETB=GLOBAL.MXA_GETIO_REAL(77,this.KRC4_INPUT,out this.M_POSACT_B);
            this.RETB=GLOBAL.MXA_GETIO_REAL(81,this.KRC4_INPUT,out this.M_POSACT_C);
            this.RETB=GLOBAL.MXA_GETIO_DINT(85,this.KRC4_INPUT,out this.M_POSACT_STATUS);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(89,this.KRC4_INPUT,out this.M_POSACT_TURN);
            this.RETB=GLOBAL.MXA_GETIO_SINT(90,this.KRC4_INPUT,out this.M_TOOLACT);
            this.RETB=GLOBAL.MXA_GETIO_SINT(91,this.KRC4_INPUT,out this.M_BASEACT);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(92,this.KRC4_INPUT,out this.M_IPOMODE);
            this.RETB=GLOBAL.MXA_GETIO_REAL(93,this.KRC4_INPUT,out this.M_AXISACT_A1);
            this.RETB=GLOBAL.MXA_GETIO_REAL(97,this.KRC4_INPUT,out this.M_AXISACT_A2);
            this.RETB=GLOBAL.MXA_GETIO_REAL(101,this.KRC4_INPUT,out this.M_AXISACT_A3);
            this.RETB=GLOBAL.MXA_GETIO_REAL(105,this.KRC4_INPUT,out this.M_AXISACT_A4);
            this.RETB=GLOBAL.MXA_GETIO_REAL(109,this.KRC4_INPUT,out this.M_AXISACT_A5);
            this.RETB=GLOBAL.MXA_GETIO_REAL(113,this.KRC4_INPUT,out this.M_AXISACT_A6);
            this.RETB=GLOBAL.MXA_GETIO_REAL(117,this.KRC4_INPUT,out this.M_AXISACT_A7);
            this.RETB=GLOBAL.MXA_GETIO_REAL(121,this.KRC4_INPUT,out this.M_AXISACT_A8);
            this.RETB=GLOBAL.MXA_GETIO_REAL(125,this.KRC4_INPUT,out this.M_AXISACT_A9);
            this.RETB=GLOBAL.MXA_GETIO_REAL(129,this.KRC4_INPUT,out this.M_AXISACT_A10);
            this.RETB=GLOBAL.MXA_GETIO_REAL(133,this.KRC4_INPUT,out this.M_AXISACT_A11);
            this.RETB=GLOBAL.MXA_GETIO_REAL(137,this.KRC4_INPUT,out this.M_AXISACT_A12);
            this.RETB=GLOBAL.MXA_GETIO_REAL(141,this.KRC4_INPUT,out this.M_VELACT);
            // Offsets 145 to 154 are not read here; decoding resumes at 155.
            this.RETB=GLOBAL.MXA_GETIO_BYTE(155,this.KRC4_INPUT,out this.M_WORKSTATES);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(156,this.KRC4_INPUT,out this.M_AXWORKSTATES);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(157,this.KRC4_INPUT,out this.M_GROUPSTATE);
            this.RETB=GLOBAL.MXA_GETIO_INT(158,this.KRC4_INPUT,out this.M_ERRORID);
            this.RETB=GLOBAL.MXA_GETIO_INT(160,this.KRC4_INPUT,out this.M_ERRORIDSUB);
            this.RETB=GLOBAL.MXA_GETIO_DINT(162,this.KRC4_INPUT,out this.M_ACTIVEPOSORDERID);
            this.RETB=GLOBAL.MXA_GETIO_DINT(166,this.KRC4_INPUT,out this.M_ACTIVEORDERIDB);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(170,this.KRC4_INPUT,out this.M_QUEUECOUNT);
            // Each call splits one byte into two interrupt states, so four bytes yield eight
            // states.
            this.RETB=GLOBAL.MXA_GETIO_NIBBLE(171,this.KRC4_INPUT,out this.M_IR_STATUS1,out this.M_IR_STATUS2);
            this.RETB=GLOBAL.MXA_GETIO_NIBBLE(172,this.KRC4_INPUT,out this.M_IR_STATUS3,out this.M_IR_STATUS4);
            this.RETB=GLOBAL.MXA_GETIO_NIBBLE(173,this.KRC4_INPUT,out this.M_IR_STATUS5,out this.M_IR_STATUS6);
            this.RETB=GLOBAL.MXA_GETIO_NIBBLE(174,this.KRC4_INPUT,out this.M_IR_STATUS7,out this.M_IR_STATUS8);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(175,this.KRC4_INPUT,out this.M_ERRORIDPCOS);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(176,this.KRC4_INPUT,out this.M_FREE_FOR_WOV);
            this.RETB=GLOBAL.MXA_GETIO_BYTE(177,this.KRC4_INPUT,out this.M_TRANSMISSIONNORET);
            this.RETB=GLOBAL.MXA_GETIO_DINT(178,this.KRC4_INPUT,out this.M_ORDERIDRET);
            this.RETB=GLOBAL.MXA_GETIO_DINT(182,this.KRC4_INPUT,out this.M_CMDIDRET);
            this.RETB=GLOBAL.MXA_GETIO_DINT(186,this.KRC4_INPUT,out this.M_CMDDATARETCS);
            this.RETB=GLOBAL.MXA_GETIO_DINT(190,this.KRC4_INPUT,out this.M_RESERVE190);
            this.RETB=GLOBAL.MXA_GETIO_REAL(194,this.KRC4_INPUT,out this.M_CMDDATARET1);
            this.RETB=GLOBAL.MXA_GETIO_REAL(198,this.KRC4_INPUT,out this.M_CMDDATARET2);
            this.RETB=GLOBAL.MXA_GETIO_REAL(202,this.KRC4_INPUT,out this.M_CMDDATARET3);
            this.RETB=GLOBAL.MXA_GETIO_REAL(206,this.KRC4_INPUT,out this.M_CMDDATARET4);
            this.RETB=GLOBAL.MXA_GETIO_REAL(210,this.KRC4_INPUT,out this.M_CMDDATARET5);
            this.RETB=GLOBAL.MXA_GETIO_REAL(214,this.KRC4_INPUT,out this.M_CMDDATARET6);
            this.RETB=GLOBAL.MXA_GETIO_REAL(218,this.KRC4_INPUT,out this.M_CMDDATARET7);
            this.RETB=GLOBAL.MXA_GETIO_REAL(222,this.KRC4_INPUT,out this.M_CMDDATARET8);
            this.RETB=GLOBAL.MXA_GETIO_REAL(226,this.KRC4_INPUT,out this.M_CMDDATARET9);
            this.RETB=GLOBAL.MXA_GETIO_REAL(230,this.KRC4_INPUT,out this.M_CMDDATARET10);
            this.RETB=GLOBAL.MXA_GETIO_REAL(234,this.KRC4_INPUT,out this.M_CMDDATARET11);
            this.RETB=GLOBAL.MXA_GETIO_REAL(238,this.KRC4_INPUT,out this.M_CMDDATARET12);
            this.RETB=GLOBAL.MXA_GETIO_DINT(242,this.KRC4_INPUT,out this.M_RESERVE242);
            // Computed after the heartbeat and falling-edge handling, so a link that dropped in
            // this call already reads as not OK.
            this.M_CONNECTIONOK = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE && GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INITIALIZED;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.RC_RDY1=this.M_AE_RC_RDY1;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.ALARM_STOP=this.M_AE_ALARM_STOP;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.USER_SAFE=this.M_AE_USER_SAF;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PERI_RDY=this.M_AE_PERI_RDY;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.ROB_CAL=this.M_AE_ROB_CAL;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.IO_ACTCONF=this.M_AE_IO_ACTCONF;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.STOPMESS=this.M_AE_STOPMESS;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PGNO_FBIT_REFL=this.M_AE_PGNO_FBIT_REFL;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.INTNOTAUS=this.M_AE_INT_ESTOP;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PRO_ACT=this.M_AE_PRO_ACT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PGNO_REQ=this.M_AE_PGNO_REQ;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.APPL_RUN=this.M_AE_APPL_RUN;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.PRO_MOVE=this.M_AE_PRO_MOVE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.IN_HOME=this.M_AE_IN_HOME;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.ON_PATH=this.M_AE_ON_PATH;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.NEAR_POSRET=this.M_AE_NEAR_POSRET;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.ROB_STOPPED=this.M_AE_ROB_STOPPED;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.T1=this.M_AE_T1;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.T2=this.M_AE_T2;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.AUT=this.M_AE_AUT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.EXT=this.M_AE_EXT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.KCP_CONNECT=this.M_KCP_CONNECT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_MONTIME=this.M_BRAKETEST_MONTIME;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_REQ_INT=this.M_BRAKETEST_REQ_INT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_WORK=this.M_BRAKETEST_WORK;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.BRAKES_OK=this.M_BRAKES_OK;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_WARN=this.M_BRAKETEST_WARN;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.MASTERINGTEST_REQ_INT=this.M_MASTEST_REQ_INT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].AUTEXTSTATE.MASTERINGTESTSWITCH_OK=this.M_MASTESTSWITCH_OK;
            // Actual position counts as valid only when the controller's valid bit is set and the
            // connection is OK. Axis values only need the connection.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACTVALID= this.M_POS_ACT_VALID && this.M_CONNECTIONOK;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACTVALID=this.M_CONNECTIONOK;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.BRAKEACTIVE=this.M_BRAKEACTIVE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ABORTACTIVE=this.M_ABORTACTIVE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.TOUCHUP=this.M_TOUCHUP;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.TOUCHUP_INDEX=this.M_TOUCHUP_POSNO;
            // These stored heartbeats are what the next call compares against M_HEARTBEATLAST.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEAT=this.M_HEARTBEATSUBMIT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.HEARTBEATPCOS=this.M_HEARTBEATPCOS;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.OVPROACT=this.M_OVERRIDE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.QUEUECOUNT=this.M_QUEUECOUNT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.X=this.M_POSACT_X;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.Y=this.M_POSACT_Y;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.Z=this.M_POSACT_Z;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.A=this.M_POSACT_A;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.B=this.M_POSACT_B;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.C=this.M_POSACT_C;
            // External axes A7 to A12 are written to POSACT E1 to E6 here and again to AXISACT
            // below.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E1=this.M_AXISACT_A7;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E2=this.M_AXISACT_A8;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E3=this.M_AXISACT_A9;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E4=this.M_AXISACT_A10;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E5=this.M_AXISACT_A11;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.E6=this.M_AXISACT_A12;
            // The DINT status is narrowed to INT with DINT_TO_INT before it is stored.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.STATUS=GLOBAL.DINT_TO_INT(this.M_POSACT_STATUS);
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.POSACT.TURN=this.M_POSACT_TURN;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.TOOLACT=this.M_TOOLACT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.BASEACT=this.M_BASEACT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.IPOMODEACT=this.M_IPOMODE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A1=this.M_AXISACT_A1;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A2=this.M_AXISACT_A2;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A3=this.M_AXISACT_A3;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A4=this.M_AXISACT_A4;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A5=this.M_AXISACT_A5;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.A6=this.M_AXISACT_A6;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E1=this.M_AXISACT_A7;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E2=this.M_AXISACT_A8;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E3=this.M_AXISACT_A9;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E4=this.M_AXISACT_A10;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E5=this.M_AXISACT_A11;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXISACT.E6=this.M_AXISACT_A12;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.VELACT=this.M_VELACT;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.WORKSTATES=this.M_WORKSTATES;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.AXWORKSTATES=this.M_AXWORKSTATES;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.GROUPSTATE=this.M_GROUPSTATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ERRORID=this.M_ERRORID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ERRORIDSUB=this.M_ERRORIDSUB;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ERRORIDPCOS=this.M_ERRORIDPCOS;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ACTIVEPOSORDERID=this.M_ACTIVEPOSORDERID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ACTIVEORDERIDB=this.M_ACTIVEORDERIDB;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.IN_VAL_1TO8=this.M_IN_VAL_1TO8;
            
            if (this.M_FIRSTCYCLES < 100)
            {
                // This runs after the copy above, so during the first 100 calls any error id just
                // decoded from the controller is overwritten with 0, and so is the internal error
                // id. The counter stops at 100, so it never exceeds the range of its short.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ERRORID = 0;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].INTERRORID = 0;
                this.M_FIRSTCYCLES++;
            }
            
            if (GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].ONLINE == false)
            {
                // The ERRORIDSUB value just copied from the input is cleared whenever the link is
                // offline; ERRORID is left as decoded.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.ERRORIDSUB = 0;
            }
            
            // STATERETURN is indexed from 1, matching slot numbers 1 to 10 of the input.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[1].SR_ORDERID=this.M_SR_ORDER1_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[2].SR_ORDERID=this.M_SR_ORDER2_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[3].SR_ORDERID=this.M_SR_ORDER3_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[4].SR_ORDERID=this.M_SR_ORDER4_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[5].SR_ORDERID=this.M_SR_ORDER5_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[6].SR_ORDERID=this.M_SR_ORDER6_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[7].SR_ORDERID=this.M_SR_ORDER7_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[8].SR_ORDERID=this.M_SR_ORDER8_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[9].SR_ORDERID=this.M_SR_ORDER9_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[10].SR_ORDERID=this.M_SR_ORDER10_ID;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[1].SR_STATE=this.M_SR_ORDER1_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[2].SR_STATE=this.M_SR_ORDER2_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[3].SR_STATE=this.M_SR_ORDER3_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[4].SR_STATE=this.M_SR_ORDER4_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[5].SR_STATE=this.M_SR_ORDER5_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[6].SR_STATE=this.M_SR_ORDER6_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[7].SR_STATE=this.M_SR_ORDER7_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[8].SR_STATE=this.M_SR_ORDER8_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[9].SR_STATE=this.M_SR_ORDER9_STATE;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.STATERETURN[10].SR_STATE=this.M_SR_ORDER10_STATE;
            
            // Copied on every call, unlike the command return block below.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.TRANSMISSIONNORET=this.M_TRANSMISSIONNORET;
            
            // get return of last activ command io by ORDERID
            if (GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].COMMAND.ORDERID == this.M_ORDERIDRET)
            {
                // Return data is taken only when it belongs to the current command's order id.
                // Otherwise CMDSTATE keeps the last matching return, including CMDDATARETCSPLC.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDIDRET = this.M_CMDIDRET;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.ORDERIDRET = this.M_ORDERIDRET;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETCSKRC = this.M_CMDDATARETCS;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1] = this.M_CMDDATARET1;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2] = this.M_CMDDATARET2;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3] = this.M_CMDDATARET3;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4] = this.M_CMDDATARET4;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5] = this.M_CMDDATARET5;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6] = this.M_CMDDATARET6;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7] = this.M_CMDDATARET7;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8] = this.M_CMDDATARET8;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9] = this.M_CMDDATARET9;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10] = this.M_CMDDATARET10;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11] = this.M_CMDDATARET11;
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12] = this.M_CMDDATARET12;
                // The PLC-side checksum XORs each of the twelve returned values, converted with
                // REAL_TO_DINT and DINT_TO_DWORD, and then the command id and order id. The result
                // sits in CMDDATARETCSPLC next to the controller's CMDDATARETCSKRC. Example:
                // twelve values of 0 with CMDIDRET 5 and ORDERIDRET 3 give 0 ^ 5 ^ 3 = 6.
                this.NCHECKSUM = 0;
                this.I = 1;
                while (this.I <= 12)
                {
                    this.FTMP = GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETURN[this.I];
                    // Detects values that lie exactly on a .5 step, using integer division on
                    // NTMP1. For 2.5: (2.5 - 0.5) * 10 = 20, 20 / 10 = 2, and 2 + 0.5 = 2.5, a
                    // match. For 3.0: 25 / 10 = 2 gives 2.5, no match. For 0: -5 / 10 = 0 gives
                    // 0.5, no match.
                    this.NTMP1 = GLOBAL.REAL_TO_DINT((this.FTMP - 0.5f) * 10);
                    this.FTMP1 = this.NTMP1 / 10 + 0.5f;
                    this.BTMP1 = (this.FTMP == this.FTMP1);
                    if (this.BTMP1)
                    {
                        // Matched values move 0.01 away from zero before the DINT conversion, e.g.
                        // 2.5 to 2.51 and -0.5 to -0.51.
                        if (this.FTMP > 0)
                        {
                            this.FTMP = this.FTMP + 0.01f;
                        }
                        else
                        {
                            this.FTMP = this.FTMP - 0.01f;
                        }
                    }

                    if (this.FTMP > 2.1474835E+09f || this.FTMP < -2.1474835E+09f)
                    {
                        this.NCHECKSUM = 0;
                    }
                    this.NCHECKSUM = this.NCHECKSUM ^ GLOBAL.DINT_TO_DWORD(GLOBAL.REAL_TO_DINT(this.FTMP));
                    this.I++;
                }
                // The two ids are folded in after the data loop as raw DINTs, without the REAL
                // conversion and half-step adjustment.
                this.NCHECKSUM = this.NCHECKSUM ^ GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDIDRET);
                this.NCHECKSUM = this.NCHECKSUM ^ GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.ORDERIDRET);
                // DWORD_TO_DINT turns the unsigned accumulator back into the signed type of the
                // stored checksum.
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].CMDSTATE.CMDDATARETCSPLC = GLOBAL.DWORD_TO_DINT(this.NCHECKSUM);
            }
            //update Interrupt info
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[1] = this.M_IR_STATUS1;
            // Like entry 1 above, these interrupt states are published on every call, whether or
            // not the order id matched.
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[2] = this.M_IR_STATUS2;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[3] = this.M_IR_STATUS3;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[4] = this.M_IR_STATUS4;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[5] = this.M_IR_STATUS5;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[6] = this.M_IR_STATUS6;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[7] = this.M_IR_STATUS7;
            GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCSTATE.INTERRUPTSTATE[8] = this.M_IR_STATUS8;
        }
    }
}

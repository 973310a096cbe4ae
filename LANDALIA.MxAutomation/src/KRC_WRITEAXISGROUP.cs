/*
 * Builds, on every call, the output frame for one robot axis group from that group's entry in the
 * shared GLOBAL.KRC_AXISGROUPREFARR and writes it into KRC4_OUTPUT. OnCycle first checks the group
 * index and the read handshake, and runs MXA_RESETCOMMAND once the controller has echoed the
 * pending order. It then copies the control bits and returned order states, and splits a pending
 * command of up to 45 parameters into one to three telegrams, each sent only after the controller
 * echoes the previous one. Telegram numbers, the telegram type and the last order id persist
 * between calls, so the caller must keep one instance per group and call OnCycle once per cycle
 * with AXISGROUPIDX set and KRC4_OUTPUT already allocated.
 */
namespace MxA
{
    /// <summary>
    /// Every private field survives between calls. The staged *_VAL values, the telegram counters
    /// and the last order id are what let a telegram be repeated cycle after cycle until the
    /// controller echoes it, so one instance must not be shared between axis groups.
    /// </summary>
    public class KRC_WRITEAXISGROUP
    {
        /// <summary>
        /// Set by the caller before OnCycle. It indexes GLOBAL.KRC_AXISGROUPREFARR directly and is
        /// passed on to the embedded reset command, so it also picks which group that command acts
        /// on.
        /// </summary>
        public short AXISGROUPIDX;
        /// <summary>
        /// Only OnCycle sets it. It is cleared at the start of each call that passes the index
        /// check, so it reports the state of the most recent call only.
        /// </summary>
        public bool ERROR { get; private set; }
        /// <summary>
        /// The codes this block produces are 0, 506 for a group index outside 1 to 5, and 507 when
        /// the read handshake was missing.
        /// </summary>
        public int ERRORID { get; private set; }
        /// <summary>
        /// Owned by the caller, which must allocate it. OnCycle writes into it in place and writes
        /// only some of its bits, so any bit it skips keeps whatever value the caller's buffer
        /// already held.
        /// </summary>
        public byte[] KRC4_OUTPUT;
        /// <summary>
        /// Scratch accumulator for the checksum. It is zeroed at the top of every call but only
        /// built and used in the cycle where a new order id starts a telegram sequence.
        /// </summary>
        private uint NCHECKSUM;
        /// <summary>
        /// Loop counter for the 45-step checksum loop. It is 1-based to match the parameter arrays,
        /// which are read at indexes 1 to 45.
        /// </summary>
        private short I;
        /// <summary>
        /// Starts at 0. A command whose order id equals the stored value is never treated as new,
        /// so an order id of 0 on the very first command does not start a telegram sequence.
        /// </summary>
        private int LASTORDERID;
        /// <summary>
        /// Running telegram number, kept across orders. Each new order and each acknowledged
        /// follow-up moves it on by one, so numbering carries on from the previous order instead of
        /// restarting.
        /// </summary>
        private short LASTTGNUMBER;
        /// <summary>
        /// Type of the telegram currently staged. It starts at 0, so an order whose COMMANDSIZE is
        /// not 1, 2 or 3 sends type 0 if no earlier order set a type.
        /// </summary>
        private short LASTTGTYPE;
        /// <summary>
        /// Staging copies of the bits packed into bytes 0 and 1 of the frame. OnCycle refreshes all
        /// of them on every valid call, so they carry nothing over between cycles.
        /// </summary>
        private bool AE_PGNO_FBIT_VAL;
        private bool AE_PGNO_BIT1_VAL;
        private bool AE_PGNO_BIT2_VAL;
        private bool AE_PGNO_BIT3_VAL;
        private bool AE_PGNO_BIT4_VAL;
        private bool AE_PGNO_BIT5_VAL;
        private bool AE_PGNO_BIT6_VAL;
        private bool AE_PGNO_BIT7_VAL;
        private bool AE_PGNO_PARITY_VAL;
        private bool AE_PGNO_VALID_VAL;
        private bool AE_EXT_START_VAL;
        private bool AE_MOVE_ENABLE_VAL;
        private bool AE_CONF_MESS_VAL;
        private bool AE_DRIVES_OFF_VAL;
        private bool AE_DRIVES_ON_VAL;
        private bool MASTEST_REQ_EXT_VAL;
        private bool BRAKETEST_REQ_EXT_VAL;
        private bool AE_RESET_VAL;
        private bool BRAKE_VAL;
        private bool BRAKE_F_VAL;
        private bool RELEASE_BRAKE_VAL;
        private bool SHOW_TRACE_VAL;
        private bool MESSAGE_RESET_VAL;
        /// <summary>
        /// Staging copies of the eight output values. They are packed into byte 5 bits 0 to 7 in
        /// numeric order, so OUT_VAL_1 lands in bit 0.
        /// </summary>
        private bool OUT_VAL_1_VAL;
        private bool OUT_VAL_2_VAL;
        private bool OUT_VAL_3_VAL;
        private bool OUT_VAL_4_VAL;
        private bool OUT_VAL_5_VAL;
        private bool OUT_VAL_6_VAL;
        private bool OUT_VAL_7_VAL;
        private bool OUT_VAL_8_VAL;
        private bool WRITE_OUT_1TO8_VAL;
        private bool JOG_ADVANCED_VAL;
        /// <summary>
        /// Holds the jog state as read from the group, before it is narrowed to short and then
        /// converted to a byte for frame offset 3.
        /// </summary>
        private int ZW_JOG_AD_STATE_VAL;
        private byte JOG_AD_STATE;
        private byte HEARTBEAT_VAL;
        private byte OVERRIDE_VAL;
        private int PLC_MAJOR_VAL;
        private int PLC_MINOR_VAL;
        /// <summary>
        /// Ten returned order ids, copied from STATERETURN entries 1 to 10 every cycle and written
        /// back to the frame as 4-byte values.
        /// </summary>
        private int SR_ORDER1_ID_VAL;
        private int SR_ORDER2_ID_VAL;
        private int SR_ORDER3_ID_VAL;
        private int SR_ORDER4_ID_VAL;
        private int SR_ORDER5_ID_VAL;
        private int SR_ORDER6_ID_VAL;
        private int SR_ORDER7_ID_VAL;
        private int SR_ORDER8_ID_VAL;
        private int SR_ORDER9_ID_VAL;
        private int SR_ORDER10_ID_VAL;
        /// <summary>
        /// Byte-sized copies of the ten returned order states. Slot n ends up at frame offset 51 +
        /// n.
        /// </summary>
        private byte SR_ORDER1_STATE_VAL;
        private byte SR_ORDER2_STATE_VAL;
        private byte SR_ORDER3_STATE_VAL;
        private byte SR_ORDER4_STATE_VAL;
        private byte SR_ORDER5_STATE_VAL;
        private byte SR_ORDER6_STATE_VAL;
        private byte SR_ORDER7_STATE_VAL;
        private byte SR_ORDER8_STATE_VAL;
        private byte SR_ORDER9_STATE_VAL;
        private byte SR_ORDER10_STATE_VAL;
        /// <summary>
        /// The fifteen integer parameter slots of the telegram now being sent. Depending on the
        /// telegram type they hold parameters 1 to 15, 16 to 30 or 31 to 45 of the command.
        /// </summary>
        private int CMDPAR_INT1_VAL;
        private int CMDPAR_INT2_VAL;
        private int CMDPAR_INT3_VAL;
        private int CMDPAR_INT4_VAL;
        private int CMDPAR_INT5_VAL;
        private int CMDPAR_INT6_VAL;
        private int CMDPAR_INT7_VAL;
        private int CMDPAR_INT8_VAL;
        private int CMDPAR_INT9_VAL;
        private int CMDPAR_INT10_VAL;
        private int CMDPAR_INT11_VAL;
        private int CMDPAR_INT12_VAL;
        private int CMDPAR_INT13_VAL;
        private int CMDPAR_INT14_VAL;
        private int CMDPAR_INT15_VAL;
        /// <summary>
        /// The fifteen real parameter slots, filled in the same blocks as the integer slots. The
        /// raw values are sent here; the nudge applied to .5 values only affects the copy used for
        /// the checksum.
        /// </summary>
        private float CMDPAR_REAL1_VAL;
        private float CMDPAR_REAL2_VAL;
        private float CMDPAR_REAL3_VAL;
        private float CMDPAR_REAL4_VAL;
        private float CMDPAR_REAL5_VAL;
        private float CMDPAR_REAL6_VAL;
        private float CMDPAR_REAL7_VAL;
        private float CMDPAR_REAL8_VAL;
        private float CMDPAR_REAL9_VAL;
        private float CMDPAR_REAL10_VAL;
        private float CMDPAR_REAL11_VAL;
        private float CMDPAR_REAL12_VAL;
        private float CMDPAR_REAL13_VAL;
        private float CMDPAR_REAL14_VAL;
        private float CMDPAR_REAL15_VAL;
        /// <summary>
        /// Checksum sent at offset 70. It is set once when an order starts, kept unchanged for that
        /// order's follow-up telegrams, and zeroed while no command is pending.
        /// </summary>
        private uint CHECKSUM_VAL;
        /// <summary>
        /// Leading telegram number. It is compared with the controller's echo before any follow-up
        /// telegram may be sent, so it must equal LASTTGNUMBER while a sequence is in progress.
        /// </summary>
        private short TRANSMISSIONNO1_VAL;
        private short TRANSMISSIONNO2_VAL;
        private short TRANSMISSIONTYPE_VAL;
        /// <summary>
        /// Full 32-bit order id, sent at offset 64. Command id and buffer mode below are narrowed
        /// to fit one byte each.
        /// </summary>
        private int ORDERID_VAL;
        private short CMDID_VAL;
        private short BUFFERMODE_VAL;
        /// <summary>
        /// The 15 boolean parameters of the current telegram, packed into bits 0 to 14. The bits
        /// are changed in place and the whole word is cleared only in the idle branch.
        /// </summary>
        private ushort BOOLVALUES1;
        /// <summary>
        /// One reset instance, reused on every cycle. Its group index is copied in just before each
        /// call.
        /// </summary>
        private MXA_RESETCOMMAND MXA_RESETCOMMAND_1 = new MXA_RESETCOMMAND();
        /// <summary>
        /// Takes the return value of each write helper. It is overwritten on every write and never
        /// read.
        /// </summary>
        private bool DUMMY;
        /// <summary>
        /// FTMP, NTMP1, FTMP1 and BTMP1 are working values for the checksum's half-value test. They
        /// are kept as fields and overwritten in each loop pass.
        /// </summary>
        private float FTMP;
        private int NTMP1;
        private float FTMP1;
        private bool BTMP1;
        /// <summary>
        /// Runs one full cycle: checks the index, handles the echo and read handshake, stages the
        /// control data, steps the telegram state machine, and finally writes the staged values
        /// into KRC4_OUTPUT. The frame is written on every call except the out-of-range return.
        /// </summary>
        public void OnCycle()
        {
            ERRORID = 0;
            // Clearing the accumulator here means a new sequence always starts its XOR from zero,
            // even if the previous order's checksum is still held in CHECKSUM_VAL.
            NCHECKSUM = 0x0U;
            // Valid group indexes are 1 to 5. An index outside that range returns here, before the
            // shared array is touched and before KRC4_OUTPUT is written, so the last frame stays
            // in the buffer unchanged.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // From here on the index is known to be 1 to 5. ERROR is cleared so an earlier 506 or
            // 507 does not stick once the cause is gone.
            ERRORID = 0;
            ERROR = false;
            // The controller echoes back the order id it has taken in ORDERIDRET. Once that echo
            // matches the pending command, MXA_RESETCOMMAND is run so the same order is not kept
            // as a live command.
            if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID > 0
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID == GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.ORDERIDRET)
            {
                // The reset runs before the rest of the cycle reads COMMAND, so anything it
                // changes in COMMAND is already visible to the telegram logic in this same call.
                MXA_RESETCOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
                MXA_RESETCOMMAND_1.OnCycle();
            }

            // READDONE works as a handshake with the reader. It is cleared here every cycle and
            // must be set again before the next cycle. If it is still false, error 507 is raised
            // and copied into INTERRORID, but the frame is still built and written.
            if (!GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READDONE)
            {
                // Error 507 is written into the group's shared INTERRORID. This block only sets
                // INTERRORID and never clears it.
                ERRORID = 507;
                ERROR = true;
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID = ERRORID;
            }
            else
            {
                // Clearing the flag means a missed read shows up as 507 on the very next cycle.
                GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].READDONE = false;
            }

            // The program-number bits, parity and valid flag are always sent as false from this
            // block.
            AE_PGNO_FBIT_VAL = false;
            AE_PGNO_BIT1_VAL = false;
            AE_PGNO_BIT2_VAL = false;
            AE_PGNO_BIT3_VAL = false;
            AE_PGNO_BIT4_VAL = false;
            AE_PGNO_BIT5_VAL = false;
            AE_PGNO_BIT6_VAL = false;
            AE_PGNO_BIT7_VAL = false;
            AE_PGNO_PARITY_VAL = false;
            AE_PGNO_VALID_VAL = false;
            // The external control bits are copied straight from AUTEXTCONTROL with no latching.
            // Each bit in the frame mirrors its source as read during this call.
            AE_EXT_START_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.EXT_START;
            // Move enable is sent only while the group is online and every error source is zero:
            // the controller error, its sub error, the internal error and the function-block
            // error. An error 507 set above reaches INTERRORID, so it also drops move enable in
            // this same cycle.
            AE_MOVE_ENABLE_VAL = (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MOVE_ENABLE && !GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MOVE_DISABLE && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORID == 0
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.ERRORIDSUB == 0
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTERRORID == 0
                && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INTFBERRORID == 0);
            // Confirm-message, drives off, drives on and the two test requests are passed through
            // unchanged. Only move enable is gated by the error and online checks above.
            AE_CONF_MESS_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.CONF_MESS;
            AE_DRIVES_OFF_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.DRIVESOFF;
            AE_DRIVES_ON_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.DRIVESON;
            BRAKETEST_REQ_EXT_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.BRAKETEST_REQ_EXT;
            MASTEST_REQ_EXT_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MASTERINGTEST_REQ_EXT;
            // Reset, brake, trace, message reset and the output bits come from KRCCONTROL. They
            // land in bytes 4 and 5 of the frame.
            AE_RESET_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.RESET;
            BRAKE_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.BRAKE;
            BRAKE_F_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.BRAKEF;
            RELEASE_BRAKE_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.RELEASEBRAKE;
            SHOW_TRACE_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.SHOWTRACE;
            MESSAGE_RESET_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.MESSAGERESET;
            OUT_VAL_1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_1;
            OUT_VAL_2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_2;
            OUT_VAL_3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_3;
            OUT_VAL_4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_4;
            OUT_VAL_5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_5;
            OUT_VAL_6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_6;
            OUT_VAL_7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_7;
            OUT_VAL_8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OUT_VAL_8;
            WRITE_OUT_1TO8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.WRITE_OUT_1TO8;
            // Heartbeat and override go through INT_TO_BYTE because each has only a single byte in
            // the frame (bytes 8 and 9).
            HEARTBEAT_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.HEARTBEAT);
            OVERRIDE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCCONTROL.OVERRIDE);
            // Major and minor versions are staged as 32-bit values here and narrowed only when
            // written, each to a single byte at offsets 10 and 11.
            PLC_MAJOR_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].PLC_MAJOR;
            PLC_MINOR_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].PLC_MINOR;
            // The advanced-jog flag ends up in byte 2 bit 7. Its state value is converted later,
            // at the end of the staging code.
            JOG_ADVANCED_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].JOG_ADVANCED.JOG_AD_ACTIVE;
            ZW_JOG_AD_STATE_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].JOG_ADVANCED.JOG_AD_STATE_VAL;
            // STATERETURN is read at indexes 1 to 10 on every valid cycle, whether or not a
            // command is pending, so the returned order list is always echoed back into the frame.
            SR_ORDER1_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[1].SR_ORDERID;
            SR_ORDER2_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[2].SR_ORDERID;
            SR_ORDER3_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[3].SR_ORDERID;
            SR_ORDER4_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[4].SR_ORDERID;
            SR_ORDER5_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[5].SR_ORDERID;
            SR_ORDER6_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[6].SR_ORDERID;
            SR_ORDER7_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[7].SR_ORDERID;
            SR_ORDER8_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[8].SR_ORDERID;
            SR_ORDER9_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[9].SR_ORDERID;
            SR_ORDER10_ID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[10].SR_ORDERID;
            // Each state goes through INT_TO_BYTE because the frame keeps only one byte per
            // returned order state.
            SR_ORDER1_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[1].SR_STATE);
            SR_ORDER2_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[2].SR_STATE);
            SR_ORDER3_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[3].SR_STATE);
            SR_ORDER4_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[4].SR_STATE);
            SR_ORDER5_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[5].SR_STATE);
            SR_ORDER6_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[6].SR_STATE);
            SR_ORDER7_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[7].SR_STATE);
            SR_ORDER8_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[8].SR_STATE);
            SR_ORDER9_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[9].SR_STATE);
            SR_ORDER10_STATE_VAL = GLOBAL.INT_TO_BYTE(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.STATERETURN[10].SR_STATE);
            // The jog state is narrowed to short before the byte conversion. It is written last,
            // to byte 3.
            JOG_AD_STATE = GLOBAL.INT_TO_BYTE((short)ZW_JOG_AD_STATE_VAL);
            // A new telegram sequence starts only when the order id changes. If the new order
            // carries COMMANDID 0, LASTORDERID is still updated but no telegram is started, so
            // that order will not be picked up later.
            if (LASTORDERID != GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID)
            {
                // The stored order id is updated before COMMANDID is checked. A change to an order
                // carrying COMMANDID 0 is therefore consumed without sending anything.
                LASTORDERID = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID > 0)
                {
                    // Telegram numbers run from 1 to 254 and then wrap back to 1. Zero is never
                    // produced here; the idle branch below sends 0 to mean "no command". Example:
                    // 254 + 1 gives 255, which is reset to 1.
                    LASTTGNUMBER += 1;
                    if (LASTTGNUMBER <= 0 || LASTTGNUMBER >= 255)
                    {
                        LASTTGNUMBER = 1;
                    }

                    // TRANSMISSIONNO1_VAL is set in step with the counter, so the follow-up check
                    // further down can compare the echo against both values.
                    TRANSMISSIONNO1_VAL = LASTTGNUMBER;
                    // COMMANDSIZE picks the first telegram type: size 1 gives type 1, size 2 gives
                    // type 2 (followed by 3), and size 3 gives type 4 (followed by 5 and 6). Any
                    // other size leaves LASTTGTYPE at its value from the previous order.
                    switch (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDSIZE)
                    {
                        case 1:
                            LASTTGTYPE = 1;
                            break;
                        case 2:
                            LASTTGTYPE = 2;
                            break;
                        case 3:
                            LASTTGTYPE = 4;
                            break;
                    }

                    // Worked example for a size-3 order after a previous order ended on number 7:
                    // this cycle stages number 8 with type 4, the echo of 8 stages 9 with type 5,
                    // and the echo of 9 stages 10 with type 6.
                    TRANSMISSIONTYPE_VAL = LASTTGTYPE;
                    ORDERID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
                    // COMMANDID and BUFFERMODE are narrowed with DINT_TO_INT and later written as
                    // single bytes at offsets 68 and 69, while ORDERID_VAL keeps all 32 bits.
                    CMDID_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID);
                    BUFFERMODE_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE);
                    // Each telegram carries 15 parameters of each kind. The first telegram holds
                    // parameters 1 to 15, and bit 15 of BOOLVALUES1 is never set.
                    BitUtil.ChBit(ref BOOLVALUES1, 0, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[1]);
                    BitUtil.ChBit(ref BOOLVALUES1, 1, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[2]);
                    BitUtil.ChBit(ref BOOLVALUES1, 2, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[3]);
                    BitUtil.ChBit(ref BOOLVALUES1, 3, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[4]);
                    BitUtil.ChBit(ref BOOLVALUES1, 4, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[5]);
                    BitUtil.ChBit(ref BOOLVALUES1, 5, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[6]);
                    BitUtil.ChBit(ref BOOLVALUES1, 6, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[7]);
                    BitUtil.ChBit(ref BOOLVALUES1, 7, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[8]);
                    BitUtil.ChBit(ref BOOLVALUES1, 8, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[9]);
                    BitUtil.ChBit(ref BOOLVALUES1, 9, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[10]);
                    BitUtil.ChBit(ref BOOLVALUES1, 10, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[11]);
                    BitUtil.ChBit(ref BOOLVALUES1, 11, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[12]);
                    BitUtil.ChBit(ref BOOLVALUES1, 12, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[13]);
                    BitUtil.ChBit(ref BOOLVALUES1, 13, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[14]);
                    BitUtil.ChBit(ref BOOLVALUES1, 14, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[15]);
                    // For the first telegram, array entries 1 to 15 fill slots 1 to 15. The
                    // follow-up branches below reuse the same slots for entries 16 to 30 and 31 to
                    // 45.
                    CMDPAR_INT1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1];
                    CMDPAR_INT2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[2];
                    CMDPAR_INT3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3];
                    CMDPAR_INT4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[4];
                    CMDPAR_INT5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[5];
                    CMDPAR_INT6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[6];
                    CMDPAR_INT7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[7];
                    CMDPAR_INT8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[8];
                    CMDPAR_INT9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[9];
                    CMDPAR_INT10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[10];
                    CMDPAR_INT11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[11];
                    CMDPAR_INT12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[12];
                    CMDPAR_INT13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[13];
                    CMDPAR_INT14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[14];
                    CMDPAR_INT15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[15];
                    // The reals are staged unchanged. The .5 adjustment in the loop below works on
                    // FTMP only, so it never alters what is sent in these slots.
                    CMDPAR_REAL1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[1];
                    CMDPAR_REAL2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[2];
                    CMDPAR_REAL3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[3];
                    CMDPAR_REAL4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[4];
                    CMDPAR_REAL5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[5];
                    CMDPAR_REAL6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[6];
                    CMDPAR_REAL7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[7];
                    CMDPAR_REAL8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[8];
                    CMDPAR_REAL9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[9];
                    CMDPAR_REAL10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[10];
                    CMDPAR_REAL11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[11];
                    CMDPAR_REAL12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[12];
                    CMDPAR_REAL13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[13];
                    CMDPAR_REAL14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[14];
                    CMDPAR_REAL15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[15];
                    // The checksum is computed once per order and covers all 45 parameters,
                    // whatever COMMANDSIZE is. Follow-up telegrams resend this same CHECKSUM_VAL.
                    // It is an XOR of the command id, order id, buffer mode, and each int and
                    // rounded real, all reinterpreted as DWORD.
                    NCHECKSUM = GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID);
                    // Worked example for the header part, assuming the conversions keep the bit
                    // patterns of small positive values: COMMANDID 1, ORDERID 3 and BUFFERMODE 0
                    // give 1 XOR 3 = 2, then 2 XOR 0 = 2.
                    NCHECKSUM ^= GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID);
                    NCHECKSUM ^= GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE);
                    // The loop reads parameter arrays up to index 45, so the arrays must accept
                    // that index even for single-telegram commands.
                    I = 1;
                    while (I <= 45)
                    {
                        // Each true bool flips only bit 0. This means only the parity of the
                        // number of true flags affects the checksum; two true flags cancel each
                        // other out.
                        if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[I])
                        {
                            NCHECKSUM ^= 0x1U;
                        }

                        // The integer parameter is folded in with all 32 bits. Continuing the
                        // example above, an integer of 4 turns the running value 2 into 6.
                        NCHECKSUM ^= GLOBAL.DINT_TO_DWORD(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[I]);
                        // FTMP is a working copy. Only the checksum sees the nudged and rounded
                        // value, and COMMAND.CMDPARREAL stays untouched.
                        FTMP = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[I];
                        // These steps check whether the real lies exactly on a .5 value. Example:
                        // 2.5 gives (2.0 * 10) = 20, then 20 / 10 = 2 by integer division, plus
                        // 0.5 = 2.5, which equals FTMP. By contrast, 3.7 gives 32, then 3, plus
                        // 0.5 = 3.5, which does not equal 3.7.
                        NTMP1 = GLOBAL.REAL_TO_DINT((FTMP - 0.5f) * 10f);
                        // Because NTMP1 / 10 is integer division, the fraction is dropped before
                        // 0.5 is added back, so FTMP1 can only ever be a whole number plus 0.5.
                        FTMP1 = NTMP1 / 10 + 0.5f;
                        BTMP1 = FTMP == FTMP1;
                        // A value sitting exactly on .5 is pushed 0.01 away from zero before
                        // conversion, so REAL_TO_DINT never sees a tie. Example: 2.5 becomes 2.51
                        // and -0.5 becomes -0.51.
                        if (BTMP1)
                        {
                            if (FTMP > 0f)
                            {
                                FTMP = FTMP + 0.01f;
                            }
                            else
                            {
                                FTMP = FTMP - 0.01f;
                            }
                        }

                        // Only the rounded integer form of each real enters the checksum, so reals
                        // that round to the same integer contribute the same value.
                        NCHECKSUM ^= GLOBAL.DINT_TO_DWORD(GLOBAL.REAL_TO_DINT(FTMP));
                        I += 1;
                    }

                    // Copied out once the loop has finished. Follow-up telegrams never recompute
                    // it; they just keep sending this value at offset 70.
                    CHECKSUM_VAL = NCHECKSUM;
                    // The second copy of the telegram number goes at byte 196, the end of the
                    // frame, while the first copy is at byte 62. Both are always set to the same
                    // value, so the two copies bracket the whole frame.
                    TRANSMISSIONNO2_VAL = LASTTGNUMBER;
                }
            }

            // This check covers every cycle a command is pending, not just the cycle where its
            // order id changed. That is what lets the acknowledged follow-ups advance over later
            // cycles.
            if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID > 0)
            {
                // A follow-up telegram is sent only after the controller has echoed the current
                // telegram number in TRANSMISSIONNORET. Until that echo arrives, the previous
                // telegram keeps being written every cycle. Single-telegram commands (size 1)
                // never get here.
                if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDSIZE > 1
                    && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.TRANSMISSIONNORET == LASTTGNUMBER
                    && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.TRANSMISSIONNORET == TRANSMISSIONNO1_VAL)
                {
                    // The follow-up uses the same 1 to 254 wrap as the first telegram. Because the
                    // echo must match both LASTTGNUMBER and TRANSMISSIONNO1_VAL, no follow-up is
                    // sent after the idle branch has zeroed TRANSMISSIONNO1_VAL until a new order
                    // id starts the sequence again.
                    LASTTGNUMBER += 1;
                    if (LASTTGNUMBER <= 0 || LASTTGNUMBER >= 255)
                    {
                        LASTTGNUMBER = 1;
                    }

                    // The new number is staged before the type is worked out, so a pending echo is
                    // matched against this number on later cycles.
                    TRANSMISSIONNO1_VAL = LASTTGNUMBER;
                    // The type chain is 2 to 3, and 4 to 5 to 6. Type 1, type 3 and type 6 have no
                    // successor, so once an echo arrives for the last telegram, only the number
                    // advances and the parameter slots stay as they were.
                    switch (LASTTGTYPE)
                    {
                        case 2:
                            LASTTGTYPE = 3;
                            break;
                        case 4:
                            LASTTGTYPE = 5;
                            break;
                        case 5:
                            LASTTGTYPE = 6;
                            break;
                    }

                    // The type is staged after the switch. If the previous type had no successor,
                    // the same type value is sent again under the new number.
                    TRANSMISSIONTYPE_VAL = LASTTGTYPE;
                    // Types 3 and 5 are the second telegram and carry parameters 16 to 30. The
                    // header fields are resent each time so every telegram is self-contained.
                    if (LASTTGTYPE == 3 || LASTTGTYPE == 5)
                    {
                        // Order id, command id and buffer mode are read again from COMMAND at the
                        // time of the echo, not taken over from the values staged for the first
                        // telegram.
                        ORDERID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
                        CMDID_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID);
                        BUFFERMODE_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE);
                        BitUtil.ChBit(ref BOOLVALUES1, 0, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[16]);
                        BitUtil.ChBit(ref BOOLVALUES1, 1, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[17]);
                        BitUtil.ChBit(ref BOOLVALUES1, 2, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[18]);
                        BitUtil.ChBit(ref BOOLVALUES1, 3, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[19]);
                        BitUtil.ChBit(ref BOOLVALUES1, 4, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[20]);
                        BitUtil.ChBit(ref BOOLVALUES1, 5, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[21]);
                        BitUtil.ChBit(ref BOOLVALUES1, 6, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[22]);
                        BitUtil.ChBit(ref BOOLVALUES1, 7, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[23]);
                        BitUtil.ChBit(ref BOOLVALUES1, 8, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[24]);
                        BitUtil.ChBit(ref BOOLVALUES1, 9, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[25]);
                        BitUtil.ChBit(ref BOOLVALUES1, 10, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[26]);
                        BitUtil.ChBit(ref BOOLVALUES1, 11, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[27]);
                        BitUtil.ChBit(ref BOOLVALUES1, 12, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[28]);
                        BitUtil.ChBit(ref BOOLVALUES1, 13, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[29]);
                        BitUtil.ChBit(ref BOOLVALUES1, 14, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[30]);
                        // The slot numbering restarts, so CMDPAR_INT1_VAL carries parameter 16 in
                        // this telegram. The receiver has to use the telegram type to know which
                        // block the slots hold.
                        CMDPAR_INT1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[16];
                        CMDPAR_INT2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[17];
                        CMDPAR_INT3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[18];
                        CMDPAR_INT4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[19];
                        CMDPAR_INT5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[20];
                        CMDPAR_INT6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[21];
                        CMDPAR_INT7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[22];
                        CMDPAR_INT8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[23];
                        CMDPAR_INT9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[24];
                        CMDPAR_INT10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[25];
                        CMDPAR_INT11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[26];
                        CMDPAR_INT12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[27];
                        CMDPAR_INT13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[28];
                        CMDPAR_INT14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[29];
                        CMDPAR_INT15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[30];
                        CMDPAR_REAL1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[16];
                        CMDPAR_REAL2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[17];
                        CMDPAR_REAL3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[18];
                        CMDPAR_REAL4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[19];
                        CMDPAR_REAL5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[20];
                        CMDPAR_REAL6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[21];
                        CMDPAR_REAL7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[22];
                        CMDPAR_REAL8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[23];
                        CMDPAR_REAL9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[24];
                        CMDPAR_REAL10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[25];
                        CMDPAR_REAL11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[26];
                        CMDPAR_REAL12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[27];
                        CMDPAR_REAL13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[28];
                        CMDPAR_REAL14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[29];
                        CMDPAR_REAL15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[30];
                    }
                    else if (LASTTGTYPE == 6)
                    {
                        // Type 6 is the third telegram of a size-3 command and carries the last
                        // block, parameters 31 to 45.
                        ORDERID_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.ORDERID;
                        CMDID_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.COMMANDID);
                        BUFFERMODE_VAL = GLOBAL.DINT_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.BUFFERMODE);
                        // Bools 31 to 45 overwrite bits 0 to 14 in place. Bit 15 is not touched
                        // here either.
                        BitUtil.ChBit(ref BOOLVALUES1, 0, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[31]);
                        BitUtil.ChBit(ref BOOLVALUES1, 1, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[32]);
                        BitUtil.ChBit(ref BOOLVALUES1, 2, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[33]);
                        BitUtil.ChBit(ref BOOLVALUES1, 3, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[34]);
                        BitUtil.ChBit(ref BOOLVALUES1, 4, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[35]);
                        BitUtil.ChBit(ref BOOLVALUES1, 5, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[36]);
                        BitUtil.ChBit(ref BOOLVALUES1, 6, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[37]);
                        BitUtil.ChBit(ref BOOLVALUES1, 7, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[38]);
                        BitUtil.ChBit(ref BOOLVALUES1, 8, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[39]);
                        BitUtil.ChBit(ref BOOLVALUES1, 9, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[40]);
                        BitUtil.ChBit(ref BOOLVALUES1, 10, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[41]);
                        BitUtil.ChBit(ref BOOLVALUES1, 11, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[42]);
                        BitUtil.ChBit(ref BOOLVALUES1, 12, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[43]);
                        BitUtil.ChBit(ref BOOLVALUES1, 13, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[44]);
                        BitUtil.ChBit(ref BOOLVALUES1, 14, GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARBOOL[45]);
                        // Parameter 31 goes to slot 1 and parameter 45 to slot 15, the same
                        // slot-to-offset mapping as the other two blocks.
                        CMDPAR_INT1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[31];
                        CMDPAR_INT2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[32];
                        CMDPAR_INT3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[33];
                        CMDPAR_INT4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[34];
                        CMDPAR_INT5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[35];
                        CMDPAR_INT6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[36];
                        CMDPAR_INT7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[37];
                        CMDPAR_INT8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[38];
                        CMDPAR_INT9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[39];
                        CMDPAR_INT10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[40];
                        CMDPAR_INT11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[41];
                        CMDPAR_INT12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[42];
                        CMDPAR_INT13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[43];
                        CMDPAR_INT14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[44];
                        CMDPAR_INT15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[45];
                        CMDPAR_REAL1_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[31];
                        CMDPAR_REAL2_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[32];
                        CMDPAR_REAL3_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[33];
                        CMDPAR_REAL4_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[34];
                        CMDPAR_REAL5_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[35];
                        CMDPAR_REAL6_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[36];
                        CMDPAR_REAL7_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[37];
                        CMDPAR_REAL8_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[38];
                        CMDPAR_REAL9_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[39];
                        CMDPAR_REAL10_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[40];
                        CMDPAR_REAL11_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[41];
                        CMDPAR_REAL12_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[42];
                        CMDPAR_REAL13_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[43];
                        CMDPAR_REAL14_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[44];
                        CMDPAR_REAL15_VAL = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARREAL[45];
                    }

                    // This keeps the trailing telegram number equal to the leading one for the
                    // follow-up telegram.
                    TRANSMISSIONNO2_VAL = LASTTGNUMBER;
                }
            }
            else
            {
                // With no command pending, every command slot is zeroed, including the checksum
                // and both telegram numbers. The controller therefore sees telegram number 0 as
                // idle.
                TRANSMISSIONNO1_VAL = 0;
                TRANSMISSIONTYPE_VAL = 0;
                ORDERID_VAL = 0;
                CMDID_VAL = 0;
                BUFFERMODE_VAL = 0;
                CHECKSUM_VAL = 0U;
                // The whole word is cleared here, including bit 15. LASTORDERID, LASTTGNUMBER and
                // LASTTGTYPE are left alone, so the next order continues the numbering from where
                // the last one stopped.
                BOOLVALUES1 = 0;
                CMDPAR_INT1_VAL = 0;
                CMDPAR_INT2_VAL = 0;
                CMDPAR_INT3_VAL = 0;
                CMDPAR_INT4_VAL = 0;
                CMDPAR_INT5_VAL = 0;
                CMDPAR_INT6_VAL = 0;
                CMDPAR_INT7_VAL = 0;
                CMDPAR_INT8_VAL = 0;
                CMDPAR_INT9_VAL = 0;
                CMDPAR_INT10_VAL = 0;
                CMDPAR_INT11_VAL = 0;
                CMDPAR_INT12_VAL = 0;
                CMDPAR_INT13_VAL = 0;
                CMDPAR_INT14_VAL = 0;
                CMDPAR_INT15_VAL = 0;
                CMDPAR_REAL1_VAL = 0.0f;
                CMDPAR_REAL2_VAL = 0.0f;
                CMDPAR_REAL3_VAL = 0.0f;
                CMDPAR_REAL4_VAL = 0.0f;
                CMDPAR_REAL5_VAL = 0.0f;
                CMDPAR_REAL6_VAL = 0.0f;
                CMDPAR_REAL7_VAL = 0.0f;
                CMDPAR_REAL8_VAL = 0.0f;
                CMDPAR_REAL9_VAL = 0.0f;
                CMDPAR_REAL10_VAL = 0.0f;
                CMDPAR_REAL11_VAL = 0.0f;
                CMDPAR_REAL12_VAL = 0.0f;
                CMDPAR_REAL13_VAL = 0.0f;
                CMDPAR_REAL14_VAL = 0.0f;
                CMDPAR_REAL15_VAL = 0.0f;
                TRANSMISSIONNO2_VAL = 0;
            }

            // Bit layout of the frame: bytes 0 and 1 hold the automatic-external control bits,
            // byte 2 bit 0 is the brake-test request and bit 7 is advanced jog, byte 4 holds the
            // controller control bits (bit 6 unused), and byte 5 holds the outputs 1 to 8.
            // KRC4_OUTPUT must already be allocated by the caller and hold at least 197 bytes.
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 0, AE_PGNO_FBIT_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 1, AE_PGNO_BIT1_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 2, AE_PGNO_BIT2_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 3, AE_PGNO_BIT3_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 4, AE_PGNO_BIT4_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 5, AE_PGNO_BIT5_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 6, AE_PGNO_BIT6_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[0], 7, AE_PGNO_BIT7_VAL);
            // Byte 1 takes the parity and valid bits and then the six external control bits, in
            // order from bit 0 to bit 7.
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 0, AE_PGNO_PARITY_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 1, AE_PGNO_VALID_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 2, AE_EXT_START_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 3, AE_MOVE_ENABLE_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 4, AE_CONF_MESS_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 5, AE_DRIVES_OFF_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 6, AE_DRIVES_ON_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[1], 7, MASTEST_REQ_EXT_VAL);
            // Only bit 0 of byte 2 is set here and bit 7 further down. Bits 1 to 6 of byte 2, and
            // all of bytes 6 and 7, are never written by this method.
            BitUtil.ChBit(ref KRC4_OUTPUT[2], 0, BRAKETEST_REQ_EXT_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 0, AE_RESET_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 1, BRAKE_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 2, BRAKE_F_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 3, RELEASE_BRAKE_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 4, SHOW_TRACE_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 5, MESSAGE_RESET_VAL);
            // Bit 7 of byte 4 is the flag for writing outputs 1 to 8. The output values themselves
            // go into byte 5 right after.
            BitUtil.ChBit(ref KRC4_OUTPUT[4], 7, WRITE_OUT_1TO8_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 0, OUT_VAL_1_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 1, OUT_VAL_2_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 2, OUT_VAL_3_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 3, OUT_VAL_4_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 4, OUT_VAL_5_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 5, OUT_VAL_6_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 6, OUT_VAL_7_VAL);
            BitUtil.ChBit(ref KRC4_OUTPUT[5], 7, OUT_VAL_8_VAL);
            // The advanced-jog bit is written after the output byte. It lies in byte 2, so the
            // order relative to the byte 5 writes has no effect.
            BitUtil.ChBit(ref KRC4_OUTPUT[2], 7, JOG_ADVANCED_VAL);
            // The results of the write helpers are collected in DUMMY and not checked. Offsets: 8
            // to 11 are single bytes, 12 to 51 hold the ten returned order ids as DINTs, 52 to 61
            // hold their states, and 62 to 75 form the telegram header.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(8, KRC4_OUTPUT, HEARTBEAT_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(9, KRC4_OUTPUT, OVERRIDE_VAL);
            // The version values pass through DINT_TO_INT first and are then written as single
            // bytes.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(10, KRC4_OUTPUT, GLOBAL.DINT_TO_INT(PLC_MAJOR_VAL));
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(11, KRC4_OUTPUT, GLOBAL.DINT_TO_INT(PLC_MINOR_VAL));
            // Returned order id n is written at 12 + (n - 1) * 4. For example, the tenth id lands
            // at 48 and fills bytes 48 to 51.
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(12, KRC4_OUTPUT, SR_ORDER1_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(16, KRC4_OUTPUT, SR_ORDER2_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(20, KRC4_OUTPUT, SR_ORDER3_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(24, KRC4_OUTPUT, SR_ORDER4_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(28, KRC4_OUTPUT, SR_ORDER5_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(32, KRC4_OUTPUT, SR_ORDER6_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(36, KRC4_OUTPUT, SR_ORDER7_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(40, KRC4_OUTPUT, SR_ORDER8_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(44, KRC4_OUTPUT, SR_ORDER9_ID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(48, KRC4_OUTPUT, SR_ORDER10_ID_VAL);
            // Returned order state n is written at 51 + n, so states 1 to 10 fill bytes 52 to 61
            // right after the ids.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(52, KRC4_OUTPUT, SR_ORDER1_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(53, KRC4_OUTPUT, SR_ORDER2_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(54, KRC4_OUTPUT, SR_ORDER3_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(55, KRC4_OUTPUT, SR_ORDER4_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(56, KRC4_OUTPUT, SR_ORDER5_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(57, KRC4_OUTPUT, SR_ORDER6_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(58, KRC4_OUTPUT, SR_ORDER7_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(59, KRC4_OUTPUT, SR_ORDER8_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(60, KRC4_OUTPUT, SR_ORDER9_STATE_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(61, KRC4_OUTPUT, SR_ORDER10_STATE_VAL);
            // The leading telegram number is written as a single byte. Its values are 0 when idle
            // or 1 to 254 in a sequence.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(62, KRC4_OUTPUT, TRANSMISSIONNO1_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(63, KRC4_OUTPUT, TRANSMISSIONTYPE_VAL);
            // The order id takes four bytes, 64 to 67, which is why command id and buffer mode
            // start at 68.
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(64, KRC4_OUTPUT, ORDERID_VAL);
            // The command id and buffer mode were narrowed by DINT_TO_INT and are written as
            // single bytes here.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(68, KRC4_OUTPUT, CMDID_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(69, KRC4_OUTPUT, BUFFERMODE_VAL);
            // The checksum takes 4 bytes at offset 70, and the 15 packed bools take a WORD at
            // offset 74.
            DUMMY = GLOBAL.MXA_WRITEIO_DWORD(70, KRC4_OUTPUT, CHECKSUM_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_WORD(74, KRC4_OUTPUT, BOOLVALUES1);
            // The 15 ints are written at 76 to 135 and the 15 reals at 136 to 195, each 4 bytes
            // wide. Example: CMDPAR_INT15 starts at 76 + 14 * 4 = 132.
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(76, KRC4_OUTPUT, CMDPAR_INT1_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(80, KRC4_OUTPUT, CMDPAR_INT2_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(84, KRC4_OUTPUT, CMDPAR_INT3_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(88, KRC4_OUTPUT, CMDPAR_INT4_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(92, KRC4_OUTPUT, CMDPAR_INT5_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(96, KRC4_OUTPUT, CMDPAR_INT6_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(100, KRC4_OUTPUT, CMDPAR_INT7_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(104, KRC4_OUTPUT, CMDPAR_INT8_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(108, KRC4_OUTPUT, CMDPAR_INT9_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(112, KRC4_OUTPUT, CMDPAR_INT10_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(116, KRC4_OUTPUT, CMDPAR_INT11_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(120, KRC4_OUTPUT, CMDPAR_INT12_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(124, KRC4_OUTPUT, CMDPAR_INT13_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(128, KRC4_OUTPUT, CMDPAR_INT14_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_DINT(132, KRC4_OUTPUT, CMDPAR_INT15_VAL);
            // Real slot n is written at 136 + (n - 1) * 4, so the fifteenth real fills bytes 192
            // to 195 and byte 196 is left for the trailing number.
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(136, KRC4_OUTPUT, CMDPAR_REAL1_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(140, KRC4_OUTPUT, CMDPAR_REAL2_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(144, KRC4_OUTPUT, CMDPAR_REAL3_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(148, KRC4_OUTPUT, CMDPAR_REAL4_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(152, KRC4_OUTPUT, CMDPAR_REAL5_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(156, KRC4_OUTPUT, CMDPAR_REAL6_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(160, KRC4_OUTPUT, CMDPAR_REAL7_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(164, KRC4_OUTPUT, CMDPAR_REAL8_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(168, KRC4_OUTPUT, CMDPAR_REAL9_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(172, KRC4_OUTPUT, CMDPAR_REAL10_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(176, KRC4_OUTPUT, CMDPAR_REAL11_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(180, KRC4_OUTPUT, CMDPAR_REAL12_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(184, KRC4_OUTPUT, CMDPAR_REAL13_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(188, KRC4_OUTPUT, CMDPAR_REAL14_VAL);
            DUMMY = GLOBAL.MXA_WRITEIO_REAL(192, KRC4_OUTPUT, CMDPAR_REAL15_VAL);
            // The trailing telegram number at byte 196 is the last byte of the frame.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(196, KRC4_OUTPUT, TRANSMISSIONNO2_VAL);
            // No other write in this method touches byte 3, so writing the jog state last does not
            // overwrite anything.
            DUMMY = GLOBAL.MXA_WRITEIO_BYTE(3, KRC4_OUTPUT, JOG_AD_STATE);
        }
    }
}

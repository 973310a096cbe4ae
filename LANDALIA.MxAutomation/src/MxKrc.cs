/*
 * Defines four value blocks that nest into an axis group record: a nine-slot short array wrapper,
 * a state block, a control block of flags with an OVERRIDE value, and a two-field jog block. The
 * state block holds a pose, an axis set, the interrupt array and many scalars. Each block copies
 * itself field by field through CopyFrom. Nested members are copied into their existing instances,
 * so an outer CopyFrom yields a deep value copy with no shared references.
 */
using System;

namespace MxA
{
    public class MXA_IR_STATE
    {
        /// <summary>
        /// Nine elements, indices 0 to 8; the indexer passes indices straight to the array, so any
        /// other index throws IndexOutOfRangeException.
        /// </summary>
        private short[] _var = new short[9];
        public short this[int i]
        {
            get { return _var[i]; }
            set { _var[i] = value; }
        }

        public void CopyFrom(MXA_IR_STATE rhs)
        {
            // Copies as many elements as this instance holds, so rhs must be at least that long or
            // Array.Copy throws ArgumentException.
            Array.Copy(rhs._var, _var, _var.Length);
        }

        //Cast
        public static implicit operator MXA_IR_STATE(short[] ary)
        {
            // Wraps the given array itself rather than a copy, so writes through the wrapper show
            // up in that array and the length is whatever the caller passed.
            return new MXA_IR_STATE { _var = ary };
        }
        public static implicit operator short[] (MXA_IR_STATE ary)
        {
            // Returns the internal array, so changes made to the result change this instance.
            return ary._var;
        }
    }

    public class MXA_KRC_STATE
    {
        private E6POS _POSACT = new E6POS();
        /// <summary>
        /// POSACT, AXISACT and INTERRUPTSTATE setters copy into the instances created here, so
        /// references taken earlier stay attached to this state block.
        /// </summary>
        public E6POS POSACT
        {
            get { return _POSACT; }
            set { _POSACT.CopyFrom(value); }
        }

        public short TOOLACT;

        public short BASEACT;
        public short IPOMODEACT;
        public bool POSACTVALID;

        private E6AXIS _AXISACT = new E6AXIS();
        public E6AXIS AXISACT
        {
            get { return _AXISACT; }
            set { _AXISACT.CopyFrom(value); }
        }

        public bool AXISACTVALID;
        public short OVPROACT;
        public float VELACT;
        public bool BRAKEACTIVE;

        public short WORKSTATES;
        public short AXWORKSTATES;
        public short GROUPSTATE;

        public int ERRORID;
        public int ERRORIDSUB;
        public int ERRORIDPCOS;
        public int ACTIVEPOSORDERID;
        public int ACTIVEORDERIDB;
        public short HEARTBEAT;
        public short HEARTBEATPCOS;

        private MXA_IR_STATE _INTERRUPTSTATE = new MXA_IR_STATE();
        public MXA_IR_STATE INTERRUPTSTATE
        {
            get { return _INTERRUPTSTATE; }
            set { _INTERRUPTSTATE.CopyFrom(value); }
        }

        public short QUEUECOUNT;
        public bool TOUCHUP;
        public short TOUCHUP_INDEX;
        public short IN_VAL_1TO8;
        public bool ABORTACTIVE;

        /// <summary>
        /// Copies nested members in place and scalars by value, so every field of rhs reaches this
        /// instance and none is shared with it.
        /// </summary>
        public void CopyFrom(MXA_KRC_STATE rhs)
        {
            POSACT.CopyFrom(rhs.POSACT);
            TOOLACT = rhs.TOOLACT;
            BASEACT = rhs.BASEACT;
            IPOMODEACT = rhs.IPOMODEACT;
            POSACTVALID = rhs.POSACTVALID;
            AXISACT.CopyFrom(rhs.AXISACT);
            AXISACTVALID = rhs.AXISACTVALID;
            OVPROACT = rhs.OVPROACT;
            VELACT = rhs.VELACT;
            BRAKEACTIVE = rhs.BRAKEACTIVE;
            WORKSTATES = rhs.WORKSTATES;
            AXWORKSTATES = rhs.AXWORKSTATES;
            GROUPSTATE = rhs.GROUPSTATE;
            ERRORID = rhs.ERRORID;
            ERRORIDSUB = rhs.ERRORIDSUB;
            ERRORIDPCOS = rhs.ERRORIDPCOS;
            ACTIVEPOSORDERID = rhs.ACTIVEPOSORDERID;
            ACTIVEORDERIDB = rhs.ACTIVEORDERIDB;
            HEARTBEAT = rhs.HEARTBEAT;
            HEARTBEATPCOS = rhs.HEARTBEATPCOS;
            INTERRUPTSTATE.CopyFrom(rhs.INTERRUPTSTATE);
            QUEUECOUNT = rhs.QUEUECOUNT;
            TOUCHUP = rhs.TOUCHUP;
            TOUCHUP_INDEX = rhs.TOUCHUP_INDEX;
            IN_VAL_1TO8 = rhs.IN_VAL_1TO8;
            ABORTACTIVE = rhs.ABORTACTIVE;
        }
    }

    public class MXA_KRC_CONTROL
    {
        public bool RESET;
        public short OVERRIDE;
        public bool BRAKE;
        public bool BRAKEF;
        public bool RELEASEBRAKE;
        public bool SHOWTRACE;
        public bool MESSAGERESET;

        public bool OUT_VAL_1;
        public bool OUT_VAL_2;
        public bool OUT_VAL_3;
        public bool OUT_VAL_4;
        public bool OUT_VAL_5;
        public bool OUT_VAL_6;
        public bool OUT_VAL_7;
        public bool OUT_VAL_8;
        public bool WRITE_OUT_1TO8;

        /// <summary>
        /// Copies all sixteen fields by value.
        /// </summary>
        public void CopyFrom(MXA_KRC_CONTROL rhs)
        {
            RESET = rhs.RESET;
            OVERRIDE = rhs.OVERRIDE;
            BRAKE = rhs.BRAKE;
            BRAKEF = rhs.BRAKEF;
            RELEASEBRAKE = rhs.RELEASEBRAKE;
            SHOWTRACE = rhs.SHOWTRACE;
            MESSAGERESET = rhs.MESSAGERESET;
            OUT_VAL_1 = rhs.OUT_VAL_1;
            OUT_VAL_2 = rhs.OUT_VAL_2;
            OUT_VAL_3 = rhs.OUT_VAL_3;
            OUT_VAL_4 = rhs.OUT_VAL_4;
            OUT_VAL_5 = rhs.OUT_VAL_5;
            OUT_VAL_6 = rhs.OUT_VAL_6;
            OUT_VAL_7 = rhs.OUT_VAL_7;
            OUT_VAL_8 = rhs.OUT_VAL_8;
            WRITE_OUT_1TO8 = rhs.WRITE_OUT_1TO8;
        }
    }

    public class MXA_JOGADVANCED
    {
        public bool JOG_AD_ACTIVE;
        public int JOG_AD_STATE_VAL;

        public void CopyFrom(MXA_JOGADVANCED rhs)
        {
            JOG_AD_ACTIVE = rhs.JOG_AD_ACTIVE;
            JOG_AD_STATE_VAL = rhs.JOG_AD_STATE_VAL;
        }
    }
}

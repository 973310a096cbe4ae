/*
 * Holds one mutable snapshot of an axis group as public scalars and seven nested blocks. The
 * scalars are flags, order and error numbers, a heartbeat value, two PLC_ numbers and four float
 * values. Each nested block is created once with the object. Its property setter copies into that
 * block instead of replacing it, so a reference taken from a getter keeps seeing later updates.
 * CopyFrom applies the same rule to the whole object and gives a field-by-field value copy from
 * another instance.
 */
namespace MxA
{
    public class AXIS_GROUP_REF
    {
        private MXA_COMMAND _COMMAND = new MXA_COMMAND();
        /// <summary>
        /// Assigning, e.g. target.COMMAND = other, copies other's fields into the existing block,
        /// so later edits to other do not reach target; a null value throws NullReferenceException
        /// inside CopyFrom.
        /// </summary>
        public MXA_COMMAND COMMAND
        {
            get { return _COMMAND; }
            set { _COMMAND.CopyFrom(value); }
        }

        private MXA_COMMAND_STATUS _CMDSTATE = new MXA_COMMAND_STATUS();
        public MXA_COMMAND_STATUS CMDSTATE
        {
            get { return _CMDSTATE; }
            set { _CMDSTATE.CopyFrom(value); }
        }

        /// <summary>
        /// Plain scalar fields are read and written directly, and CopyFrom copies each of them by
        /// value.
        /// </summary>
        public bool INITIALIZED;
        public bool ONLINE;
        public int LASTORDERID;

        public bool READAXISGROUPINIT;
        public bool READDONE;

        public int INTERRORID;
        public int INTFBERRORID;
        public int HEARTBEATTO;
        public int PLC_MAJOR;
        public int PLC_MINOR;
        public float DEF_VEL_CP;
        public float DEF_ACC_CP;
        public float VEL_MAX_CP;
        public float ACC_MAX_CP;

        private MXA_AUTEXT_CONTROL _AUTEXTCONTROL = new MXA_AUTEXT_CONTROL();
        public MXA_AUTEXT_CONTROL AUTEXTCONTROL
        {
            get { return _AUTEXTCONTROL; }
            set { _AUTEXTCONTROL.CopyFrom(value); }
        }

        private MXA_AUTEXT_STATE _AUTEXTSTATE = new MXA_AUTEXT_STATE();
        public MXA_AUTEXT_STATE AUTEXTSTATE
        {
            get { return _AUTEXTSTATE; }
            set { _AUTEXTSTATE.CopyFrom(value); }
        }

        private MXA_KRC_STATE _KRCSTATE = new MXA_KRC_STATE();
        public MXA_KRC_STATE KRCSTATE
        {
            get { return _KRCSTATE; }
            set { _KRCSTATE.CopyFrom(value); }
        }

        private MXA_KRC_CONTROL _KRCCONTROL = new MXA_KRC_CONTROL();
        public MXA_KRC_CONTROL KRCCONTROL
        {
            get { return _KRCCONTROL; }
            set { _KRCCONTROL.CopyFrom(value); }
        }

        private MXA_JOGADVANCED _JOG_ADVANCED = new MXA_JOGADVANCED();
        public MXA_JOGADVANCED JOG_ADVANCED
        {
            get { return _JOG_ADVANCED; }
            set { _JOG_ADVANCED.CopyFrom(value); }
        }

        /// <summary>
        /// Copies scalars first, then nested blocks in place.
        /// </summary>
        public void CopyFrom(AXIS_GROUP_REF rhs)
        {
            INITIALIZED = rhs.INITIALIZED;
            ONLINE = rhs.ONLINE;
            LASTORDERID = rhs.LASTORDERID;

            READAXISGROUPINIT = rhs.READAXISGROUPINIT;
            READDONE = rhs.READDONE;

            INTERRORID = rhs.INTERRORID;
            INTFBERRORID = rhs.INTFBERRORID;
            HEARTBEATTO = rhs.HEARTBEATTO;
            PLC_MAJOR = rhs.PLC_MAJOR;
            PLC_MINOR = rhs.PLC_MINOR;
            DEF_VEL_CP = rhs.DEF_VEL_CP;
            DEF_ACC_CP = rhs.DEF_ACC_CP;
            VEL_MAX_CP = rhs.VEL_MAX_CP;
            ACC_MAX_CP = rhs.ACC_MAX_CP;
            // Nested blocks go through their own CopyFrom, so this object keeps its block
            // instances and never ends up aliasing rhs or its blocks.
            COMMAND.CopyFrom(rhs.COMMAND);
            CMDSTATE.CopyFrom(rhs.CMDSTATE);
            AUTEXTCONTROL.CopyFrom(rhs.AUTEXTCONTROL);
            AUTEXTSTATE.CopyFrom(rhs.AUTEXTSTATE);
            KRCSTATE.CopyFrom(rhs.KRCSTATE);
            KRCCONTROL.CopyFrom(rhs.KRCCONTROL);
            JOG_ADVANCED.CopyFrom(rhs.JOG_ADVANCED);
        }
    }
}

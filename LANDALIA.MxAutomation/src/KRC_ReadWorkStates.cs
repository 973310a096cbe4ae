/*
 * Splits the work-state bitmasks of one axis group into separate boolean outputs and sends no
 * command. Each OnCycle reads the group's entry in GLOBAL.KRC_AXISGROUPREFARR. VALID is true only
 * when the group is both online and initialized, and bits 0 to 7 of KRCSTATE.WORKSTATES and
 * KRCSTATE.AXWORKSTATES become the sixteen flags. The block only reads shared state, so it can be
 * called on every cycle.
 */
namespace MxA
{
    public class KRC_READWORKSTATES
    {
        public bool VALID
        {
            get; private set;
        }
        public bool WORKSTATE1
        {
            get; private set;
        }
        public bool WORKSTATE2
        {
            get; private set;
        }
        public bool WORKSTATE3
        {
            get; private set;
        }
        public bool WORKSTATE4
        {
            get; private set;
        }
        public bool WORKSTATE5
        {
            get; private set;
        }
        public bool WORKSTATE6
        {
            get; private set;
        }
        public bool WORKSTATE7
        {
            get; private set;
        }
        public bool WORKSTATE8
        {
            get; private set;
        }
        public bool AXWORKSTATE1
        {
            get; private set;
        }
        public bool AXWORKSTATE2
        {
            get; private set;
        }
        public bool AXWORKSTATE3
        {
            get; private set;
        }
        public bool AXWORKSTATE4
        {
            get; private set;
        }
        public bool AXWORKSTATE5
        {
            get; private set;
        }
        public bool AXWORKSTATE6
        {
            get; private set;
        }
        public bool AXWORKSTATE7
        {
            get; private set;
        }
        public bool AXWORKSTATE8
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

        /// <summary>
        /// Must be set to a group number from 1 to 5 before OnCycle is called, because the default
        /// 0 is rejected.
        /// </summary>
        public short AXISGROUPIDX = 0;

        public void OnCycle()
        {
            // A group out of range gives error 506 and returns before any output is touched, so
            // VALID and all sixteen flags keep their values from the last good cycle.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = 506;
                ERROR = true;
                return;
            }

            // The error is cleared only after the index passes, so one valid cycle resets an
            // earlier 506.
            ERRORID = 0;
            ERROR = false;

            // VALID does not gate the decoding below, and the flags are refreshed even when the
            // group is offline, so callers should check VALID before using them.
            VALID = (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED);

            // Bit index n feeds WORKSTATE(n+1), so bit 0 goes to WORKSTATE1 and bit 7 to
            // WORKSTATE8, and higher bits are ignored.
            WORKSTATE1 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES,0);
            WORKSTATE2 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 1);
            WORKSTATE3 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 2);
            WORKSTATE4 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 3);
            WORKSTATE5 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 4);
            WORKSTATE6 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 5);
            WORKSTATE7 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 6);
            WORKSTATE8 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.WORKSTATES, 7);
            // Axis work states use the same bit-to-flag mapping on the separate AXWORKSTATES
            // field.
            AXWORKSTATE1 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 0);
            AXWORKSTATE2 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 1);
            AXWORKSTATE3 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 2);
            AXWORKSTATE4 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 3);
            AXWORKSTATE5 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 4);
            AXWORKSTATE6 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 5);
            AXWORKSTATE7 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 6);
            AXWORKSTATE8 = BitUtil.IsBitSet(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.AXWORKSTATES, 7);
        }
    }


}

/*
 * Each OnCycle pushes external test requests into the shared axis-group control block. It then
 * copies the group's brake and mastering test state into its own read-only properties. Between
 * cycles the outputs hold whatever the last call with a valid index read.
 */
namespace MxA {
    public class KRC_READSAFEOPSTATUS {
        public short AXISGROUPIDX;

        public bool MASTERINGTEST_REQ_EXT;

        public bool BRAKETEST_REQ_EXT;

        public bool VALID {
            get;
            private set;
        }

        public bool BRAKETEST_REQ_INT
        {
            get;
            private set;
        }

        public bool MASTERINGTEST_REQ_INT
        {
            get;
            private set;
        }

        public bool BRAKETEST_MONTIME
        {
            get;
            private set;
        }

        public bool BRAKETEST_WORK
        {
            get;
            private set;
        }

        public bool BRAKES_OK
        {
            get;
            private set;
        }

        public bool BRAKETEST_WARN
        {
            get;
            private set;
        }

        public bool MASTERINGTESTSWITCH_OK
        {
            get;
            private set;
        }

        public bool ERROR
        {
            get;
            private set;
        }

        public int ERRORID
        {
            get;
            private set;
        }

        public void OnCycle()
        {
            // An index outside 1 to 5 sets ERRORID 506 and ERROR. Every other output keeps its
            // previous value, and no request is written.
            bool flag = this.AXISGROUPIDX >= 1 && this.AXISGROUPIDX <= 5;
            if (flag)
            {
                this.ERRORID = 0;
                this.ERROR = false;
                bool masteringtest_REQ_EXT = this.MASTERINGTEST_REQ_EXT;
                // Only a true request is copied, so a false input never clears
                // MASTERINGTEST_REQ_EXT in the shared control block. The brake test request below
                // behaves the same way.
                if (masteringtest_REQ_EXT)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.MASTERINGTEST_REQ_EXT = this.MASTERINGTEST_REQ_EXT;
                }
                bool braketest_REQ_EXT = this.BRAKETEST_REQ_EXT;
                if (braketest_REQ_EXT)
                {
                    GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTCONTROL.BRAKETEST_REQ_EXT = this.BRAKETEST_REQ_EXT;
                }
                // VALID reports whether the group is initialized and online. The state flags below
                // are copied whether or not VALID is true, so a reader has to check VALID before
                // relying on them.
                this.VALID = (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE);
                this.BRAKES_OK = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKES_OK;
                this.BRAKETEST_MONTIME = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_MONTIME;
                this.BRAKETEST_REQ_INT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_REQ_INT;
                this.BRAKETEST_WARN = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_WARN;
                this.BRAKETEST_WORK = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_WORK;
                this.MASTERINGTEST_REQ_INT = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.MASTERINGTEST_REQ_INT;
                this.MASTERINGTESTSWITCH_OK = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.MASTERINGTESTSWITCH_OK;
                return;
            }
            this.ERRORID = 506;
            this.ERROR = true;
        }
    }
}

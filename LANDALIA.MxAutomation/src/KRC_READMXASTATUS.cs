/*
 * Reports the group state of one axis group from the shared KRC_AXISGROUPREFARR table each time
 * OnCycle runs. It reports 0 while the group is not both initialized and online.
 */
namespace MxA {
    public class KRC_READMXASTATUS {

        public short AXISGROUPIDX;

        public short STATUS
        {
            get;
            private set;
        }

        public  bool ERROR
        {
            get;
            private set;
        }

        public  int ERRORID
        {
            get;
            private set;
        }

        public void OnCycle()
        {
            this.ERRORID = 0;
            // Only indices 1 to 5 are accepted. Outside that range ERRORID becomes 506 and STATUS
            // keeps its last value.
            bool flag = this.AXISGROUPIDX >= 1 && this.AXISGROUPIDX <= 5;
            if (flag)
            {
                this.ERRORID = 0;
                this.ERROR = false;
                bool flag2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE;
                if (flag2)
                {
                    this.STATUS = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].KRCSTATE.GROUPSTATE;
                }
                else
                {
                    this.STATUS = 0;
                }
            }
            else
            {
                this.ERRORID = 506;
                this.ERROR = true;
            }
        }
    }
}

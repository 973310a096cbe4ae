/*
 * Sends command id 18 through a private MXA_EXECUTECOMMAND and, when that executor offers returned
 * data, unpacks twelve values into minimum and maximum limits for E1 to E6. Each OnCycle checks
 * the group index, drives the executor from EXECUTECMD, and then copies DONE, ERRORID and ORDERID
 * from it.
 */
namespace MxA
{
	public class KRC_READSOFTENDEXT
	{
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public bool DONE
		{
			get;
			private set;
		}
		public float E1_MIN
		{
			get;
			private set;
		}
		public float E1_MAX
		{
			get;
			private set;
		}
		public float E2_MIN
		{
			get;
			private set;
		}
		public float E2_MAX
		{
			get;
			private set;
		}
		public float E3_MIN
		{
			get;
			private set;
		}
		public float E3_MAX
		{
			get;
			private set;
		}
		public float E4_MIN
		{
			get;
			private set;
		}
		public float E4_MAX
		{
			get;
			private set;
		}
		public float E5_MIN
		{
			get;
			private set;
		}
		public float E5_MAX
		{
			get;
			private set;
		}
		public float E6_MIN
		{
			get;
			private set;
		}
		public float E6_MAX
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
		public int ORDERID
		{
			get;
			private set;
		}
		public void OnCycle()
		{
			// Reset on every call. With an index outside 1 to 5 this leaves ORDERID 0 and ERRORID
			// 506, and DONE and all twelve limits stay as they were.
			this.ORDERID = 0;
			this.ERRORID = 0;
			bool flag = this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5;
			if (flag)
			{
				this.ERRORID = 506;
				this.ERROR = true;
			}
			else
			{
				// The configuration is written again before each executor OnCycle. Only EXECUTE
				// changes from cycle to cycle; the command id and execution flags stay fixed.
				this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
				this.MXA_EXECUTECOMMAND_1.CMDID = 18;
				this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_1.OnCycle();
				bool readCMDDATARET = this.MXA_EXECUTECOMMAND_1.READCMDDATARET;
				// Values are taken only on a cycle where READCMDDATARET is raised; otherwise the
				// limits keep their last values. Slots pair up as min and max per axis, for
				// example slot 9 becomes E5_MIN and slot 10 E5_MAX, and slot 0 is skipped.
				if (readCMDDATARET)
				{
					this.E1_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
					this.E1_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
					this.E2_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
					this.E2_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
					this.E3_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
					this.E3_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
					this.E4_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
					this.E4_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
					this.E5_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
					this.E5_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
					this.E6_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
					this.E6_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
				}
				this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
				this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
				// ERROR is not tracked separately. It is true exactly when the executor's ERRORID
				// for this cycle is nonzero.
				this.ERROR = (this.ERRORID != 0);
				this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
			}
		}
	}
}

/*
 * Sends command id 16 through a private MXA_EXECUTECOMMAND and, when that executor offers returned
 * data, unpacks twelve values into minimum and maximum limits for axes A1 to A6. The caller sets
 * AXISGROUPIDX and EXECUTECMD and calls OnCycle each cycle. After each call DONE, ERRORID and
 * ORDERID mirror the executor.
 */
namespace MxA
{
	public class KRC_READSOFTEND
	{
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public bool DONE
		{
			get;
			private set;
		}
		public float A1_MIN
		{
			get;
			private set;
		}
		public float A1_MAX
		{
			get;
			private set;
		}
		public float A2_MIN
		{
			get;
			private set;
		}
		public float A2_MAX
		{
			get;
			private set;
		}
		public float A3_MIN
		{
			get;
			private set;
		}
		public float A3_MAX
		{
			get;
			private set;
		}
		public float A4_MIN
		{
			get;
			private set;
		}
		public float A4_MAX
		{
			get;
			private set;
		}
		public float A5_MIN
		{
			get;
			private set;
		}
		public float A5_MAX
		{
			get;
			private set;
		}
		public float A6_MIN
		{
			get;
			private set;
		}
		public float A6_MAX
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
			// Cleared first, so an out-of-range index ends with ORDERID 0 and ERRORID 506. DONE
			// and the limits keep their previous values in that case.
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
				// The whole executor configuration is rewritten before every OnCycle, so the
				// executor always sees the current EXECUTECMD together with the same fixed
				// settings.
				this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
				this.MXA_EXECUTECOMMAND_1.CMDID = 16;
				this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_1.OnCycle();
				bool readCMDDATARET = this.MXA_EXECUTECOMMAND_1.READCMDDATARET;
				// Limits are read only on a cycle where the executor raises READCMDDATARET; on
				// other cycles they keep their last values. Slots 1 to 12 pair up per axis, for
				// example slot 5 becomes A3_MIN and slot 6 A3_MAX, and slot 0 is not read.
				if (readCMDDATARET)
				{
					this.A1_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
					this.A1_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
					this.A2_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
					this.A2_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
					this.A3_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
					this.A3_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
					this.A4_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
					this.A4_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
					this.A5_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
					this.A5_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
					this.A6_MIN = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
					this.A6_MAX = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
				}
				this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
				this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
				// ERROR is derived only from the executor's ERRORID, so it clears as soon as the
				// executor reports ERRORID 0.
				this.ERROR = (this.ERRORID != 0);
				this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
			}
		}
	}
}

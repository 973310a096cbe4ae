/*
 * Requests command id 27 for the caller's INDEX through a private MXA_EXECUTECOMMAND and unpacks
 * ten returned values into VALUE1 to VALUE10. Each OnCycle first validates the group index and
 * drives the executor with EXECUTECMD. It writes the parameter when the executor asks for it,
 * reads results when it offers them, and then mirrors DONE, ERRORID and ORDERID.
 */
namespace MxA
{
	public class KRC_READSYSVAR
	{
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public short INDEX;
		public bool DONE
		{
			get;
			private set;
		}
		public float VALUE1
		{
			get;
			private set;
		}
		public float VALUE2
		{
			get;
			private set;
		}
		public float VALUE3
		{
			get;
			private set;
		}
		public float VALUE4
		{
			get;
			private set;
		}
		public float VALUE5
		{
			get;
			private set;
		}
		public float VALUE6
		{
			get;
			private set;
		}
		public float VALUE7
		{
			get;
			private set;
		}
		public float VALUE8
		{
			get;
			private set;
		}
		public float VALUE9
		{
			get;
			private set;
		}
		public float VALUE10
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
			// Cleared on every call. With an index outside 1 to 5 the result is ERRORID 506 and
			// ORDERID 0, while DONE and all values stay unchanged.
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
				// Executor inputs are set fresh before each OnCycle, so the executor always acts
				// on this cycle's EXECUTECMD.
				this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
				this.MXA_EXECUTECOMMAND_1.CMDID = 27;
				this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_1.OnCycle();
				bool writeCMDPAR = this.MXA_EXECUTECOMMAND_1.WRITECMDPAR;
				// The parameter goes into the shared command block only on the cycle where the
				// executor raises WRITECMDPAR after its OnCycle. INDEX is placed in CMDPARINT slot
				// 1 through INT_TO_DINT.
				if (writeCMDPAR)
				{
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.INDEX);
				}
				bool readCMDDATARET = this.MXA_EXECUTECOMMAND_1.READCMDDATARET;
				// Returned slots 1 to 10 map one to one onto VALUE1 to VALUE10, for example slot 7
				// becomes VALUE7. On cycles without READCMDDATARET the values are left as they
				// were.
				if (readCMDDATARET)
				{
					this.VALUE1 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
					this.VALUE2 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
					this.VALUE3 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
					this.VALUE4 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
					this.VALUE5 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
					this.VALUE6 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
					this.VALUE7 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
					this.VALUE8 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
					this.VALUE9 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
					this.VALUE10 = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
				}
				this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
				this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
				this.ERROR = (this.ERRORID != 0);
				this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
			}
		}
	}
}

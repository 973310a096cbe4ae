/*
 * Reads the frame of tool TOOLNO by sending command id 20 through a private MXA_EXECUTECOMMAND.
 * The tool number is written when the executor asks for parameters, and six returned values are
 * unpacked into TOOLDATA when it offers data. After each OnCycle, DONE, ERRORID and ORDERID follow
 * the executor.
 */
namespace MxA
{
	public class KRC_READTOOLDATA
	{
		/// <summary>
		/// TOOLDATA hands out this same object, so its fields are overwritten in place when data
		/// arrives.
		/// </summary>
		public FRAME _TOOLDATA = new FRAME();
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public short TOOLNO;
		public bool DONE
		{
			get;
			private set;
		}
		public FRAME TOOLDATA
		{
			get
			{
				return this._TOOLDATA;
			}
			// The setter passes the value to CopyFrom instead of replacing the held object, so any
			// reference taken from TOOLDATA stays tied to _TOOLDATA.
			private set
			{
				this._TOOLDATA.CopyFrom(value);
			}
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
			this.ORDERID = 0;
			this.ERRORID = 0;
			// An index outside 1 to 5 gives ERRORID 506 and ORDERID 0, and the tool frame is left
			// untouched.
			bool flag = this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5;
			if (flag)
			{
				this.ERRORID = 506;
				this.ERROR = true;
			}
			else
			{
				this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_1.EXECUTE = this.EXECUTECMD;
				this.MXA_EXECUTECOMMAND_1.CMDID = 20;
				this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_1.OnCycle();
				bool writeCMDPAR = this.MXA_EXECUTECOMMAND_1.WRITECMDPAR;
				if (writeCMDPAR)
				{
					// The tool number reaches the shared CMDPARINT slot 1 only on the cycle where
					// the executor raises WRITECMDPAR.
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.TOOLNO);
				}
				bool readCMDDATARET = this.MXA_EXECUTECOMMAND_1.READCMDDATARET;
				// Slots 1 to 6 become X, Y, Z, A, B and C in that order. Because the getter
				// returns _TOOLDATA, these assignments change that object directly.
				if (readCMDDATARET)
				{
					this.TOOLDATA.X = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
					this.TOOLDATA.Y = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
					this.TOOLDATA.Z = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
					this.TOOLDATA.A = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
					this.TOOLDATA.B = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
					this.TOOLDATA.C = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
				}
				this.DONE = this.MXA_EXECUTECOMMAND_1.DONE;
				this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
				this.ERROR = (this.ERRORID != 0);
				this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
			}
		}
	}
}

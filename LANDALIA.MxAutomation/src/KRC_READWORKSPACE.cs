/*
 * Reads one workspace definition in two steps, both using command id 49. A first
 * MXA_EXECUTECOMMAND fetches the mode, then a second fetches a twelve-value box. NSTATE decides
 * which executor receives EXECUTECMD. Results collect in the private M_ fields and reach
 * WORKSPACEMODE and WORKSPACEDATA only when both steps have finished, or as zeros when EXECUTECMD
 * is low.
 */
namespace MxA
{
	public class KRC_READWORKSPACE
	{
		public BOX _WORKSPACEDATA = new BOX();
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_0 = new MXA_EXECUTECOMMAND();
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();
		private BOX _M_WORKSPACEDATA = new BOX();
		/// <summary>
		/// Step counter. 0 reads the mode, 1 reads the box, 2 means both are done, and 9 means an
		/// executor reported an error.
		/// </summary>
		private short NSTATE;
		private short M_WORKSPACEMODE;
		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public short WORKSPACENO;
		public bool DONE
		{
			get;
			private set;
		}
		public short WORKSPACEMODE
		{
			get;
			private set;
		}
		public BOX WORKSPACEDATA
		{
			get
			{
				return this._WORKSPACEDATA;
			}
			private set
			{
				this._WORKSPACEDATA.CopyFrom(value);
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
		private BOX M_WORKSPACEDATA
		{
			get
			{
				return this._M_WORKSPACEDATA;
			}
			set
			{
				this._M_WORKSPACEDATA.CopyFrom(value);
			}
		}
		public void OnCycle()
		{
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
				// While EXECUTECMD is low the sequence restarts at step 0 and the scratch results
				// and both outputs are zeroed. A new request therefore never shows the previous
				// workspace.
				bool flag2 = !this.EXECUTECMD;
				if (flag2)
				{
					this.NSTATE = 0;
					this.M_WORKSPACEMODE = 0;
					this.M_WORKSPACEDATA.X = 0f;
					this.M_WORKSPACEDATA.Y = 0f;
					this.M_WORKSPACEDATA.Z = 0f;
					this.M_WORKSPACEDATA.A = 0f;
					this.M_WORKSPACEDATA.B = 0f;
					this.M_WORKSPACEDATA.C = 0f;
					this.M_WORKSPACEDATA.X1 = 0f;
					this.M_WORKSPACEDATA.X2 = 0f;
					this.M_WORKSPACEDATA.Y1 = 0f;
					this.M_WORKSPACEDATA.Y2 = 0f;
					this.M_WORKSPACEDATA.Z1 = 0f;
					this.M_WORKSPACEDATA.Z2 = 0f;
					this.WORKSPACEMODE = this.M_WORKSPACEMODE;
					// Assignment goes through CopyFrom, so WORKSPACEDATA keeps its own BOX object,
					// separate from the scratch box.
					this.WORKSPACEDATA = this.M_WORKSPACEDATA;
				}
				this.MXA_EXECUTECOMMAND_0.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_0.EXECUTE = (this.EXECUTECMD && this.NSTATE == 0);
				this.MXA_EXECUTECOMMAND_0.CMDID = 49;
				this.MXA_EXECUTECOMMAND_0.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_0.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_0.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_0.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_0.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_0.OnCycle();
				// Both executors write the same CMDPARINT slots, so each write is tied to its own
				// step. Slot 1 takes WORKSPACENO, and slot 3 takes 1 for the mode request or 2 for
				// the box request below.
				bool flag3 = this.MXA_EXECUTECOMMAND_0.WRITECMDPAR && this.NSTATE == 0;
				if (flag3)
				{
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.WORKSPACENO);
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = 1;
				}
				bool flag4 = this.MXA_EXECUTECOMMAND_0.READCMDDATARET && this.NSTATE == 0;
				if (flag4)
				{
					// REAL_TO_INT turns the first returned value into the mode. Setting NSTATE to
					// 1 here lets the second executor receive EXECUTE on this same cycle, because
					// it runs later in the method.
					this.M_WORKSPACEMODE = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1]);
					this.NSTATE = 1;
				}
				bool error = this.MXA_EXECUTECOMMAND_0.ERROR;
				if (error)
				{
					// Step 9 removes EXECUTE from both executors, so the sequence stays stopped
					// until EXECUTECMD goes low and resets it.
					this.NSTATE = 9;
					this.ERROR = true;
					this.ERRORID = this.MXA_EXECUTECOMMAND_0.ERRORID;
				}
				this.MXA_EXECUTECOMMAND_1.AXISGROUPIDX = this.AXISGROUPIDX;
				this.MXA_EXECUTECOMMAND_1.EXECUTE = (this.EXECUTECMD && this.NSTATE == 1);
				this.MXA_EXECUTECOMMAND_1.CMDID = 49;
				this.MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
				this.MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
				this.MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
				this.MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
				this.MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
				this.MXA_EXECUTECOMMAND_1.OnCycle();
				bool flag5 = this.MXA_EXECUTECOMMAND_1.WRITECMDPAR && this.NSTATE == 1;
				if (flag5)
				{
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[1] = GLOBAL.INT_TO_DINT(this.WORKSPACENO);
					GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[3] = 2;
				}
				bool flag6 = this.MXA_EXECUTECOMMAND_1.READCMDDATARET && this.NSTATE == 1;
				if (flag6)
				{
					// Slots 1 to 6 fill X, Y, Z, A, B and C, and slots 7 to 12 fill X1, X2, Y1,
					// Y2, Z1 and Z2. For example, slot 9 becomes Y1.
					this.M_WORKSPACEDATA.X = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
					this.M_WORKSPACEDATA.Y = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
					this.M_WORKSPACEDATA.Z = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
					this.M_WORKSPACEDATA.A = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
					this.M_WORKSPACEDATA.B = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
					this.M_WORKSPACEDATA.C = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
					this.M_WORKSPACEDATA.X1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
					this.M_WORKSPACEDATA.X2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[8];
					this.M_WORKSPACEDATA.Y1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[9];
					this.M_WORKSPACEDATA.Y2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[10];
					this.M_WORKSPACEDATA.Z1 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[11];
					this.M_WORKSPACEDATA.Z2 = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[12];
					this.NSTATE = 2;
				}
				bool error2 = this.MXA_EXECUTECOMMAND_1.ERROR;
				if (error2)
				{
					this.NSTATE = 9;
					this.ERROR = true;
					this.ERRORID = this.MXA_EXECUTECOMMAND_1.ERRORID;
				}
				// Mode and box are published together only at step 2, so both outputs always come
				// from the same completed run.
				this.DONE = (this.NSTATE == 2);
				bool flag7 = this.NSTATE == 2;
				if (flag7)
				{
					this.WORKSPACEMODE = this.M_WORKSPACEMODE;
					this.WORKSPACEDATA = this.M_WORKSPACEDATA;
					this.ERROR = false;
					this.ERRORID = 0;
				}
				// ERRORID was zeroed at the start of this call, so ERROR is true only on a cycle
				// where an executor reports an error during this call.
				this.ERROR = (this.ERRORID != 0);
				// ORDERID comes from the executor of the current step. It stays 0 at steps 2 and 9
				// and while EXECUTECMD is low.
				bool flag8 = this.EXECUTECMD && this.NSTATE == 0;
				if (flag8)
				{
					this.ORDERID = this.MXA_EXECUTECOMMAND_0.ORDERID;
				}
				else
				{
					bool flag9 = this.EXECUTECMD && this.NSTATE == 1;
					if (flag9)
					{
						this.ORDERID = this.MXA_EXECUTECOMMAND_1.ORDERID;
					}
				}
			}
		}
	}
}

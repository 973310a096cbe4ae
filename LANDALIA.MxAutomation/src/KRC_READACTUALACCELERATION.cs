namespace MxA
{
	public class KRC_READACTUALACCELERATION
	{
		public short AXISGROUPIDX = 0;
		public bool EXECUTECMD = false;
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public bool DONE { get; private set; } = false;

		public bool ERROR { get; private set; } = false;

		public int ERRORID { get; private set; } = 0;

		public float ACC_ABS { get; private set; } = 0F;

		public float X { get; private set; } = 0F;

		public float Y { get; private set; } = 0F;

		public float Z { get; private set; } = 0F;

		public float A { get; private set; } = 0F;

		public float B { get; private set; } = 0F;

		public float C { get; private set; } = 0F;

		public int ORDERID { get; private set; } = 0;

		public void OnCycle()
		{
			// Cycle reset
			ORDERID = 0;

			// This check runs before AXISGROUPIDX indexes GLOBAL.KRC_AXISGROUPREFARR; indices
			// outside 1 to 5 set ERRORID 506 and leave DONE and the readings unchanged.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506;
				ERROR = true;
				return;
			}
			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 26;
			MXA_EXECUTECOMMAND_1.BUFFERMODE = 0;
			// Direct execution is enabled and queued execution is disabled, with buffer mode fixed
			// at 0 and a command size of 1.
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();
			// Values are copied only on cycles where READCMDDATARET is set, and earlier readings
			// persist otherwise. Return indices 1 to 7 map in order to ACC_ABS, X, Y, Z, A, B and
			// C, and index 0 is not read.
			if (MXA_EXECUTECOMMAND_1.READCMDDATARET)
			{
				ACC_ABS = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[1];
				X = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[2];
				Y = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[3];
				Z = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[4];
				A = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[5];
				B = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[6];
				C = (float)GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[7];
			}
			DONE = MXA_EXECUTECOMMAND_1.DONE;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			// ERROR is recomputed from ERRORID, so it clears once a valid cycle reports 0.
			ERROR = ERRORID != 0;
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
}

/*
 * Reads collision-detection status for one axis group by running an immediately buffered, direct
 * command through MXA_EXECUTECOMMAND and decoding the values the controller returns. Each OnCycle
 * validates AXISGROUPIDX and runs the executor. When READCMDDATARET is set, it copies five values
 * out of the shared CMDSTATE.CMDDATARETURN array. It then mirrors the executor's status. Unlike
 * the other commands, it has no ACTIVE output and no BUFFERMODE input.
 */
namespace MxA {
	public class KRC_CDREADSTATUS {
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;

		public bool BUSY { get; private set; }
		public bool DONE { get; private set; }
		public bool ABORTED { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public bool ACTIVECOM { get; private set; }
		public bool ACTIVEPRO { get; private set; }
		public bool IMPROVEDCOLLMON { get; private set; }
		public short ACTIVEDATASETINDEX { get; private set; }
		public bool COLLISIONOCCURRED { get; private set; }

		public void OnCycle() {
			ORDERID = 0;

			// An index outside 1..MAX_AXISGROUPS returns before the executor runs, so the decoded
			// outputs and status flags keep their previous values.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > GLOBAL.MAX_AXISGROUPS) {
				ERRORID = (short)EKrcErrors.AXISGROUPIDX_NOT_SUPPORTED;
				ERROR = true;
				return;
			}
			ERRORID = 0;
			ERROR = false;

			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 69; //CNDATACGETMODESWITCH
			MXA_EXECUTECOMMAND_1.BUFFERMODE = 0; //IMMEDIATELY
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			// Direct execution is enabled and queued execution disabled, the reverse of the
			// dataset-activation and motion commands.
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = true;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = false;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();

			// Return values arrive as reals and are converted with REAL_TO_BOOL and REAL_TO_INT.
			// The five outputs are refreshed only in a cycle where READCMDDATARET is set;
			// otherwise they hold the last values read.
			if (MXA_EXECUTECOMMAND_1.READCMDDATARET == true) {
				ACTIVECOM = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[(int)ECommandDataReturn.CDREADSTATUS_ACTIVECOM]);
				ACTIVEPRO = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[(int)ECommandDataReturn.CDREADSTATUS_ACTIVEPRO]);
				IMPROVEDCOLLMON = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[(int)ECommandDataReturn.CDREADSTATUS_IMPROVEDCOLLMON]);
				ACTIVEDATASETINDEX = GLOBAL.REAL_TO_INT(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[(int)ECommandDataReturn.CDREADSTATUS_ACTIVEDATASETINDEX]);
				COLLISIONOCCURRED = GLOBAL.REAL_TO_BOOL(GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].CMDSTATE.CMDDATARETURN[(int)ECommandDataReturn.CDREADSTATUS_COLLISIONOCCURRED]);
				
			}

			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			DONE = MXA_EXECUTECOMMAND_1.DONE;
			ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
}

/*
 * Queues a dataset-activation command for one axis group through MXA_EXECUTECOMMAND and passes
 * DATASETINDEX as its single integer parameter. Each OnCycle validates AXISGROUPIDX, configures
 * the executor for queued execution with the caller's BUFFERMODE, runs it, and mirrors its status
 * outputs.
 */
namespace MxA {
	public class KRC_CDACTIVATEDATASET {
		private MXA_EXECUTECOMMAND MXA_EXECUTECOMMAND_1 = new MXA_EXECUTECOMMAND();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;
		public short BUFFERMODE;

		public short DATASETINDEX;

		public bool BUSY { get; private set; }
		public bool ACTIVE { get; private set; }
		public bool DONE { get; private set; }
		public bool ABORTED { get; private set; }
		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle() {
			ORDERID = 0;
			// Out-of-range indexes return before the executor runs because they cannot address
			// GLOBAL.KRC_AXISGROUPREFARR; the status flags keep their previous values.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > GLOBAL.MAX_AXISGROUPS) {
				ERRORID = (short)EKrcErrors.AXISGROUPIDX_NOT_SUPPORTED;
				ERROR = true;
				return;
			}
			ERRORID = 0;
			ERROR = false;


			MXA_EXECUTECOMMAND_1.AXISGROUPIDX = AXISGROUPIDX;
			MXA_EXECUTECOMMAND_1.EXECUTE = EXECUTECMD;
			MXA_EXECUTECOMMAND_1.CMDID = 70; //CDACTIVDATASET
			MXA_EXECUTECOMMAND_1.BUFFERMODE = BUFFERMODE;
			MXA_EXECUTECOMMAND_1.COMMANDSIZE = 1;
			MXA_EXECUTECOMMAND_1.ENABLEDIRECTEXE = false;
			MXA_EXECUTECOMMAND_1.ENABLEQUEUEEXE = true;
			MXA_EXECUTECOMMAND_1.IGNOREINIT = false;
			MXA_EXECUTECOMMAND_1.OnCycle();

			// The index is written only in the cycle where the executor raises WRITECMDPAR, so
			// DATASETINDEX must already be set by then.
			if (MXA_EXECUTECOMMAND_1.WRITECMDPAR == true) {
				GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].COMMAND.CMDPARINT[(int)ECommandParameter.CDACTIVATEDATASET_DATASETINDEX] = DATASETINDEX;
			}

			BUSY = MXA_EXECUTECOMMAND_1.BUSY;
			ACTIVE = MXA_EXECUTECOMMAND_1.ACTIVE;
			DONE = MXA_EXECUTECOMMAND_1.DONE;
			ABORTED = MXA_EXECUTECOMMAND_1.ABORTED;
			ERRORID = MXA_EXECUTECOMMAND_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = MXA_EXECUTECOMMAND_1.ORDERID;
		}
	}
}

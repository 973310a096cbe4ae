/*
 * Runs a brake test for one axis group by driving an internal KRC_MOVE each cycle and reporting
 * the move's status together with a brake verdict. OnCycle must be called cyclically. It validates
 * AXISGROUPIDX, fills the move with fixed and caller-supplied settings, runs it, and mirrors the
 * move's outputs. RESULT is read from the shared GLOBAL.KRC_AXISGROUPREFARR entry, not from the
 * move.
 */
namespace MxA {
	public class KRC_BRAKETEST {
		private KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();

		public short AXISGROUPIDX;
		public bool EXECUTECMD;

		public E6POS _PARKPOSITION = new E6POS();
		public E6POS PARKPOSITION {
			get { return _PARKPOSITION; }
			set { _PARKPOSITION.CopyFrom(value); }
		}

		public COORDSYS _PARKCOORDINATESYSTEM = new COORDSYS();
		public COORDSYS PARKCOORDINATESYSTEM {
			get { return _PARKCOORDINATESYSTEM; }
			set { _PARKCOORDINATESYSTEM.CopyFrom(value); }
		}

		public short PARKVELOCITY;
		public short PARKACCELERATION;
		public short BUFFERMODE;

		public bool BUSY { get; private set; }
		public bool ACTIVE { get; private set; }
		public bool DONE { get; private set; }
		public bool ABORTED { get; private set; }
		
		public int RESULT { get; private set; }

		public bool ERROR { get; private set; }
		public int ERRORID { get; private set; }
		public int ORDERID { get; private set; }

		public void OnCycle() {
			ORDERID = 0;
			// An index outside 1..MAX_AXISGROUPS cannot address GLOBAL.KRC_AXISGROUPREFARR, so the
			// cycle stops before the move runs; BUSY, DONE and the other flags keep the previous
			// cycle's values.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > GLOBAL.MAX_AXISGROUPS) {
				ERRORID = (short)EKrcErrors.AXISGROUPIDX_NOT_SUPPORTED;
				ERROR = true;
				RESULT = 0;
				return;
			}

			ERRORID = 0;
			ERROR = false;

			// CMDID and MOVETYPE are fixed here, so callers supply only pose, coordinate system,
			// velocity, acceleration and buffer mode.
			KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
			KRC_MOVE_1.CMDID = 29; //BRAKETEST
			KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
			KRC_MOVE_1.MOVETYPE = 1;
			KRC_MOVE_1.POSITION = PARKPOSITION;
			KRC_MOVE_1.VELOCITY = PARKVELOCITY;
			KRC_MOVE_1.ACCELERATION = PARKACCELERATION;
			KRC_MOVE_1.COORDINATESYSTEM = PARKCOORDINATESYSTEM;

			// All fourteen flags are set, so every component of PARKPOSITION is marked valid.
			KRC_MOVE_1.POSVALIDX = true;
			KRC_MOVE_1.POSVALIDY = true;
			KRC_MOVE_1.POSVALIDZ = true;
			KRC_MOVE_1.POSVALIDA = true;
			KRC_MOVE_1.POSVALIDB = true;
			KRC_MOVE_1.POSVALIDC = true;
			KRC_MOVE_1.POSVALIDE1 = true;
			KRC_MOVE_1.POSVALIDE2 = true;
			KRC_MOVE_1.POSVALIDE3 = true;
			KRC_MOVE_1.POSVALIDE4 = true;
			KRC_MOVE_1.POSVALIDE5 = true;
			KRC_MOVE_1.POSVALIDE6 = true;
			KRC_MOVE_1.POSVALIDS = true;
			KRC_MOVE_1.POSVALIDT = true;

			KRC_MOVE_1.BUFFERMODE = BUFFERMODE;
			KRC_MOVE_1.OnCycle();
			
			BUSY = KRC_MOVE_1.BUSY;
			ACTIVE = KRC_MOVE_1.ACTIVE;
			DONE = KRC_MOVE_1.DONE;
			ABORTED = KRC_MOVE_1.ABORTED;
			ERRORID = KRC_MOVE_1.ERRORID;
			ERROR = (ERRORID != 0);
			ORDERID = KRC_MOVE_1.ORDERID;

			// RESULT is 2 when the group is initialized, online and BRAKES_OK without
			// BRAKETEST_WARN, and 1 when BRAKES_OK has the warning set; any other case gives 0. It
			// is evaluated every cycle, whatever state the command is in.
			if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].INITIALIZED == true && GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].ONLINE == true) {
				if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKES_OK == true) {
					if (GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.BRAKETEST_WARN == true) {
						RESULT = 1;
					} else {
						RESULT = 2;
					}
				} else {
					RESULT = 0;
				}
			} else {
				RESULT = 0;
			}
		}
	}
}

/*
 * Runs one circular move relative to the current pose as a single KRC_MOVE request, driven by
 * OnCycle once per control cycle. The caller sets the public inputs and the target and auxiliary
 * poses. Each call checks the axis group, picks a move type from SPLINEMODE, copies every input
 * into the private KRC_MOVE_1 instance, runs its cycle and mirrors its status back. The status
 * properties have private setters, so only OnCycle changes them.
 */
namespace MxA
{
	public class KRC_MOVECIRCRELATIVE
	{
		public short AXISGROUPIDX = 0;
		public bool EXECUTECMD = false;
		public float ANGLE = 0F;
		public short VELOCITY = 0;
		public short ACCELERATION = 0;
		public short ORITYPE = 0;
		public short CIRCTYPE = 0;
		public short BUFFERMODE = 0;
		public bool SPLINEMODE = false;
		private KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
		private COORDSYS M_COORDINATESYSTEM { get { return _M_COORDINATESYSTEM; } set { _M_COORDINATESYSTEM.CopyFrom(value); } }
		private COORDSYS _M_COORDINATESYSTEM = new COORDSYS();
		/// <summary>
		/// This is never assigned in this class, so KRC_MOVE_1 gets the instance built at
		/// construction on every cycle.
		/// </summary>
		private E6AXIS M_AXISPOSITION { get { return _M_AXISPOSITION; } set { _M_AXISPOSITION.CopyFrom(value); } }
		private E6AXIS _M_AXISPOSITION = new E6AXIS();
		private short SWITCHMOVETYPE = 0;
		public E6POS _POSITION = new E6POS();

		/// <summary>
		/// The setter calls CopyFrom on the existing _POSITION object rather than replacing it, so
		/// the public field and the property always share one instance; CIRCHP, COORDINATESYSTEM
		/// and APPROXIMATE follow the same pattern.
		/// </summary>
		public E6POS POSITION { get { return _POSITION; } set { _POSITION.CopyFrom(value); } }

		public E6POS _CIRCHP = new E6POS();

		public E6POS CIRCHP { get { return _CIRCHP; } set { _CIRCHP.CopyFrom(value); } }

		public COORDSYS _COORDINATESYSTEM = new COORDSYS();

		public COORDSYS COORDINATESYSTEM { get { return _COORDINATESYSTEM; } set { _COORDINATESYSTEM.CopyFrom(value); } }

		public APO _APPROXIMATE = new APO();

		public APO APPROXIMATE { get { return _APPROXIMATE; } set { _APPROXIMATE.CopyFrom(value); } }

		public bool BUSY { get; private set; } = false;

		public bool ACTIVE { get; private set; } = false;

		public bool DONE { get; private set; } = false;

		public bool ABORTED { get; private set; } = false;

		public bool ERROR { get; private set; } = false;

		public int ERRORID { get; private set; } = 0;

		public int ORDERID { get; private set; } = 0;

		public void OnCycle()
		{
			// Cycle reset
			ORDERID = 0;
			// Only indices 1 to 5 pass. A value of 0 or 6 sets ERRORID 506 and returns, so BUSY,
			// ACTIVE, DONE and ABORTED keep their previous values while ORDERID stays 0.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506;
				ERROR = true;
				return;
			}
			// With SPLINEMODE true the move type is 18; otherwise it is 8.
			if (SPLINEMODE)
			{
				SWITCHMOVETYPE = 18;
			}
			else
			{
				SWITCHMOVETYPE = 8;
			}
			KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
			KRC_MOVE_1.CMDID = 1;
			KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
			KRC_MOVE_1.MOVETYPE = SWITCHMOVETYPE;
			KRC_MOVE_1.POSITION = this.POSITION;
			KRC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
			KRC_MOVE_1.CIRCHP = CIRCHP;
			KRC_MOVE_1.VELOCITY = VELOCITY;
			KRC_MOVE_1.ACCELERATION = ACCELERATION;
			KRC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
			KRC_MOVE_1.ORITYPE = ORITYPE;
			KRC_MOVE_1.CIRCTYPE = CIRCTYPE;
			// ANGLE goes to CIRCANGLE, alongside CIRCTYPE and the auxiliary point CIRCHP.
			KRC_MOVE_1.CIRCANGLE = ANGLE;
			KRC_MOVE_1.APPROXIMATE = APPROXIMATE;
			// All fourteen position components, S and T included, are flagged as valid.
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
			// The outputs are read only after this call, so they reflect this cycle's evaluation.
			KRC_MOVE_1.OnCycle();
			BUSY = KRC_MOVE_1.BUSY;
			ACTIVE = KRC_MOVE_1.ACTIVE;
			DONE = KRC_MOVE_1.DONE;
			ABORTED = KRC_MOVE_1.ABORTED;
			ERRORID = KRC_MOVE_1.ERRORID;
			// ERROR is recomputed from ERRORID, so a 506 left by an invalid group clears once a
			// valid cycle reports 0.
			ERROR = ERRORID != 0;
			ORDERID = KRC_MOVE_1.ORDERID;
		}
	}
}

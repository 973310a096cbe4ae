namespace MxA
{
	public class KRC_MOVEDIRECTABSOLUTE
	{
		public short AXISGROUPIDX = 0;
		public bool EXECUTECMD = false;
		public short VELOCITY = 0;
		public short ACCELERATION = 0;
		public short BUFFERMODE = 0;
		public bool SPLINEMODE = false;
		private KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
		private E6POS _M_CIRCHP = new E6POS();
		/// <summary>
		/// This is never assigned here, so KRC_MOVE_1 always receives the default auxiliary pose
		/// created at construction; M_AXISPOSITION behaves the same way.
		/// </summary>
		private E6POS M_CIRCHP { get { return _M_CIRCHP; } set { _M_CIRCHP.CopyFrom(value); } }
		private E6AXIS _M_AXISPOSITION = new E6AXIS();
		private E6AXIS M_AXISPOSITION { get { return _M_AXISPOSITION; } set { _M_AXISPOSITION.CopyFrom(value); } }
		private short SWITCHMOVETYPE = 0;
		public E6POS _POSITION = new E6POS();

		/// <summary>
		/// Assigning this property copies into the existing _POSITION object, so the reference
		/// exposed by the public field never changes.
		/// </summary>
		public E6POS POSITION { get { return _POSITION; } set { _POSITION.CopyFrom(value); } }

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

			// Indices outside 1 to 5 set ERRORID 506 and return before KRC_MOVE_1 runs, leaving
			// the other status outputs at last cycle's values.
			if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
			{
				ERRORID = 506;
				ERROR = true;
				return;
			}
			// With SPLINEMODE true the move type is 11; otherwise it is 1.
			if (SPLINEMODE)
			{
				SWITCHMOVETYPE = 11;
			}
			else
			{
				SWITCHMOVETYPE = 1;
			}
			KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
			KRC_MOVE_1.CMDID = 1;
			KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
			KRC_MOVE_1.MOVETYPE = SWITCHMOVETYPE;
			KRC_MOVE_1.POSITION = this.POSITION;
			KRC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
			KRC_MOVE_1.CIRCHP = M_CIRCHP;
			KRC_MOVE_1.VELOCITY = VELOCITY;
			KRC_MOVE_1.ACCELERATION = ACCELERATION;
			KRC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
			// Orientation type, circle type and circle angle are fixed at zero because this move
			// takes no such inputs.
			KRC_MOVE_1.ORITYPE = 0;
			KRC_MOVE_1.CIRCTYPE = 0;
			KRC_MOVE_1.CIRCANGLE = 0F;
			KRC_MOVE_1.APPROXIMATE = APPROXIMATE;
			// All fourteen components, S and T included, are marked valid.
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
			// ERROR follows ERRORID, so it drops back to false on the first valid cycle that
			// reports 0.
			ERROR = ERRORID != 0;
			ORDERID = KRC_MOVE_1.ORDERID;
		}
	}
}

/*
 * Moves an axis group to a given Cartesian position by forwarding the inputs to a KRC_MOVE block
 * with command id 30, move type 1 and every position component marked valid. The KRC_MOVE status
 * outputs are copied back each cycle. MASREFREQUEST is read from the axis group's AUTEXTSTATE
 * entry in GLOBAL.KRC_AXISGROUPREFARR.
 */
namespace MxA
{
    public class KRC_MASREF
    {
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short VELOCITY;
        public short ACCELERATION;
        public short BUFFERMODE;
        /// <summary>
        /// The setter copies the given values into the existing _POSITION instance. The getter
        /// returns that same instance, so changes made through it affect the next move request.
        /// </summary>
        public E6POS POSITION { get { return _POSITION; } set { _POSITION.CopyFrom(value); } }
        public COORDSYS COORDINATESYSTEM { get { return _COORDINATESYSTEM; } set { _COORDINATESYSTEM.CopyFrom(value); } }
        public bool BUSY { get; private set; }
        public bool ACTIVE { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public bool MASREFREQUEST { get; private set; }
        public int ORDERID { get; private set; }
        public E6POS _POSITION = new E6POS();
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        /// <summary>
        /// The KRC_MOVE instance keeps the move's progress between calls and must be the same on
        /// every cycle.
        /// </summary>
        KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();


        public void OnCycle()
        {
            ORDERID = 0;
            ERRORID = 0;

            // An index outside 1..5 is rejected before the move block or the shared array is used.
            // MASREFREQUEST is forced false so that no request is reported.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = (int)ERR.MXA_WRONGAXISGRPIDX;
                ERROR = true;
                MASREFREQUEST = false;
                return;
            }

            KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
            KRC_MOVE_1.CMDID = 30;
            KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
            KRC_MOVE_1.MOVETYPE = 1;
            KRC_MOVE_1.POSITION = POSITION;
            KRC_MOVE_1.VELOCITY = VELOCITY;
            KRC_MOVE_1.ACCELERATION = ACCELERATION;
            KRC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
            // All fourteen valid flags are set, so every component of POSITION is sent and none is
            // left out.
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
            // ERRORID is taken from the move block each call, replacing the 0 set at the start.
            // ERROR is then true exactly when that id is nonzero.
            ERRORID = KRC_MOVE_1.ERRORID;
            // MASREFREQUEST comes from the axis group's external state, not from the move block,
            // so it is read even when no move is running.
            MASREFREQUEST = GLOBAL.KRC_AXISGROUPREFARR[AXISGROUPIDX].AUTEXTSTATE.MASTERINGTEST_REQ_INT;
            ERROR = (ERRORID == 0) ? false : true;
            ORDERID = KRC_MOVE_1.ORDERID;
        }
    }
}

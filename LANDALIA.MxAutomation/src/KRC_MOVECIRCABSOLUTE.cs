/*
 * Moves an axis group along a circular path by feeding a KRC_MOVE block with command id 1 on each
 * OnCycle call. SPLINEMODE selects move type 17 instead of 7. The target POSITION, the auxiliary
 * point CIRCHP, ANGLE as the circle angle, CIRCTYPE, ORITYPE, the coordinate system and the
 * approximation are forwarded, and every position component is marked valid. The move block's
 * status outputs and order id are copied back after each call. The same instance must be called
 * every cycle, because KRC_MOVE keeps the move's progress.
 */
namespace MxA
{
    public class KRC_MOVECIRCABSOLUTE
    {
        public E6POS _POSITION = new E6POS();
        public E6POS _CIRCHP = new E6POS();
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        public APO _APPROXIMATE = new APO();
        KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public float ANGLE;
        public short VELOCITY;
        public short ACCELERATION;
        public short ORITYPE;
        public short CIRCTYPE;
        public short BUFFERMODE;
        /// <summary>
        /// The setters of POSITION, CIRCHP, COORDINATESYSTEM and APPROXIMATE copy values into the
        /// existing private instances. Each getter returns that instance, so changes made through a
        /// getter reach the next move request.
        /// </summary>
        public E6POS POSITION { get { return _POSITION; } set { _POSITION.CopyFrom(value); } }
        public E6POS CIRCHP { get { return _CIRCHP; } set { _CIRCHP.CopyFrom(value); } }
        public COORDSYS COORDINATESYSTEM { get { return _COORDINATESYSTEM; } set { _COORDINATESYSTEM.CopyFrom(value); } }
        public bool SPLINEMODE;
        public APO APPROXIMATE { get { return _APPROXIMATE; } set { _APPROXIMATE.CopyFrom(value); } }
        public bool BUSY { get; private set; }
        public bool ACTIVE { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        COORDSYS M_COORDINATESYSTEM { get; set; } = new COORDSYS();
        E6AXIS M_AXISPOSITION { get; set; } = new E6AXIS();
        short SWITCHMOVETYPE;




        public void OnCycle()
        {
            // ORDERID is cleared on every call. ERRORID is only updated below or in the index
            // check.
            ORDERID = 0;


            // An index outside 1..5 ends the call before KRC_MOVE runs, so BUSY, ACTIVE and DONE
            // keep their last values.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = (int)ERR.MXA_WRONGAXISGRPIDX;
                ERROR = true;
                return;
            }

            // For example, SPLINEMODE true sends move type 17 and false sends move type 7.
            if (SPLINEMODE)
            {
                SWITCHMOVETYPE = 17;
            }
            else
            {
                SWITCHMOVETYPE = 7;
            }

            KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
            KRC_MOVE_1.CMDID = 1;
            KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
            KRC_MOVE_1.MOVETYPE = SWITCHMOVETYPE;
            KRC_MOVE_1.POSITION = POSITION;
            // The axis position passed here is the private M_AXISPOSITION instance, not a caller
            // input.
            KRC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
            KRC_MOVE_1.CIRCHP = CIRCHP;
            KRC_MOVE_1.VELOCITY = VELOCITY;
            KRC_MOVE_1.ACCELERATION = ACCELERATION;
            KRC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
            KRC_MOVE_1.ORITYPE = ORITYPE;
            KRC_MOVE_1.CIRCTYPE = CIRCTYPE;
            // ANGLE reaches the move block as CIRCANGLE, and CIRCTYPE and ORITYPE are passed
            // through unchanged.
            KRC_MOVE_1.CIRCANGLE = ANGLE;
            KRC_MOVE_1.APPROXIMATE = APPROXIMATE;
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
            // ERRORID comes from the move block, and ERROR is true only when that id is nonzero.
            ERRORID = KRC_MOVE_1.ERRORID;
            ERROR = (ERRORID == 0) ? false : true;
            ORDERID = KRC_MOVE_1.ORDERID;
        }
    }
}

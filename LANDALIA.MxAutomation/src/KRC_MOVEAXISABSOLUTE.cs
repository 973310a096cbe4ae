/*
 * Moves an axis group to an absolute axis position by feeding a KRC_MOVE block with command id 1
 * on each OnCycle call. SPLINEMODE picks move type 10 instead of 0. Velocity, acceleration,
 * approximation and buffer mode are passed through, and all position components are marked valid.
 * After each call the move block's BUSY, ACTIVE, DONE, ABORTED, ERRORID and ORDERID become this
 * block's outputs.
 */
namespace MxA
{
    public class KRC_MOVEAXISABSOLUTE
    {
        public E6AXIS _AXISPOSITION = new E6AXIS();
        public APO _APPROXIMATE = new APO();
        KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
        public short AXISGROUPIDX;
        public bool EXECUTECMD;
        public short VELOCITY;
        public short ACCELERATION;
        public short BUFFERMODE;
        /// <summary>
        /// The setter copies the given axis values into _AXISPOSITION instead of keeping the
        /// caller's object. The getter returns that internal instance.
        /// </summary>
        public E6AXIS AXISPOSITION { get { return _AXISPOSITION; } set { _AXISPOSITION.CopyFrom(value); } }
        public bool SPLINEMODE;
        /// <summary>
        /// APPROXIMATE uses the same copy-into-existing-instance rule as AXISPOSITION.
        /// </summary>
        public APO APPROXIMATE { get { return _APPROXIMATE; } set { _APPROXIMATE.CopyFrom(value); } }
        public bool BUSY { get; private set; }
        public bool ACTIVE { get; private set; }
        public bool DONE { get; private set; }
        public bool ABORTED { get; private set; }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public int ORDERID { get; private set; }
        E6POS M_CIRCHP { get; set; } = new E6POS();
        E6POS M_POSITION { get; set; } = new E6POS();

        COORDSYS M_COORDINATESYSTEM { get; set; } = new COORDSYS();
        short SWITCHMOVETYPE;


        public void OnCycle()
        {
            // Only ORDERID is cleared here. ERRORID keeps its last value until the move block's id
            // replaces it below.
            ORDERID = 0;

            // An index outside 1..5 returns before KRC_MOVE runs. ERROR is set and ORDERID stays
            // 0, while BUSY and DONE keep their previous values.
            if (AXISGROUPIDX < 1 || AXISGROUPIDX > 5)
            {
                ERRORID = (int)ERR.MXA_WRONGAXISGRPIDX;
                ERROR = true;
                return;
            }

            // For example, SPLINEMODE true sends move type 10 and false sends move type 0.
            if (SPLINEMODE)
            {
                SWITCHMOVETYPE = 10;
            }
            else
            {
                SWITCHMOVETYPE = 0;
            }

            KRC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
            KRC_MOVE_1.CMDID = 1;
            KRC_MOVE_1.EXECUTECMD = EXECUTECMD;
            KRC_MOVE_1.MOVETYPE = SWITCHMOVETYPE;
            KRC_MOVE_1.AXISPOSITION = AXISPOSITION;
            KRC_MOVE_1.VELOCITY = VELOCITY;
            KRC_MOVE_1.ACCELERATION = ACCELERATION;
            // ORITYPE is fixed at 0 for this axis move and is not taken from an input.
            KRC_MOVE_1.ORITYPE = 0;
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
            // ERROR is derived from the move block's error id, so it clears once KRC_MOVE reports
            // 0.
            ERRORID = KRC_MOVE_1.ERRORID;
            ERROR = (ERRORID == 0) ? false : true;
            ORDERID = KRC_MOVE_1.ORDERID;
        }
    }
}

/*
 * Issues a relative linear jog for one axis group by forwarding its inputs to an owned KRC_MOVE
 * block with move type 3 on each OnCycle call. After checking the group index, it passes on the
 * position, speed, acceleration, coordinate system and orientation type, and marks every position
 * component valid, including S and T. It then runs the move and returns the move block's status
 * outputs unchanged.
 */
namespace MxA
{
    public class KRC_JOGLINEARRELATIVE
    {
        public KRC_JOGLINEARRELATIVE()
        {
        }
        /// <summary>
        /// The setter copies into the owned _POSITION, so the block keeps its own instance and
        /// later edits to the caller's object are not seen.
        /// </summary>
        public E6POS POSITION
        {
            get
            {
                return this._POSITION;
            }
            set
            {
                this._POSITION.CopyFrom(value);
            }
        }
        /// <summary>
        /// Must be 1 to 5; otherwise OnCycle sets error 506 and returns without running the move,
        /// and the other outputs keep their previous values.
        /// </summary>
        public short AXISGROUPIDX = 0;
        public bool EXECUTECMD = false;
        public short VELOCITY = 0;
        public short ACCELERATION = 0;
        public COORDSYS COORDINATESYSTEM
        {
            get
            {
                return this._COORDINATESYSTEM;
            }
            set
            {
                this._COORDINATESYSTEM.CopyFrom(value);
            }
        }
        public short ORITYPE = 0;
        public bool BUSY
        {
            get;
            private set;
        }
        public bool ACTIVE
        {
            get;
            private set;
        }
        public bool DONE
        {
            get;
            private set;
        }
        public bool ABORTED
        {
            get;
            private set;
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
        public E6POS _POSITION = new E6POS();
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
        private KRC_MOVE KRC_MOVE_1 = new KRC_MOVE();
        /// <summary>
        /// Call once per cycle; the move block keeps the command state between calls, and this
        /// class only maps inputs and outputs.
        /// </summary>
        public void OnCycle()
        {
            this.ORDERID = 0;
            this.ERRORID = 0;
            if (((this.AXISGROUPIDX < 1) || (this.AXISGROUPIDX > 5)))
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return;
            }
            this.KRC_MOVE_1.AXISGROUPIDX = this.AXISGROUPIDX;
            this.KRC_MOVE_1.CMDID = 1;
            // Passed straight through, so edge handling and command start are left to KRC_MOVE.
            this.KRC_MOVE_1.EXECUTECMD = this.EXECUTECMD;
            this.KRC_MOVE_1.MOVETYPE = 3;
            this.KRC_MOVE_1.POSITION = this.POSITION;
            this.KRC_MOVE_1.VELOCITY = this.VELOCITY;
            this.KRC_MOVE_1.ACCELERATION = this.ACCELERATION;
            this.KRC_MOVE_1.COORDINATESYSTEM = this.COORDINATESYSTEM;
            this.KRC_MOVE_1.ORITYPE = this.ORITYPE;
            this.KRC_MOVE_1.POSVALIDX = true;
            this.KRC_MOVE_1.POSVALIDY = true;
            this.KRC_MOVE_1.POSVALIDZ = true;
            this.KRC_MOVE_1.POSVALIDA = true;
            this.KRC_MOVE_1.POSVALIDB = true;
            this.KRC_MOVE_1.POSVALIDC = true;
            this.KRC_MOVE_1.POSVALIDE1 = true;
            this.KRC_MOVE_1.POSVALIDE2 = true;
            this.KRC_MOVE_1.POSVALIDE3 = true;
            this.KRC_MOVE_1.POSVALIDE4 = true;
            this.KRC_MOVE_1.POSVALIDE5 = true;
            this.KRC_MOVE_1.POSVALIDE6 = true;
            // S and T are flagged valid as well, so every component of the E6POS is sent.
            this.KRC_MOVE_1.POSVALIDS = true;
            this.KRC_MOVE_1.POSVALIDT = true;
            this.KRC_MOVE_1.BUFFERMODE = 1;
            this.KRC_MOVE_1.OnCycle();
            this.BUSY = this.KRC_MOVE_1.BUSY;
            this.ACTIVE = this.KRC_MOVE_1.ACTIVE;
            this.DONE = this.KRC_MOVE_1.DONE;
            this.ABORTED = this.KRC_MOVE_1.ABORTED;
            // ERROR is derived from the move block's error id, so it clears as soon as that id
            // returns to 0.
            this.ERRORID = this.KRC_MOVE_1.ERRORID;
            this.ERROR = (this.ERRORID != 0);
            this.ORDERID = this.KRC_MOVE_1.ORDERID;
        }
    }
}

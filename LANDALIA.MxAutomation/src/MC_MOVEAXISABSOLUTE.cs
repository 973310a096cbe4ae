/*
 * Wraps MC_MOVE as a fixed axis-space move. Each OnCycle checks the group index, then loads the
 * inner MC_MOVE with move type 0, command id 1, the target AXISPOSITION, relative VELOCITY and
 * ACCELERATION, APPROXIMATE and QUEUEMODE. It marks all fourteen position components valid, steps
 * the inner block once and copies its status outputs back. Callers set the inputs and call OnCycle
 * every cycle.
 */
using MxA;

namespace MxA
{
    public class MC_MOVEAXISABSOLUTE
    {
        /// <summary>
        /// Set through CopyFrom into the held instance. MC_MOVE's own AXISPOSITION setter then
        /// copies it again into the inner block's instance.
        /// </summary>
        public E6AXIS AXISPOSITION
        {
            get
            {
                return _AXISPOSITION;
            }
            set
            {
                _AXISPOSITION.CopyFrom(value);
            }
        }
        public E6AXIS _AXISPOSITION = new E6AXIS();
        public short AXISGROUPIDX;
        public bool EXECUTE;
        public float VELOCITY;
        public float ACCELERATION;
        public short QUEUEMODE;
        public APO APPROXIMATE
        {
            get
            {
                return _APPROXIMATE;
            }
            set
            {
                _APPROXIMATE.CopyFrom(value);
            }
        }
        public APO _APPROXIMATE = new APO();
        public bool COMACPT{
			get;
			private set;
		}
        public bool COMBUSY{
			get;
			private set;
		}
        public bool BUSY{
			get;
			private set;
		}
        public bool ACTIVE{
			get;
			private set;
		}
        public bool DONE{
			get;
			private set;
		}
        public bool COMMANDABORTED{
			get;
			private set;
		}
        public bool ERROR{
			get;
			private set;
		}
        public int ERRORID{
			get;
			private set;
		}
        public int ORDERID{
			get;
			private set;
		}
        E6POS M_CIRCHP
        {
            get
            {
                return _M_CIRCHP;
            }
            set
            {
                _M_CIRCHP.CopyFrom(value);
            }
        }
        E6POS _M_CIRCHP = new E6POS();
        E6POS M_POSITION
        {
            get
            {
                return _M_POSITION;
            }
            set
            {
                _M_POSITION.CopyFrom(value);
            }
        }
        E6POS _M_POSITION = new E6POS();
        COORDSYS M_COORDINATESYSTEM
        {
            get
            {
                return _M_COORDINATESYSTEM;
            }
            set
            {
                _M_COORDINATESYSTEM.CopyFrom(value);
            }
        }
        COORDSYS _M_COORDINATESYSTEM = new COORDSYS();
        MC_MOVE MC_MOVE_1 = new MC_MOVE();
        public void OnCycle()
        {
             ORDERID = 0;
             // Checked here as well, so an invalid index returns with error 506 before the inner
             // block is touched. The inner block's inputs and outputs then stay as they were after
             // the last valid cycle.
             if((AXISGROUPIDX < 1 || AXISGROUPIDX > 5)  )
             {
                  ERRORID = 506;
                  ERROR = true;
                  return;
              }
             MC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
             MC_MOVE_1.CMDID = 1;
             MC_MOVE_1.EXECUTE = EXECUTE;
             // Move type 0 makes MC_MOVE write AXISPOSITION to the axis slots and zeros to integer
             // slots 1 to 5, so no POSITION or COORDINATESYSTEM is passed. ABSOLUTEVELOCITY and
             // ABSOLUTEACCELERATION stay at their zero default, so errors 519, 520 and 545 cannot
             // arise through this wrapper.
             MC_MOVE_1.MOVETYPE = 0;
             MC_MOVE_1.AXISPOSITION = AXISPOSITION;
             MC_MOVE_1.VELOCITY = VELOCITY;
             MC_MOVE_1.ACCELERATION = ACCELERATION;
             MC_MOVE_1.ORITYPE = 0;
             MC_MOVE_1.APPROXIMATE = APPROXIMATE;
             MC_MOVE_1.POSVALIDX = true;
             MC_MOVE_1.POSVALIDY = true;
             MC_MOVE_1.POSVALIDZ = true;
             MC_MOVE_1.POSVALIDA = true;
             MC_MOVE_1.POSVALIDB = true;
             MC_MOVE_1.POSVALIDC = true;
             MC_MOVE_1.POSVALIDE1 = true;
             MC_MOVE_1.POSVALIDE2 = true;
             MC_MOVE_1.POSVALIDE3 = true;
             MC_MOVE_1.POSVALIDE4 = true;
             MC_MOVE_1.POSVALIDE5 = true;
             MC_MOVE_1.POSVALIDE6 = true;
             MC_MOVE_1.POSVALIDS = true;
             MC_MOVE_1.POSVALIDT = true;
             MC_MOVE_1.QUEUEMODE = QUEUEMODE;
             MC_MOVE_1.OnCycle();
             COMACPT = MC_MOVE_1.COMACPT;
             COMBUSY = MC_MOVE_1.COMBUSY;
             BUSY = MC_MOVE_1.BUSY;
             ACTIVE = MC_MOVE_1.ACTIVE;
             DONE = MC_MOVE_1.DONE;
             COMMANDABORTED = MC_MOVE_1.COMMANDABORTED;
             ERRORID = MC_MOVE_1.ERRORID;
             // ERROR is recomputed from the copied ERRORID, so a 506 left from an earlier cycle
             // clears once a valid cycle completes.
             ERROR = ERRORID != 0;
             ORDERID = MC_MOVE_1.ORDERID;
         }
    }
}

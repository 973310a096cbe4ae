/*
 * Wraps MC_MOVE as a move of type 7 that carries a second pose. Each OnCycle checks the group
 * index and passes the target POSITION, the CIRCHP pose, ANGLE, the coordinate system, the
 * orientation and circle settings, and the absolute velocity and acceleration to the inner
 * MC_MOVE. It marks all position components valid, steps the inner block once and copies its
 * status outputs back. With type 7 the inner block uses command size 2 and writes CIRCHP and ANGLE
 * into the upper parameter slots.
 */
using MxA;

namespace MxA
{
    public class MC_MOVECIRCULARABSOLUTE
    {
        public short AXISGROUPIDX;
        public bool EXECUTE;
        /// <summary>
        /// Reaches MC_MOVE as CIRCANGLE and ends up in CMDPARREAL slot 27.
        /// </summary>
        public float ANGLE;
        /// <summary>
        /// VELOCITY and ACCELERATION become MC_MOVE's absolute values, scaled there against the
        /// group's DEF_VEL_CP and DEF_ACC_CP. For example, VELOCITY 0.25 with DEF_VEL_CP 2 gives
        /// (0.25 * -100000) / 2 = -12500 before REAL_TO_DINT. A positive value with a default of
        /// zero or less gives error 544 or 546.
        /// </summary>
        public float VELOCITY;
        public float ACCELERATION;
        public short ORITYPE;		//Orientierungs-Steuerung
        public short CIRCTYPE;		//zirkuläres Bahnverhalten
        public short QUEUEMODE;
        public E6POS POSITION
        {
            get
            {
                return _POSITION;
            }
            set
            {
                _POSITION.CopyFrom(value);
            }
        }
        public E6POS _POSITION = new E6POS();
        public E6POS CIRCHP
        {
            get
            {
                return _CIRCHP;
            }
            set
            {
                _CIRCHP.CopyFrom(value);
            }
        }
        public E6POS _CIRCHP = new E6POS();
        public COORDSYS COORDINATESYSTEM
        {
            get
            {
                return _COORDINATESYSTEM;
            }
            set
            {
                _COORDINATESYSTEM.CopyFrom(value);
            }
        }
        public COORDSYS _COORDINATESYSTEM = new COORDSYS();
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
        /// <summary>
        /// Never assigned here, so MC_MOVE receives this instance's initial contents. Type 7 sends
        /// POSITION rather than AXISPOSITION, so these values are not written into the command.
        /// </summary>
        E6AXIS M_AXISPOSITION
        {
            get
            {
                return _M_AXISPOSITION;
            }
            set
            {
                _M_AXISPOSITION.CopyFrom(value);
            }
        }
        E6AXIS _M_AXISPOSITION = new E6AXIS();
        MC_MOVE MC_MOVE_1 = new MC_MOVE();
        public void OnCycle()
        {
             ORDERID = 0;
             // Same early index check as MC_MOVE: error 506 and a return before the inner block is
             // touched.
             if((AXISGROUPIDX < 1 || AXISGROUPIDX > 5)  )
             {
                  ERRORID = 506;
                  ERROR = true;
                  return;
              }
             MC_MOVE_1.AXISGROUPIDX = AXISGROUPIDX;
             MC_MOVE_1.CMDID = 1;
             MC_MOVE_1.EXECUTE = EXECUTE;
             // Type 7 is not among the types MC_MOVE refuses absolute values for, so the absolute
             // velocity and acceleration are accepted. The inner block's relative VELOCITY and
             // ACCELERATION are never set, so they stay zero. This rules out error 520, and a zero
             // input yields a zero scaled value.
             MC_MOVE_1.MOVETYPE = 7;
             MC_MOVE_1.POSITION = POSITION;
             MC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
             MC_MOVE_1.CIRCHP = CIRCHP;
             MC_MOVE_1.ABSOLUTEVELOCITY = VELOCITY;
             MC_MOVE_1.ABSOLUTEACCELERATION = ACCELERATION;
             MC_MOVE_1.COORDINATESYSTEM = COORDINATESYSTEM;
             MC_MOVE_1.ORITYPE = ORITYPE;
             MC_MOVE_1.CIRCTYPE = CIRCTYPE;
             MC_MOVE_1.CIRCANGLE = ANGLE;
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
             // ERROR follows the copied ERRORID, so it clears as soon as a cycle runs through the
             // inner block without error.
             ERROR = ERRORID != 0;
             ORDERID = MC_MOVE_1.ORDERID;
         }
    }
}

using System;
using MxA;

namespace MxA
{
  /// <summary>
  /// Drives a relative circular move through the shared MC_MOVE block; call OnCycle once per cycle
  /// and read the status properties afterwards.
  /// </summary>
  public class MC_MOVECIRCULARRELATIVE
  {
    public Int16 AXISGROUPIDX; // required
    public bool EXECUTE; // required

    public float ANGLE; // required
    public float VELOCITY; // required
    public float ACCELERATION; // required

    public Int16 ORITYPE; // required
    public Int16 CIRCTYPE; // required
    public Int16 QUEUEMODE; // required

    // Specifies the ending point for the robots motion.
    // The position data type consists of X, Y, Z, A, B, and C.
    // The X, Y, and Z values are expressed in mm.
    public E6POS _DISTANCE = new E6POS();
    /// <summary>
    /// The setter copies into the existing record, so the field keeps its identity and callers can
    /// hold a reference to it across cycles.
    /// </summary>
    public E6POS DISTANCE { get { return _DISTANCE; } set { _DISTANCE.CopyFrom(value); } }


    // An auxiliary point.
    public E6POS _CIRCHP = new E6POS();
    public E6POS CIRCHP { get { return _CIRCHP; } set { _CIRCHP.CopyFrom(value); } }

    public COORDSYS _COORDINATESYSTEM = new COORDSYS();
    public COORDSYS COORDINATESYSTEM { get { return _COORDINATESYSTEM; } set { _COORDINATESYSTEM.CopyFrom(value); } }

    public APO _APPROXIMATE = new APO();
    public APO APPROXIMATE { get { return _APPROXIMATE; } set { _APPROXIMATE.CopyFrom(value); } }

    public bool COMACPT { get; private set; } // a new job was accepted; Delayed edge
    public bool COMBUSY { get; private set; } // job in command processing is currently processing command;
    public bool BUSY { get; private set; } // Rough PLC cycle
    public bool ACTIVE { get; private set; } // job is executing motion actions on control
    public bool DONE { get; private set; } // job is done successfully
    public bool COMMANDABORTED { get; private set; } // job command has been aborted
    public bool ERROR { get; private set; }
    public Int32 ERRORID { get; private set; }
    public Int32 ORDERID { get; private set; }

    /// <summary>
    /// One MC_MOVE instance per block, so its internal job state persists from cycle to cycle;
    /// recreating it would lose that state.
    /// </summary>
    MC_MOVE MC_MOVE_1 = new MC_MOVE();

    COORDSYS _M_COORDINATESYSTEM = new COORDSYS();
    /// <summary>
    /// Passed through to MC_MOVE as coordinate data; it is never filled in this block.
    /// </summary>
    private COORDSYS M_COORDINATESYSTEM { get { return _M_COORDINATESYSTEM; } set { _M_COORDINATESYSTEM.CopyFrom(value); } }
    E6AXIS _M_AXISPOSITION = new E6AXIS();
    /// <summary>
    /// Passed as the axis position without ever being filled, since this move is given as a
    /// Cartesian distance.
    /// </summary>
    private E6AXIS M_AXISPOSITION { get { return _M_AXISPOSITION; } set { _M_AXISPOSITION.CopyFrom(value); } }

    public void OnCycle()
    {
      // Cleared first so that a cycle rejected by the range check never reports the previous order
      // id.
      this.ORDERID = 0;

      // Only axis groups 1 to 5 are accepted. Anything else sets error 506 and returns before
      // MC_MOVE runs, so the other status outputs keep their last values.
      if(this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
      {
        this.ERRORID = 506;
        this.ERROR = true;
        return;
      }

      MC_MOVE_1.AXISGROUPIDX = this.AXISGROUPIDX;
      MC_MOVE_1.CMDID = 1;
      MC_MOVE_1.EXECUTE = this.EXECUTE;
      // Move type 8 selects the relative circular move in MC_MOVE; each wrapper differs mainly by
      // this code.
      MC_MOVE_1.MOVETYPE = 	8;
      MC_MOVE_1.POSITION = this.DISTANCE;
      MC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
      MC_MOVE_1.CIRCHP = this.CIRCHP;
      // The circular and linear blocks fill the ABSOLUTE velocity and acceleration inputs, while
      // the direct blocks fill VELOCITY and ACCELERATION.
      MC_MOVE_1.ABSOLUTEVELOCITY = this.VELOCITY;
      MC_MOVE_1.ABSOLUTEACCELERATION = this.ACCELERATION;
      MC_MOVE_1.COORDINATESYSTEM = this.COORDINATESYSTEM;
      MC_MOVE_1.ORITYPE = this.ORITYPE;
      MC_MOVE_1.CIRCTYPE = this.CIRCTYPE;
      MC_MOVE_1.CIRCANGLE = this.ANGLE;
      MC_MOVE_1.APPROXIMATE = this.APPROXIMATE;
      // Every component is marked valid, S and T included, unlike the linear and direct relative
      // blocks, which clear S and T.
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
      MC_MOVE_1.QUEUEMODE = this.QUEUEMODE;

      // Must run after all the inputs are set, because the outputs below are read from this same
      // call.
      MC_MOVE_1.OnCycle();

      this.COMACPT = MC_MOVE_1.COMACPT;
      this.COMBUSY = MC_MOVE_1.COMBUSY;
      this.BUSY = MC_MOVE_1.BUSY;
      this.ACTIVE = MC_MOVE_1.ACTIVE;
      this.DONE = MC_MOVE_1.DONE;
      this.COMMANDABORTED = MC_MOVE_1.COMMANDABORTED;
      this.ERRORID = MC_MOVE_1.ERRORID;
      // ERROR is derived from the id, so a nonzero ERRORID always means ERROR is true and zero
      // means false.
      this.ERROR = (this.ERRORID != 0);
      this.ORDERID = MC_MOVE_1.ORDERID;
    }
  }
}

/*
 * Each OnCycle checks the axis group, then drives one private MC_MOVE with MOVETYPE 6, passing the
 * offset in DISTANCE through MC_MOVE's POSITION input. It runs that block and mirrors its status
 * flags, ERRORID and ORDERID. It differs from the absolute block only in that input and in the S
 * and T validity flags.
 */
using System;
using MxA;

namespace MxA
{
  public class MC_MOVEDIRECTRELATIVE
  {
    public Int16 AXISGROUPIDX; // required
    public bool EXECUTE; // required

    public float VELOCITY; // required
    public float ACCELERATION; // required

    public Int16 QUEUEMODE; // required

    public E6POS _DISTANCE = new E6POS();
    /// <summary>
    /// Assigning DISTANCE leaves _DISTANCE as the same object and passes the value to its CopyFrom.
    /// </summary>
    public E6POS DISTANCE { get { return _DISTANCE; } set { _DISTANCE.CopyFrom(value); } }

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
    /// One MC_MOVE instance lives as long as this block, so its state persists across OnCycle
    /// calls.
    /// </summary>
    MC_MOVE MC_MOVE_1 = new MC_MOVE();

    /// <summary>
    /// Neither private position below is assigned here, so MC_MOVE_1 receives the objects created
    /// at construction.
    /// </summary>
    E6POS _M_CIRCHP = new E6POS();
    private E6POS M_CIRCHP { get { return _M_CIRCHP; } set { _M_CIRCHP.CopyFrom(value); } }
    E6AXIS _M_AXISPOSITION = new E6AXIS();
    private E6AXIS M_AXISPOSITION { get { return _M_AXISPOSITION; } set { _M_AXISPOSITION.CopyFrom(value); } }

    public void OnCycle()
    {
      // Reset at the start so that the early return below leaves ORDERID 0.
      this.ORDERID = 0;

      // Accepted range is 1 to 5; any other value sets ERRORID 506 and skips MC_MOVE_1, leaving
      // COMACPT, BUSY, DONE and the rest as they were.
      if(this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
      {
        this.ERRORID = 506;
        this.ERROR = true;
        return;
      }

      MC_MOVE_1.AXISGROUPIDX = this.AXISGROUPIDX;
      MC_MOVE_1.CMDID = 1;
      MC_MOVE_1.EXECUTE = this.EXECUTE;
      MC_MOVE_1.MOVETYPE = 6;
      // The offset goes into the same POSITION slot the absolute block uses for its target.
      MC_MOVE_1.POSITION = this.DISTANCE;
      MC_MOVE_1.AXISPOSITION = M_AXISPOSITION;
      MC_MOVE_1.CIRCHP = M_CIRCHP;
      MC_MOVE_1.VELOCITY = this.VELOCITY;
      MC_MOVE_1.ACCELERATION = this.ACCELERATION;
      MC_MOVE_1.COORDINATESYSTEM = this.COORDINATESYSTEM;
      // Orientation and circle settings are fixed at 0, since this block exposes none of them.
      MC_MOVE_1.ORITYPE = 0;
      MC_MOVE_1.CIRCTYPE = 0;
      MC_MOVE_1.CIRCANGLE = 0;
      MC_MOVE_1.APPROXIMATE = this.APPROXIMATE;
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
      // POSVALIDS and POSVALIDT are false here, unlike the absolute block, which marks all
      // fourteen components valid.
      MC_MOVE_1.POSVALIDS = false;
      MC_MOVE_1.POSVALIDT = false;
      MC_MOVE_1.QUEUEMODE = this.QUEUEMODE;

      MC_MOVE_1.OnCycle();

      this.COMACPT = MC_MOVE_1.COMACPT;
      this.COMBUSY = MC_MOVE_1.COMBUSY;
      this.BUSY = MC_MOVE_1.BUSY;
      this.ACTIVE = MC_MOVE_1.ACTIVE;
      this.DONE = MC_MOVE_1.DONE;
      this.COMMANDABORTED = MC_MOVE_1.COMMANDABORTED;
      this.ERRORID = MC_MOVE_1.ERRORID;
      // ERROR is recomputed from ERRORID, so a 506 from the range check clears once MC_MOVE_1 runs
      // and reports 0.
      this.ERROR = (this.ERRORID != 0);
      this.ORDERID = MC_MOVE_1.ORDERID;
    }
  }
}

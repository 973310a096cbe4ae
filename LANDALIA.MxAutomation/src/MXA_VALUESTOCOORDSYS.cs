/*
 * On each OnCycle call, copies TOOL, BASE and IPO_MODE into the COORDSYS it owns. It writes into
 * the same _COORDSYS_1 instance every time, so readers holding that reference see the update.
 */
using System;

namespace MxA
{
  public class MXA_VALUESTOCOORDSYS
  {
    public Int16 TOOL;
    public Int16 BASE;
    public Int16 IPO_MODE;

    public COORDSYS _COORDSYS_1 = new COORDSYS();                 // required
    public COORDSYS COORDSYS_1 { get { return _COORDSYS_1; } private set { _COORDSYS_1.CopyFrom(value); } }

    public void OnCycle()
    {
      this.COORDSYS_1.TOOL = TOOL;
      this.COORDSYS_1.BASE = BASE;
      this.COORDSYS_1.IPO_MODE = IPO_MODE;
    }
  }
}

/*
 * Copies six loose input fields into the APO object it owns on each OnCycle call. The private
 * setter is not used, so the same _APO_1 instance is filled in place, and its values change only
 * when OnCycle runs.
 */
using System;

namespace MxA
{
  public class MXA_VALUESTOAPO
  {
    public Int16 PTP_MODE;
    public Int16 CP_MODE;
    public Int16 CPTP;
    public float CDIS;
    public float CORI;
    public Int16 CVEL;

    public APO _APO_1 = new APO();                 // required
    public APO APO_1 { get { return _APO_1; } private set { _APO_1.CopyFrom(value); } }

    public void OnCycle()
    {
      this.APO_1.PTP_MODE = PTP_MODE;
      this.APO_1.CP_MODE = CP_MODE;
      this.APO_1.CPTP = CPTP;
      this.APO_1.CDIS = CDIS;
      this.APO_1.CORI = CORI;
      this.APO_1.CVEL = CVEL;
    }
  }
}

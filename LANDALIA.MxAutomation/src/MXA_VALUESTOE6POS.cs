/*
 * Gathers fourteen loose inputs, namely the six pose values, STATUS, TURN and E1 to E6, into the
 * E6POS it owns. OnCycle writes each field into the same _E6POS_1 instance, so the output reflects
 * the inputs only as of the last call.
 */
using System;

namespace MxA
{
  public class MXA_VALUESTOE6POS
  {
    public float X;
    public float Y;
    public float Z;
    public float A;
    public float B;
    public float C;
    public Int16 STATUS;
    public Int16 TURN;
    public float E1;
    public float E2;
    public float E3;
    public float E4;
    public float E5;
    public float E6;

    public E6POS _E6POS_1 = new E6POS();                 // required
    public E6POS E6POS_1 { get { return _E6POS_1; } private set { _E6POS_1.CopyFrom(value); } }

    /// <summary>
    /// Assigns in place instead of using the private setter, which keeps _E6POS_1 as the one object
    /// shared with any reader.
    /// </summary>
    public void OnCycle()
    {
      this.E6POS_1.X = X;
      this.E6POS_1.Y = Y;
      this.E6POS_1.Z = Z;
      this.E6POS_1.A = A;
      this.E6POS_1.B = B;
      this.E6POS_1.C = C;
      this.E6POS_1.STATUS = STATUS;
      this.E6POS_1.TURN = TURN;
      this.E6POS_1.E1 = E1;
      this.E6POS_1.E2 = E2;
      this.E6POS_1.E3 = E3;
      this.E6POS_1.E4 = E4;
      this.E6POS_1.E5 = E5;
      this.E6POS_1.E6 = E6;
    }
  }
}

/*
 * Copies X, Y, Z, A, B and C into the FRAME it owns on each OnCycle call. The same _FRAME_1
 * instance is filled in place rather than replaced.
 */
namespace MxA
{
  public class MXA_VALUESTOFRAME
  {
    public float X;
    public float Y;
    public float Z;
    public float A;
    public float B;
    public float C;

    public FRAME _FRAME_1 = new FRAME();                 // required
    public FRAME FRAME_1 { get { return _FRAME_1; } private set { _FRAME_1.CopyFrom(value); } }

    public void OnCycle()
    {
      this.FRAME_1.X = X;
      this.FRAME_1.Y = Y;
      this.FRAME_1.Z = Z;
      this.FRAME_1.A = A;
      this.FRAME_1.B = B;
      this.FRAME_1.C = C;
    }
  }
}

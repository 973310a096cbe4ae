/*
 * Builds an E6AXIS from twelve separate float inputs by copying them into the same _E6AXIS_1
 * instance on each OnCycle call. Until OnCycle first runs, the object holds whatever a new E6AXIS
 * starts with.
 */
namespace MxA
{
  public class MXA_VALUESTOE6AXIS
  {
    public float A1;
    public float A2;
    public float A3;
    public float A4;
    public float A5;
    public float A6;
    public float E1;
    public float E2;
    public float E3;
    public float E4;
    public float E5;
    public float E6;

    public E6AXIS _E6AXIS_1 = new E6AXIS();                 // required
    public E6AXIS E6AXIS_1 { get { return _E6AXIS_1; } private set { _E6AXIS_1.CopyFrom(value); } }

    /// <summary>
    /// Copies field by field rather than replacing the object, so references already taken from
    /// E6AXIS_1 keep seeing current values.
    /// </summary>
    public void OnCycle()
    {
      this.E6AXIS_1.A1 = A1;
      this.E6AXIS_1.A2 = A2;
      this.E6AXIS_1.A3 = A3;
      this.E6AXIS_1.A4 = A4;
      this.E6AXIS_1.A5 = A5;
      this.E6AXIS_1.A6 = A6;
      this.E6AXIS_1.E1 = E1;
      this.E6AXIS_1.E2 = E2;
      this.E6AXIS_1.E3 = E3;
      this.E6AXIS_1.E4 = E4;
      this.E6AXIS_1.E5 = E5;
      this.E6AXIS_1.E6 = E6;
    }
  }
}

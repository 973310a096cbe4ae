/*
 * Q is true for one OnCycle call after CLK rises; M keeps the previous CLK.
 */
namespace MxA
{
  public class R_TRIG
  {
    bool M;
    public bool CLK { private get; set; }
    public bool Q { get; private set; }
    public void OnCycle()
    {
      Q = this.CLK && !(this.M);
      M = this.CLK;
    }
  }
}

/*
 * Q is true for one OnCycle call when CLK falls; M starts false, so a first call with CLK false
 * also counts.
 */
namespace MxA
{
  public class F_TRIG
  {
    bool M;
    public bool CLK { private get; set; }
    public bool Q { get; private set; }
    public void OnCycle()
    {
      Q = (this.CLK == false) && (this.M == false);
      this.M = !this.CLK;
    }
  }
}

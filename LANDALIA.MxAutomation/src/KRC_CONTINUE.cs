using MxInt;

namespace MxA
{
    /// <summary>
    /// Sets the brake release request for an axis group while enabled; it has no busy or done
    /// outputs.
    /// </summary>
    public  class KRC_CONTINUE
    {
        public KRC_CONTINUE()
        {
        }
        public bool ERROR { get; private set; }
        public int ERRORID { get; private set; }
        public short AXISGROUPIDX;
        public bool ENABLE;

        /**<summary>Call of OnCycle executes ProConOS function module.\nTherefore don't use multiple function module instances with the same input parameter AXISGROUPIDX at the same time.</summary>*/
        public void OnCycle()
        {
            // Axis groups outside 1 to 5 set error 506 and the request is not written.
            if (this.AXISGROUPIDX < 1 || this.AXISGROUPIDX > 5)
            {
                this.ERRORID = 506;
                this.ERROR = true;
                return ;
            }
            this.ERRORID = 0;
            this.ERROR = false;
            // The flag is written only while ENABLE is true, so clearing ENABLE does not itself
            // reset RELEASEBRAKE.
            if (this.ENABLE)
            {
                GLOBAL.KRC_AXISGROUPREFARR[this.AXISGROUPIDX].KRCCONTROL.RELEASEBRAKE = this.ENABLE;
            }
        }

    }
}

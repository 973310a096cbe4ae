/*
 * Coalesces redraw requests from any thread into a single redraw of the active document on the
 * next Rhino idle event.
 */
using Rhino;

namespace ZENTANOR.GH.Methods
{
    internal static class ViewportRedraw
    {
        private static int pending;

        public static void Request()
        {
            // Exchange returns the old flag, so only the first request schedules a redraw; the
            // handler clears the flag before redrawing.
            if (System.Threading.Interlocked.Exchange(ref pending, 1) == 1) { return; }
            RhinoApp.InvokeOnUiThread((System.Action)(() => { RhinoApp.Idle += RedrawWhenIdle; }));
        }

        private static void RedrawWhenIdle(object sender, System.EventArgs e)
        {
            RhinoApp.Idle -= RedrawWhenIdle;
            System.Threading.Volatile.Write(ref pending, 0);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }
    }
}

// Stand-in for Rhino's user interface helpers (Rhino.UI): its message box and its main window for Eto dialogs.
// Rhino's window can't be shown here: a message goes to the console, and there is no main window.
namespace Rhino.UI
{
    public enum ShowMessageResult { None = 0, OK = 1 }

    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title)
        {
            Console.Error.WriteLine($"[{title}] {message}");
            return ShowMessageResult.OK;
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>The window Eto dialogs are owned by: none, since Rhino's window isn't there.</summary>
        public static Eto.Forms.Window MainWindow => null;
    }
}

// Stand-in for Grasshopper 1 (Grasshopper.Kernel): the kernel's enumerations, runtime messages and event arguments.
namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_ParameterSide { Input, Output }

    /// <summary>Where an object shows on the toolbar; hidden keeps it off.</summary>
    [Flags]
    public enum GH_Exposure
    {
        hidden = 0,
        primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128,
        octonary = 256,
        obscure = 65536,
    }

    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }

    /// <summary>Where an object is in a solution: Blank (expired or never solved) until it has been computed.</summary>
    public enum GH_SolutionPhase { Blank, Collecting, Computing, Computed, Failed }

    public enum GH_GetterResult { success, cancel }

    public enum GH_ObjectResponse { Ignore, Handled, Capture, Release }

    public enum GH_PreviewFilter { None, Selected }

    public enum GH_DocumentContext { Unknown, Loaded, Unloaded, Close }

    /// <summary>
    /// This stub has only four event kinds; Grasshopper's enumeration has more, such as changes of
    /// nickname, icon and layout.
    /// </summary>
    public enum GH_ObjectEventType { Unknown, Preview, Enabled, Sources }

    [Flags]
    public enum GH_Conversion { None = 0, Primary = 1, Secondary = 2, Both = 3 }

    public class GH_RuntimeMessage
    {
        public GH_RuntimeMessage(string message, GH_RuntimeMessageLevel type, string source = null)
        {
            Message = message;
            Type = type;
            Source = source;
        }

        public string Message { get; }
        public GH_RuntimeMessageLevel Type { get; }
        public string Source { get; }

        public override string ToString() => $"{Type}: {Message}";
    }

    public class GH_DocContextEventArgs : EventArgs
    {
        public GH_DocContextEventArgs(GH_Document document, GH_DocumentContext context)
        {
            Document = document;
            Context = context;
        }

        public GH_Document Document { get; }
        public GH_DocumentContext Context { get; }
    }

    public class GH_ObjectChangedEventArgs : EventArgs
    {
        public GH_ObjectChangedEventArgs(IGH_DocumentObject sender, GH_ObjectEventType type)
        {
            Sender = sender;
            Type = type;
        }

        public IGH_DocumentObject Sender { get; }
        public GH_ObjectEventType Type { get; }
    }

    public class GH_ParamServerEventArgs : EventArgs
    {
        public GH_ParamServerEventArgs(IGH_Param parameter, GH_ParameterSide side, int index)
        {
            Parameter = parameter;
            ParameterSide = side;
            ParameterIndex = index;
        }

        public IGH_Param Parameter { get; }
        public GH_ParameterSide ParameterSide { get; }
        public int ParameterIndex { get; }
    }
}

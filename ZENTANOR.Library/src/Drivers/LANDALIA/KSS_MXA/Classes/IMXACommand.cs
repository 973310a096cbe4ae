namespace ZENTANOR.Library.Drivers.LANDALIA.KSS_MXA.Classes
{
    /// <summary>
    /// BUSY, DONE, ABORTED, ERROR and ERRORID are read-only. Only the axis group, buffer mode,
    /// execute flag and sequence position are settable.
    /// </summary>
    public interface IMXACommand
    {
        void OnCycle();

        /// <summary>True while the command is being processed on the controller.</summary>
        bool BUSY { get; }

        /// <summary>Whether the command is active; null when unknown.</summary>
        bool? ACTIVE { get; }

        bool DONE { get; }

        bool ABORTED { get; }

        bool ERROR { get; }

        int ERRORID { get; }

        short AXISGROUPIDX { get; set; }

        short BUFFERMODE { get; set; }

        bool EXECUTECMD { get; set; }

        /// <summary>Position of the command in the task sequence.</summary>
        int TaskSequence { get; set; }
    }
}

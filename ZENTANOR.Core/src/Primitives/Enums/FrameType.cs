namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Some robots allow for TCP frames to be created in the unity coordinate space. This allows for a list of axes to state themselves as a TCP.
    /// </summary>
    public enum FrameType
    {
        /// <summary>
        /// Fixed is the default for new tools.
        /// </summary>
        Fixed, External
    }
}

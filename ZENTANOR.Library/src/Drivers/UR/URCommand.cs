namespace ZENTANOR.Library.Drivers.UR;

/// <summary>
/// A command lowered to URScript, with its label, whether it is motion, whether it was queued, its planned start and end joints and its tool.
/// </summary>
public class URCommand
{
    /// <summary>
    /// Empty until the command is lowered.
    /// </summary>
    public string Script = "";
    public string Label = "";
    public bool IsMotion;
    public bool Queued;
    public float[]? PlannedStart;
    public float[]? PlannedEnd;
    /// <summary>
    /// Tool zero unless another tool is set.
    /// </summary>
    public string ToolID = "0";
}

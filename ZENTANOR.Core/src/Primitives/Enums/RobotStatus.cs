namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Status of robot used within the UI.
    /// </summary>
    public enum RobotStatus
    {
        /// <summary>
        /// Shown in the UI for each robot.
        /// </summary>
        Idle, Active, Error
    }
}

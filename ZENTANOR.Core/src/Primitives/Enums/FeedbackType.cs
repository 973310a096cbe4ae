namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Describes what type of program feedback has been sent across by the ZENTANOR driver.
    /// <c>RobotState</c> describes the type of robot data that might have been sent
    /// <c>Ping</c> refers to any command that is part of the type <see cref="Ping"/> <see cref="ZENTANOR.Core.Commands.PingFlow"/>
    /// </summary>
    public enum FeedbackType
    {
        /// <summary>
        /// Names the kind of data a feedback item carries, so drivers can pick the parser.
        /// </summary>
        RobotState,
        Ping,
        Heartbeat,
        Settings
    }
}

namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Describes what category the various motion commands are set to (<see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>).
    /// <c>Motion</c> marks a container used to encapsulate a motion command.
    /// <c>Flow</c> marks containers that encapsulate flow (and need extra processing between getting the kinematic solver output and sending to the driver).
    /// <c>Action</c> marks generic action containers that just transport data into the output.
    /// <c>Task</c> marks containers that mark tasks, these exist in all naming.
    /// </summary>
    public enum CommandCategory
    {
        /// <summary>
        /// Flow entries get extra handling between solver output and driver, as in the flow check
        /// of ToSimulationResult.
        /// </summary>
        Motion,
        Flow,
        Action,
        Task
    }
}

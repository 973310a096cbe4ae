namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary>
    /// Different move types, this can be used by the robot driver to find a match between what the users wanted and what driver suppotors.
    /// </summary>
    public enum CommandType
    {
        /// <summary>Linear Move.</summary>
        LIN,
        /// <summary>Point-to-Point Move.</summary>
        PTP,
        /// <summary>Group of move commands that should be combined in a continuous path <example> e.g. LIN -> PTP -> LIN </example></summary>
        CPGroup,
        /// <summary>Group of PTP move command <see cref="ZENTANOR.Core.Classes.Spline"/></summary>
        PTPGroup,
        /// <summary>Grouping of multiple splines <see cref="ZENTANOR.Core.Classes.SplineGroup"/></summary>
        SplineGroup,
        /// <summary>Spline move  <example> e.g. LIN -> PTP -> LIN </example></summary>
        Spline,
        /// <summary>Move axis <example>10deg axis 2</example></summary>
        Axis,
        /// <summary>Circular move <see cref="ZENTANOR.Core.Commands.CirularMotion"/></summary>
        Circular,
        /// <summary>Task container <see cref="ZENTANOR.Core.Commands.Task"/></summary>
        Task,
        /// <summary>Simple container for pausing the robot. Usually also states the axis for the PTP/linear move to hold in mid-air.</summary>
        Hold,
        /// <summary>Generic action move that allows for user-inserted action through pattern matching in robot driver.</summary>
        Action,
        /// <summary>Unknown command type.</summary>
        Unknown,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        WaitForVariable,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        SetVariable,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        Ping,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        End,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        IfElse,
        /// <summary>Variable container of the type <see cref="Flow"/>.</summary>
        While,
        /// <summary>Raw robot code inserted at the current program position.</summary>
        InsertCode
    }
}

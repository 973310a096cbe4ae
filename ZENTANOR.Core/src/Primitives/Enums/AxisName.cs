namespace ZENTANOR.Core.Primitives.Enums
{
    /// <summary> Name of axis on robot (change naming of A1-A6 in robot settings -> options) </summary>
    public enum AxisName
    {
        /// <summary>
        /// Names A1 to A7 are robot axes and E1 to E4 external axes.
        /// </summary>
        A1,
        A2,
        A3,
        A4,
        A5,
        A6,
        A7,
        E1,
        E2,
        E3,
        E4
    }
}

/*
 * Immutable value record for a robot pose: position in millimetres plus orientation quaternion,
 * with a fixed invariant-culture text form.
 */
namespace ZENTANOR.Library.Drivers.ABB.RWS.Models;

/// <summary>
/// Cartesian position (mm) and orientation (unit quaternion).
/// </summary>
public sealed record CartesianPosition(
    double X, double Y, double Z,
    double Q1, double Q2, double Q3, double Q4)
{
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator; X=1234.56 prints as X=1234.6, and
    /// each quaternion part prints to four decimals.
    /// </summary>
    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "X={0:F1} Y={1:F1} Z={2:F1} mm  Q=[{3:F4},{4:F4},{5:F4},{6:F4}]",
            this.X, this.Y, this.Z, this.Q1, this.Q2, this.Q3, this.Q4);
}

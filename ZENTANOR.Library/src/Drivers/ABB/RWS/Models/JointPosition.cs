/*
 * An immutable joint-angle record. Its ToString prints the six main joints with two decimals in
 * invariant culture; ExternalAxes default to an empty array and are not printed.
 */
using System.Globalization;

namespace ZENTANOR.Library.Drivers.ABB.RWS.Models;

/// <summary>Joint angles in degrees plus optional external axes.</summary>
public sealed record JointPosition(double J1, double J2, double J3, double J4, double J5, double J6)
{
    public double[] ExternalAxes { get; init; } = Array.Empty<double>();

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "J1={0:F2}° J2={1:F2}° J3={2:F2}° J4={3:F2}° J5={4:F2}° J6={5:F2}°",
        J1, J2, J3, J4, J5, J6);
}

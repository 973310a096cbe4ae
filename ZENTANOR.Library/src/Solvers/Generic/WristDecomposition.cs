using System;
using System.Numerics;
using ZENTANOR.Core.Geometry;

namespace ZENTANOR.Library.Solvers.Generic
{
	/// <summary>
	/// Wrist angle for a flange frame <c>[x y z]</c> rotated by <c>gamma</c> and <c>beta</c>:
	///
	/// <c>x6 = x cos(g) cos(b) + y sin(g) cos(b) - z sin(b)</c>
	/// <c>y6 = y cos(g) - x sin(g)</c>
	/// <c>alpha = atan2(y6 . tx - x6 . ty, -(x6 . tx + y6 . ty))</c>.
	/// </summary>
	internal static class WristDecomposition
	{
		/// <summary>
		/// Threshold on |sin(beta)| below which the wrist is treated as singular. It is not used in
		/// this file.
		/// </summary>
		internal const float SingularSinBeta = 0.01f;

		internal static float Alpha(Vector3 x, Vector3 y, Vector3 z, Vector3 targetX,
			Vector3 targetY, float gamma, float beta)
		{
			var (sinGamma, cosGamma) = MathF.SinCos(gamma);
			var (sinBeta, cosBeta) = MathF.SinCos(beta);
			Vector3 x6 = x * (cosGamma * cosBeta) + y * (sinGamma * cosBeta) - z * sinBeta;
			Vector3 y6 = y * cosGamma - x * sinGamma;
			// The argument order makes alpha the angle from the rotated axes to the target axes.
			// With x6 = tx and y6 = ty it gives atan2(0, -2), which is pi.
			return MathF.Atan2(Vector3.Dot(y6, targetX) - Vector3.Dot(x6, targetY),
			                   -(Vector3.Dot(x6, targetX) + Vector3.Dot(y6, targetY)));
		}
	}
}

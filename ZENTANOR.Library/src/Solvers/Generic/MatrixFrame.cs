using System;
using System.Numerics;
using ZENTANOR.Core.Geometry;


namespace ZENTANOR.Library.Solvers.Generic
{
	/// <summary>
	/// Shared axis-frame authoring helpers: read a basis out of a <see cref="Matrix4x4"/>,
	/// compose a frame from a basis or an origin, and the change-of-basis primitives with their
	/// identity fast paths.
	/// </summary>
	internal static class MatrixFrame
	{
		/// <summary>
		/// Scratch slot for recomposing the same derived axis frame every read. <see cref="Center"/> and
		/// <see cref="Direction"/> are compared by value; <see cref="Frame"/> is only meaningful while
		/// <see cref="Valid"/> is set.
		/// </summary>
		internal struct AxisFrameSlot
		{
			public Vector3 Center;
			public Vector3 Direction;
			public Matrix4x4 Frame;
			public bool Valid;
		}

		internal static Vector3 XAxis(in Matrix4x4 m)
		{
			// Row-vector convention of System.Numerics: rows 1-3 hold the X, Y and Z axes, and row
			// 4 holds the origin.
			return new Vector3(m.M11, m.M12, m.M13);
		}

		internal static Vector3 YAxis(in Matrix4x4 m)
		{
			return new Vector3(m.M21, m.M22, m.M23);
		}

		internal static Vector3 ZAxis(in Matrix4x4 m)
		{
			return new Vector3(m.M31, m.M32, m.M33);
		}

		internal static Vector3 Origin(in Matrix4x4 m)
		{
			return new Vector3(m.M41, m.M42, m.M43);
		}

		/// <summary>
		/// Right-multiply an axis frame by a local transform and re-stamp M44.
		/// </summary>
		internal static void Apply(ref Matrix4x4 m, in Matrix4x4 transform)
		{
			m = Matrix4x4.Multiply(m, transform);
			// The product is forced back to 1 in M44 so the result stays a frame even if the
			// transform carries projective terms.
			m.M44 = 1f;
		}

		/// <summary>
		/// Axis frame on an origin from its X and Y axes, Z completed by their cross product.
		/// </summary>
		internal static Matrix4x4 FromOriginXY(Vector3 origin, Vector3 xAxis, Vector3 yAxis, bool normalize = true)
		{
			Vector3 zAxis;
			// Without normalization Z is the raw cross product, so its length is |x||y|sin(angle).
			// The axes are then stored as given.
			if (normalize)
			{
				xAxis = Vector3.Normalize(xAxis);
				yAxis = Vector3.Normalize(yAxis);
				// Z is normalized after X and Y, but X and Y are not made perpendicular. A skewed
				// input keeps its skew.
				zAxis = Vector3.Normalize(Vector3.Cross(xAxis, yAxis));
			}

			else
			{
				zAxis = Vector3.Cross(xAxis, yAxis);
			}

			return new Matrix4x4(
				xAxis.X, xAxis.Y, xAxis.Z, 0.0f,
				yAxis.X, yAxis.Y, yAxis.Z, 0.0f,
				zAxis.X, zAxis.Y, zAxis.Z, 0.0f,
				origin.X, origin.Y, origin.Z, 1.0f);
		}

		/// <summary>
		/// Axis-aligned identity frame on an origin.
		/// </summary>
		internal static Matrix4x4 TranslationFrame(Vector3 origin)
		{
			return new Matrix4x4(
				1.0f, 0.0f, 0.0f, 0.0f,
				0.0f, 1.0f, 0.0f, 0.0f,
				0.0f, 0.0f, 1.0f, 0.0f,
				origin.X, origin.Y, origin.Z, 1.0f);
		}

		/// <summary>
		/// Frame on an origin with X along world -Z, Y along world Y and Z along world X.
		/// </summary>
		internal static Matrix4x4 ZDownFrame(Vector3 origin)
		{
			return new Matrix4x4(
				0.0f, 0.0f, -1.0f, 0.0f,
				0.0f, 1.0f, 0.0f, 0.0f,
				1.0f, 0.0f, 0.0f, 0.0f,
				origin.X, origin.Y, origin.Z, 1.0f);
		}

		/// <summary>
		/// Frame on an origin with X along world Z, Y along world -X and Z along world -Y.
		/// </summary>
		internal static Matrix4x4 AxisNegYFrame(Vector3 origin)
		{
			return new Matrix4x4(
				0.0f, 0.0f, 1.0f, 0.0f,
				-1.0f, 0.0f, 0.0f, 0.0f,
				0.0f, -1.0f, 0.0f, 0.0f,
				origin.X, origin.Y, origin.Z, 1.0f);
		}

		/// <summary>
		/// Frame on an origin whose Z follows a direction, X and Y completed orthonormal.
		/// </summary>
		internal static Matrix4x4 FromOriginNormal(Vector3 origin, Vector3 vec)
		{
			Vector3 xAxis = new(0.0f, 0.0f, 1.0f);
			Vector3 normalized = Vector3.Normalize(vec);
			// True only when the direction is exactly ±world Z. In that case crossing it with the
			// Z helper axis would give a zero vector, so X is used instead.
			if (xAxis.X == normalized.X && xAxis.Y == normalized.Y
			    && xAxis.Z == Math.Abs(normalized.Z))
			{
				xAxis = new Vector3(1.0f, 0.0f, 0.0f);
			}

			Vector3 zAxis = vec;
			// The crosses use the raw direction, so its length does not matter until normalization
			// below. A zero direction yields NaN axes.
			Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
			// Recomputing X from Y and Z makes the basis orthogonal and right-handed before
			// normalization.
			xAxis = Vector3.Cross(yAxis, zAxis);

			xAxis = Vector3.Normalize(xAxis);
			yAxis = Vector3.Normalize(yAxis);
			zAxis = Vector3.Normalize(zAxis);

			return new Matrix4x4(
				xAxis.X, xAxis.Y, xAxis.Z, 0.0f,
				yAxis.X, yAxis.Y, yAxis.Z, 0.0f,
				zAxis.X, zAxis.Y, zAxis.Z, 0.0f,
				origin.X, origin.Y, origin.Z, 1.0f);
		}

		/// <summary>
		/// <see cref="FromOriginNormal"/> memoized in a scratch slot, keyed on the value-equal origin and
		/// direction.
		/// </summary>
		internal static Matrix4x4 FromOriginNormalMemo(ref AxisFrameSlot slot,
		                                               Vector3 origin, Vector3 vec)
		{
			// The cache hit requires exact float equality of both keys, so any tiny change
			// recomputes the frame.
			if (slot.Valid && slot.Center == origin && slot.Direction == vec)
			{
				return slot.Frame;
			}

			slot.Frame = FromOriginNormal(origin, vec);
			slot.Center = origin;
			slot.Direction = vec;
			slot.Valid = true;
			return slot.Frame;
		}

		/// <summary>
		/// Rigid map of coordinates in one axis frame into another: <c>from⁻¹ * to</c>, with
		/// identity short-circuits.
		/// </summary>
		internal static Matrix4x4 CsToCs(in Matrix4x4 from, in Matrix4x4 to)
		{
			// With an identity source the inverse is identity, so the target is returned without
			// inverting.
			if (from.IsIdentity)
			{
				return to;
			}

			// The return value of Invert is ignored. A singular frame yields the NaN-filled matrix
			// Invert outputs.
			Matrix4x4.Invert(from, out Matrix4x4 inverse);
			if (to.IsIdentity)
			{
				return inverse;
			}

			return Matrix4x4.Multiply(inverse, to);
		}

		/// <summary>
		/// <see cref="CsToCs"/> for hot paths that already hold the inverse of <paramref name="from"/>.
		/// </summary>
		internal static Matrix4x4 CsToCsWithInverse(in Matrix4x4 from, in Matrix4x4 fromInv, in Matrix4x4 to)
		{
			// fromInv must be the inverse of from. It is not checked, and identity is tested on
			// from only.
			if (from.IsIdentity)
			{
				return to;
			}

			if (to.IsIdentity)
			{
				return fromInv;
			}

			return Matrix4x4.Multiply(fromInv, to);
		}

		/// <summary>
		/// Change-of-basis transform expressing a vector/point known in <paramref name="to"/> in the
		/// original frame: <c>from · to⁻¹</c>, short-circuiting each identity operand.
		/// </summary>
		internal static Matrix4x4 ChangeBasis(in Matrix4x4 from, in Matrix4x4 to)
		{
			if (to.IsIdentity)
			{
				return from;
			}

			// As in CsToCs, a singular target is not detected.
			Matrix4x4.Invert(to, out Matrix4x4 inverse);
			if (from.IsIdentity)
			{
				return inverse;
			}

			return Matrix4x4.Multiply(from, inverse);
		}
	}
}

using System;
using System.Linq;
using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Classes;

/// <summary>
/// Class containing all the information about a robot's external axis, including name, type, speed, range, orientation matrices, position, geometries and meta data. 
/// </summary>
public class ExternalAxis : IGeneric
{
    public string Name = string.Empty;
    public string ShortName = string.Empty;
    public ExternalAxisType AxisType;

    public float[] RangeMin = Array.Empty<float>();
    public float[] RangeMax = Array.Empty<float>();
    public float[] Speed = Array.Empty<float>();
    public Matrix4x4[] Orientation = Array.Empty<Matrix4x4>();

    public CartesianPosition? Position;

    public PolyMesh[] Geometry = Array.Empty<PolyMesh>();

    public MetaData Data { get; set; } = new();

    /// <summary>
    /// Arrays of numbers and matrices are copied, but Geometry and Data are shared with the
    /// original; code that changes a mesh must copy the array first, as WithWorkpiece does.
    /// </summary>
    public ExternalAxis Clone()
    {
        ExternalAxis externalAxis = new ExternalAxis()
        {
            Name = Name,
            ShortName = ShortName,
            AxisType = AxisType,
            RangeMin = (float[])RangeMin.Clone(),
            RangeMax = (float[])RangeMax.Clone(),
            Speed = (float[])Speed.Clone(),
            Orientation = Orientation.Select(matrix => matrix.Clone()).ToArray(),
            Position = new CartesianPosition(Position),
            Geometry = Geometry,
            Data = this.Data
        };

        return externalAxis;
    }

    /// <summary>
    /// Index of the axis's moving piece in <see cref="Geometry"/>.
    /// </summary>
    public int MobileGeometryIndex
    {
        get
        {
            if (Geometry == null || Geometry.Length == 0)
                return (-1);

            switch (AxisType)
            {
                // A two-axis positioner's table is the third piece; with fewer pieces the last one
                // is taken, e.g. two pieces give index 1.
                case ExternalAxisType.RotaryDouble: return (Geometry.Length < 3 ? (Geometry.Length - 1) : 2);
                case ExternalAxisType.LinearRail:
                case ExternalAxisType.RotarySingle:
                // Single-piece types carry on index 0.
                case ExternalAxisType.AGV: return (0);
                default: return (-1);
            }
        }
    }

    /// <summary>
    /// Index of the piece that never moves in <see cref="Geometry"/>.
    /// </summary>
    public int StaticGeometryIndex
    {
        get
        {
            if (Geometry == null || Geometry.Length == 0)
                return (-1);

            switch (AxisType)
            {
                case ExternalAxisType.LinearRail:
                // With only one piece there is no separate stationary piece, so -1 is returned.
                case ExternalAxisType.RotarySingle: return (Geometry.Length < 2 ? -1 : 1);
                // The stationary base is the first piece of a two-axis positioner.
                case ExternalAxisType.RotaryDouble: return (0);
                default: return (-1);
            }
        }
    }

    /// <summary>
    /// The axis with <paramref name="workpiece"/> carried on its moving piece.
    /// </summary>
    public ExternalAxis WithWorkpiece(PolyMesh workpiece)
    {
        if (workpiece == null)
            throw new ArgumentNullException(nameof(workpiece));

        int index = MobileGeometryIndex;

        // Axis types without a moving piece, and axes with no geometry, cannot carry a workpiece.
        if (index < 0)
            throw new InvalidOperationException($"External axis '{Name}' has no moving geometry piece to carry a workpiece.");

        ExternalAxis carrying = Clone();
        // The array and the target piece are duplicated so the source axis and any clones sharing
        // its Geometry stay unchanged.
        PolyMesh[] geometry = (PolyMesh[])Geometry.Clone();
        PolyMesh piece = PolyMesh.Duplicate(geometry[index], false);

        // The workpiece's transform is baked into the copied meshes.
        bool bake = !workpiece.Transform.IsIdentity;

        foreach (Mesh mesh in workpiece.Meshes)
        {
            Mesh copy = Mesh.Duplicate(mesh);

            if (bake)
                BakeTransform(copy, workpiece.Transform);

            piece.Meshes.Add(copy);
        }

        foreach (Mesh mesh in workpiece.CollisionConvexHull)
        {
            Mesh copy = Mesh.Duplicate(mesh);

            if (bake)
                BakeTransform(copy, workpiece.Transform);

            // Collision hulls get fresh bounds right away; render meshes are left with bounds
            // invalidated only when baked.
            copy.UpdateBoundingBox();
            piece.CollisionConvexHull.Add(copy);
        }

        geometry[index] = piece;
        carrying.Geometry = geometry;

        return (carrying);
    }

    /// <summary>
    /// Applies a rigid transform to a mesh's geometry, directions as directions.
    ///
    /// The cached bounds are invalidated afterwards.
    /// </summary>
    private static void BakeTransform(Mesh mesh, Matrix4x4 transform)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
            mesh.Vertices[i] = Vector3.Transform(mesh.Vertices[i], transform);

        for (int i = 0; i < mesh.Normals.Count; i++)
            mesh.Normals[i] = Vector3.TransformNormal(mesh.Normals[i], transform);

        mesh.InvalidateBoundingBox();
    }

    /// <summary>
    /// A linear rail at <paramref name="robotPosition"/>, for the <paramref name="carriage"/> to slide along
    /// <paramref name="direction"/> over <c>[rangeMin, rangeMax]</c>, fixed on the <paramref name="rail"/>.
    /// </summary>
    public static ExternalAxis CreateLinearRail(string name, string shortName, CartesianPosition? robotPosition, Vector3 direction, float rangeMin, float rangeMax, float speed, PolyMesh? carriage, PolyMesh? rail)
    {
        ExternalAxis axis = new ExternalAxis()
        {
            Name = name,
            ShortName = shortName,
            AxisType = ExternalAxisType.LinearRail,
            Speed = new float[] { speed },
            RangeMin = new float[] { rangeMin },
            RangeMax = new float[] { rangeMax },
            Orientation = new Matrix4x4[] { new CoordinateSystem(Vector3.Zero, RequireDirection(direction, "rail")) },
            Position = robotPosition ?? new CartesianPosition(),
            Geometry = new PolyMesh[] { carriage ?? new PolyMesh(), rail ?? new PolyMesh() }
        };

        return (axis);
    }

    /// <summary>
    /// A single rotating table turning about <paramref name="axisDirection"/> through
    /// <c>[rangeMin, rangeMax]</c>, the <paramref name="table"/> resting on the
    /// <paramref name="stationary"/> base.
    /// </summary>
    public static ExternalAxis CreateRotarySingle(string name, string shortName, CartesianPosition? position, Vector3 axisOrigin, Vector3 axisDirection, float rangeMin, float rangeMax, float speed, PolyMesh? table, PolyMesh? stationary)
    {
        ExternalAxis axis = new ExternalAxis()
        {
            Name = name,
            ShortName = shortName,
            AxisType = ExternalAxisType.RotarySingle,
            Speed = new float[] { speed },
            RangeMin = new float[] { rangeMin },
            RangeMax = new float[] { rangeMax },
            Orientation = new Matrix4x4[] { new CoordinateSystem(axisOrigin, RequireDirection(axisDirection, "rotation")) },
            Position = position ?? new CartesianPosition(),
            Geometry = new PolyMesh[] { table ?? new PolyMesh(), stationary ?? new PolyMesh() }
        };

        return (axis);
    }

    /// <summary>
    /// A rotating table behind a tilt stage: the first axis tilts the <paramref name="tilting"/> piece about
    /// <paramref name="tiltDirection"/> over the <paramref name="stationary"/> base, the
    /// second turns the <paramref name="table"/> about <paramref name="rotationDirection"/>.
    /// </summary>
    public static ExternalAxis CreateRotaryDouble(string name, string shortName, CartesianPosition? position, Vector3 tiltOrigin, Vector3 tiltDirection, Vector3 rotationOrigin, Vector3 rotationDirection, float[] rangeMin, float[] rangeMax, float[] speed, PolyMesh? stationary, PolyMesh? tilting, PolyMesh? table)
    {
        // Each array must hold exactly one entry per axis, tilt first, then rotation.
        if (rangeMin == null || rangeMin.Length != 2 || rangeMax == null || rangeMax.Length != 2 || speed == null || speed.Length != 2)
            throw new ArgumentException("A two-axis positioner needs two range minima, two range maxima and two speeds.");

        ExternalAxis axis = new ExternalAxis()
        {
            Name = name,
            ShortName = shortName,
            AxisType = ExternalAxisType.RotaryDouble,
            Speed = (float[])speed.Clone(),
            RangeMin = (float[])rangeMin.Clone(),
            RangeMax = (float[])rangeMax.Clone(),
            Orientation = new Matrix4x4[]
            {
                new CoordinateSystem(tiltOrigin, RequireDirection(tiltDirection, "tilt")),
                new CoordinateSystem(rotationOrigin, RequireDirection(rotationDirection, "rotation"))
            },
            Position = position ?? new CartesianPosition(),
            Geometry = new PolyMesh[] { stationary ?? new PolyMesh(), tilting ?? new PolyMesh(), table ?? new PolyMesh() }
        };

        return (axis);
    }

    private static Vector3 RequireDirection(Vector3 direction, string what)
    {
        // Squared length below 1e-12 means a length under 1e-6, which would give a NaN or unstable
        // normal.
        if (direction.LengthSquared() < 1E-12f)
            throw new ArgumentException($"The {what} axis direction must not be a zero vector.");

        return (Vector3.Normalize(direction));
    }
}

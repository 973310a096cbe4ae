using System.Numerics;

namespace ZENTANOR.Core.Geometry.Collision;

public static partial class GjkManaged
{
    /// <summary>
    /// The flat path for a caller without world boxes: each hull's local box is carried into the
    /// world by its model's transform, and the pairs are filtered on those as in
    /// <see cref="CheckFlat"/>.
    /// </summary>
    private static bool CheckUnindexed(PolyMesh polyMeshA, Matrix4x4 xformA, PolyMesh polyMeshB, Matrix4x4 xformB)
    {
        return CheckFlat(polyMeshA, xformA, WorldBoxes(polyMeshA.CollisionConvexHull, xformA),
            polyMeshB, xformB, WorldBoxes(polyMeshB.CollisionConvexHull, xformB));
    }

    private static BoundingBox[] WorldBoxes(List<Mesh> hulls, Matrix4x4 xform)
    {
        var boxes = new BoundingBox[hulls.Count];
        for (int i = 0; i < boxes.Length; i++)
            boxes[i] = BoundingBox.TransformAABB(hulls[i].LocalBoundingBox, xform);
        return boxes;
    }
}

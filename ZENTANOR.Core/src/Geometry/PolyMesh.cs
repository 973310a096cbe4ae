using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ZENTANOR.Core.Geometry
{
    /// <summary>
    /// One piece of geometry: the meshes to show, the convex hulls used for collision checks, and a
    /// placement transform that applies to both.
    /// </summary>
    public class PolyMesh
    {
        public List<Mesh> Meshes { get; set; } = new List<Mesh>();

        public List<Mesh> CollisionConvexHull { get; set; } = new List<Mesh>();

        public Matrix4x4 Transform { get; set; } = Matrix4x4.Identity;

        public string Name { get; set; } = "";

        /// <summary>
        /// A copy with its own mesh and hull lists. With <paramref name="deep"/> each mesh is
        /// duplicated as well; without it the lists share the source's meshes.
        /// </summary>
        public static PolyMesh Duplicate(PolyMesh polyMesh, bool deep)
        {
            return new PolyMesh
            {
                Meshes = deep ? polyMesh.Meshes.Select(Mesh.Duplicate).ToList() : new List<Mesh>(polyMesh.Meshes),
                CollisionConvexHull = deep ? polyMesh.CollisionConvexHull.Select(Mesh.Duplicate).ToList() : new List<Mesh>(polyMesh.CollisionConvexHull),
                Transform = polyMesh.Transform,
                Name = polyMesh.Name,
            };
        }
    }
}

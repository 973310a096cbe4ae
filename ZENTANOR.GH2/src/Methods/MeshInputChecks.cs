using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace ZENTANOR.GH2.Methods
{
    /// <summary>
    /// Cheap pre-flight checks on mesh inputs; surfaces a single warning when mesh density is
    /// likely to dominate simulation cost instead of silently hoping the user knows.
    /// </summary>
    internal static class MeshInputChecks
    {
        /// <summary>
        /// Meshes with more faces than this are reported as dense.
        /// </summary>
        internal const int HeavyMeshFaceLimit = 10000;

        /// <summary>
        /// Adds at most one warning per call, however many meshes are dense; nothing is added when
        /// none exceed the limit.
        /// </summary>
        internal static void WarnHeavyMeshes(Grasshopper2.Components.IDataAccess access, string inputName, IEnumerable<Mesh> meshes)
        {
            string warning = HeavyMeshWarning(inputName, meshes);
            if (warning != null) access.AddWarning(warning);
        }

        /// <summary>
        /// Variant for trees like the Visual Input. <paramref name="groupName"/> names a group
        /// by index (link, tool, …); <c>null</c> leaves groups unnamed.
        /// </summary>
        internal static void WarnHeavyMeshes(Grasshopper2.Components.IDataAccess access, string inputName, IEnumerable<IEnumerable<Mesh>> groups, System.Func<int, string> groupName)
        {
            string warning = HeavyMeshWarning(inputName, groups, groupName);
            if (warning != null) access.AddWarning(warning);
        }

        internal static string HeavyMeshWarning(string inputName, IEnumerable<Mesh> meshes)
        {
            // A null list yields no warning; it is wrapped as a single unnamed group so both
            // overloads share one counting pass.
            if (meshes == null) return null;
            return HeavyMeshWarning(inputName, new[] { meshes }, null);
        }

        internal static string HeavyMeshWarning(string inputName, IEnumerable<IEnumerable<Mesh>> groups, System.Func<int, string> groupName)
        {
            int total = 0;
            int heavy = 0;
            int heaviestEncountered = 0;
            var namedGroups = new List<string>();
            int groupIndex = 0;
            foreach (IEnumerable<Mesh> group in groups)
            {
                bool groupHeavy = false;
                foreach (Mesh mesh in group)
                {
                    // Null meshes are skipped and do not count toward the total, so "N of M"
                    // reflects only real meshes.
                    if (mesh == null) continue;
                    total++;
                    int faces = mesh.Faces.Count;
                    // The limit is exclusive: a mesh with exactly 10000 faces is not dense.
                    if (faces <= HeavyMeshFaceLimit) continue;
                    heavy++;
                    groupHeavy = true;
                    if (faces > heaviestEncountered) heaviestEncountered = faces;
                }
                // Each dense group is named once, however many of its meshes are dense, and names
                // follow group order.
                if (groupHeavy && groupName != null)
                    namedGroups.Add(groupName(groupIndex));
                groupIndex++;
            }
            if (heavy == 0) return null;

            // The face count is formatted with group separators in the user's culture, for example
            // 25,000 under en-US.
            string heaviest = heaviestEncountered.ToString("N0", CultureInfo.CurrentCulture);
            string where = namedGroups.Count > 0 ? string.Join(", ", namedGroups) + "; " : "";
            // The singular wording applies only when exactly one non-null mesh was seen in total,
            // not when exactly one is dense.
            string what = total == 1
                ? "the mesh is dense (" + where + heaviest + " faces)"
                : heavy + " of " + total + " meshes are dense (" + where + "largest " + heaviest + " faces)";
            return inputName + ": " + what + ". Dense meshes slow down the preview and the simulation. Run the Rhino command ReduceMesh on " + (heavy == 1 ? "it" : "them") + " to improve performance.";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ZENTANOR.GH.Methods
{
    /// <summary>
    /// Shared input validation for mesh parameters.
    /// </summary>
    internal static class MeshInputChecks
    {
        /// <summary>
        /// Face count above which a mesh is considered expensive to visualize and
        /// simulate.
        /// </summary>
        internal const int HeavyMeshFaceLimit = 10000;

        /// <summary>
        /// Single-group overload of the heavy-mesh warning. Adds the warning to the
        /// component when any mesh qualifies.
        /// </summary>
        internal static void WarnHeavyMeshes(GH_Component component, string inputName, IEnumerable<Mesh> meshes)
        {
            // Null means no mesh exceeded the limit, so the component gets no message at all.
            string message = HeavyMeshWarning(inputName, meshes);
            if (message != null)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
        }

        /// <summary>
        /// Groups-aware overload. <paramref name="groupName"/> maps a group index to a
        /// display label.
        /// </summary>
        internal static void WarnHeavyMeshes(GH_Component component, string inputName, IEnumerable<IEnumerable<Mesh>> groups, Func<int, string> groupName)
        {
            // Only groups with at least one heavy mesh are named, and only when groupName is
            // given.
            string message = HeavyMeshWarning(inputName, groups, groupName);
            if (message != null)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
        }

        /// <summary>
        /// Single-group warning text. Returns null when no mesh qualifies.
        /// </summary>
        internal static string HeavyMeshWarning(string inputName, IEnumerable<Mesh> meshes)
        {
            // Wrapping the list as one group with no namer keeps the text free of group labels; a
            // null list yields no warning.
            return meshes == null ? null : HeavyMeshWarning(inputName, new[] { meshes }, null);
        }

        /// <summary>
        /// Counts the meshes above <see cref="HeavyMeshFaceLimit"/> and builds a
        /// single warning message, or returns null when there is nothing to warn about.
        /// </summary>
        internal static string HeavyMeshWarning(
            string inputName,
            IEnumerable<IEnumerable<Mesh>> groups,
            Func<int, string> groupName)
        {
            // Null meshes are skipped, so they count neither toward the total nor toward the heavy
            // count.
            int total = 0;
            int heavy = 0;
            int largest = 0;
            List<string> affectedGroups = new List<string>();
            int groupIndex = 0;

            foreach (IEnumerable<Mesh> group in groups)
            {
                bool groupHeavy = false;
                foreach (Mesh mesh in group)
                {
                    if (mesh == null)
                    {
                        continue;
                    }
                    total++;
                    int faces = mesh.Faces.Count;
                    // Strictly greater: a mesh with exactly 10,000 faces is not warned about.
                    if (faces > HeavyMeshFaceLimit)
                    {
                        heavy++;
                        groupHeavy = true;
                        if (faces > largest)
                        {
                            largest = faces;
                        }
                    }
                }
                if (groupHeavy && groupName != null)
                {
                    // groupIndex counts every group, including empty or light ones, so labels
                    // match the caller's group positions.
                    affectedGroups.Add(groupName(groupIndex));
                }
                groupIndex++;
            }

            if (heavy == 0)
            {
                return null;
            }

            // Formatted with the user's culture, e.g. 25000 becomes "25,000" in English locales.
            string largestText = largest.ToString("N0", CultureInfo.CurrentCulture);
            string whereText = affectedGroups.Count > 0
                ? string.Join(", ", affectedGroups) + "; "
                : "";

            // A single non-null mesh gets the short form; otherwise e.g. "2 of 5 meshes are dense
            // (largest 25,000 faces)".
            string message = total == 1
                ? "the mesh is dense (" + whereText + largestText + " faces)"
                : heavy + " of " + total + " meshes are dense (" + whereText + "largest " + largestText + " faces)";

            return inputName + ": " + message
                + ". Dense meshes slow down the preview and the simulation. Run the Rhino command ReduceMesh on "
                + (heavy == 1 ? "it" : "them") + " to improve performance.";
        }
    }
}

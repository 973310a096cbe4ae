using System.Drawing;
using System.Linq;
using System.Numerics;
using Grasshopper2.Data;
using Grasshopper2.Types.Colour;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Converters;
using Rhino.Geometry;
using Mesh = Rhino.Geometry.Mesh;
using PMesh = ZENTANOR.Core.Geometry.Mesh;

namespace ZENTANOR.GH2.Methods;

/// <summary>
/// Shared mechanics of the custom-arm components: the supported kinematics families,
/// part building with automatic collision hulls, per-link tree mapping and robot copies.
/// </summary>
internal static class CustomKinematics
{
    /// <summary>
    /// The supported families.
    /// </summary>
    internal static readonly KinematicsFamily[] Families =
    [
        new("LANDALIA",        "LANDALIA", "LANDALIA six-axis arm with a spherical wrist (KR family)",
            static () => new ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF(),
            flangeX: new Vector3(0, 0, -1), flangeY: new Vector3(0, 1, 0)),
        new("LANDALIA_OFFSET", "LANDALIA", "LANDALIA six-axis arm with an offset wrist (LBR iisy)",
            static () => new ZENTANOR.Library.Solvers.LANDALIA.LANDALIA_6DOF_Offset(),
            flangeX: new Vector3(0, 0, -1), flangeY: new Vector3(0, 1, 0)),
        new("ABB",         "ABB", "ABB six-axis arm",
            static () => new ZENTANOR.Library.Solvers.ABB.ABB_6DOF(),
            flangeX: new Vector3(0, 0, -1), flangeY: new Vector3(0, 1, 0)),
        new("ABB_OFFSET",  "ABB", "ABB six-axis arm with an offset wrist (GoFa CRB 15000: the A6 line beside the A4/A5 point)",
            static () => new ZENTANOR.Library.Solvers.ABB.ABB_6DOF_Offset(),
            flangeX: new Vector3(0, 0, -1), flangeY: new Vector3(0, 1, 0)),
        new("FANUC",       "FANUC", "FANUC six-axis arm",
            static () => new ZENTANOR.Library.Solvers.FANUC.FANUC_6DOF(),
            flangeX: new Vector3(0, 0, 1), flangeY: new Vector3(0, -1, 0)),
        new("UR",          "UR", "Universal Robots six-axis arm (offset wrist)",
            static () => new ZENTANOR.Library.Solvers.UR.UR_6DOF(),
            flangeX: new Vector3(1, 0, 0), flangeY: new Vector3(0, 0, 1)),
        new("NEURA",       "NEURA", "NEURA six-axis arm (LARA)",
            static () => new ZENTANOR.Library.Solvers.NEURA.NEURA_6DOF(),
            flangeX: new Vector3(1, 0, 0), flangeY: new Vector3(0, 1, 0)),
        new("IGUS",        "IGUS", "igus ReBeL six-axis arm",
            static () => new ZENTANOR.Library.Solvers.IGUS.IGUS_6DOF(),
            flangeX: new Vector3(0, 0, -1), flangeY: new Vector3(0, 1, 0))
    ];

    /// <summary>The comma-separated key list, for diagnostics that name the options.</summary>
    internal static string FamilyKeys => string.Join(", ", Families.Select(f => f.Key));

    /// <summary>
    /// Resolves a typed family name to its descriptor: exact keys first, then the
    /// "offset" spellings of the offset wrist, then any dotted or prefixed spelling
    /// (<c>landalia.kr6_900_2.LANDALIA_6DOF</c>, <c>fanuc_6DOF</c>). Null when nothing matches,
    /// which is an ordinary condition the component reports rather than throws on.
    /// </summary>
    internal static KinematicsFamily? FindFamily(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        // Spaces and hyphens fold to underscores and case is ignored, so "landalia offset" and
        // "Landalia-Offset" both compare as LANDALIA_OFFSET.
        string name = key.Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_');
        int dot = name.LastIndexOf('.');
        // Only the text after the last dot is kept, so "landalia.kr6_900_2.LANDALIA_6DOF" is matched as
        // "LANDALIA_6DOF".
        if (dot >= 0) name = name[(dot + 1)..];

        // Exact keys are tried before any prefix test; otherwise "LANDALIA_OFFSET" would stop at the
        // shorter prefix "LANDALIA".
        foreach (var family in Families)
            if (name == family.Key)
                return family;
        // Offset spellings must be caught before the generic prefix loop, which would send
        // "LANDALIA_6DOF_OFFSET" to the plain LANDALIA family.
        if (name.StartsWith("LANDALIA", System.StringComparison.Ordinal) && name.Contains("OFFSET"))
            return Families.First(f => f.Key == "LANDALIA_OFFSET");
        if (name.StartsWith("ABB", System.StringComparison.Ordinal) && name.Contains("OFFSET"))
            return Families.First(f => f.Key == "ABB_OFFSET");
        // The first family in array order whose key prefixes the name wins, so "FANUC_6DOF"
        // resolves to FANUC.
        foreach (var family in Families)
            if (name.StartsWith(family.Key, System.StringComparison.Ordinal))
                return family;
        return null;
    }

    /// <summary>The vertex colour at the first face's first vertex, or null.</summary>
    internal static System.Drawing.Color? FirstFaceColour(Mesh? mesh)
    {
        if (mesh is null || mesh.VertexColors.Count == 0)
            return null;
        // With no faces, vertex 0 stands in; an out-of-range face index also falls back to vertex
        // 0.
        int vertex = mesh.Faces.Count > 0 ? mesh.Faces[0].A : 0;
        return mesh.VertexColors[vertex < 0 || vertex >= mesh.VertexColors.Count ? 0 : vertex];
    }

    /// <summary>
    /// A GH2 colour as a GDI colour; empty for no colour.
    /// </summary>
    internal static System.Drawing.Color ToGdi(Colour? colour)
    {
        if (colour is null) return System.Drawing.Color.Empty;
        var c = colour.ToEto();
        // The components are passed as alpha, red, green, blue, the order FromArgb expects.
        return System.Drawing.Color.FromArgb(c.Ab, c.Rb, c.Gb, c.Bb);
    }

    /// <summary>
    /// Converts a part's meshes and stamps a per-mesh colour from <paramref name="colourAt"/>,
    /// falling back to the source mesh's own vertex colours.
    /// </summary>
    internal static PolyMesh BuildPart(
        System.Collections.Generic.IEnumerable<Mesh> meshes,
        PolyMesh? collision,
        System.Func<int, System.Drawing.Color?>? colourAt = null,
        bool autoHulls = false,
        AutoHullStore? store = null,
        string? slot = null)
        => BuildParts([new PartInput(meshes, collision, colourAt, autoHulls, slot)], store)[0];

    /// <summary>An input part for <see cref="BuildParts(System.Collections.Generic.IReadOnlyList{PartInput}, AutoHullStore?)"/>.</summary>
    internal readonly record struct PartInput(System.Collections.Generic.IEnumerable<Mesh> Meshes,
        PolyMesh? Collision, System.Func<int, System.Drawing.Color?>? ColourAt, bool AutoHulls,
        string? Slot = null);

    /// <summary>
    /// Builds several parts at once, computing the automatic collision hulls of the parts
    /// that need them in parallel. Explicit collision geometry is copied, and hulls the
    /// store remembers are adopted without a build. A part whose hull build fails keeps
    /// no automatic hulls.
    /// </summary>
    internal static PolyMesh[] BuildParts(System.Collections.Generic.IReadOnlyList<PartInput> inputs,
        AutoHullStore? store = null)
    {
        // Conversion runs serially; only the hull build runs in parallel.
        var parts = new PolyMesh[inputs.Count];
        // A null entry means no automatic hull was requested for that part; the store loop below
        // relies on this to choose Forget over Remember.
        var keys = new System.UInt32[inputs.Count][];
        var outcomes = new AutoHullOutcome[inputs.Count];
        var automatic = new System.Collections.Generic.List<int>();
        for (int i = 0; i < inputs.Count; i++)
        {
            var (meshes, collision, colourAt, autoHulls, slot) = inputs[i];
            var tris = new System.Collections.Generic.List<Mesh>();
            var sourceIndex = new System.Collections.Generic.List<int>();
            // The index counts null meshes too, so the colour callback sees positions in the
            // caller's list, not in the filtered one.
            int index = 0;
            foreach (var mesh in meshes)
            {
                if (mesh is not null)
                {
                    // The input mesh is duplicated before its quads are split, so the caller's
                    // geometry is left unchanged.
                    var tri = mesh.DuplicateMesh();
                    tri.Faces.ConvertQuadsToTriangles();
                    tris.Add(tri);
                    sourceIndex.Add(index);
                }
                index++;
            }

            var part = new PolyMesh();
            foreach (var tri in tris)
            {
                part.Meshes.Add(tri.ToZENTANORMesh());
            }

            // Explicit collision geometry always wins over automatic hulls; each hull is copied
            // and its box refreshed so the part never shares hull instances with the input.
            if (collision is not null)
            {
                foreach (var hull in collision.CollisionConvexHull)
                {
                    var h = PMesh.Duplicate(hull);
                    h.UpdateBoundingBox();
                    part.CollisionConvexHull.Add(h);
                }
            }
            else if (autoHulls && part.Meshes.Count > 0)
            {
                // The key is taken from the caller's meshes, nulls included, not from the
                // triangulated copies.
                keys[i] = AutoHullStore.Key(inputs[i].Meshes);
                // Remembered hulls are adopted with no build; a miss joins the parallel queue.
                if (store != null && store.TryGet(keys[i], out var adopted, out outcomes[i]))
                {
                    part.CollisionConvexHull.AddRange(adopted);
                }
                else
                {
                    automatic.Add(i);
                }
            }

            // Per-mesh colours: the colour callback wins over the mesh's own vertex colours;
            // either beats nothing.
            for (int m = 0; m < part.Meshes.Count && m < tris.Count; m++)
            {
                // With meshes A, null, B, colourAt receives 0 for A and 2 for B; a null result
                // falls through to that mesh's own vertex colour.
                var colour = colourAt?.Invoke(sourceIndex[m]) ?? FirstFaceColour(tris[m]);
                if (colour is { } rgb)
                {
                    // The vector holds alpha, red, green, blue in that order, each 0–255, not
                    // normalised.
                    part.Meshes[m].Color = new Vector4(rgb.A, rgb.R, rgb.G, rgb.B);
                }
            }

            parts[i] = part;
        }

        // Each worker writes only its own slot k, so the array needs no locking; a slot left null
        // marks a failed build.
        var results = new ToleranceHullResult?[automatic.Count];
        System.Threading.Tasks.Parallel.For(0, automatic.Count, k =>
        {
            try
            {
                // Only the hull meshes are built in parallel; results are added to the parts
                // serially below, so no part list is changed from two threads.
                results[k] = ToleranceHullBuilder.Build(parts[automatic[k]].Meshes, 5f, 64, 10d);
            }
            catch (System.Exception)
            {
                // No hull for this part; it keeps none.
            }
        });
        for (int k = 0; k < automatic.Count; k++)
        {
            // A failed build leaves its part with no hulls and no outcome.
            if (results[k] is not { } result) continue;
            parts[automatic[k]].CollisionConvexHull.AddRange(result.Hulls);
            outcomes[automatic[k]] = AutoHullOutcome.Of(result);
        }
        // Stamp each outcome on its part, then let the store remember or forget each slot.
        for (int i = 0; i < inputs.Count; i++)
            if (outcomes[i] is { } outcome)
                AutoHullOutcomes.AddOrUpdate(parts[i], outcome);
        // A part with explicit collision or no meshes has no key, so its slot is forgotten and a
        // stale remembered hull cannot be adopted later.
        for (int i = 0; i < inputs.Count; i++)
        {
            var slot = inputs[i].Slot;
            if (store == null || slot == null)
                continue;
            if (keys[i] != null)
                store.Remember(slot, keys[i], parts[i].CollisionConvexHull, outcomes[i]);
            else
                store.Forget(slot);
        }
        return parts;
    }

    /// <summary>
    /// The outcome of a part's automatic hulls, or null when none was recorded.
    /// </summary>
    internal static AutoHullOutcome? OutcomeOf(PolyMesh part)
        => AutoHullOutcomes.TryGetValue(part, out var outcome) ? outcome : null;

    // Keyed by part instance.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PolyMesh, AutoHullOutcome>
        AutoHullOutcomes = new();

    /// <summary>
    /// Pools the collision hulls of several parts into one part. Null when no part is given.
    /// </summary>
    internal static PolyMesh? MergeCollision(System.Collections.Generic.IEnumerable<PolyMesh> items)
    {
        PolyMesh? pooled = null;
        foreach (var item in items)
        {
            // Null items are skipped; a sequence of only nulls returns null, the same as an empty
            // one.
            if (item is null)
                continue;
            pooled ??= new PolyMesh();
            pooled.CollisionConvexHull.AddRange(item.CollisionConvexHull);
        }
        return pooled;
    }

    /// <summary>
    /// A geometry list's conversion fingerprint: the mesh content CRCs in order, counted and
    /// mixed with <paramref name="extra"/> (anything else the conversion reads).
    /// </summary>
    internal static int Fingerprint(
        System.Collections.Generic.IEnumerable<Mesh> meshes, params int[] extra)
    {
        var hash = new System.HashCode();
        int count = 0;
        foreach (var mesh in meshes)
        {
            // A null mesh adds 0 but still counts, so a list with a null in it differs from the
            // same list with the null removed.
            hash.Add((mesh as Rhino.Geometry.GeometryBase)?.DataCRC(0) ?? 0);
            count++;
        }
        // Mixing in the count separates lists whose CRCs would otherwise combine to the same
        // value.
        hash.Add(count);
        foreach (var item in extra)
            hash.Add(item);
        return hash.ToHashCode();
    }

    /// <summary>
    /// The axis with <paramref name="meshes"/> attached as its workpiece, or the axis
    /// unchanged when there is nothing to attach. The part is built once per fingerprint
    /// in the caller-owned <paramref name="cache"/>.
    /// </summary>
    internal static ExternalAxis AttachWorkpiece(
        ExternalAxis axis, Mesh?[]? meshes, PolyMesh? collision, PartCache cache)
    {
        // A meshes array holding only nulls leaves the axis as it is, with no workpiece and no
        // cache entry.
        if (meshes == null || meshes.All(m => m is null))
            return axis;

        int hash = Fingerprint(meshes,
            // The collision content, not its reference: equal geometry rebuilds to a new reference.
            collision is null ? 0 : Params.ContentHash.OfPolyMesh(collision));
        // The cache keeps one entry, so alternating between two inputs rebuilds every time.
        var part = cache.Get(hash, () => BuildPart(meshes, collision, null, false));
        return axis.WithWorkpiece(part);
    }

    /// <summary>
    /// A tree's branches: the path of each branch, and its items through
    /// <paramref name="select"/>. Empty for a null tree.
    /// </summary>
    internal static (
        System.Collections.Generic.IReadOnlyList<int[]> Paths,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<T>> Values)
        TreeBranches<TItem, T>(Tree<TItem>? tree, System.Func<TItem, T> select)
    {
        var paths = new System.Collections.Generic.List<int[]>();
        var values = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<T>>();
        if (tree is null)
            return (paths, values);
        tree.ToArrays(out var branches);
        // The loop stops at the shorter of branches and paths, so an extra entry on either side is
        // dropped.
        for (int i = 0; i < branches.Length && i < tree.Paths.Count; i++)
        {
            paths.Add(tree.Paths[i].ToArray());
            values.Add(branches[i].Select(select).ToList());
        }
        return (paths, values);
    }

    /// <summary>
    /// Distributes per-link data (one base plus further link slots) onto the links: a single
    /// branch of exactly <paramref name="linkCount"/> items gives one item per link; otherwise
    /// a branch's last path index names its link; failing that, exactly
    /// <paramref name="linkCount"/> branches map in branch order. Any other shape yields null
    /// and an <paramref name="error"/> naming the expected forms.
    /// </summary>
    internal static System.Collections.Generic.List<T>[]? MapTreeToLinks<T>(
        System.Collections.Generic.IReadOnlyList<int[]> paths,
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<T>> branches,
        int linkCount, string inputName, out string? error)
    {
        error = null;
        var results = new System.Collections.Generic.List<T>[linkCount];
        for (int i = 0; i < linkCount; i++) results[i] = new System.Collections.Generic.List<T>();
        if (branches.Count == 0)
            return results;
        // A flat list applies only when its one path ends in 0 or is empty; a single branch at
        // path {3} is read as keyed to link 3 instead.
        if (branches.Count == 1 && branches[0].Count == linkCount && LastIndex(paths[0]) <= 0)
        {
            // flat: one item per link
            for (int i = 0; i < linkCount; i++) results[i].Add(branches[0][i]);
            return results;
        }
        var used = new System.Collections.Generic.HashSet<int>();
        bool keyed = true;
        for (int i = 0; i < branches.Count; i++)
        {
            int l = LastIndex(paths[i]);
            // Keying fails if any path ends outside 0 to linkCount−1 or two branches name the same
            // link; then branch order is tried.
            if (l < 0 || l >= linkCount || !used.Add(l)) { keyed = false; break; }
        }
        if (keyed)
        {
            for (int i = 0; i < branches.Count; i++)
                results[LastIndex(paths[i])].AddRange(branches[i]);
            return results;
        }
        // branch order
        if (branches.Count == linkCount)
        {
            for (int i = 0; i < linkCount; i++) results[i].AddRange(branches[i]);
            return results;
        }
        int n = System.Linq.Enumerable.Sum(branches, branch => branch.Count);
        // The doubled braces print literal path braces, so with 7 links the message reads "{0} =
        // static base, {1}…{6}".
        error = $"{inputName}: expected one branch per link ({{0}} = static base, {{1}}…{{{linkCount - 1}}} = links of axes 1–{linkCount - 1}, "
            + $"any number of items per branch) or a flat list of exactly {linkCount} items, but received {branches.Count} branch(es) with {n} items "
            + $"whose paths do not identify links. Graft the list, or use paths {{0}}…{{{linkCount - 1}}}.";
        return null;
    }

    /// <summary>
    /// An empty path yields −1, which is never a valid link index.
    /// </summary>
    private static int LastIndex(int[] path) => path.Length > 0 ? path[^1] : -1;

    /// <summary>
    /// An independent copy of <paramref name="source"/> carrying its data, collision
    /// geometry and tools, with its external axes cloned.
    /// </summary>
    internal static IRobotProperties CloneRobot(IRobotProperties source)
    {
        var copy = CustomRobotProperties.CloneForModification(source);
        // Data, collision geometry and the tool dictionary are assigned by reference, so the copy
        // shares them with the source; only the external axes are cloned one by one.
        copy.Data = source.Data;
        copy.CollisionGeometry = source.CollisionGeometry;
        copy.ToolDictionary = source.ToolDictionary;
        // A null axis list becomes an empty array, so AppendExternalAxis can always enumerate it.
        copy.ExternalAxes = source.ExternalAxes?.Select(axis => axis.Clone()).ToArray()
            ?? System.Array.Empty<ExternalAxis>();
        return copy;
    }

    /// <summary>
    /// A copy of <paramref name="source"/> with <paramref name="axis"/> appended to its external axes.
    /// </summary>
    internal static IRobotProperties AppendExternalAxis(IRobotProperties source, ExternalAxis axis)
    {
        var copy = CloneRobot(source);
        var axes = copy.ExternalAxes.ToList();
        axes.Add(axis);
        copy.ExternalAxes = axes.ToArray();
        return copy;
    }

    /// <summary>
    /// Whether <paramref name="robot"/> is the named supported family.
    /// </summary>
    internal static bool IsFamily(IRobotProperties robot, string family)
    {
        return ZENTANOR.Core.Classes.RobotFamily.Is(robot, family);
    }

    /// <summary>
    /// The robot as a custom wrapper carrying the axis-limit couplings of
    /// <paramref name="couplingSource"/>, else those of the robot, else none.
    /// </summary>
    internal static CustomRobotProperties WrapCustom(
        IRobotProperties robot, IRobotProperties? couplingSource)
    {
        // Couplings from couplingSource take precedence, and only a non-empty array produces the
        // coupled wrapper.
        var couplings = (couplingSource as ICoupledAxisLimits)?.AxisLimitCouplings
            ?? (robot as ICoupledAxisLimits)?.AxisLimitCouplings;
        CustomRobotProperties custom = couplings is { Length: > 0 }
            ? new CoupledCustomRobotProperties(robot, couplings)
            : new CustomRobotProperties(robot);
        // A custom robot keeps its own setting; any other robot uses instance meshes only when it
        // names an instance.
        custom.UseMeshesFromInstance = robot is CustomRobotProperties c
            ? c.UseMeshesFromInstance
            : !string.IsNullOrEmpty(robot.Instance);
        return custom;
    }

    private sealed class CoupledCustomRobotProperties : CustomRobotProperties, ICoupledAxisLimits
    {
        public CoupledCustomRobotProperties(IRobotProperties robot, AxisLimitCoupling[] couplings)
            : base(robot)
        {
            AxisLimitCouplings = couplings;
        }

        public AxisLimitCoupling[] AxisLimitCouplings { get; }
    }

    /// <summary>
    /// A supported family: its key, brand, description, solver factory and flange axes.
    /// Several keys may share a brand.
    /// </summary>
    internal sealed class KinematicsFamily
    {
        public KinematicsFamily(string key, string brand, string description,
            System.Func<IKinematicSolver> createSolver, Vector3 flangeX, Vector3 flangeY)
        {
            Key = key;
            Brand = brand;
            Description = description;
            CreateSolver = createSolver;
            FlangeX = flangeX;
            FlangeY = flangeY;
        }

        public string Key { get; }
        public string Brand { get; }
        public string Description { get; }
        public System.Func<IKinematicSolver> CreateSolver { get; }

        /// <summary>
        /// The family's flange X and Y axes.
        /// </summary>
        public Vector3 FlangeX { get; }
        public Vector3 FlangeY { get; }
    }

    /// <summary>
    /// Remembers the last built part and rebuilds only when the fingerprint changes.
    /// </summary>
    internal sealed class PartCache
    {
        private int _fingerprint;
        private PolyMesh? _part;

        /// <summary>The fingerprint's part, built by <paramref name="build"/> on a miss.</summary>
        public PolyMesh Get(int fingerprint, System.Func<PolyMesh> build)
        {
            // A null part always counts as a miss, so the starting fingerprint of 0 can never
            // match anything.
            if (_part is { } cached && _fingerprint == fingerprint)
                return cached;
            cached = build();
            _part = cached;
            _fingerprint = fingerprint;
            return cached;
        }
    }
}

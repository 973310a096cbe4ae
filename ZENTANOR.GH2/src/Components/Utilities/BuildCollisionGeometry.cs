using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;
using Google.Protobuf;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Static;
using ZENTANOR.GRPC.Converters;
using Rhino;
using Mesh = Rhino.Geometry.Mesh;
using Point3d = Rhino.Geometry.Point3d;

namespace ZENTANOR.GH2.Components.Utilities;

[IoId("77f3f2c2-8806-451f-b2bf-8f734410e4b9")]
public sealed class BuildCollisionGeometry : Component
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(
        Bitmap.FromResource("ZENTANOR.GH2.Resources.collision_2.png",
            typeof(BuildCollisionGeometry)));

    private ConversionCache cache;

    /// <summary>
    /// Node the built hulls are stored in.
    /// </summary>
    private const string HullCacheNode = "ZENTANOR_ToleranceHulls";

    /// <summary>
    ///     The component's exposed icon in Grasshopper UI
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Construct source component
    /// </summary>
    public BuildCollisionGeometry() : base(new Nomen
    (
        "Collision Geometry Builder",
        "Builds convex collision hulls from Rhino meshes. The hulls cover the " +
        "meshes completely and reach at most the Tolerance beyond them. " +
        "Open meshes are not closed: an opening at least 30 % as wide as its " +
        "mesh (a tray's, a bin's, a cup's) stays open, a narrower one (a " +
        "hole, a tube's end) is a leak of a solid, and a single surface " +
        "becomes a slab as thick as the tolerance.",
        "ZENTANOR", "06 | Utilities", 4))
    {
    }

    public BuildCollisionGeometry(IReader reader) : base(reader)
    {
        cache = ReadHullCache(reader);
    }

    /// <summary>
    ///     Declare all the inputs accepted by the component
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddMesh("Meshes", "MESHES",
            "Rhino meshes to build the collision hulls from. Open, leaky or " +
            "inconsistently oriented meshes are fine.",
            Access.Twig, Requirement.MustExist);

        ((Parameter<double>)inputs.AddNumber("Tolerance", "TOLERANCE",
            "How far the hulls may reach beyond the meshes, in the model's " +
            "units (mm). Smaller is more accurate and needs more hulls.",
            Access.Item)).Set(new double[] { 5 });

        ((Parameter<int>)inputs.AddInteger("Max Hulls", "MAX HULLS",
            "The most hulls to build. When the tolerance needs more, it is " +
            "raised until the hulls fit, and the component says so.",
            Access.Item)).Set(new int[] { 64 });
    }

    /// <summary>
    ///     Declare all the outputs exposed by the component
    /// </summary>
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Collision Geometry", "COLLISION", "Collision Geometry.", Access.Item);
        outputs.AddGeneric("Processed Meshes Preview", "MESH PREVIEW",
            "The collision hulls, for checking the result.", Access.Twig);
    }

    /// <summary>
    ///     Process the passed data from all inputs and send it to the outputs
    /// </summary>
    /// <param name="access">To interact with input and output</param>
    protected override void Process(IDataAccess access)
    {
        Mesh[] meshes;
        access.GetItemArray(0, out meshes);
        access.GetItem(1, out double tolerance);
        access.GetItem(2, out int maxHulls);

        // The negated comparison also rejects NaN, which fails every comparison; the finite check
        // rejects infinity. A zero or negative tolerance cannot bound a hull.
        if (!(tolerance > 0) || !double.IsFinite(tolerance))
        {
            access.AddError("The Tolerance must be a positive number.");
            return;
        }

        // Zero or negative requests become one hull; the upper bound keeps the builder's work
        // bounded.
        maxHulls = Math.Clamp(maxHulls, 1, 4096);

        // A null mesh contributes a CRC of 0, so nulls keep their position in the key and a moved
        // null still changes it.
        var key = new InputKey(
            meshes.Select(mesh => mesh?.DataCRC(0) ?? 0).ToArray(), tolerance, maxHulls);

        var cached = cache;
        // Only a run built in this session has previews; hulls read from the file fall through so
        // their previews are rebuilt from the current meshes.
        if (cached != null && cached.PreviewMeshes != null && cached.Key.Matches(key))
        {
            Report(cached, meshes.Length, access);
            access.SetItem(0, cached.PolyMesh);
            access.SetTwig(1, cached.PreviewMeshes);
            return;
        }

        var polyMesh = new PolyMesh();

        foreach (var mesh in meshes)
        {
            if (mesh == null) continue;

            /* Quads count as two faces. */
            var triangulated = mesh.DuplicateMesh();
            triangulated.Faces.ConvertQuadsToTriangles();
            polyMesh.Meshes.Add(triangulated.ToZENTANORMesh());
        }

        // True when the hulls came from the file and the inputs still match: the saved hulls are
        // reused and only the previews are rebuilt, skipping the builder.
        var kept = cached != null && cached.Key.Matches(key);
        Outcome outcome;
        if (kept)
        {
            polyMesh.CollisionConvexHull.AddRange(cached!.PolyMesh.CollisionConvexHull);
            outcome = cached.Outcome;
        }
        else
        {
            // The last argument is the time limit in seconds, the same 10 that Report prints when
            // the limit is reached.
            var result = ToleranceHullBuilder.Build(
                polyMesh.Meshes, (float)tolerance, maxHulls, 10);
            polyMesh.CollisionConvexHull.AddRange(result.Hulls);
            outcome = new Outcome(result.Tolerance, result.Unfinished,
                result.TimeLimitReached);
        }

        var previews = polyMesh.ToRHCollisionMeshList().ToArray();
        // The new cache keeps FromFile when reused, so the remark about hulls read from the file
        // persists until the inputs change.
        cache = new ConversionCache(key, polyMesh, previews, outcome, kept);

        Report(cache, meshes.Length, access);

        access.SetItem(0, polyMesh);
        access.SetTwig(1, previews);
    }

    /// <summary>
    /// What the hulls cost: how far they had to be raised beyond the asked
    /// tolerance, how many are not yet within it and whether the time limit
    /// interrupted the builder.
    /// </summary>
    private sealed record Outcome(float Tolerance, int Unfinished, bool TimeLimitReached);

    /// <summary>
    /// Everything the outcome depends on: the meshes and the two knobs. On
    /// a match the last hulls can be handed out instead of rebuilding them.
    /// </summary>
    private sealed class InputKey
    {
        public readonly uint[] Crcs;
        public readonly double Tolerance;
        public readonly int MaxHulls;

        public InputKey(uint[] crcs, double tolerance, int maxHulls)
        {
            Crcs = crcs;
            Tolerance = tolerance;
            MaxHulls = maxHulls;
        }

        public bool Matches(InputKey other) =>
            Tolerance == other.Tolerance && MaxHulls == other.MaxHulls &&
            Crcs.AsSpan().SequenceEqual(other.Crcs.AsSpan());
    }

    /// <summary>
    /// The hulls of the last run and everything derived from them for the
    /// preview. Preview meshes are null when the hulls came from the GHX's
    /// cache node.
    /// </summary>
    private sealed class ConversionCache(
        InputKey key, PolyMesh polyMesh, Mesh[]? previewMeshes,
        Outcome outcome, bool fromFile)
    {
        public readonly InputKey Key = key;
        public readonly PolyMesh PolyMesh = polyMesh;
        public readonly Mesh[]? PreviewMeshes = previewMeshes;
        public readonly Outcome Outcome = outcome;
        public readonly bool FromFile = fromFile;
    }

    /// <summary>
    /// The component writes the protobuf of the hulls into the GHX as bytes.
    /// Written on every save.
    /// </summary>
    public override void Store(IWriter writer)
    {
        base.Store(writer);

        var cached = cache;
        // A pass cut short by the time limit is never saved, so reopening the document rebuilds it
        // instead of trusting hulls that exceed the tolerance.
        if (cached is not { PolyMesh.CollisionConvexHull.Count: > 0 } ||
            cached.Outcome.TimeLimitReached)
        {
            /* Nothing built, or a pass cut short by the time limit: not stored. */
            return;
        }

        var node = writer.CreateWriter(HullCacheNode);
        // ReadHullCache accepts only version 3; changing the fields written here requires raising
        // this number on both sides.
        node.Integer32("Version", 3);
        node.Number64("Tolerance", cached.Key.Tolerance);
        node.Integer32("MaxHulls", cached.Key.MaxHulls);
        // CRCs are stored as signed ints and cast back to uint on reading, which round-trips every
        // bit, e.g. 4294967295 is stored as -1.
        node.Integer32Array("DataCRC", cached.Key.Crcs.Select(crc => (int)crc).ToArray());
        node.Number64("UsedTolerance", cached.Outcome.Tolerance);
        node.Integer32("Unfinished", cached.Outcome.Unfinished);

        // Only the hulls are stored; the source meshes are rebuilt from the inputs on every run.
        var hulls = new PolyMesh();
        hulls.CollisionConvexHull.AddRange(cached.PolyMesh.CollisionConvexHull);
        node.Integer8Array("Hulls", hulls.ToGRPC().ToByteArray());
    }

    /// <summary>
    /// Restores the hulls when the document is opened. Any problem (missing
    /// or broken node) means the run simply rebuilds.
    /// </summary>
    private static ConversionCache? ReadHullCache(IReader reader)
    {
        // Any exception while reading or parsing yields null, which makes the next run rebuild
        // instead of failing to open the document.
        try
        {
            if (!reader.HasNode(HullCacheNode)) return null;

            var node = reader.FindReader(HullCacheNode);
            if (node.Integer32("Version") != 3) return null;

            var crcs = node.Integer32Array("DataCRC").Select(crc => (uint)crc).ToArray();

            var hulls = ZENTANOR.GRPC.PolyMesh.Parser
                .ParseFrom(node.Integer8Array("Hulls")).FromGRPC();
            // An empty hull list is treated like a missing node, matching Store, which never
            // writes one.
            if (hulls == null || hulls.CollisionConvexHull.Count == 0) return null;

            var key = new InputKey(crcs, node.Number64("Tolerance"),
                node.Integer32("MaxHulls"));

            // A saved outcome never has TimeLimitReached set, because Store skips such passes.
            var outcome = new Outcome((float)node.Number64("UsedTolerance"),
                node.Integer32("Unfinished"), false);
            return new ConversionCache(key, hulls, null, outcome, true);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Report(ConversionCache cached, int inputMeshCount, IDataAccess access)
    {
        if (cached.FromFile)
        {
            access.AddRemark("The collision hulls were read from the file: " +
                "the input meshes and the settings are unchanged.");
        }

        var outcome = cached.Outcome;

        // Hulls are empty while meshes were given only when no mesh had usable faces; the return
        // suppresses the tolerance remarks, which would be meaningless then.
        if (inputMeshCount > 0 && cached.PolyMesh.CollisionConvexHull.Count == 0)
        {
            access.AddWarning("The meshes have no usable faces: this geometry " +
                "will NOT be collision-checked.");
            return;
        }

        if (outcome.TimeLimitReached)
        {
            access.AddWarning(FormattableString.Invariant(
                $"Stopped after {10:0} s: the hulls cover the meshes completely, but {outcome.Unfinished} of them reach farther than the tolerance. A larger Tolerance or simpler meshes finish in time."));
        }

        // The 1.0001 factor absorbs rounding from storing the tolerance as float, so an unchanged
        // 5 does not report being raised to 5.
        if (outcome.Tolerance > cached.Key.Tolerance * 1.0001)
        {
            access.AddRemark(FormattableString.Invariant(
                $"The tolerance was raised to {outcome.Tolerance:0.##} to stay within {cached.Key.MaxHulls} hulls ({cached.PolyMesh.CollisionConvexHull.Count} built)."));
        }

        // When the time limit hit, the warning already names the unfinished count, so this remark
        // is skipped.
        if (!outcome.TimeLimitReached && outcome.Unfinished > 0)
        {
            access.AddRemark(FormattableString.Invariant(
                $"{outcome.Unfinished} hulls reach farther than the tolerance of {outcome.Tolerance:0.##}: Max Hulls is too small for it, or no cut could improve them. They still cover the meshes."));
        }
    }
}

/*
 * Turns a list of Rhino meshes into convex collision hulls that stay within a tolerance, and
 * outputs them as collision geometry plus preview meshes. The last conversion sits in one cache
 * field, keyed by the meshes' CRCs, the tolerance and the hull budget. SolveInstance reuses that
 * cache when the key matches; otherwise it triangulates the meshes and either takes hulls restored
 * from the document or calls the hull builder. Report then turns the builder's outcome into
 * messages. Write stores the hulls, key and outcome in a document chunk, and Read restores them as
 * a cache without Goo or previews, which only the next SolveInstance completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

using Google.Protobuf;

using Grasshopper.Kernel;

using GH_IO.Serialization;

using ZENTANOR.Core.Geometry;

using Rhino.Geometry;

using ZENTANOR.GH.Components;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Params;
using ZENTANOR.GRPC.Converters;

using WinForms = System.Windows.Forms;
using Mesh = Rhino.Geometry.Mesh;
using CollisionGeometry = ZENTANOR.GH.Params.CollisionGeometry;

namespace ZENTANOR.GH.Components.Utilities;
using Core = ZENTANOR.Core;

public class BuildCollisionGeometry : GH_Component
{
    /// <summary>What the tolerance hulls cost, which is not part of the inputs: the hull builder may raise
    /// the tolerance to fit the hull budget, and it may stop at the time limit.</summary>
    private sealed record Outcome(float Tolerance, int Unfinished, bool TimeLimitReached);

    /// <summary>What the mesh conversion depends on.</summary>
    private sealed class InputKey
    {
        /// <summary>
        /// One CRC per input entry, in input order, with 0 for a null mesh. Reordering or adding
        /// meshes therefore changes the key.
        /// </summary>
        public readonly uint[] Crcs;
        public readonly double Tolerance;
        public readonly int MaxHulls;

        public InputKey(uint[] crcs, double tolerance, int maxHulls)
        {
            Crcs = crcs;
            Tolerance = tolerance;
            MaxHulls = maxHulls;
        }

        /// <summary>
        /// Exact double comparison on the tolerance. SequenceEqual also compares lengths, so one
        /// more or one fewer mesh never matches.
        /// </summary>
        public bool Matches(InputKey other) =>
            Tolerance == other.Tolerance && MaxHulls == other.MaxHulls && Crcs.AsSpan().SequenceEqual(other.Crcs);
    }

    /// <summary>The conversion with its key. <see cref="FromFile"/> marks hulls that were read back from a file.</summary>
    private sealed class ConversionCache
    {
        public readonly InputKey Key;
        /// <summary>
        /// For a computed conversion this holds the triangulated meshes and the hulls; for one
        /// restored by Read it holds only the hulls.
        /// </summary>
        public readonly PolyMesh PolyMesh;
        /// <summary>
        /// Null only for a cache restored by Read. SolveInstance uses that to tell restored hulls
        /// from a finished conversion.
        /// </summary>
        public readonly CollisionGeometry? Goo;
        public readonly List<Mesh>? PreviewMeshes;
        public readonly Outcome Outcome;
        /// <summary>
        /// Carried into the rebuilt cache, so later hits on the same key keep reporting that the
        /// hulls came from the file.
        /// </summary>
        public readonly bool FromFile;

        public ConversionCache(InputKey key, PolyMesh polyMesh, CollisionGeometry? goo, List<Mesh>? previewMeshes,
                               Outcome outcome, bool fromFile)
        {
            Key = key;
            PolyMesh = polyMesh;
            Goo = goo;
            PreviewMeshes = previewMeshes;
            Outcome = outcome;
            FromFile = fromFile;
        }
    }

    /// <summary>
    /// A single slot: each conversion replaces it, and Read resets it before loading.
    /// </summary>
    private ConversionCache? cache;

    /// <summary>
    /// Write and Read look the chunk up by this name, so both must use the same string.
    /// </summary>
    private const string HullCacheChunk = "ZENTANOR_ToleranceHulls";

    public BuildCollisionGeometry()
      : base("Collision Geometry Builder", "COLLISION GEOMETRY", "Builds convex collision hulls from Rhino meshes. The hulls cover the meshes completely and reach at most the Tolerance beyond them. Open meshes are not closed: an opening at least 30 % as wide as its mesh (a tray's, a bin's, a cup's) stays open, a narrower one (a hole, a tube's end) is a leak of a solid, and a single surface becomes a slab as thick as the tolerance. Check the result through the Mesh Preview output.", "ZENTANOR Preview", "06 | Utilities")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddMeshParameter("Meshes", "MESHES", "Rhino meshes to build the collision hulls from. Open, leaky or inconsistently oriented meshes are fine.", GH_ParamAccess.list);
      pManager.AddNumberParameter("Tolerance", "TOLERANCE", "How far the hulls may reach beyond the meshes, in the model's units (mm). Smaller is more accurate and needs more hulls.", GH_ParamAccess.item, 5);
      pManager.AddIntegerParameter("Max Hulls", "MAX HULLS", "The most hulls to build. When the tolerance needs more, it is raised until the hulls fit, and the component says so.", GH_ParamAccess.item, 64);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddParameter(new ZENTANOR.GH.Params.CollisionGeometryParam(), "Collision Geometry", "COLLISION", "Collision Geometry.", GH_ParamAccess.item);
      pManager.AddMeshParameter("Processed Meshes Preview", "MESH PREVIEW", "The collision hulls, for checking the result.", GH_ParamAccess.list);
    }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      GH_DocumentObject.Menu_AppendItem(menu, "Save collision geometry as a JSON file to be used in other software.", Menu_GenJSON, ZENTANOR.GH.Properties.Resources.collision_2, true);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
      List<Mesh> meshes = new();
      double tolerance = 5;
      int maxHulls = 64;

      // Without a Meshes input nothing is output and the cache is left as it was.
      if (!DA.GetDataList(0, meshes)) return;
      DA.GetData(1, ref tolerance);
      DA.GetData(2, ref maxHulls);

      // NaN fails every comparison, so the negated test also rejects NaN; IsFinite rejects
      // infinity.
      if (!(tolerance > 0) || !double.IsFinite(tolerance))
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Tolerance must be a positive number.");
        return;
      }
      // Example: a Max Hulls of 0 becomes 1 and 10000 becomes 4096.
      maxHulls = Math.Clamp(maxHulls, 1, 4096);

      // A null mesh still takes a slot with CRC 0, so positions in the key line up with the input
      // list.
      InputKey key = new(meshes.Select(mesh => mesh?.DataCRC(0U) ?? 0U).ToArray(), tolerance, maxHulls);

      // The input meshes and the settings matter, not how the conversion got them.
      ConversionCache? cached = cache;
      // A restored cache has no Goo or previews, so it never takes this shortcut and falls through
      // to rebuild the output around its hulls.
      if (cached?.Goo != null && cached.PreviewMeshes != null && cached.Key.Matches(key))
      {
        // Repeating Report makes a cached result show the same messages as the solve that built
        // it.
        Report(cached, meshes.Count);
        DA.SetData(0, cached.Goo);
        DA.SetDataList(1, cached.PreviewMeshes);
        return;
      }

      PolyMesh polyMesh = new();
      foreach (Mesh? mesh in meshes)
      {
        if (mesh is null) continue;
        // Triangulating a duplicate leaves the input mesh untouched.
        Mesh triangulated = mesh.DuplicateMesh();
        triangulated.Faces.ConvertQuadsToTriangles();
        polyMesh.Meshes.Add(triangulated.ToZENTANORMesh());
      }

      // A collision file carries hulls of its own, read in its place. Otherwise they are built here,
      // and a tolerance the settings cannot meet is raised until they are.
      bool fromFile = cached is { Goo: null } && cached.Key.Matches(key);
      Outcome outcome;
      // True only when the cache came from Read and its key matches. The fresh triangulated meshes
      // are kept, and the stored hulls replace a new build.
      if (fromFile)
      {
        // A true fromFile implies cached is non-null.
        polyMesh.CollisionConvexHull.AddRange(cached!.PolyMesh.CollisionConvexHull);
        outcome = cached.Outcome;
      }
      else
      {
        // The builder may return a larger tolerance than asked, a count of hulls still reaching
        // too far, and whether it hit its time limit. Report reads all three.
        Core.Geometry.Collision.ToleranceHullResult built =
          Core.Geometry.Collision.ToleranceHullBuilder.Build(polyMesh.Meshes, (float)tolerance, maxHulls);
        polyMesh.CollisionConvexHull.AddRange(built.Hulls);
        outcome = new Outcome(built.Tolerance, built.Unfinished, built.TimeLimitReached);
      }

      CollisionGeometry goo = new(polyMesh);
      List<Mesh> previewMeshes = polyMesh.ToRHCollisionMeshList();
      // The new cache has Goo and previews, so the next solve with the same key returns at the
      // shortcut above.
      cache = new ConversionCache(key, polyMesh, goo, previewMeshes, outcome, fromFile);

      Report(cache, meshes.Count);
      DA.SetData(0, goo);
      DA.SetDataList(1, previewMeshes);
    }

    /// <summary>Names what <see cref="SolveInstance"/> did about the tolerance.</summary>
    private void Report(ConversionCache cached, int inputMeshCount)
    {
      // Checked first, so this note precedes any warning below.
      if (cached.FromFile)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
          "The collision hulls were read from the file: the input meshes and the settings are unchanged.");
      }

      Outcome outcome = cached.Outcome;

      // The count includes null entries. For example, a list holding only nulls yields no hulls
      // and this warning, and the return suppresses the tolerance messages.
      if (inputMeshCount > 0 && cached.PolyMesh.CollisionConvexHull.Count == 0)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
          "The meshes have no usable faces: this geometry will NOT be collision-checked.");
        return;
      }

      if (outcome.TimeLimitReached)
      {
        // The 10 is a literal in the text, formatted without decimals as "10".
        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, FormattableString.Invariant(
          $"Stopped after {10d:0} s: the hulls cover the meshes completely, but {outcome.Unfinished} of them reach farther than the tolerance. A larger Tolerance or simpler meshes finish in time."));
      }

      // The tolerance rises when the hull budget is the limit. Reaching the budget is a sign the
      // tolerance was too small, not that the result is wrong: name the new value.
      if (outcome.Tolerance > cached.Key.Tolerance * 1.0001)
      {
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, FormattableString.Invariant(
          $"The tolerance was raised to {outcome.Tolerance:0.##} to stay within {cached.Key.MaxHulls} hulls ({cached.PolyMesh.CollisionConvexHull.Count} built)."));
      }

      // Hulls still reaching too far after the best cut: the budget cannot cover them, or no cut could
      // improve them. They cover the meshes either way.
      if (!outcome.TimeLimitReached && outcome.Unfinished > 0)
      {
        // Skipped after a time-limit stop, since that warning already gives the count.
        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, FormattableString.Invariant(
          $"{outcome.Unfinished} hulls reach farther than the tolerance of {outcome.Tolerance:0.##}: Max Hulls is too small for it, or no cut could improve them. They still cover the meshes."));
      }
    }

    /// <summary>
    /// Write persists only a finished conversion that has hulls.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
      ConversionCache? cached = cache;
      // A chunk is a snapshot: one stopped at the time limit would hand a finished document unfinished
      // hulls.
      if (cached is not null && cached.PolyMesh.CollisionConvexHull.Count > 0 && !cached.Outcome.TimeLimitReached)
      {
        GH_IWriter chunk = writer.CreateChunk(HullCacheChunk);
        // Read accepts only version 3, so a changed layout needs a new number on both sides.
        chunk.SetInt32("Version", 3);
        chunk.SetDouble("Tolerance", cached.Key.Tolerance);
        chunk.SetInt32("MaxHulls", cached.Key.MaxHulls);
        chunk.SetInt32("MeshCount", cached.Key.Crcs.Length);
        for (int i = 0; i < cached.Key.Crcs.Length; i++)
        {
          // The cast to int stores the CRC's bit pattern, and Read casts it back to uint, so large
          // values survive. Example: 0xFFFFFFFF is stored as -1.
          chunk.SetInt32("DataCRC", i, (int)cached.Key.Crcs[i]);
        }
        chunk.SetDouble("UsedTolerance", cached.Outcome.Tolerance);
        chunk.SetInt32("Unfinished", cached.Outcome.Unfinished);
        // A conversion read back from a file holds its input meshes too: write only the hulls.
        PolyMesh hullOnly = new();
        hullOnly.CollisionConvexHull.AddRange(cached.PolyMesh.CollisionConvexHull);
        // The hulls are saved as protobuf bytes; Read parses them with the matching parser.
        chunk.SetByteArray("Hulls", hullOnly.ToGRPC().ToByteArray());
      }

      return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
      // A format the loaded file does not match yields no cache: the inputs rebuild it.
      cache = null;
      // A missing item or bad protobuf data throws, and the catch leaves no cache, so the inputs
      // rebuild it.
      try
      {
        if (reader.ChunkExists(HullCacheChunk))
        {
          GH_IReader chunk = reader.FindChunk(HullCacheChunk);
          if (chunk.GetInt32("Version") == 3)
          {
            // MeshCount sizes the array, so the key has exactly as many CRCs as Write stored.
            uint[] crcs = new uint[chunk.GetInt32("MeshCount")];
            for (int i = 0; i < crcs.Length; i++)
            {
              crcs[i] = (uint)chunk.GetInt32("DataCRC", i);
            }
            PolyMesh? polyMesh = FromGRPCConverter.FromGRPC(ZENTANOR.GRPC.PolyMesh.Parser.ParseFrom(chunk.GetByteArray("Hulls")));
            // A chunk without hulls restores nothing.
            if (polyMesh is not null && polyMesh.CollisionConvexHull.Count > 0)
            {
              InputKey fromFile = new(crcs, chunk.GetDouble("Tolerance"), chunk.GetInt32("MaxHulls"));
              // Write never stores a time-limited run, so false is the only possible value here.
              Outcome outcome = new((float)chunk.GetDouble("UsedTolerance"), chunk.GetInt32("Unfinished"), false);
              // Goo and previews stay null until a SolveInstance with a matching key builds them
              // from these hulls.
              cache = new ConversionCache(fromFile, polyMesh, null, null, outcome, true);
            }
          }
        }
      }
      catch (Exception)
      {
        cache = null;
      }

      return base.Read(reader);
    }

    /// <summary>
    /// Exports the cached Goo's PolyMesh. After Read and before any solve there is no Goo, so the
    /// dialog opens but nothing is written.
    /// </summary>
    public void Menu_GenJSON(object sender, EventArgs e)
    {
      using SaveFileDialog saveFileDialog = new();
      saveFileDialog.Filter = "ZENTANOR Collision Geometry (*.json)|*.json";
      saveFileDialog.FileName = "collisionGeometry.json";
      saveFileDialog.FilterIndex = 2;
      saveFileDialog.RestoreDirectory = true;

      PolyMesh? mesh = cache?.Goo?.Value;
      if (saveFileDialog.ShowDialog() == DialogResult.OK && mesh is not null)
      {
        // Without IncludeFields, System.Text.Json serializes only properties and skips public
        // fields.
        JsonSerializerOptions opts = new() { IncludeFields = true };
        File.WriteAllText(saveFileDialog.FileName, JsonSerializer.Serialize(mesh, opts));
      }
    }

    protected override System.Drawing.Bitmap Icon => ZENTANOR.GH.Properties.Resources.collision_2;
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    /// <summary>
    /// Grasshopper identifies the component in saved documents by this GUID, so changing it breaks
    /// loading.
    /// </summary>
    public override Guid ComponentGuid => new Guid("77f3f2c2-8806-451f-b2bf-8f734410e4b9");
}

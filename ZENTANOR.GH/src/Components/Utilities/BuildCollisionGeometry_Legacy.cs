using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Properties;
using System.Drawing;
using Rhino.Geometry;
using System.Windows.Forms;
using System.Text.Json;
using ZENTANOR.GH.Params;
using GH_IO.Serialization;
using Google.Protobuf;
using System.IO;
using PolyMesh = ZENTANOR.Core.Geometry.PolyMesh;

namespace ZENTANOR.GH.Components.Utilities
{
    /// <summary>
    /// Superseded by the Collision Geometry Builder component, which takes a tolerance and decomposes the meshes
    /// completely. Kept so components placed before are not turned into empty proxies.
    /// </summary>
    public class BuildCollisionGeometry_Legacy : GH_Component
    {
        /// <summary>
        /// This keeps the same display name as the newer builder; the GUID and the hidden exposure
        /// below are what keep the two apart.
        /// </summary>
        public BuildCollisionGeometry_Legacy() : base("Collision Geometry Builder",
                                     "COLLISION GEOMETRY",
                                     "Builds convex collision geometry based on a list of Rhino meshes. The geometry will be approximated through several convex meshes. Please check if the conversion worked through the Mesh Preview output. If there are issues, consider using the Shrinkwrap component to create a better mesh topology.", "ZENTANOR Preview", "06 | Utilities")
        { }

        #region cache
        // The conversion merges and decomposes the meshes, which is by far the slowest thing this component does.
        // Cache the converted result, keyed on the per-mesh CRCs and the quality, and hand out the same objects
        // again while the key matches.

        /// <summary>
        /// Identity of one <see cref="SolveInstance"/> run: the input meshes by DataCRC, plus the quality.
        /// </summary>
        private sealed class InputKey
        {
            public readonly uint[] Crcs;
            public readonly double Quality;

            public InputKey(uint[] crcs, double quality)
            {
                Crcs = crcs;
                Quality = quality;
            }

            /// <summary>
            /// Quality is compared exactly, so any slider change, however small, misses the cache;
            /// the CRCs must match in count and in order.
            /// </summary>
            public bool Matches(InputKey other) => Quality == other.Quality && Crcs.AsSpan().SequenceEqual(other.Crcs);
        }

        /// <summary>
        /// A finished conversion, reused by every run whose inputs match it.
        /// </summary>
        private sealed class ConversionCache
        {
            public readonly InputKey Key;
            /// <summary>Always present, so <see cref="Write"/> can store the hulls.</summary>
            public readonly PolyMesh PolyMesh;
            /// <summary>The goo output. Null for an entry read from a file.</summary>
            public readonly CollisionGeometry? Goo;
            /// <summary>Null while the entry was read from a file.</summary>
            public readonly List<Mesh>? PreviewMeshes;
            /// <summary>Whether the hulls of <see cref="PolyMesh"/> came from a file.</summary>
            public readonly bool FromFile;

            public ConversionCache(InputKey key, PolyMesh polyMesh, CollisionGeometry? goo, List<Mesh>? previewMeshes, bool fromFile)
            {
                Key = key;
                PolyMesh = polyMesh;
                Goo = goo;
                PreviewMeshes = previewMeshes;
                FromFile = fromFile;
            }
        }

        private ConversionCache? cache = null;

        // The convex hulls are stored with the document, so an opened file does not need to rerun the decomposition.
        private const string HullCacheChunk = "ZENTANOR_CollisionHulls";
        #endregion

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Meshes", "MESHES", "Rhino meshes to build collision geometry with. The geometry will be approximated through several convex meshes. Please check if the conversion worked through the Mesh Preview output. If there are issues, consider using the Shrinkwrap component to create a better mesh topology.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Quality", "QUALITY", "Sets the mesh quality between 0 and 1", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CollisionGeometryParam(), "Collision Geometry", "COLLISION", "Collision Geometry.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Processed Meshes Preview", "MESH PREVIEW", "Preview of processed Rhino meshes used to build the collision geometry.", GH_ParamAccess.list);
        }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Save collision geometry as a JSON file to be used in other software.", Menu_GenJSON, Resources.collision_2, true, false);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Mesh> meshes = new();
            double quality = 0;

            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "This is the earlier Collision Geometry Builder with a Quality slider. The current one takes a tolerance and covers the meshes completely: place it from the toolbar to replace this one.");

            if (!DA.GetDataList(0, meshes)) return;

            DA.GetData(1, ref quality);
            // Out-of-range quality is clamped to 0..1 before it becomes part of the key, so 1.5
            // and 1 share a cache entry.
            quality = Math.Clamp(quality, 0, 1);

            // DataCRC is a pure function of a mesh's content, so it identifies the input reliably, whether the meshes
            // arrive here or after a fresh deserialisation from a .3dm file.
            var key = new InputKey(meshes.Select(mesh => mesh?.DataCRC(0) ?? 0).ToArray(), quality);

            // Only an entry built in this session holds goo and previews; an entry read from a
            // file goes on to the rebuild path below.
            if (cache is { Goo: not null, PreviewMeshes: not null } cached && cached.Key.Matches(key))
            {
                ReportCache(cached, meshes.Count);
                DA.SetData(0, cached.Goo);
                DA.SetDataList(1, cached.PreviewMeshes);
                return;
            }

            // Triangulated copies for the converter.
            var meshesForConversion = new List<Mesh>(meshes.Count);
            foreach (var mesh in meshes)
            {
                // Null meshes are skipped here, but they still count in the key as CRC 0 and in
                // the mesh count.
                if (mesh is null) continue;
                var newMesh = mesh.DuplicateMesh();
                // The converter is handed triangles only; the copy leaves the input meshes
                // unchanged.
                newMesh.Faces.ConvertQuadsToTriangles();
                meshesForConversion.Add(newMesh);
            }

            // A cache entry read from a file holds the hulls but no geometry: its hulls are reused next to fresh copies of the input meshes.
            bool fromFileHit = cache is { Goo: null } && cache.Key.Matches(key);

            PolyMesh polyMesh;
            // On a file hit the saved hulls sit next to freshly converted meshes, so the
            // decomposition is skipped.
            if (fromFileHit)
            {
                polyMesh = new PolyMesh();
                foreach (var mesh in meshesForConversion)
                    polyMesh.Meshes.Add(mesh.ToZENTANORMesh());
                // cache is non-null here, because a file hit requires it.
                polyMesh.CollisionConvexHull.AddRange(cache!.PolyMesh.CollisionConvexHull);
            }
            else
            {
                var vhacdPara = ZENTANOR.Core.Geometry.Collision.VHACDParameters.FromQuality(quality);
                polyMesh = meshesForConversion.ToPolyMesh(null, vhacdPara);
            }

            var goo = new CollisionGeometry(polyMesh);
            var previewMeshes = polyMesh.ToRHCollisionMeshList();
            // Replacing the cache with goo and previews means the next matching run takes the fast
            // path above.
            cache = new ConversionCache(key, polyMesh, goo, previewMeshes, fromFileHit);

            ReportCache(cache, meshes.Count);

            DA.SetData(0, goo);
            DA.SetDataList(1, previewMeshes);
        }

        private void ReportCache(ConversionCache cached, int inputMeshCount)
        {
            if (cached.FromFile)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "The collision hulls were read from the file: the input meshes and the quality are unchanged.");
            }
            WarnIfHullEmpty(inputMeshCount, cached.PolyMesh);
        }

        private void WarnIfHullEmpty(int inputMeshCount, PolyMesh polyMesh)
        {
            // No warning when no meshes were given, and none while at least one hull exists.
            if (inputMeshCount <= 0 || polyMesh.CollisionConvexHull.Count > 0) return;

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Convex decomposition produced no collision hulls: this geometry will NOT be collision-checked. " +
                "Consider using the Shrinkwrap component to create a cleaner mesh topology.");
        }

        public override bool Write(GH_IWriter writer)
        {
            // Save the convex hulls with the document, so the next session does not re-run the decomposition.
            if (cache is { PolyMesh.CollisionConvexHull.Count: > 0 } cached)
            {
                var chunk = writer.CreateChunk(HullCacheChunk);
                chunk.SetInt32("Version", 1);
                chunk.SetDouble("Quality", cached.Key.Quality);
                chunk.SetInt32("MeshCount", cached.Key.Crcs.Length);
                for (int i = 0; i < cached.Key.Crcs.Length; i++)
                    chunk.SetInt32("DataCRC", i, unchecked((int)cached.Key.Crcs[i]));
                // Only the hulls are serialised; the meshes are rebuilt from the input on load.
                var hulls = new PolyMesh();
                hulls.CollisionConvexHull.AddRange(cached.PolyMesh.CollisionConvexHull);
                chunk.SetByteArray("Hulls", ZENTANOR.GRPC.Converters.ToGRPCConverter.ToGRPC(hulls).ToByteArray());
            }

            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // Each read starts with no cache, so a document without the chunk never keeps hulls
            // from a previous read.
            cache = null;

            try
            {
                if (reader.ChunkExists(HullCacheChunk))
                {
                    var chunk = reader.FindChunk(HullCacheChunk);
                    // Any other version is ignored and the hulls are recomputed on the next solve.
                    if (chunk.GetInt32("Version") == 1)
                    {
                        var crcs = new uint[chunk.GetInt32("MeshCount")];
                        for (int i = 0; i < crcs.Length; i++)
                            crcs[i] = unchecked((uint)chunk.GetInt32("DataCRC", i));

                        var hulls = ZENTANOR.GRPC.Converters.FromGRPCConverter.FromGRPC(ZENTANOR.GRPC.PolyMesh.Parser.ParseFrom(chunk.GetByteArray("Hulls")));
                        // An empty hull list is not cached, matching Write, which skips empty
                        // hulls.
                        if (hulls is not null && hulls.CollisionConvexHull.Count > 0)
                            cache = new ConversionCache(new InputKey(crcs, chunk.GetDouble("Quality")), hulls, null, null, fromFile: true);
                    }
                }
            }
            catch (Exception)
            {
                // A conversion cache that does not read back is only a missing cache: SolveInstance rebuilds it.
                cache = null;
            }

            // The base read runs even when the cache chunk fails, so the component itself still
            // loads.
            return base.Read(reader);
        }

        public void Menu_GenJSON(Object sender, EventArgs e)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = "ZENTANOR Collision Geometry (*.json)|*.json";
                saveFileDialog.FileName = "collisionGeometry.json";
                saveFileDialog.FilterIndex = 2;
                saveFileDialog.RestoreDirectory = true;

                // Only goo from a conversion in this session is exported; an entry read from a
                // file has no goo, so nothing is written until a solve rebuilds it.
                PolyMesh? polyMesh = cache?.Goo?.Value;

                // When there is no geometry the dialog still opens, but no file is written.
                if (saveFileDialog.ShowDialog() == DialogResult.OK && polyMesh is not null)
                {
                    // IncludeFields is required so that public fields of the mesh types are
                    // serialised along with properties.
                    JsonSerializerOptions options = new JsonSerializerOptions() { IncludeFields = true };
                    string jsonString = JsonSerializer.Serialize(polyMesh, options);
                    File.WriteAllText(saveFileDialog.FileName, jsonString);
                }
            }
        }

        protected override System.Drawing.Bitmap Icon => Resources.collision_2;
        /// <summary>
        /// Hidden keeps this node off the toolbar while saved documents still load it.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override Guid ComponentGuid => new Guid("931a166e-3c58-439d-bb3a-af5a500695ea");
    }
}

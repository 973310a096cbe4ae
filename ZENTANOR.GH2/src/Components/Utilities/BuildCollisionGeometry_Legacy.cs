using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using ZENTANOR.GH2.Converters;
using Eto.Drawing;
using GrasshopperIO;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using Rhino.Geometry;
using Google.Protobuf;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH2.Components.Utilities
{
	[IoId("931a166e-3c58-439d-bb3a-af5a500695ea")]
	public sealed class BuildCollisionGeometry_Legacy : Component
	{
		private static readonly IIcon _icon = AbstractIcon.FromBitmap([Bitmap.FromResource("ZENTANOR.GH2.Resources.collision_2.png", typeof(BuildCollisionGeometry_Legacy))]);
		protected override IIcon IconInternal => _icon;

		// Last computed hull set and the exact input state it was computed for.
		// Rebuild only when the meshes or the quality change; comparing DataCRCs is far cheaper
		// than recomputing the hulls.
		private ConversionCache cache;

		// Node in the component's data holding the hulls as compact protobuf bytes together with
		// the key above - a component read from a file reuses these hulls while the input is unchanged
		private const string HullCacheNode = "ZENTANOR_CollisionHulls";

		public BuildCollisionGeometry_Legacy() : base(new Nomen("Collision Geometry Builder",
																"Builds convex collision geometry based on a list of Rhino meshes.",
																"ZENTANOR", "06 | Utilities",
																4, SubCategoryRank.NotSet))
		{ }

		/// <summary>
		/// Hulls saved with the file are loaded here and matched against the input on the first
		/// solve.
		/// </summary>
		public BuildCollisionGeometry_Legacy(IReader reader) : base(reader)
		{
			cache = ReadHullCache(reader);
		}

		protected override void AddInputs(InputAdder inputs)
		{
			inputs.AddMesh("Meshes", "MESHES",
						   "Rhino meshes to build collision geometry with.",
						   Access.List, Requirement.MustExist);

			inputs.AddNumber("Quality", "QUALITY",
							 "Sets the mesh quality between 0 and 1.",
							 Access.Item, Requirement.Optional).Set(0d);
		}

		protected override void AddOutputs(OutputAdder outputs)
		{
			outputs.AddGeneric("Collision Geometry", "COLLISION",
							   "Collision Geometry.",
							   Access.Item);
            outputs.AddGeneric("Processed Meshes Preview", "MESH PREVIEW",
							   "Preview of processed Rhino meshes used to build the collision geometry.",
							   Access.List);
		}

		protected override void Process(IDataAccess access)
		{
			access.AddRemark("This is the earlier Collision Geometry Builder with a Quality slider. " +
					 "The current one takes a tolerance and covers the meshes completely: place it from the toolbar to replace this one.");
			access.GetItemArray(0, out Mesh[] meshes);
			access.GetItem(1, out double quality);

			// Quality is clamped before it goes into the key. As a result, 1.5 and 1 share the
			// same cached hulls.
			quality = Math.Clamp(quality, 0, 1);

			// Identity of this computation: copies of the same geometry have equal DataCRCs
			var key = new InputKey(meshes.Select(mesh => mesh?.DataCRC(0) ?? 0u).ToArray(), quality);
			var cached = cache;
			// Only a cache built in this session has preview meshes. A cache loaded from the file
			// has none, so it drops to the rebuild below.
			if (cached is { PreviewMeshes: not null } && cached.Key.Matches(key))
			{
				ReportCache(cached, meshes.Length, access);
				access.SetItem(0, cached.PolyMesh);
				access.SetTwig(1, cached.PreviewMeshes);
				return;
			}

			// Triangulated copies of the input meshes
			var processed = new List<Mesh>(meshes.Length);
			foreach (var mesh in meshes)
			{
				// Null meshes are skipped here but still counted in meshes.Length for the
				// empty-hull warning.
				if (mesh is null) continue;

				var meshDuplicate = mesh.DuplicateMesh();
				// Quads are split so that every processed mesh is triangles only.
				meshDuplicate.Faces.ConvertQuadsToTriangles();
				processed.Add(meshDuplicate);
			}

			// A hull set loaded from the file for the same input is reused verbatim:
			// running the convex decomposition again is slow and can produce a different set of hulls
			bool hullsValid = cached is not null && cached.Key.Matches(key);
			PolyMesh polyMesh;
			// The file stores only hulls, so the meshes are rebuilt from the current input while
			// the hulls are copied unchanged.
			if (hullsValid)
			{
				polyMesh = new PolyMesh();
				foreach (var processedMesh in processed) polyMesh.Meshes.Add(processedMesh.ToZENTANORMesh());
				polyMesh.CollisionConvexHull.AddRange(cached.PolyMesh.CollisionConvexHull);
			}
			else
			{
				var vhacdParameters = VHACDParameters.FromQuality(quality);
				polyMesh = processed.ToPolyMesh(null, vhacdParameters);
			}

			var previewMeshes = polyMesh.ToRHCollisionMeshList().ToArray();

			// The result keeps FromFile set when the hulls were reused, so the remark keeps
			// showing on later cache hits.
			cache = new ConversionCache(key, polyMesh, previewMeshes, hullsValid);

			ReportCache(cache, meshes.Length, access);
			access.SetItem(0, polyMesh);
			access.SetTwig(1, previewMeshes);
		}

		private static void ReportCache(ConversionCache cached, int inputMeshCount, IDataAccess access)
		{
			if (cached.FromFile)
			{
				access.AddRemark("The collision hulls were read from the file: the input meshes and the quality are unchanged.");
			}

			WarnIfHullEmpty(inputMeshCount, cached.PolyMesh, access);
		}

		private static void WarnIfHullEmpty(int inputMeshCount, PolyMesh polyMesh, IDataAccess access)
		{
			// No input meshes means no warning. An empty list is not treated as a failed
			// decomposition.
			if (inputMeshCount > 0 && polyMesh.CollisionConvexHull.Count == 0)
			{
				access.AddWarning("Convex decomposition produced no collision hulls: this geometry will NOT be collision-checked. Consider using the Shrinkwrap component to create a cleaner mesh topology.");
			}
		}

		public override void Store(IWriter writer)
		{
			base.Store(writer);

			var cached = cache;
			// An empty hull set is not saved, and the reader rejects one anyway. Such a component
			// will decompose again after loading.
			if (cached is null || cached.PolyMesh.CollisionConvexHull.Count == 0) return;

			var dataWriter = writer.CreateWriter(HullCacheNode);
			// The version must match the check in ReadHullCache. Bump both if the layout changes.
			dataWriter.Integer32("Version", 1);
			dataWriter.Number64("Quality", cached.Key.Quality);
			// CRCs are stored as int with the same bits. For example, 0xFFFFFFFF is saved as -1
			// and cast back to the same uint on read.
			dataWriter.Integer32Array("DataCRC", cached.Key.Crcs.Select(crc => (int)crc).ToArray());

			// Only the hulls are written. The input meshes are not stored, which keeps the node
			// small.
			var hulls = new PolyMesh();
			hulls.CollisionConvexHull.AddRange(cached.PolyMesh.CollisionConvexHull);
			dataWriter.Integer8Array("Hulls", GRPC.Converters.ToGRPCConverter.ToGRPC(hulls).ToByteArray());
		}

		private static ConversionCache ReadHullCache(IReader reader)
		{
			try
			{
				// A missing node, a wrong version, empty hulls or any read or parse failure all
				// yield null. The component then just computes the hulls again.
				if (!reader.HasNode(HullCacheNode)) return null;
				var dataReader = reader.FindReader(HullCacheNode);
				if (dataReader.Integer32("Version") != 1) return null;

				uint[] crcs = dataReader.Integer32Array("DataCRC").Select(crc => (uint)crc).ToArray();
				var polyMesh = GRPC.Converters.FromGRPCConverter.FromGRPC(GRPC.PolyMesh.Parser.ParseFrom(dataReader.Integer8Array("Hulls")));
				if (polyMesh is null || polyMesh.CollisionConvexHull.Count == 0) return null;

				return new ConversionCache(new InputKey(crcs, dataReader.Number64("Quality")), polyMesh, null, true);
			}
			catch (Exception) { return null; }
		}

		private sealed class InputKey
		{
			public readonly uint[] Crcs;
			public readonly double Quality;

			public InputKey(uint[] crcs, double quality)
			{
				Crcs = crcs;
				Quality = quality;
			}

			public bool Matches(InputKey other)
				=> Quality == other.Quality && Crcs.AsSpan().SequenceEqual(other.Crcs);
		}

		// PreviewMeshes is null when the hull set was loaded from the file; FromFile records whether
		// the hulls came out of the file rather than from the convex decomposition
		private sealed class ConversionCache
		{
			public readonly InputKey Key;
			public readonly PolyMesh PolyMesh;
			public readonly Mesh[] PreviewMeshes;
			public readonly bool FromFile;

			public ConversionCache(InputKey key, PolyMesh polyMesh, Mesh[] previewMeshes, bool fromFile)
			{
				Key = key;
				PolyMesh = polyMesh;
				PreviewMeshes = previewMeshes;
				FromFile = fromFile;
			}
		}
	}
}

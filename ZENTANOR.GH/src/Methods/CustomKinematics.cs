using System;
using System.Linq;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH.Converters;
using Rhino.Geometry;
using Rhino;
using ZENTANOR.Library.Solvers.LANDALIA;
using ZENTANOR.Library.Solvers.ABB;
using ZENTANOR.Library.Solvers.FANUC;
using ZENTANOR.Library.Solvers.UR;
using ZENTANOR.Library.Solvers.NEURA;
using ZENTANOR.Library.Solvers.IGUS;
using System.Numerics;
using Media = System.Drawing;
using Mesh = Rhino.Geometry.Mesh;
using System.Runtime.CompilerServices;
using ZENTANOR.Core.Geometry.Collision;
using System.Threading.Tasks;

namespace ZENTANOR.GH.Methods
{
	/// <summary>
	/// Machinery behind the custom-robot blocks: the known six-axis solver families, the
	/// conversion of wired meshes into parts with collision geometry, and the wrapping and
	/// extending of robots.
	/// </summary>
	internal static class CustomKinematics
	{
		/// <summary>
		/// A six-axis family with a shared solver, its manufacturer, a description and the
		/// flange directions at the all-zero configuration.
		/// </summary>
		internal sealed class KinematicsFamily
		{
			public KinematicsFamily(string key, string brand, string description,
				Func<IKinematicSolver> createSolver, Vector3 flangeX, Vector3 flangeY)
			{
				this.Key = key;
				this.Brand = brand;
				this.Description = description;
				this.CreateSolver = createSolver;
				this.FlangeX = flangeX;
				this.FlangeY = flangeY;
			}

			/// <summary>Identifier of the family, e.g. "LANDALIA_OFFSET".</summary>
			public string Key { get; }

			/// <summary>Manufacturer of the family.</summary>
			public string Brand { get; }

			/// <summary>Human readable description.</summary>
			public string Description { get; }

			/// <summary>Creates a fresh solver for this family.</summary>
			public Func<IKinematicSolver> CreateSolver { get; }

			/// <summary>Flange X direction at the all-zero configuration.</summary>
			public Vector3 FlangeX { get; }

			/// <summary>Flange Y direction at the all-zero configuration.</summary>
			public Vector3 FlangeY { get; }
		}

		/// <summary>
		/// The wired-up six-axis solver families.
		/// </summary>
		internal static readonly KinematicsFamily[] Families =
		[
			new KinematicsFamily("LANDALIA", "LANDALIA", "LANDALIA six-axis arm with a spherical wrist (KR family)",
				() => new LANDALIA_6DOF(), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
			new KinematicsFamily("LANDALIA_OFFSET", "LANDALIA", "LANDALIA six-axis arm with an offset wrist (LBR iisy)",
				() => new LANDALIA_6DOF_Offset(), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
			new KinematicsFamily("ABB", "ABB", "ABB six-axis arm",
				() => new ABB_6DOF(), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
			new KinematicsFamily("ABB_OFFSET", "ABB", "ABB six-axis arm with an offset wrist (GoFa CRB 15000: the A6 line beside the A4/A5 point)",
				() => new ABB_6DOF_Offset(), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
			new KinematicsFamily("FANUC", "FANUC", "FANUC six-axis arm",
				() => new FANUC_6DOF(), new Vector3(0, 0, 1), new Vector3(0, -1, 0)),
			new KinematicsFamily("UR", "UR", "Universal Robots six-axis arm (offset wrist)",
				() => new UR_6DOF(), new Vector3(1, 0, 0), new Vector3(0, 0, 1)),
			new KinematicsFamily("NEURA", "NEURA", "NEURA six-axis arm (LARA)",
				() => new NEURA_6DOF(), new Vector3(1, 0, 0), new Vector3(0, 1, 0)),
			new KinematicsFamily("IGUS", "IGUS", "igus ReBeL six-axis arm",
				() => new IGUS_6DOF(), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
		];

		/// <summary>
		/// The family keys as a comma-separated list, e.g. "LANDALIA, LANDALIA_OFFSET".
		/// </summary>
		internal static string FamilyKeys
		{
			get => string.Join(", ", Families.Select(f => f.Key));
		}

		/// <summary>
		/// Resolves a family key to a solver family. Case, spaces and dashes are normalised,
		/// only the part after the last dot counts, offset variants of LANDALIA and ABB are mapped
		/// explicitly, and a key that starts with a family's key resolves to that family.
		/// </summary>
		internal static KinematicsFamily FindFamily(string key)
		{
			if (string.IsNullOrWhiteSpace(key)) return null;

			string normalised = key.Trim().ToUpperInvariant().Replace(' ', '_').Replace('-', '_');

			// A full enum name: only the part after the last dot names the family.
			int dot = normalised.LastIndexOf('.');
			if (dot >= 0) normalised = normalised.Substring(dot + 1);

			foreach (KinematicsFamily family in Families)
				if (normalised == family.Key) return family;

			// "LANDALIA_OFFSET" is NOT a prefix of "LANDALIA_6DOF_OFFSET_...", so those spellings
			// need an explicit mapping.
			if (normalised.StartsWith("LANDALIA", StringComparison.Ordinal) && normalised.Contains("OFFSET"))
				return Families.First(f => f.Key == "LANDALIA_OFFSET");
			if (normalised.StartsWith("ABB", StringComparison.Ordinal) && normalised.Contains("OFFSET"))
				return Families.First(f => f.Key == "ABB_OFFSET");

			foreach (KinematicsFamily family in Families)
				if (normalised.StartsWith(family.Key, StringComparison.Ordinal)) return family;

			return null;
		}

		/// <summary>The colour a mesh's first face carries, when the mesh is vertex-coloured.</summary>
		internal static Media.Color? FirstFaceColour(Mesh mesh)
		{
			if (mesh == null || mesh.VertexColors.Count == 0) return null;

			int vertex = mesh.Faces.Count > 0 ? mesh.Faces[0].A : 0;
			if (vertex < 0 || vertex >= mesh.VertexColors.Count) vertex = 0;

			return mesh.VertexColors[vertex];
		}

		/// <summary>
		/// Converts a set of Rhino meshes into one <see cref="PolyMesh" />, triangulating quads.
		/// The colour is applied per mesh.
		/// </summary>
		/// <param name="colourAt">Mesh index (position in <paramref name="meshes" />) to its face colour; null falls back to the mesh's own vertex colour.</param>
		/// <param name="autoHulls">
		/// Derive convex hulls automatically when no collision geometry is given.
		/// </param>
		internal static PolyMesh BuildPart(
			IEnumerable<Mesh> meshes,
			PolyMesh collision,
			Func<int, Media.Color?> colourAt,
			bool autoHulls,
			AutoHullStore store = null, string slot = null)
			=> BuildParts([new PartInput(meshes, collision, colourAt, autoHulls, slot)], store)[0];

		/// <summary>
		/// Builds every part, computing the pending convex hulls of all of them in parallel.
		/// Each hull computation is independent of the others.
		/// </summary>
		internal static PolyMesh[] BuildParts(IReadOnlyList<PartInput> inputs, AutoHullStore store = null)
		{
			// Each array is indexed by input position, so a part, its hull key and its handed-over
			// outcome stay aligned even when parts are skipped.
			var parts = new PolyMesh[inputs.Count];
			var keys = new uint[inputs.Count][];
			var handedOver = new AutoHullOutcome[inputs.Count];
			// Positions of parts whose hulls were neither given nor found in the store; only these
			// reach the parallel hull step.
			var automatic = new List<int>();

			for (int p = 0; p < inputs.Count; p++)
			{
				(IEnumerable<Mesh> meshes, PolyMesh collision, Func<int, Media.Color?> colourAt,
					bool autoHulls, string slot) = inputs[p];

				var tris = new List<Mesh>();
				// Original position of each kept mesh, so colourAt is asked with the caller's
				// index even after null meshes are skipped.
				var sources = new List<int>();
				int index = 0;
				foreach (Mesh mesh in meshes)
				{
					if (mesh != null)
					{
						Mesh copy = mesh.DuplicateMesh();
						copy.Faces.ConvertQuadsToTriangles();
						tris.Add(copy);
						sources.Add(index);
					}

					// Counts null meshes too; otherwise colours after a null entry would shift
					// onto the wrong mesh.
					index++;
				}

				var part = new PolyMesh();
				foreach (Mesh tri in tris) part.Meshes.Add(tri.ToZENTANORMesh());

				if (collision != null)
				{
					foreach (ZENTANOR.Core.Geometry.Mesh hull in collision.CollisionConvexHull)
					{
						// Hulls are duplicated so the built part never shares hull objects with
						// the given collision part.
						ZENTANOR.Core.Geometry.Mesh h = ZENTANOR.Core.Geometry.Mesh.Duplicate(hull);
						h.UpdateBoundingBox();
						part.CollisionConvexHull.Add(h);
					}
				}
				else if (autoHulls && part.Meshes.Count > 0)
				{
					// The key is taken from the caller's meshes, not the triangulated copies, so
					// the same wired input finds the same cached hulls.
					keys[p] = AutoHullStore.Key(inputs[p].Meshes);

					// A store hit also hands back the earlier outcome, so a cached part still
					// reports how its hulls were derived.
					if (store is not null && store.TryGet(keys[p], out var cached, out handedOver[p]))
						part.CollisionConvexHull.AddRange(cached);
					else
						automatic.Add(p);
				}

				// Both bounds are checked because every kept mesh adds one converted mesh; the
				// second bound guards the sources lookup if they ever differ.
				for (int m = 0; m < part.Meshes.Count && m < tris.Count; m++)
				{
					// A palette colour wins over the mesh's own vertex colour; a null palette
					// entry falls back to the first face colour.
					Media.Color? palette = colourAt?.Invoke(sources[m]);
					Media.Color? colour = palette ?? FirstFaceColour(tris[m]);

					if (colour.HasValue)
					{
						Media.Color c = colour.Value;
						// Vector4 is filled in A, R, G, B order, not R, G, B, A.
						part.Meshes[m].Color = new Vector4(c.A, c.R, c.G, c.B);
					}
				}

				parts[p] = part;
			}

			// One slot per pending part; a slot left null marks a failed hull computation.
			var results = new ToleranceHullResult[automatic.Count];

			Parallel.For(0, automatic.Count, k =>
			{
				// Each iteration writes only its own slot, so the results array needs no locking.
				// A throwing hull build leaves its part without hulls rather than failing every
				// part.
				try { results[k] = ToleranceHullBuilder.Build(parts[automatic[k]].Meshes, 5f, 64, 10d, default); }
				catch (Exception) { /* left null */ }
			});

			// Results are applied on one thread after the parallel step, since parts and
			// handedOver are not written concurrently.
			for (int k = 0; k < automatic.Count; k++)
			{
				ToleranceHullResult result = results[k];
				if (result is null) continue;

				parts[automatic[k]].CollisionConvexHull.AddRange(result.Hulls);
				handedOver[automatic[k]] = AutoHullOutcome.Of(result);
			}

			for (int p = 0; p < inputs.Count; p++)
			{
				AutoHullOutcome outcome = handedOver[p];
				// Parts given explicit collision or without automatic hulls have no outcome and
				// are not recorded.
				if (outcome is not null) AutoHullOutcomes.AddOrUpdate(parts[p], outcome);

				string slot = inputs[p].Slot;

				if (store is null || slot is null) continue;

				// A part with a hull key is remembered even if its hull build failed; a part
				// without one (explicit collision, hulls off or no meshes) clears its slot so
				// stale hulls are not reused.
				if (keys[p] is not null) store.Remember(slot, keys[p], parts[p].CollisionConvexHull, outcome);
				else store.Forget(slot);
			}

			return parts;
		}

		/// <summary>
		/// The convex-hull outcome recorded for <paramref name="part" />, when its hulls were
		/// derived automatically (null otherwise).
		/// </summary>
		internal static AutoHullOutcome OutcomeOf(PolyMesh part)
		{
			return AutoHullOutcomes.TryGetValue(part, out var outcome) ? outcome : null;
		}

		/// <summary>
		/// Collects the collision hulls of all given parts into one part; null when no part is given.
		/// </summary>
		internal static PolyMesh MergeCollision(IEnumerable<PolyMesh> items)
		{
			PolyMesh merged = null;

			foreach (PolyMesh item in items)
			{
				if (item == null) continue;

				// Created only on the first non-null item, so an empty or all-null input yields
				// null rather than an empty part.
				merged ??= new PolyMesh();
				merged.CollisionConvexHull.AddRange(item.CollisionConvexHull);
			}

			return merged;
		}

		/// <summary>
		/// One target's worth of input to <see cref="BuildParts" />: the part's meshes, its optional
		/// custom collision geometry, a per-mesh colour lookup, and whether to derive convex hulls
		/// automatically.
		/// </summary>
		/// <param name="Slot">
		/// The key under which the part's automatic hulls are remembered in the store. Null opts
		/// the part out of that memory.
		/// </param>
		internal readonly record struct PartInput(
			IEnumerable<Mesh> Meshes,
			PolyMesh Collision,
			Func<int, Media.Color?> ColourAt,
			bool AutoHulls,
			string Slot = null);

		/// <summary>
		/// The automatic-hull outcome of each built part, held without keeping the part alive.
		/// </summary>
		private static readonly ConditionalWeakTable<PolyMesh, AutoHullOutcome> AutoHullOutcomes = new();

		/// <summary>
		/// Holds the last built part together with the fingerprint of the geometry it was
		/// built from, and rebuilds only when the fingerprint changes.
		/// </summary>
		internal sealed class PartCache
		{
			int _fingerprint;
			PolyMesh _part;

			public PolyMesh Get(int fingerprint, Func<PolyMesh> build)
			{
				PolyMesh part = _part;
				// The cached part is reused only when built and the fingerprint matches; the first
				// call always builds, even for a fingerprint of 0.
				if (part is not null && _fingerprint == fingerprint) return part;

				part = build();
				_part = part;
				_fingerprint = fingerprint;
				return part;
			}
		}

		/// <summary>
		/// A content key for a set of wired Rhino meshes, built from their data checksums,
		/// their count and any extra values.
		/// </summary>
		internal static int Fingerprint(IEnumerable<Mesh> meshes, params int[] extra)
		{
			var hash = new HashCode();
			int meshCount = 0;
			foreach (Mesh mesh in meshes)
			{
				// A null mesh still adds 0 and counts toward meshCount, so {a, null} and {a} give
				// different keys.
				hash.Add(mesh?.DataCRC(0) ?? 0);
				meshCount++;
			}

			// Adding the count keeps lists of different length apart even when their checksums
			// combine alike.
			hash.Add(meshCount);
			foreach (int value in extra) hash.Add(value);
			return hash.ToHashCode();
		}

		/// <summary>
		/// Attaches a workpiece to an external axis, caching the converted meshes while the
		/// wired meshes are unchanged.
		/// </summary>
		internal static ExternalAxis AttachWorkpiece(ExternalAxis axis, IList<Mesh> meshes, ZENTANOR.GH.Params.CollisionGeometry collision, PartCache cache)
		{
			// With nothing to attach, the axis is returned unchanged and the cache is left alone.
			if (meshes is null || meshes.All(m => m is null)) return axis;

			// The collision hash is part of the fingerprint so a change of collision geometry
			// alone also rebuilds the part.
			int fingerprint = Fingerprint(meshes, collision?.Hash ?? 0);
			PolyMesh part = cache.Get(fingerprint, () => BuildPart(meshes, collision?.Value, null, false));
			return axis.WithWorkpiece(part);
		}

		/// <summary>
		/// The branches of a tree as (path, items) pairs, converting each item as it is read.
		/// </summary>
		internal static (IReadOnlyList<int[]> Paths, IReadOnlyList<IReadOnlyList<T>> Branches) TreeBranches<TGoo, T>(
			GH_Structure<TGoo> tree, Func<TGoo, T> select) where TGoo : IGH_Goo
		{
			var paths = new List<int[]>();
			var branches = new List<IReadOnlyList<T>>();

			if (tree is not null)
			{
				for (int i = 0; i < tree.PathCount; i++)
				{
					paths.Add(tree.Paths[i].Indices);
					branches.Add(tree.Branches[i].Select(goo => select(goo)).ToList());
				}
			}

			return (paths, branches);
		}

		/// <summary>
		/// Places the branches of the grafted tree at their links' indices: the last element of
		/// each path names the link, as {0} names the static base.
		/// </summary>
		/// <param name="paths">Each branch's path indices; the last element names the link, as {0} names the static base.</param>
		/// <param name="branches">The items grafted onto each link, one branch per path.</param>
		/// <param name="linkCount">How many links the target has.</param>
		/// <param name="inputName">The input's name as the user sees it, for the error message.</param>
		/// <param name="error">Explains why when the branches cannot be mapped to links.</param>
		internal static List<T>[] MapTreeToLinks<T>(
			IReadOnlyList<int[]> paths,
			IReadOnlyList<IReadOnlyList<T>> branches,
			int linkCount,
			string inputName,
			out string error)
		{
			// An empty path yields -1, which never names a valid link and so forces the fallbacks.
			static int LastIndex(int[] path) => path.Length == 0 ? -1 : path[^1];

			error = null;
			var result = new List<T>[linkCount];

			for (int i = 0; i < linkCount; i++)
			{
				result[i] = new List<T>();
			}

			if (branches.Count == 0)
			{
				// Nothing wired: every link gets an empty list.
				return result;
			}

			// A single, flat branch with one item per link.
			if (branches.Count == 1 && branches[0].Count == linkCount && LastIndex(paths[0]) <= 0)
			{
				for (int i = 0; i < linkCount; i++)
				{
					result[i].Add(branches[0][i]);
				}

				return result;
			}

			// Branches naming their link by path, each link at most once.
			var usedLinks = new HashSet<int>();
			var addressed = true;

			for (int b = 0; b < branches.Count; b++)
			{
				int link = LastIndex(paths[b]);

				// Any out-of-range or repeated link index abandons path addressing entirely, with
				// no partial mapping.
				if (link < 0 || link >= linkCount || !usedLinks.Add(link))
				{
					addressed = false;
					break;
				}
			}

			if (addressed)
			{
				for (int b = 0; b < branches.Count; b++)
				{
					result[LastIndex(paths[b])].AddRange(branches[b]);
				}

				return result;
			}

			// No usable addressing, but one branch per link in link order.
			if (branches.Count == linkCount)
			{
				for (int i = 0; i < linkCount; i++)
				{
					result[i].AddRange(branches[i]);
				}

				return result;
			}

			int leaves = branches.Sum(branch => branch.Count);
			error = $"{inputName}: expected one branch per link ({{0}} = static base, {{1}}…{{{linkCount - 1}}} = links of axes 1–{linkCount - 1}, "
				+ $"any number of items per branch) or a flat list of exactly {linkCount} items, but received {branches.Count} branch(es) with {leaves} items "
				+ $"whose paths do not identify links. Graft the list, or use paths {{0}}…{{{linkCount - 1}}}.";

			// Null, not the empty lists, signals failure; the message is in error.
			return null;
		}

		/// <summary>
		/// Copies the robot for modification, carrying over its data, collision geometry,
		/// tools and clones of its external axes.
		/// </summary>
		internal static IRobotProperties CloneRobot(IRobotProperties source)
		{
			IRobotProperties robot = CustomRobotProperties.CloneForModification(source);

			// These are shared by reference with the source; only the external axes are cloned
			// below.
			robot.Data = source.Data;
			robot.CollisionGeometry = source.CollisionGeometry;
			robot.ToolDictionary = source.ToolDictionary;
			robot.ExternalAxes = source.ExternalAxes != null
				? source.ExternalAxes.Select(axis => axis.Clone()).ToArray()
				: Array.Empty<ExternalAxis>();

			return robot;
		}

		/// <summary>
		/// Clones the robot, appends the axis to the end of its axis chain and wraps it for Grasshopper.
		/// </summary>
		internal static ZENTANOR.GH.Params.Robot AppendExternalAxis(IRobotProperties source, ExternalAxis axis)
		{
			IRobotProperties robot = CloneRobot(source);

			// CloneRobot always leaves ExternalAxes non-null, so this needs no null check.
			var axes = robot.ExternalAxes.ToList();
			axes.Add(axis);
			robot.ExternalAxes = axes.ToArray();

			return new ZENTANOR.GH.Params.Robot(robot);
		}

		internal static bool IsFamily(IRobotProperties robot, string family)
			=> Core.Classes.RobotFamily.Is(robot, family);

		/// <summary>
		/// Wraps a built property object as a custom robot. Axis limit couplings are taken from
		/// <paramref name="couplingSource" /> first, otherwise from the robot itself; when there are
		/// any, the wrapper declares them.
		/// </summary>
		internal static ZENTANOR.Core.Classes.CustomRobotProperties WrapCustom(IRobotProperties robot, IRobotProperties couplingSource)
		{
			// Couplings from couplingSource replace the robot's own entirely; an empty array from
			// it also stops the fallback, since ?? only tests for null.
			AxisLimitCoupling[] couplings = (couplingSource as ICoupledAxisLimits)?.AxisLimitCouplings
				?? (robot as ICoupledAxisLimits)?.AxisLimitCouplings;

			ZENTANOR.Core.Classes.CustomRobotProperties wrapped = couplings is { Length: > 0 }
				? new CoupledCustomRobotProperties(robot, couplings)
				: new ZENTANOR.Core.Classes.CustomRobotProperties(robot);

			// A wrapped custom robot keeps its own setting; otherwise meshes come from the
			// instance whenever one is named.
			wrapped.UseMeshesFromInstance = robot is Core.Classes.CustomRobotProperties inner
				? inner.UseMeshesFromInstance
				: !string.IsNullOrEmpty(robot.Instance);

			return wrapped;
		}

		/// <summary>
		/// A custom robot that declares the given axis limit couplings.
		/// </summary>
		private sealed class CoupledCustomRobotProperties : ZENTANOR.Core.Classes.CustomRobotProperties, ICoupledAxisLimits
		{
			public CoupledCustomRobotProperties(IRobotProperties robot, AxisLimitCoupling[] couplings)
				: base(robot) => AxisLimitCouplings = couplings;

			/// <summary>
			/// Hides the base member with new, so the value is seen only through this type or
			/// ICoupledAxisLimits.
			/// </summary>
			public new AxisLimitCoupling[] AxisLimitCouplings { get; }
		}
	}
}

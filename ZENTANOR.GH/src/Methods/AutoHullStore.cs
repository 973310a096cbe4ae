#if ZENTANOR_GH2
using GH_IReader = ZENTANOR.GH2.Methods.ChunkReader;
using GH_IWriter = ZENTANOR.GH2.Methods.ChunkWriter;
#else
using GH_IO.Serialization;
using Grasshopper.Kernel;
#endif
using Google.Protobuf;
using GRPC = global::ZENTANOR.GRPC;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.GRPC.Converters;
using System;
using System.Collections.Generic;
using System.Linq;

#if ZENTANOR_GH2
namespace ZENTANOR.GH2.Methods
#else
namespace ZENTANOR.GH.Methods
#endif
{
    /// <summary>
    /// Keeps Connect Collisions' auto-built collision hulls between solves while its meshes do not change,
    /// and in the .gh file between sessions too.
    ///
    /// The meshes are compared through Rhino's per-mesh data CRCs: one uint per mesh, smaller than the
    /// geometry itself and available on the very first solve of a session, with no reconstruction.
    /// A match keeps the hulls.
    ///
    /// Hull sets whose build ran out of the hull-time limit are not written to the file, so that a later
    /// session builds them again.
    /// </summary>
    internal sealed class AutoHullStore
    {
        /// <summary>
        /// This store's own chunk inside the .gh.
        /// </summary>
        internal const string Chunk = "ZENTANOR_AutoHulls";

        /// <summary>
        /// Hulls read from the file, looked up only after the current solves' hulls.
        /// </summary>
        private readonly List<Entry> _stored = new();
        /// <summary>
        /// Hulls remembered in this session, one entry per slot; only these are written.
        /// </summary>
        private readonly Dictionary<string, Entry> _current = new();

        /// <summary>
        /// Bump this whenever the chunk layout changes, so older chunks are ignored on read.
        /// </summary>
        private const int Version = 3;

        private sealed record Entry(uint[] Crcs, List<ZENTANOR.Core.Geometry.Mesh> Hulls, AutoHullOutcome Outcome);

        /// <summary>
        /// the identity of a tool's meshes: one Rhino data CRC per raw mesh, in the order given.
        /// </summary>
        internal static uint[] Key(IEnumerable<Rhino.Geometry.Mesh> meshes)
        {
            // Null meshes are skipped, so the key for [a, null, b] is the same as for [a, b]. The
            // order of the meshes matters.
            return meshes.Where(mesh => mesh != null).Select(mesh => mesh.DataCRC(0)).ToArray();
        }

        /// <summary>
        /// The hull set remembered for exactly this mesh identity. The outcome is copied with it: it decides
        /// which warnings this solve shows.
        /// </summary>
        internal bool TryGet(uint[] key, out List<ZENTANOR.Core.Geometry.Mesh> hulls, out AutoHullOutcome outcome)
        {
            // The match must be exact: same length, same order, same CRCs.
            Entry entry = _current.Values.FirstOrDefault(e => e.Crcs.AsSpan().SequenceEqual(key))
                       ?? _stored.FirstOrDefault(e => e.Crcs.AsSpan().SequenceEqual(key));
            if (entry == null)
            {
                hulls = new List<ZENTANOR.Core.Geometry.Mesh>();
                outcome = null;
                return false;
            }
            // Each hull is duplicated on the way out, so a caller changing the list cannot alter
            // the remembered set.
            hulls = entry.Hulls.Select(hull =>
            {
                ZENTANOR.Core.Geometry.Mesh hull2 = ZENTANOR.Core.Geometry.Mesh.Duplicate(hull);
                hull2.UpdateBoundingBox();
                return hull2;
            }).ToList();
            outcome = entry.Outcome;
            return true;
        }

        /// <summary>
        /// The outcome of the solve that built the hulls (a <see langword="null"/> one for a hull-free tool),
        /// together with the meshes' own data CRCs.
        ///
        /// A hull-free solve forgets this tool's remembered hulls instead.
        /// </summary>
        internal void Remember(string slot, uint[] key, List<ZENTANOR.Core.Geometry.Mesh> hulls, AutoHullOutcome outcome)
        {
            // Either a missing outcome or an empty hull list drops the slot.
            if (outcome == null || hulls.Count == 0)
            {
                _current.Remove(slot);
                return;
            }
            _current[slot] = new Entry(key, hulls, outcome);
        }

        /// <summary>
        /// Forget one tool's remembered hulls: its auto collision hulls were replaced (by connected
        /// ones), so keeping mesh-keyed hulls would multiply the automatic ones once more.
        /// </summary>
        internal void Forget(string slot)
        {
            _current.Remove(slot);
        }

        /// <summary>
        /// Writes the hulls this file's tools currently share, so the next session can skip building them too.
        /// </summary>
        internal void Write(GH_IWriter writer)
        {
            // Slots are written in ordinal order, so the same state always gives the same chunk
            // layout.
            List<Entry> entries = _current.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                                          .Select(pair => pair.Value)
                                          .Where(e => !e.Outcome.TimeLimitReached)
                                          .ToList();
            // With nothing to write, no chunk is created, and reading finds none.
            if (entries.Count == 0)
            {
                return;
            }
            GH_IWriter chunk = writer.CreateChunk(Chunk);
            chunk.SetInt32("Version", Version);
            // These are the limits the hulls were built under; Read compares them with the same
            // constants.
            chunk.SetDouble("Tolerance", 5d);
            chunk.SetInt32("MaxHulls", 64);
            chunk.SetInt32("Count", entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                Entry entry = entries[i];
                GH_IWriter part = chunk.CreateChunk("Part", i);
                part.SetInt32("MeshCount", entry.Crcs.Length);
                for (int k = 0; k < entry.Crcs.Length; k++)
                {
                    // uint has no writer: the bits are never read for their arithmetic value
                    part.SetInt32("DataCRC", k, (int)entry.Crcs[k]);
                }
                part.SetDouble("UsedTolerance", (double)entry.Outcome.Tolerance);
                part.SetInt32("Unfinished", entry.Outcome.Unfinished);
                ZENTANOR.Core.Geometry.PolyMesh hulls = new();
                hulls.CollisionConvexHull.AddRange(entry.Hulls);
                // The hulls go into an otherwise empty PolyMesh, so they can use its protobuf
                // serialisation.
                part.SetByteArray("Hulls", hulls.ToGRPC().ToByteArray());
            }
        }

        internal void Read(GH_IReader reader)
        {
            // Clearing both lists means a file's cache replaces whatever the previous document
            // left behind.
            _stored.Clear();
            _current.Clear();
            try
            {
                if (!reader.ChunkExists(Chunk))
                {
                    return;
                }
                GH_IReader chunk = reader.FindChunk(Chunk);
                // other tolerances, so other hulls: a file saved with other limits simply computes its own
                if (chunk.GetInt32("Version") != Version
                    || chunk.GetDouble("Tolerance") != 5d
                    || chunk.GetInt32("MaxHulls") != 64)
                {
                    return;
                }
                int count = chunk.GetInt32("Count");
                for (int i = 0; i < count; i++)
                {
                    GH_IReader part = chunk.FindChunk("Part", i);
                    if (part == null)
                    {
                        continue;
                    }
                    // The CRCs round-trip through int, so the cast back restores the same bits.
                    uint[] crcs = new uint[part.GetInt32("MeshCount")];
                    for (int k = 0; k < crcs.Length; k++)
                    {
                        crcs[k] = (uint)part.GetInt32("DataCRC", k);
                    }
                    PolyMesh hulls = GRPC.PolyMesh.Parser.ParseFrom(part.GetByteArray("Hulls")).FromGRPC();
                    // A part that yields no hulls is dropped, so a lookup never returns an empty
                    // set as a hit.
                    if (hulls == null || hulls.CollisionConvexHull.Count == 0)
                    {
                        continue;
                    }
                    AutoHullOutcome outcome = new(
                        (float)part.GetDouble("UsedTolerance"),
                        5f,
                        part.GetInt32("Unfinished"),
                        false,
                        true);                       // taken from the file
                    _stored.Add(new Entry(crcs, hulls.CollisionConvexHull, outcome));
                }
            }
            catch (Exception)
            {
                _stored.Clear();                     // an unreadable chunk only loses the cache, never the .gh
            }
        }
    }
}

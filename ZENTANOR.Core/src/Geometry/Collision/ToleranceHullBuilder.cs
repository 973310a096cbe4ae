/*
 * Covers triangle meshes with convex hulls whose boundary stays within a tolerance of the surface.
 * Build splits the meshes into connected shells, orients them, marks flat boundary openings and
 * inward-turning edges, and hands a SurfaceQuery over all triangles to Decompose. Decompose keeps
 * a priority queue of pieces ordered by measured error. It cuts the worst pieces along the
 * best-scoring candidate plane and measures each child through a Context that carries the current
 * tolerance. Near the hull budget it merges finished hulls, and when that is not enough it widens
 * the tolerance and replaces the Context. Hulls left with too many corners are simplified last.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZENTANOR.Core.Geometry.Collision;

/// <summary>
/// Finds a small set of convex volumes that a model fits inside without any surface
/// wandering further than a user-chosen distance from it.
/// </summary>
public static class ToleranceHullBuilder
{
    public const int Version = 3;

    /// <summary>
    /// Defaults for Build's optional parameters. Build raises a maxHulls below one to one and
    /// replaces a maxSeconds that is not positive with DefaultMaxSeconds.
    /// </summary>
    public const float DefaultTolerance = 5f;
    public const int DefaultMaxHulls = 64;
    public const double DefaultMaxSeconds = 10;

    /// <summary>
    /// A finished hull with more corners than this is passed to Simplify at the end of Decompose,
    /// if time remains.
    /// </summary>
    private const int MaxVertices = 64;
    /// <summary>
    /// A piece reaching this cut depth is finished as it stands instead of being cut again.
    /// </summary>
    private const int MaxDepth = 24;
    /// <summary>
    /// Thresholds passed to Openings. A ring must span at least this share of its shell's bounding
    /// diagonal. Its least spread must stay under OpeningPlanarShare squared times its largest.
    /// </summary>
    private const float OpeningShare = 0.3f;
    private const float OpeningPlanarShare = 0.2f;
    /// <summary>
    /// A target point of an opening is kept only while query.Winding at that point is at most this
    /// value.
    /// </summary>
    private const float OpeningTargetWinding = 0.6f;
    /// <summary>
    /// The tolerance may be widened at most this many times, each time multiplied by ToleranceStep.
    /// Seven raises allow up to 1.5^7, about 17.1 times the requested tolerance.
    /// </summary>
    private const int MaxRaises = 7;
    private const float ToleranceStep = 1.5f;
    /// <summary>
    /// How many queued pieces are cut together in one round. It is also the headroom below maxHulls
    /// at which merging is tried first.
    /// </summary>
    private const int CutBatch = 8;
    /// <summary>
    /// Seven evenly spaced positions per axis direction split a piece's extent into eighths.
    /// </summary>
    private const int AxisPositions = 7;
    /// <summary>
    /// At most this many bucketed reflex planes, and at most MaxFacetPlanes flat wall planes, enter
    /// a piece's candidates. A wall must carry FacetShare of the piece's area to count.
    /// </summary>
    private const int MaxReflexPlanes = 12;
    private const int MaxFacetPlanes = 6;
    private const float FacetShare = 0.05f;
    /// <summary>
    /// Sample budgets: boundary samples and hull points for scoring a cut, triangles sampled for
    /// the depth integral, and boundary and interior samples for the quick and the accepting
    /// checks.
    /// </summary>
    private const int ScoreSamples = 96;
    private const int ScoreHullPoints = 800;
    private const int DepthTriangles = 300;
    private const int QuickBoundarySamples = 160;
    private const int QuickInteriorSamples = 40;
    private const int AcceptInteriorSamples = 250;
    private const float RefineFloor = 0.2f;
    /// <summary>
    /// A hull's boundary certification shares this many cells across its faces, with at least 256
    /// per face.
    /// </summary>
    private const int MaxCertifyCells = 20000;
    /// <summary>
    /// Fractions of the tolerance a hull must meet. Measure and Merge test at AcceptFraction, and
    /// Simplify accepts at the looser SimplifyFraction.
    /// </summary>
    private const float AcceptFraction = 0.75f;
    private const float SimplifyFraction = 0.95f;
    /// <summary>
    /// A cut whose smaller side holds less than SliverShare of the area is a sliver. It is kept
    /// only if its score is at most SliverGain times the uncut score, or if its smaller side is
    /// flat.
    /// </summary>
    private const float SliverShare = 0.05f;
    private const float SliverGain = 0.9f;
    /// <summary>
    /// Largest batch of merge candidates whose joint hulls are built in parallel in one round.
    /// </summary>
    private const int MergeAhead = 64;

    /// <summary>
    /// One queued piece. It holds its triangles, their distinct corners and the hull of those
    /// corners. It also holds its cut depth, the shell it came from (used to pick reflex planes and
    /// openness), and the error Measure reported with where it was found.
    /// </summary>
    sealed class Work
    {
        public List<Tri> Tris = null!;
        public List<Vector3> Points = null!;
        public HullData Hull = null!;
        public int Depth;
        public int Shell;
        /// <summary>
        /// Positive while the hull is out of tolerance. The queue orders by its negation, so the
        /// worst piece comes out first.
        /// </summary>
        public float Error;
        public Vector3 Worst;
    }

    /// <summary>
    /// Triangle given by its three corners. The winding A, B, C sets the direction of AreaVector,
    /// and Orient and Clip rely on it.
    /// </summary>
    internal readonly struct Tri
    {
        public readonly Vector3 A;
        public readonly Vector3 B;
        public readonly Vector3 C;

        public Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            A = a;
            B = b;
            C = c;
        }

        /// <summary>
        /// Half the cross product: its length is the area and its direction the face normal by the
        /// right-hand rule. Example: corners (0,0,0), (2,0,0), (0,2,0) give (0,0,2), area 2.
        /// </summary>
        public Vector3 AreaVector => 0.5f * Vector3.Cross(B - A, C - A);
        public float Area => AreaVector.Length();
    }

    /// <summary>
    /// Plane of the points p with N·p = D. The constructor does not normalize N, so Side is a true
    /// distance only when callers pass a unit N, as every caller here does.
    /// </summary>
    internal readonly struct Plane
    {
        public readonly Vector3 N;
        public readonly float D;

        public Plane(Vector3 n, float d)
        {
            N = n;
            D = d;
        }

        /// <summary>
        /// Positive on the side N points to, negative behind, zero on the plane.
        /// </summary>
        public float Side(Vector3 p) => Vector3.Dot(N, p) - D;
    }

    /// <summary>
    /// One face plane at an inward-turning edge. It is weighted by edge length times turn angle,
    /// and the edge midpoint is used to match it to a piece's bounds.
    /// </summary>
    sealed class ReflexPlane
    {
        public Plane Plane;
        public float Weight;
        public Vector3 Midpoint;
    }

    /// <summary>
    /// Gives a finished hull a reference identity. Merge pairs can then be remembered in sets and
    /// dictionaries while list slots are reused.
    /// </summary>
    sealed class Piece
    {
        public readonly HullData Hull;
        public Piece(HullData hull) => Hull = hull;
    }

    /// <summary>
    /// State for measuring, cutting, merging and simplifying at one tolerance. Decompose builds a
    /// new one whenever it widens the tolerance, which also empties the set of rejected merge
    /// pairs.
    /// </summary>
    private sealed class Context(SurfaceQuery query, float tolerance, CancellationToken token)
    {
        public readonly SurfaceQuery Query = query;
        public readonly float Tolerance = tolerance;

        private readonly CancellationToken _token = token;

        /// <summary>
        /// Side padding for thickening flat sets and padding boxes: a tenth of the tolerance,
        /// capped at 0.5. With tolerance 5 it is 0.5, with tolerance 2 it is 0.2.
        /// </summary>
        private readonly float _pad = MathF.Min(0.5f, 0.1f * tolerance);

        /// <summary>
        /// Merge pairs whose joint hull failed Accept at this tolerance. They are not tried again
        /// while this Context lives.
        /// </summary>
        private readonly HashSet<(Piece, Piece)> _rejected = new();

        /// <summary>A hull this close is accepted, not the full tolerance.</summary>
        private float CheckTolerance => AcceptFraction * Tolerance;

        /// <summary>
        /// How far a point lies outside the surface's fit: how far it has to travel to be back
        /// within tolerance. Free while the point is within reach of the surface or inside it.
        /// </summary>
        public float Excess(Vector3 p) => Excess(p, Tolerance);

        /// <summary>
        /// The cheap tests come first: a point within tolerance of the surface, or inside it, needs
        /// no exact distance. Otherwise the full distance minus the tolerance is returned, so a
        /// point 7 away with tolerance 5 gives 2.
        /// </summary>
        public float Excess(Vector3 p, float tolerance)
        {
            if (Query.Within(p, tolerance)) return 0f;
            if (Query.Inside(p)) return 0f;
            return MathF.Sqrt(Query.DistanceSquared(p, float.MaxValue)) - tolerance;
        }

        /// <summary>
        /// A convex hull of the points. A set that is flat gets a small solid built around it
        /// instead, and a box around the points if that fails too.
        /// </summary>
        public HullData? MakeHull(List<Vector3> points, bool validate = true)
        {
            // The plain hull is tried first. Only if it fails are the points thickened.
            HullData? hull = HullOf(points, validate: validate);
            if (hull != null) return hull;
            if (points.Count == 0) return null;

            // The flat axis and one in-plane axis, read from the spread of the points.
            (Vector3[] axes, float[] values) = Principal(points);
            Vector3 normal = axes[2];
            Vector3 orthogonal = axes[1];

            // Thickened on both sides of the flat set, so the set ends up in the middle of the solid.
            float halfThickness = Tolerance / 2f;

            // A set that spans fewer than two axes is thickened the same way along the second.
            bool flat = !(values[1] > 1e-6f * values[0]);

            // Each point yields four: pushed both ways along the normal by half the tolerance, and
            // both ways along the second axis by the pad. With tolerance 5, a flat point set
            // becomes a slab 5 thick.
            List<Vector3> meshPoints = new(points.Count * 4);
            foreach (Vector3 p in points)
            {
                meshPoints.Add(p + halfThickness * normal);
                meshPoints.Add(p - halfThickness * normal);
                float pad = flat ? halfThickness : _pad;
                meshPoints.Add(p + pad * orthogonal);
                meshPoints.Add(p - pad * orthogonal);
            }
            // The thickened points are hulled with flat set, which skips the narrowness check. If
            // even that fails, the padded bounding box is hulled without validation.
            return HullOf(meshPoints, true, validate) ?? HullOf(BoxCorners(points, _pad), true, false);
        }

        /// <summary>
        /// A solid box around the points. Worse than any usable hull, but always available.
        /// </summary>
        private static List<Vector3> BoxCorners(List<Vector3> points, float pad)
        {
            // The bounds start inverted so the first point sets both.
            Vector3 lo = new(float.MaxValue);
            Vector3 hi = new(float.MinValue);
            foreach (Vector3 p in points)
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            lo -= new Vector3(pad);
            hi += new Vector3(pad);

            List<Vector3> corners = new(8);
            // Bits 0, 1 and 2 of i pick low or high in X, Y and Z, giving each of the eight
            // corners once. Example: i = 5, binary 101, is (hi.X, lo.Y, hi.Z).
            for (int i = 0; i < 8; i++)
                corners.Add(new Vector3((i & 1) == 0 ? lo.X : hi.X, (i & 2) == 0 ? lo.Y : hi.Y, (i & 4) == 0 ? lo.Z : hi.Z));
            return corners;
        }

        /// <summary>
        /// Returns null for fewer than four points, for a set with no solid hull, or after three
        /// failed attempts. Attempt 0 uses the points as given. Attempts 1 and 2 jitter them by up
        /// to 1e-6 and 2e-6 of the bounding diagonal.
        /// </summary>
        private static HullData? HullOf(List<Vector3> points, bool flat = false, bool validate = true)
        {
            if (points.Count < 4) return null;

            // A set the convex hull routine cannot use is tried again with a tiny jitter.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                HullData? hull;
                // An exception from the hull routine, or from the closure checks in HullOfCore,
                // counts as a failed attempt and moves on to the next jitter.
                try { hull = HullOfCore(attempt == 0 ? points : Jitter(points, attempt), flat); }
                catch (Exception) { continue; }
                // A null from HullOfCore means the set has no usable solid, and it is not retried.
                if (hull == null) return null;

                // A hull of these points must hold every one of them.
                if (!validate || Contains(hull, points)) return hull;
            }
            return null;
        }

        private static bool Contains(HullData hull, IReadOnlyList<Vector3> points)
        {
            // The slack grows with the hull's size. A diagonal of 100 allows 1e-3 + 1e-4 = 1.1e-3
            // past any face plane.
            float turn = 1e-5f * hull.Diagonal + 1e-4f;
            foreach (Vector3 p in points)
                for (int i = 0; i < hull.N.Length; i++)
                    if (Vector3.Dot(hull.N[i], p) - hull.D[i] > turn) return false;
            return true;
        }

        private static List<Vector3> Jitter(List<Vector3> points, int attempt)
        {
            Vector3 lo = new(float.MaxValue);
            Vector3 hi = new(float.MinValue);
            foreach (Vector3 p in points)
            {
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            // The jitter grows with the attempt number. With a bounding diagonal of 1000, attempt
            // 1 moves each coordinate by up to 1e-3.
            float scale = 1e-6f * attempt * Vector3.Distance(lo, hi);
            List<Vector3> jittered = new(points.Count);
            uint state = 2463534242u + (uint)attempt;
            float Next()
            {
                // xorshift, made here so a repeated fitting is the same one again while the
                // jitter between attempts stays uncorrelated.
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                // The low 24 bits, scaled to [0, 1) and then mapped to [-1, 1).
                return (state & 0xFFFFFF) / (float)0x1000000 * 2 - 1;
            }
            foreach (Vector3 p in points) jittered.Add(p + scale * new Vector3(Next(), Next(), Next()));
            return jittered;
        }

        private static HullData? HullOfCore(List<Vector3> points, bool flat)
        {
            // The hull routine reads the list's storage through a span, so the list must not
            // change while it runs.
            ConvexHull hull = new(CollectionsMarshal.AsSpan(points), 1e-7f, int.MaxValue);

            List<ConvexHullFace> faces = hull.Faces.ToList();
            if (hull.Points.Count < 4 || faces.Count < 4) return null;   // a thin set has no solid

            // Every face edge is recorded in its winding direction. A closed, consistently wound
            // hull uses each directed edge once and its reverse once. A repeated or unpaired edge
            // throws, which HullOf treats as a failed attempt.
            HashSet<(int, int)> edges = new();
            foreach (ConvexHullFace face in faces)
                for (int e = 0; e < 3; e++)
                    if (!edges.Add((face.Index[e], face.Index[(e + 1) % 3]))) throw new InvalidOperationException("Convex hull edge used twice in one direction.");
            foreach ((int a, int b) in edges)
                if (!edges.Contains((b, a))) throw new InvalidOperationException("Convex hull not closed.");

            Vector3[] corners = hull.Points.ToArray();
            // The mean of the hull's corners lies inside it. It is used to turn faces outward and
            // to sum the volume as tetrahedra.
            Vector3 centroid = Vector3.Zero;
            foreach (Vector3 p in corners) centroid += p;
            centroid /= corners.Length;

            HullData data = new()
            {
                Points = corners,
                Faces = new int[faces.Count * 3]
            };
            List<Vector3> keptNormals = new(faces.Count);
            List<float> keptOffsets = new(faces.Count);
            double volume = 0, area = 0;
            for (int i = 0; i < faces.Count; i++)
            {
                int a = faces[i].Index[0], b = faces[i].Index[1], c = faces[i].Index[2];
                Vector3 n = Vector3.Cross(corners[b] - corners[a], corners[c] - corners[a]);
                // A normal pointing toward the centroid is inward. Swapping two indices flips the
                // face, so the stored faces wind outward.
                if (Vector3.Dot(n, centroid - corners[a]) > 0)
                {
                    (b, c) = (c, b);
                    n = -n;
                }
                data.Faces[3 * i] = a;
                data.Faces[3 * i + 1] = b;
                data.Faces[3 * i + 2] = c;

                float triangleArea = n.Length();
                area += 0.5 * triangleArea;
                // Each face and the centroid form a tetrahedron of volume |(a − centroid)·n| / 6,
                // with n the unnormalized cross product. The sum over all faces is the hull's
                // volume.
                volume += MathF.Abs(Vector3.Dot(corners[a] - centroid, n)) / 6.0;
                // A face of zero area keeps its indices in Faces but adds no plane, so N and D can
                // be shorter than the face count.
                if (!(triangleArea > 0)) continue;
                n /= triangleArea;

                keptNormals.Add(n);
                keptOffsets.Add(Vector3.Dot(n, corners[a]));
            }
            data.N = keptNormals.ToArray();
            data.D = keptOffsets.ToArray();
            data.Volume = (float)volume;
            data.Area = (float)area;
            data.Min = corners.Aggregate(Vector3.Min);
            data.Max = corners.Aggregate(Vector3.Max);
            data.Diagonal = Vector3.Distance(data.Min, data.Max);

            // A hull without positive volume, including NaN, is treated as no hull.
            if (!(data.Volume > 0)) return null;
            // Unless the points were thickened on purpose, the hull's narrowest width across its
            // face directions must exceed a thousandth of its diagonal. With diagonal 100, a width
            // of 0.1 or less is refused, and MakeHull then thickens the set.
            if (!flat)
            {
                float narrowest = float.MaxValue;
                // The loop stops early once some width is zero, which already fails the test.
                for (int i = 0; i < data.N.Length && narrowest > 0; i++)
                {
                    float lo = float.MaxValue, hi = float.MinValue;
                    foreach (Vector3 p in corners)
                    {
                        float k = Vector3.Dot(data.N[i], p);
                        lo = MathF.Min(lo, k);
                        hi = MathF.Max(hi, k);
                    }
                    narrowest = MathF.Min(narrowest, hi - lo);
                }
                if (!(narrowest > 1e-3f * data.Diagonal)) return null;
            }
            return data;
        }

        /// <summary>
        /// A hull with no more than maxVertices corners that still holds the given one and passes
        /// the test at SimplifyFraction, or null. Built from inside out, a plane at a time.
        /// </summary>
        public HullData? Simplify(HullData hull, int maxVertices)
        {
            // The mean of the hull's corners is the inner point that PolytopeVertices builds every
            // polytope around.
            Vector3 centroid = Vector3.Zero;
            foreach (Vector3 p in hull.Points) centroid += p;
            centroid /= hull.Points.Length;

            // Every plane is pushed outward by 1e-5 of the diagonal, so rounding cannot let the
            // polytope cut into the hull.
            float bound = 1e-5f * hull.Diagonal;
            List<Plane> planes = new();
            List<Vector3> normals = new()
            {
                Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ
            };
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        normals.Add(Vector3.Normalize(new Vector3(sx, sy, sz)));
            // The starting polytope is bounded by planes in the six axis directions and the eight
            // corner diagonals, each just touching the hull.
            foreach (Vector3 n in normals)
            {
                float offset = float.MinValue;
                foreach (Vector3 p in hull.Points) offset = MathF.Max(offset, Vector3.Dot(n, p));
                planes.Add(new Plane(n, offset + bound));
            }

            // The last shape within the vertex budget, and the first shape to come within each step.
            List<Vector3>? fewest = null;
            List<Vector3>?[] shapes = new List<Vector3>?[SimplifySteps.Length];
            // Corners reaching past the hull by less than the tightest step, 0.16 of the
            // tolerance, are not used to pick new planes.
            float narrowest = SimplifySteps[^1] * Tolerance;
            // At most 256 rounds. The loop ends when the polytope cannot be built, when it has as
            // many corners as the hull, or when no corner reaches past narrowest.
            for (int step = 0; step < 256; step++)
            {
                List<Vector3>? points = PolytopeVertices(planes, centroid, hull.Diagonal);
                if (points == null || points.Count >= hull.Points.Length) break;
                // Each round's polytope within the budget overwrites fewest, so it ends as the
                // last such shape, the one with the most planes among them.
                if (points.Count <= maxVertices) fewest = points;

                List<(float reach, int face)> ranked = new();
                float worst = 0f;
                foreach (Vector3 p in points)
                {
                    float reach = 0f;
                    int face = -1;
                    for (int i = 0; i < hull.N.Length; i++)
                    {
                        // The face a corner lies furthest outside of is the hull plane that would
                        // cut that corner off.
                        float past = Vector3.Dot(hull.N[i], p) - hull.D[i];
                        if (past > reach) { reach = past; face = i; }
                    }
                    worst = MathF.Max(worst, reach);
                    if (face >= 0 && reach > narrowest) ranked.Add((reach, face));
                }

                // shapes[i] keeps the first polytope whose worst reach is within SimplifySteps[i]
                // of the tolerance. The steps run 0.8, 0.5, 0.3 and 0.16, so later entries fit
                // tighter and usually have more corners.
                for (int i = 0; i < SimplifySteps.Length; i++)
                    if (shapes[i] == null && worst <= SimplifySteps[i] * Tolerance) shapes[i] = points;

                if (ranked.Count == 0) break;
                ranked.Sort((x, y) => y.reach.CompareTo(x.reach));
                // Below the budget, one plane is added per round to approach it. At or above it,
                // the faces of a quarter of the far corners are added at once, at least one.
                // Example: 40 ranked corners add up to 10 distinct faces.
                int quarter = points.Count < maxVertices ? 1 : Math.Max(1, ranked.Count / 4);
                HashSet<int> added = new();
                foreach ((float _, int face) in ranked)
                {
                    if (added.Count >= quarter) break;
                    if (added.Add(face))
                        planes.Add(new Plane(hull.N[face], hull.D[face] + bound));
                }
            }

            // Candidates are tried in order: the last one within budget, then the loosest step to
            // the tightest. A list already tried is skipped by reference.
            HashSet<List<Vector3>> tried = new();
            foreach (List<Vector3>? points in new[] { fewest }.Concat(shapes))
            {
                if (points == null || points.Count >= hull.Points.Length || !tried.Add(points)) continue;
                HullData? simpler = HullOf(points, validate: true);
                // A candidate must hold every corner of the original hull and pass Accept at
                // SimplifyFraction.
                if (simpler != null && Contains(simpler, hull.Points) && Accept(simpler, SimplifyFraction)) return simpler;
            }
            return null;
        }

        /// <summary>
        /// The corners of the convex polytope the planes bound, or null if they do not make one
        /// around the inner point.
        /// </summary>
        private static List<Vector3>? PolytopeVertices(List<Plane> planes, Vector3 inner, float scale)
        {
            // Each plane becomes its dual point about the inner point; the faces of the hull of
            // those points are the corners of the polytope.
            List<Vector3> duals = new(planes.Count);
            foreach (Plane plane in planes)
            {
                // reach is how far the plane lies past the inner point along N. A plane not
                // strictly past it has no bounded dual, so the whole result is null.
                float reach = plane.D - Vector3.Dot(plane.N, inner);
                if (!(reach > 0)) return null;
                // Polar dual about the inner point: the plane N·x = D maps to N / (D − N·inner).
                // Example: N = (1,0,0), D = 3 and the inner point at the origin give the dual
                // (1/3, 0, 0).
                duals.Add(plane.N / reach);
            }

            ConvexHull hull;
            try { hull = new ConvexHull(CollectionsMarshal.AsSpan(duals), 1e-7f, int.MaxValue); }
            catch (Exception) { return null; }
            List<ConvexHullFace> faces = hull.Faces.ToList();
            if (faces.Count < 4) return null;

            List<Vector3> corners = new(faces.Count);
            float flat = 1e-5f * scale;
            foreach (ConvexHullFace face in faces)
            {
                Vector3 a = hull.Points[face.Index[0]], b = hull.Points[face.Index[1]], c = hull.Points[face.Index[2]];
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // A dual face lying in the plane normal·y = denom maps back to the corner inner +
                // normal / denom. Making denom positive turns the normal away from the dual
                // origin.
                float denom = Vector3.Dot(normal, a);
                if (denom < 0) { normal = -normal; denom = -denom; }
                // A dual face through the dual origin means the polytope is unbounded.
                if (!(denom > 0)) return null;

                Vector3 point = inner + normal / denom;
                if (!float.IsFinite(point.X) || !float.IsFinite(point.Y) || !float.IsFinite(point.Z)) return null;

                // Coplanar dual faces give the same corner again. Corners within 1e-5 of scale of
                // one already kept are merged; the scan is quadratic in the number of corners.
                bool known = false;
                foreach (Vector3 kept in corners)
                {
                    if (Vector3.DistanceSquared(point, kept) <= flat * flat) { known = true; break; }
                }
                if (!known) corners.Add(point);
            }
            return corners;
        }

        /// <summary>
        /// Whether the hull stays within the given fraction of the tolerance: boundary samples,
        /// the certified boundary, then interior samples.
        /// </summary>
        public bool Accept(HullData hull, float fraction = AcceptFraction)
        {
            // Tests run cheapest first and stop at the first point past goal. With tolerance 5 and
            // fraction 0.75, goal is 3.75, so any sampled point more than 3.75 from the surface
            // and not inside it fails.
            float goal = fraction * Tolerance;
            foreach ((Vector3 point, float _) in BoundarySamples(hull, QuickBoundarySamples))
                if (Excess(point, goal) > 0) return false;
            // all is false, so certification stops at the first face found outside.
            if (CertifyBoundary(hull, goal, false, out Vector3 _) > 0) return false;
            foreach (Vector3 point in InteriorSamples(hull, AcceptInteriorSamples))
                if (Excess(point, goal) > 0) return false;
            return true;
        }

        /// <summary>
        /// The worst error found in the hull and where it is, or zero if the hull is within
        /// tolerance.
        /// </summary>
        public float Measure(HullData hull, out Vector3 at)
        {
            // Errors are distances past CheckTolerance, a quarter tighter than the tolerance
            // itself. at is set to the point that gave the returned error.
            float worst = 0;
            at = default;

            (Vector3 point, float _)[] boundary = BoundarySamples(hull, QuickBoundarySamples).ToArray();
            foreach ((Vector3 point, float _) in boundary)
            {
                float error = Excess(point, CheckTolerance);
                if (error > worst) { worst = error; at = point; }
            }
            foreach (Vector3 point in InteriorSamples(hull, QuickInteriorSamples))
            {
                float error = Excess(point, CheckTolerance);
                if (error > worst) { worst = error; at = point; }
            }
            // When any sample fails, the largest sampled error is returned. The costlier stages
            // run only when every sample passed.
            if (worst > 0) return worst;

            // Behind the samples: a triangle can pass every one and still reach out past the
            // tolerance.
            float certified = CertifyBoundary(hull, CheckTolerance, true, out at);
            if (certified > 0) return certified;

            // A denser look through the interior.
            foreach (Vector3 point in InteriorSamples(hull, AcceptInteriorSamples))
            {
                float error = Excess(point, CheckTolerance);
                if (error > 0) { at = point; return error; }
            }
            return 0;
        }

        /// <summary>
        /// How far outside the surface's reach some point of the hull's boundary lies, if any.
        /// Every face is certified in parallel; unless all are wanted, the first face found
        /// outside stops the rest.
        /// </summary>
        private float CertifyBoundary(HullData hull, float tolerance, bool all, out Vector3 at)
        {
            int faces = hull.Faces.Length / 3;
            float[] excess = new float[faces];
            Vector3[] where = new Vector3[faces];

            // The cell budget is shared across faces with a floor of 256 each. 20000 over 40 faces
            // gives 500 per face; over 200 faces it gives 256.
            int perFace = Math.Max(0x100, MaxCertifyCells / Math.Max(1, faces));
            ParallelOptions options = new() { CancellationToken = _token };
            // Each face writes only its own slots of excess and where, so the parallel body needs
            // no locking. Stop prevents new faces from starting, but faces already running still
            // finish.
            Parallel.For(0, faces, options, (f, state) =>
            {
                excess[f] = CertifyFace(hull.Points[hull.Faces[3 * f]], hull.Points[hull.Faces[3 * f + 1]], hull.Points[hull.Faces[3 * f + 2]], tolerance, perFace, out where[f]);
                if (!all && excess[f] > 0) state.Stop();
            });

            int worst = -1;
            // The largest positive excess wins, and a tie keeps the lower face index.
            for (int f = 0; f < faces; f++) if (excess[f] > 0 && (worst < 0 || excess[f] > excess[worst])) worst = f;

            at = worst >= 0 ? where[worst] : default;
            return worst >= 0 ? excess[worst] : 0;
        }

        /// <summary>
        /// One face split into cells until each is proved within the tolerance or found outside
        /// it. What is left at the cell budget is taken for proved.
        /// </summary>
        private float CertifyFace(Vector3 fa, Vector3 fb, Vector3 fc, float tolerance, int cells, out Vector3 at)
        {
            at = default;
            // A cell stops splitting once its radius is at most a fifth of the context's full
            // tolerance, even when a stricter tolerance is being certified.
            float fine = 0.2f * Tolerance;
            Stack<(Vector3 a, Vector3 b, Vector3 c)> pending = new();
            pending.Push((fa, fb, fc));
            while (pending.TryPop(out var f))
            {
                // When the cells run out, zero is returned and the face counts as proved.
                if (--cells < 0) return 0;
                (Vector3 a, Vector3 b, Vector3 c) = f;

                Vector3 centroid = (a + b + c) / 3;

                // radius is the distance from the centroid to the farthest corner, so the whole
                // cell lies within a ball of this radius about the centroid.
                float radius = MathF.Sqrt(MathF.Max((a - centroid).LengthSquared(), MathF.Max((b - centroid).LengthSquared(), (c - centroid).LengthSquared())));

                (float distanceSquared, int hit) = Query.NearestTriangle(centroid, float.MaxValue);
                // With no surface triangle found, the face counts as proved.
                if (hit < 0) return 0;

                // All three corners within reach of one facet prove the whole cell, since the
                // distance to a triangle is convex.
                if (WithinOf(a, b, c, hit, tolerance)) continue;

                float distance = MathF.Sqrt(distanceSquared);

                // The whole cell inside the tolerance is proved by bounding it.
                if (distance + radius <= tolerance) continue;

                if (distance > tolerance)
                {
                    // A centroid outside the surface and beyond reach is an error found.
                    if (!Query.Inside(centroid)) { at = centroid; return distance - tolerance; }
                    // A ball whose radius is under its distance from the surface cannot cross it,
                    // so the whole cell lies inside with its centroid.
                    if (radius < distance) continue;
                }
                else
                {
                    // Near the surface, each corner's own nearest triangle is tried as well,
                    // skipping any already tested, because a cell can span more than one facet.
                    int farA = Query.NearestTriangle(a, float.MaxValue).Item2;
                    int farB = Query.NearestTriangle(b, float.MaxValue).Item2;
                    int farC = Query.NearestTriangle(c, float.MaxValue).Item2;
                    if (farA >= 0 && farA != hit && WithinOf(a, b, c, farA, tolerance)) continue;
                    if (farB >= 0 && farB != hit && farB != farA && WithinOf(a, b, c, farB, tolerance)) continue;
                    if (farC >= 0 && farC != hit && farC != farA && farC != farB && WithinOf(a, b, c, farC, tolerance)) continue;
                }

                // A cell at the fineness floor is neither proved nor split. It is passed over
                // without an error.
                if (radius <= fine) continue;

                // Midpoint subdivision makes four triangles of half the size, each with half the
                // parent's radius, so each level shrinks the ball test's slack.
                Vector3 ab = (a + b) * 0.5f, bc = (b + c) * 0.5f, ca = (c + a) * 0.5f;
                pending.Push((a, ab, ca));
                pending.Push((ab, b, bc));
                pending.Push((ca, bc, c));
                pending.Push((ab, bc, ca));
            }
            return 0;
        }

        /// <summary>Whether all three corners lie within the tolerance of surface triangle t.</summary>
        private bool WithinOf(Vector3 a, Vector3 b, Vector3 c, int t, float tolerance)
            => Query.DistanceToTriangle(a, t) <= tolerance && Query.DistanceToTriangle(b, t) <= tolerance && Query.DistanceToTriangle(c, t) <= tolerance;

        /// <summary>Excess distance integrated over the hull's surface.</summary>
        private float ExcessIntegral(HullData hull)
        {
            // Each sample's excess at the full tolerance is weighted by the area it stands for.
            // The sum approximates the integral of excess over the hull's boundary.
            double total = 0;
            foreach ((Vector3 point, float area) in BoundarySamples(hull, ScoreSamples))
                total += area * Excess(point);
            return (float)total;
        }

        /// <summary>
        /// How far the piece's surface lies inside its hull beyond the tolerance, integrated
        /// over a sample of its triangles and scaled to its whole area.
        /// </summary>
        private float DepthIntegral(List<Tri> tris, HullData hull)
        {
            // Every step-th triangle is sampled to keep the count near DepthTriangles. 1000
            // triangles give step 3, so 334 are sampled.
            int step = Math.Max(1, tris.Count / DepthTriangles);
            double weighted = 0, covered = 0, total = 0;
            for (int i = 0; i < tris.Count; i++)
            {
                float area = tris[i].Area;
                total += area;
                if (i % step != 0 || area <= 0) continue;

                Tri t = tris[i];
                (Vector3 a, Vector3 b, Vector3 c) = (t.A, t.B, t.C);
                covered += area;
                // Each sampled triangle is represented by the mean depth of its three edge
                // midpoints.
                weighted += area * (hull.DepthBeyond((a + b) * 0.5f, Tolerance) + hull.DepthBeyond((b + c) * 0.5f, Tolerance) + hull.DepthBeyond((c + a) * 0.5f, Tolerance)) / 3;
            }
            // The sampled sum is scaled by total area over covered area, so when a third of the
            // area is sampled the sum is tripled.
            return covered > 0 ? (float)(weighted * total / covered) : 0;
        }

        /// <summary>
        /// The cost of a cut: how far outside the surface each piece's hull reaches, and how
        /// deep inside it the surface lies.
        /// </summary>
        private float Score(IEnumerable<List<Tri>> pieces)
        {
            double total = 0;
            foreach (List<Tri> piece in pieces)
            {
                // The hull is built from at most ScoreHullPoints spread corners and without
                // validation, to keep scoring cheap. A piece with no hull adds nothing to the
                // score.
                HullData? hull = MakeHull(Spread(Points(piece), ScoreHullPoints), validate: false);
                if (hull != null) total += ExcessIntegral(hull) + DepthIntegral(piece, hull);
            }
            return (float)total;
        }

        /// <summary>
        /// Each candidate cut scored, and the best of them taken. A sliver cut is passed over
        /// for a fuller one unless it gains enough.
        /// </summary>
        public List<List<Tri>>? BestCut(List<Tri> tris, List<Plane> candidates, bool openShell = false)
        {
            float[] scores = new float[candidates.Count];
            float[] shares = new float[candidates.Count];
            bool[] sheets = new bool[candidates.Count];

            ParallelOptions options = new() { CancellationToken = _token };
            // Each candidate is cut and scored in its own iteration, writing only its own slots. A
            // cut that yields no pieces scores NaN and is skipped.
            Parallel.For(0, candidates.Count, options, i => {
                var pieces = Cut(tris, candidates[i], out shares[i], out sheets[i], openShell);
                scores[i] = pieces == null ? float.NaN : Score(pieces);
            });

            int best = -1;
            for (int i = 0; i < scores.Length; i++)
            {
                if (float.IsNaN(scores[i])) continue;
                if (best < 0 || scores[i] < scores[best]) best = i;
            }
            if (best < 0) return null;

            // The uncut piece is scored only when the best cut is a sliver that is not a sheet.
            // Example: an uncut score of 10 and a sliver score of 9.5 exceed 9, so the best
            // non-sliver is taken. A sliver score of 8 would be kept.
            if (shares[best] < SliverShare && !sheets[best] && scores[best] > SliverGain * Score(new[] { tris }))
            {
                int good = -1;
                for (int i = 0; i < scores.Length; i++)
                {
                    if (float.IsNaN(scores[i])) continue;
                    if (shares[i] < SliverShare && !sheets[i]) continue;
                    if (good < 0 || scores[i] < scores[good]) good = i;
                }
                if (good >= 0) best = good;
            }

            // The pieces of each candidate are not stored, so the winning plane is cut again.
            return Cut(tris, candidates[best], out _, out _, openShell);
        }

        private static List<List<Tri>>? Cut(List<Tri> tris, Plane plane, out float share, out bool smallerSideSheet, bool openShell = false)
        {
            share = 0;
            smallerSideSheet = false;
            List<Tri> front = new(), back = new();

            float scale = 0;
            // eps scales with the farthest corner from the plane, so whether a corner counts as on
            // the plane does not depend on the model's size.
            foreach (Tri t in tris) scale = MathF.Max(scale, MathF.Max(MathF.Abs(plane.Side(t.A)), MathF.Max(MathF.Abs(plane.Side(t.B)), MathF.Abs(plane.Side(t.C)))));
            float eps = 1e-6f * scale;
            Clip(tris, plane, eps, front, back);

            // On an open shell, when everything falls to one side, the triangles lying in the
            // plane are moved to the empty side.
            if (openShell && (front.Count == 0) != (back.Count == 0))
            {
                var (loser, winner) = front.Count == 0 ? (back, front) : (front, back);
                var closed = loser.Where(t => MathF.Abs(plane.Side(t.A)) <= eps && MathF.Abs(plane.Side(t.B)) <= eps && MathF.Abs(plane.Side(t.C)) <= eps).ToList();
                // Triangles are moved only when some, but not all, of the full side lie in the
                // plane, so both sides end up non-empty.
                if (closed.Count > 0 && closed.Count < loser.Count)
                {
                    loser.RemoveAll(t => MathF.Abs(plane.Side(t.A)) <= eps && MathF.Abs(plane.Side(t.B)) <= eps && MathF.Abs(plane.Side(t.C)) <= eps);
                    winner.AddRange(closed);
                }
            }

            // A plane that leaves a side empty, or one under 1e-5 of the total area, gives no cut.
            if (front.Count == 0 || back.Count == 0) return null;

            float total = tris.Sum(t => t.Area);
            float frontArea = front.Sum(t => t.Area), backArea = back.Sum(t => t.Area);
            if (frontArea < 1e-5f * total || backArea < 1e-5f * total) return null;

            share = MathF.Min(frontArea, backArea) / MathF.Max(total, 1e-30f);
            smallerSideSheet = IsSheet(frontArea <= backArea ? front : back);

            // Each side is split into connected components, so one cut can yield more than two
            // pieces.
            List<List<Tri>> pieces = Components(front);
            pieces.AddRange(Components(back));
            return pieces;
        }

        /// <summary>Whether all the triangles lie in one plane.</summary>
        private static bool IsSheet(List<Tri> tris)
        {
            Vector3 normal = Vector3.Zero, origin = default;
            foreach (Tri t in tris)
            {
                Vector3 area = t.AreaVector;
                if (!(area.LengthSquared() > 0)) continue;
                normal = Vector3.Normalize(area);
                origin = t.A;
                break;
            }
            // No triangle has area, so the set is not a sheet.
            if (normal == Vector3.Zero) return false;

            float size = 0;
            foreach (Tri t in tris)
                size = MathF.Max(size, MathF.Max(Vector3.Distance(origin, t.A), MathF.Max(Vector3.Distance(origin, t.B), Vector3.Distance(origin, t.C))));
            // Flatness is relative. Corners may sit up to 1e-4 of the spread from the first
            // triangle's plane, so a spread of 50 allows 0.005.
            float flat = 1e-4f * MathF.Max(size, 1e-6f);

            foreach (Tri t in tris)
            {
                if (MathF.Abs(Vector3.Dot(t.A - origin, normal)) > flat ||
                    MathF.Abs(Vector3.Dot(t.B - origin, normal)) > flat ||
                    MathF.Abs(Vector3.Dot(t.C - origin, normal)) > flat) return false;
            }
            return true;
        }

        /// <summary>
        /// Joins nearby pieces into one wherever the joined hull still passes the test, the
        /// cheapest candidates first. Returns how many joins were made.
        /// </summary>
        public int Merge(List<Piece> pieces, Func<bool> stop)
        {
            // Two bounding boxes are near when, along every axis, they overlap or are at most the
            // tolerance apart.
            bool Near(HullData a, HullData b)
            {
                return !(a.Min.X > b.Max.X + Tolerance || b.Min.X > a.Max.X + Tolerance)
                    && !(a.Min.Y > b.Max.Y + Tolerance || b.Min.Y > a.Max.Y + Tolerance)
                    && !(a.Min.Z > b.Max.Z + Tolerance || b.Min.Z > a.Max.Z + Tolerance);
            }

            // The cost of a join is the joint bounding box's volume less both hull volumes.
            // Example: boxes joining to 2×1×1 with hull volumes of 0.9 each cost 0.2.
            float Growth(HullData a, HullData b)
            {
                Vector3 joint = Vector3.Max(a.Max, b.Max) - Vector3.Min(a.Min, b.Min);
                return joint.X * joint.Y * joint.Z - a.Volume - b.Volume;
            }

            int merges = 0;
            // A merged piece's slot is set to null rather than removed, so the indices in queued
            // pairs stay valid. The new piece is appended at the end.
            List<Piece> live = new(pieces);

            // Pairs are ordered by growth, with ties broken by their indices. The second index is
            // always the later slot.
            PriorityQueue<(int, int), (float, int, int)> candidates = new();
            Dictionary<(Piece, Piece), HullData?> ahead = new();

            var options = new ParallelOptions { CancellationToken = _token };
            for (int i = 0; i < live.Count; i++)
                for (int j = 0; j < i; j++)
                    if (Near(live[i].Hull, live[j].Hull)) candidates.Enqueue((j, i), (Growth(live[i].Hull, live[j].Hull), j, i));

            int width = 4;   // kept small while merges keep going: see the loop below
            bool stopped = false;
            while (!stopped && candidates.Count > 0)
            {
                List<((int a, int b) pair, (float growth, int, int) key)> batch = new();
                // Up to width of the cheapest pairs are taken. A pair with an empty slot, a known
                // rejection or an already built joint hull is not rebuilt.
                while (batch.Count < width && candidates.TryDequeue(out var pair, out var growth))
                    batch.Add((pair, growth));

                List<(Piece, Piece)> pending = new();
                foreach (var entry in batch)
                {
                    (int a, int b) = entry.pair;
                    Piece? A = live[a], B = live[b];
                    if (A == null || B == null || _rejected.Contains((A, B)) || ahead.ContainsKey((A, B))) continue;
                    pending.Add((A, B));
                }

                HullData?[] results = new HullData?[pending.Count];
                // The batch's joint hulls are built and tested in parallel. They are stored in
                // ahead by piece pair, so a pair put back in the queue reuses its result.
                Parallel.For(0, pending.Count, options, i =>
                {
                    (Piece A, Piece B) = pending[i];
                    List<Vector3> points = new(A.Hull.Points.Length + B.Hull.Points.Length);
                    points.AddRange(A.Hull.Points);
                    points.AddRange(B.Hull.Points);
                    HullData? joint = HullOf(points);
                    results[i] = joint != null && Accept(joint, AcceptFraction) ? joint : null;
                });
                for (int i = 0; i < pending.Count; i++) ahead[pending[i]] = results[i];

                bool grew = false;
                // Results are applied cheapest first, with at most one merge per round. After a
                // merge, the rest of the batch goes back into the queue beside the new piece's own
                // pairs.
                for (int bi = 0; bi < batch.Count; bi++)
                {
                    _token.ThrowIfCancellationRequested();
                    if (stop()) {stopped = true; break; }
                    (int a, int b) = batch[bi].pair;
                    Piece? A = live[a], B = live[b];
                    if (A == null || B == null || _rejected.Contains((A, B))) continue;
                    HullData? joint = ahead[(A, B)];
                    if (joint == null)
                    {
                        // A failed join is remembered in this Context and never retried at this
                        // tolerance.
                        _rejected.Add((A, B));
                        continue;
                    }

                    live[a] = null!;
                    live[b] = null!;
                    live.Add(new Piece(joint));
                    merges++;
                    grew = true;

                    int j = live.Count - 1;
                    for (int i = 0; i < live.Count - 1; i++)
                        if (live[i] != null && Near(joint, live[i].Hull)) candidates.Enqueue((i, j), (Growth(joint, live[i].Hull), i, j));

                    for (int k = bi + 1; k < batch.Count; k++) candidates.Enqueue(batch[k].pair, batch[k].key);
                    break;
                }

                // After a merge the batch halves, down to 2. After a round without one it doubles,
                // up to MergeAhead.
                width = grew ? Math.Max(2, width / 2) : Math.Min(MergeAhead, width * 2);
            }

            // The caller's list is rebuilt from the live slots in order, dropping the empty slots
            // of merged pieces.
            pieces.Clear();
            foreach (Piece p in live) if (p != null) pieces.Add(p);
            return merges;
        }
    }

    /// <summary>
    /// Points sampled over the hull's boundary, each carrying the area of surface it stands for.
    /// </summary>
    private static IEnumerable<(Vector3 point, float area)> BoundarySamples(HullData hull, int budget)
    {
        // cell is the area each sample stands for. carry collects the fractional shares across
        // faces, starting at one half so they round to nearest, and a face gets span whole cells.
        float cell = hull.Area / Math.Max(1, budget);
        if (!(cell > 0)) yield break;

        float carry = 0.5f;
        for (int f = 0; f < hull.Faces.Length; f += 3)
        {
            Vector3 a = hull.Points[hull.Faces[f]], b = hull.Points[hull.Faces[f + 1]], c = hull.Points[hull.Faces[f + 2]];
            float area = 0.5f * Vector3.Cross(b - a, c - a).Length();
            carry += area / cell;
            int span = (int)carry;
            if (span == 0) continue;
            carry -= span;
            // n points per side, capped at 32, give n² points, the centroids of an n-by-n
            // subdivision of the face, and the span's area is split evenly over them. Example:
            // span 5 gives n = 3, nine points of 5/9 cell each.
            int n = Math.Clamp((int)MathF.Ceiling(MathF.Sqrt(span)), 1, 32);
            float share = span * cell / (n * n);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n - i; j++)
                {
                    yield return (a + (b - a) * ((i + 1f / 3) / n) + (c - a) * ((j + 1f / 3) / n), share);
                    if (i + j < n - 1)
                        yield return (a + (b - a) * ((i + 2f / 3) / n) + (c - a) * ((j + 2f / 3) / n), share);
                }
        }
    }

    /// <summary>
    /// Points on a grid through the hull's volume that lie strictly inside it.
    /// </summary>
    private static IEnumerable<Vector3> InteriorSamples(HullData hull, int budget)
    {
        if (!(hull.Volume > 0)) yield break;

        Vector3 size = hull.Max - hull.Min;
        // spacing makes the grid hold about four times budget cells of the bounding box. Example:
        // a 10×10×10 box with budget 250 gives spacing 1 and ten cells per axis.
        float spacing = MathF.Cbrt(MathF.Max(size.X, 1e-6f) * MathF.Max(size.Y, 1e-6f) * MathF.Max(size.Z, 1e-6f) / (4f * budget));
        // Each axis has between 1 and 64 cells.
        int nx = Math.Clamp((int)MathF.Ceiling(size.X / spacing), 1, 64);
        int ny = Math.Clamp((int)MathF.Ceiling(size.Y / spacing), 1, 64);
        int nz = Math.Clamp((int)MathF.Ceiling(size.Z / spacing), 1, 64);
        for (int x = 0; x < nx; x++)
            for (int y = 0; y < ny; y++)
                for (int z = 0; z < nz; z++)
                {
                    Vector3 p = hull.Min + new Vector3((x + 0.5f) / nx * size.X, (y + 0.5f) / ny * size.Y, (z + 0.5f) / nz * size.Z);
                    // Only points strictly inside every face plane are kept.
                    if (hull.Depth(p) > 0) yield return p;
                }
    }

    /// <summary>
    /// Fractions of the tolerance, loosest first, at which Simplify records a candidate shape.
    /// </summary>
    static readonly float[] SimplifySteps = { 0.8f, 0.5f, 0.3f, 0.16f };

    public static ToleranceHullResult Build(IEnumerable<Mesh> meshes, float tolerance = DefaultTolerance,
        int maxHulls = DefaultMaxHulls, double maxSeconds = DefaultMaxSeconds, CancellationToken cancellationToken = default)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // RequestedTolerance keeps the caller's value. Tolerance is overwritten at the end of
        // Decompose with the value actually used.
        ToleranceHullResult result = new() { RequestedTolerance = tolerance, Tolerance = tolerance };

        // The negated comparison also rejects NaN.
        if (!(tolerance > 0) || !float.IsFinite(tolerance))
            throw new ArgumentOutOfRangeException(nameof(tolerance), "The tolerance must be a positive number.");
        maxHulls = Math.Max(1, maxHulls);
        if (!(maxSeconds > 0)) maxSeconds = DefaultMaxSeconds;

        // Each mesh is split into its connected shells.
        List<List<Tri>> shells = new();
        foreach (Mesh mesh in meshes)
        {
            if (mesh == null || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0) continue;
            shells.AddRange(Shells(mesh));
        }
        result.Shells = shells.Count;
        if (shells.Count == 0) return result;

        var options = new ParallelOptions { CancellationToken = cancellationToken };

        // Each iteration replaces only its own shell's slot with the oriented triangles.
        Parallel.For(0, shells.Count, options, s => shells[s] = Orient(shells[s]));

        // Every boundary opening of each shell larger than twice the tolerance.
        List<SurfaceOpening>[] openings = new List<SurfaceOpening>[shells.Count];
        Parallel.For(0, shells.Count, options, s =>
        {
            // An opening must span more than twice the tolerance, and more than 0.3 of its shell's
            // bounding diagonal if that is larger.
            openings[s] = Openings(shells[s], 2 * tolerance, OpeningShare, OpeningPlanarShare);
        });

        // One query spans every shell's triangles, so distances and inside tests see the whole
        // model, not just the piece being measured.
        SurfaceQuery query = new(shells.SelectMany(s => s).Select(t => (t.A, t.B, t.C)).ToList());

        List<(int shell, SurfaceOpening opening)> candidates = new();
        for (int s = 0; s < shells.Count; s++)
            foreach (SurfaceOpening opening in openings[s]) candidates.Add((s, opening));

        // Only the targets the surface does not wind around are kept; an opening left with
        // none is dropped.
        SurfaceOpening?[] kept = new SurfaceOpening?[candidates.Count];
        Parallel.For(0, candidates.Count, options, i =>
        {
            Vector3[] targets = candidates[i].Item2.Targets.Where(t => query.Winding(t) <= OpeningTargetWinding).ToArray();
            kept[i] = targets.Length == 0 ? null : new SurfaceOpening { Center = candidates[i].Item2.Center, Extent = candidates[i].Item2.Extent, Targets = targets };
        });

        // A shell is open when any of its openings survived. Open shells get wall planes among
        // their candidates, and in-plane triangles can be moved when they are cut.
        bool[] open = new bool[shells.Count];
        List<SurfaceOpening> list = new();
        for (int i = 0; i < kept.Length; i++)
        {
            if (kept[i] == null) continue;
            list.Add(kept[i]!);
            open[candidates[i].shell] = true;
        }
        result.Openings = list.Count;
        query.SetOpenings(list, 2 * tolerance);

        List<ReflexPlane>[] reflex = new List<ReflexPlane>[shells.Count];
        Parallel.For(0, shells.Count, options, i => reflex[i] = ReflexPlanes(shells[i]));

        // Decompose fills result with the hulls, the final tolerance and the count of unfinished
        // hulls.
        Decompose(shells, reflex, open, query, tolerance, maxHulls, watch, maxSeconds, options, result);
        result.Milliseconds = watch.Elapsed.TotalMilliseconds;
        return result;
    }

    private static void Decompose(List<List<Tri>> shells, List<ReflexPlane>[] reflex, bool[] open, SurfaceQuery query,
        float tolerance, int maxHulls, Stopwatch watch, double maxSeconds, ParallelOptions options, ToleranceHullResult result)
    {
        var cancellationToken = options.CancellationToken;
        // The time limit is checked only between steps, so a step already running can run past it.
        bool OutOfTime() => watch.Elapsed.TotalSeconds >= maxSeconds;

        Context context = new(query, tolerance, cancellationToken);

        // Returns null when no hull can be made, and such a piece is left out of the output.
        Work? MakeWork(List<Tri> tris, int depth, int shell)
        {
            List<Vector3> points = Points(tris);
            HullData? hull = context.MakeHull(points);
            if (hull == null) return null;

            float error = context.Measure(hull, out Vector3 worst);
            return new Work { Tris = tris, Points = points, Hull = hull, Depth = depth, Shell = shell, Error = error, Worst = worst };
        }

        PriorityQueue<Work, float> queue = new();
        List<Piece> done = new();
        // count tracks hulls that exist, finished or queued. unfinished counts hulls stopped while
        // still in error.
        int count = 0;
        int unfinished = 0;

        void Enqueue(Work w)
        {
            count++;
            // A hull within tolerance, or one whose diagonal is no longer than the tolerance, is
            // finished as is. With tolerance 5, a diagonal of 4 finishes even with an error.
            if (w.Error <= 0f || w.Hull.Diagonal <= tolerance) { done.Add(new Piece(w.Hull)); return; }
            queue.Enqueue(w, -w.Error);
        }

        // The hull stands as it was built; one still in error is counted as unfinished.
        void Stop(Work w) { done.Add(new Piece(w.Hull)); if (w.Error > 0) unfinished++; }

        // Each shell starts as one hull of its own.
        Work?[] initial = new Work?[shells.Count];
        Parallel.For(0, shells.Count, options, i => initial[i] = MakeWork(shells[i], 0, i));
        foreach (Work? work in initial)
            if (work != null)
                Enqueue(work);

        int raises = 0;
        int satisfiedAt = -1;

        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Out of time, the model is given as it stands.
            if (OutOfTime())
            {
                result.TimeLimitReached = true;
                while (queue.TryDequeue(out Work? w, out _))
                    Stop(w);

                break;
            }

            // Near the budget, the finished hulls are merged first to make room.
            if (count + CutBatch > maxHulls && satisfiedAt != done.Count)
            {
                count -= context.Merge(done, OutOfTime);
                satisfiedAt = done.Count;
            }

            // Up to CutBatch hulls, the worst first, are taken together for their cuts.
            List<Work> batch = new();
            bool blocked = false;
            while (batch.Count < CutBatch && queue.TryDequeue(out Work? w, out float _))
            {
                // At the budget, cutting this piece would produce more hulls than maxHulls allows.
                bool atBudget = count + batch.Count >= maxHulls;
                if (atBudget && done.Count != satisfiedAt)
                {
                    // Finished hulls have changed since the last merge: merge again first.
                    queue.Enqueue(w, -w.Error);
                    break;
                }
                // When no merge is pending, the tolerance is widened instead of stopping the
                // piece, while raises remain. Every piece taken so far goes back into the queue.
                if (atBudget && raises < MaxRaises)
                {
                    queue.Enqueue(w, -w.Error);
                    foreach (Work? b in batch) queue.Enqueue(b, -b.Error);
                    batch.Clear();

                    // The budget is reached: the tolerance is widened by ToleranceStep.
                    tolerance *= ToleranceStep;
                    raises++;
                    // A fresh Context carries the new tolerance and forgets the rejected merge
                    // pairs, which may pass now.
                    context = new Context(query, tolerance, cancellationToken);

                    // Every waiting hull is measured again against the wider tolerance, and
                    // those now within it are finished.
                    List<Work> pending = new();
                    while (queue.TryDequeue(out Work? q, out _))
                        pending.Add(q);
                    float[] errors = new float[pending.Count];
                    Vector3[] worst = new Vector3[pending.Count];
                    Parallel.For(0, pending.Count, options, i =>
                        errors[i] = context.Measure(pending[i].Hull, out worst[i]));
                    for (int i = 0; i < pending.Count; i++)
                    {
                        pending[i].Error = errors[i];
                        pending[i].Worst = worst[i];
                        if (errors[i] <= 0f || pending[i].Hull.Diagonal <= tolerance)
                            done.Add(new Piece(pending[i].Hull));
                        else queue.Enqueue(pending[i], -errors[i]);
                    }
                    // satisfiedAt is reset, so a merge at the new tolerance is tried in the next
                    // round.
                    satisfiedAt = -1;
                    blocked = true;
                    break;
                }

                // With no raises left, or at MaxDepth, the piece is finished as it stands.
                if (atBudget || w.Depth >= MaxDepth) { Stop(w); continue; }
                batch.Add(w);
            }
            if (blocked) continue;
            if (batch.Count == 0) continue;

            // Candidates are drawn from each hull's own triangles and its own worst point.
            List<List<Tri>>?[] cutsets = new List<List<Tri>>?[batch.Count];
            // Each piece in the batch gets its own candidate planes and its best cut, computed in
            // parallel.
            Parallel.For(0, batch.Count, options, b => cutsets[b] = context.BestCut(batch[b].Tris, Candidates(batch[b].Tris, reflex[batch[b].Shell], tolerance, batch[b].Worst, open[batch[b].Shell]), open[batch[b].Shell]));

            // Children are made across the whole batch at once.
            var children = new List<(int parent, List<Tri> tris)>();
            for (int b = 0; b < batch.Count; b++)
                if (cutsets[b] == null) Stop(batch[b]);
                else
                    foreach (List<Tri> tris in cutsets[b]!)
                        children.Add((b, tris));

            Work?[] made = new Work?[children.Count];
            Parallel.For(0, children.Count, options, i => made[i] = MakeWork(children[i].tris, batch[children[i].parent].Depth + 1, batch[children[i].parent].Shell));

            // A hull that was cut makes way for its pieces.
            for (int b = 0; b < batch.Count; b++)
                if (cutsets[b] != null) count--;

            foreach (Work? w in made)
                if (w != null) Enqueue(w);
        }

        // Once the queue is empty, a final merge runs if time remains.
        bool settled = true;
        if (!OutOfTime())
        {
            count -= context.Merge(done, OutOfTime);
        }
        else
            settled = false;

        // Still more hulls than allowed: the tolerance is widened and merging tried again.
        while (settled && done.Count > maxHulls && raises < MaxRaises && !OutOfTime())
        {
            tolerance *= ToleranceStep;
            raises++;
            context = new Context(query, tolerance, cancellationToken);
            count -= context.Merge(done, OutOfTime);
        }

        // Hulls with more than MaxVertices points are simplified while time remains.
        HullData?[] final = new HullData?[done.Count];
        // The original hull is kept when it is small enough, when time has run out, or when
        // Simplify returns null.
        Parallel.For(0, done.Count, options, i => final[i] = done[i].Hull.Points.Length <= MaxVertices || OutOfTime() ? done[i].Hull : context.Simplify(done[i].Hull, MaxVertices) ?? done[i].Hull);

        foreach (HullData? hull in final)
            result.Hulls.Add(hull!.ToMesh());

        result.Tolerance = tolerance;
        result.Unfinished = unfinished;
    }

    /// <summary>
    /// Convex hull stored as corners, outward-wound triangle indices and unit face planes, with N·p
    /// ≤ D inside. HullOfCore also fills its volume, surface area and bounding box.
    /// </summary>
    internal sealed class HullData
    {
        public Vector3[] Points = Array.Empty<Vector3>();
        public int[] Faces = Array.Empty<int>();

        /// <summary>Unit normals, outward. Every point is on the inner side of each.</summary>
        public Vector3[] N = Array.Empty<Vector3>();
        public float[] D = Array.Empty<float>();

        public float Volume;

        public float Area;
        public float Diagonal;

        public Vector3 Min;

        public Vector3 Max;

        /// <summary>
        /// How far inside the hull a point lies beyond the given depth, or zero.
        /// </summary>
        public float DepthBeyond(Vector3 p, float depth)
        {
            // Returns zero as soon as some face is within depth of p. Example: face distances 3
            // and 7 with depth 2 give 1; with depth 4 they give 0.
            float reach = float.MaxValue;
            for (int i = 0; i < N.Length; i++)
            {
                reach = MathF.Min(reach, D[i] - Vector3.Dot(N[i], p));
                if (reach <= depth) return 0;
            }
            return reach - depth;
        }

        /// <summary>How far p lies inside the planes, negative outside the hull.</summary>
        public float Depth(Vector3 p)
        {
            float reach = float.MaxValue;
            for (int i = 0; i < N.Length; i++)
                reach = MathF.Min(reach, D[i] - Vector3.Dot(N[i], p));
            return reach;
        }

        public Mesh ToMesh()
        {
            Mesh mesh = new()
            {
                Vertices = new List<Vector3>(Points),
                Faces = new List<Vector4>(Faces.Length / 3)
            };
            for (int i = 0; i < Faces.Length; i += 3)
                mesh.Faces.Add(new Vector4(Faces[i], Faces[i + 1], Faces[i + 2], Faces[i + 2]));
            return mesh;
        }
    }

    /// <summary>
    /// The triangles of one side of the plane, cut where they cross it. A triangle lying in the
    /// plane goes to the side its face points away from.
    /// </summary>
    private static void Clip(List<Tri> tris, Plane plane, float eps, List<Tri> front, List<Tri> back)
    {
        // corners and sides are stack buffers reused for every triangle.
        Span<Vector3> corners = stackalloc Vector3[3];
        Span<float> sides = stackalloc float[3];
        foreach (Tri t in tris)
        {
            corners[0] = t.A;
            corners[1] = t.B;
            corners[2] = t.C;
            for (int i = 0; i < 3; i++)
            {
                float side = plane.Side(corners[i]);
                // Distances within eps snap to zero, so a corner near the plane counts as on it
                // and no sliver is clipped off.
                sides[i] = MathF.Abs(side) <= eps ? 0f : side;
            }
            if (sides[0] == 0 && sides[1] == 0 && sides[2] == 0)
                (Vector3.Dot(t.AreaVector, plane.N) < 0 ? front : back).Add(t);
            else if (sides[0] >= 0 && sides[1] >= 0 && sides[2] >= 0)
                front.Add(t);
            else if (sides[0] <= 0 && sides[1] <= 0 && sides[2] <= 0)
                back.Add(t);
            else
            {
                // A crossing triangle is split into its front part and its back part, each fanned
                // into triangles.
                ClipSide(corners, sides, 1f, front);
                ClipSide(corners, sides, -1f, back);
            }
        }
    }

    private static void ClipSide(Span<Vector3> corners, Span<float> sides, float sign, List<Tri> output)
    {
        Span<Vector3> polygon = stackalloc Vector3[4];
        int count = 0;
        // Walks the edges, keeping the corners on this side or on the plane and adding a crossing
        // point wherever an edge changes sign, which gives a triangle or a quadrilateral.
        for (int i = 0; i < 3; i++)
        {
            int j = (i + 1) % 3;
            float si = sign * sides[i];
            float sj = sign * sides[j];
            if (si >= 0) polygon[count++] = corners[i];
            if ((si > 0 && sj < 0) || (si < 0 && sj > 0))
                polygon[count++] = Intersect(corners[i], sides[i], corners[j], sides[j]);
        }
        // Fans out from polygon[0], skipping any triangle with two equal corners.
        for (int k = 1; k + 1 < count; k++)
            if (polygon[0] != polygon[k] && polygon[k] != polygon[k + 1] && polygon[0] != polygon[k + 1])
                output.Add(new Tri(polygon[0], polygon[k], polygon[k + 1]));
    }

    /// <summary>
    /// Where the edge crosses the plane, taken in a fixed order of its ends so that both
    /// triangles sharing the edge get exactly the same point.
    /// </summary>
    private static Vector3 Intersect(Vector3 p, float sp, Vector3 q, float sq)
    {
        if (Less(q, p))
        {
            (p, q) = (q, p);
            (sp, sq) = (sq, sp);
        }
        // sp and sq have opposite signs, so t lies between 0 and 1. Example: sp = 1 and sq = −3
        // give t = 0.25.
        float t = sp / (sp - sq);
        return new Vector3(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y), p.Z + t * (q.Z - p.Z));
    }

    private static bool Less(Vector3 a, Vector3 b)
        => a.X < b.X || (a.X == b.X && (a.Y < b.Y || (a.Y == b.Y && a.Z < b.Z)));

    // Adding zero turns a negative zero into a positive one, so equal corners hash alike.
    private static Vector3 Key(Vector3 v) => new(v.X + 0f, v.Y + 0f, v.Z + 0f);
    internal static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Connected pieces by shared corner.
    /// </summary>
    private static List<List<Tri>> Components(List<Tri> tris)
    {
        Dictionary<Vector3, int> ids = new(tris.Count * 2);
        // Corners are matched by exact position after Key, so triangles that only come close
        // without sharing a corner stay apart.
        int Id(Vector3 v) { v = Key(v); if (!ids.TryGetValue(v, out int i)) { i = ids.Count; ids.Add(v, i); } return i; }

        int[] triangle = new int[tris.Count * 3];
        for (int i = 0; i < tris.Count; i++)
        {
            triangle[3 * i] = Id(tris[i].A);
            triangle[3 * i + 1] = Id(tris[i].B);
            triangle[3 * i + 2] = Id(tris[i].C);
        }

        int[] parent = new int[ids.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Path halving keeps the trees shallow.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

        for (int i = 0; i < tris.Count; i++)
        {
            // All three corners of a triangle are joined under the root of its first corner.
            int a = Find(triangle[3 * i]), b = Find(triangle[3 * i + 1]);
            if (b != a) parent[b] = a;
            int c = Find(triangle[3 * i + 2]);
            if (c != a) parent[c] = a;
        }

        Dictionary<int, List<Tri>> bins = new();
        List<List<Tri>> pieces = new();
        for (int i = 0; i < tris.Count; i++)
        {
            int root = Find(triangle[3 * i]);
            // Pieces come out in the order of each component's first triangle, and input order is
            // kept within each piece.
            if (!bins.TryGetValue(root, out List<Tri>? piece)) { piece = new List<Tri>(); bins.Add(root, piece); pieces.Add(piece); }
            piece.Add(tris[i]);
        }
        return pieces;
    }

    /// <summary>
    /// At most count of the points, evenly spread through the list.
    /// </summary>
    private static List<Vector3> Spread(List<Vector3> points, int count)
    {
        if (points.Count <= count) return points;
        List<Vector3> result = new(count);
        // Takes points at every stride by index. Example: 2000 points with count 800 give stride
        // 2.5 and indices 0, 2, 5, 7 and so on.
        double stride = (double)points.Count / count;
        for (int i = 0; i < count; i++) result.Add(points[(int)(i * stride)]);
        return result;
    }
    private static List<Vector3> Points(List<Tri> tris)
    {
        // Distinct corners in first-seen order, keyed so that −0 and +0 match.
        HashSet<Vector3> seen = new(tris.Count * 2);
        List<Vector3> points = new(tris.Count);
        foreach (Tri t in tris)
        {
            Vector3 a = Key(t.A); if (seen.Add(a)) points.Add(a);
            Vector3 b = Key(t.B); if (seen.Add(b)) points.Add(b);
            Vector3 c = Key(t.C); if (seen.Add(c)) points.Add(c);
        }
        return points;
    }

    /// <summary>
    /// The mesh's faces as triangles, a quad split in two, skipping invalid indices and
    /// degenerate triangles, grouped into connected shells.
    /// </summary>
    static List<List<Tri>> Shells(Mesh mesh)
    {
        List<Tri> tris = new(mesh.Faces.Count * 2);
        int vertices = mesh.Vertices.Count;

        void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            if (!Finite(a) || !Finite(b) || !Finite(c)) return;
            // A triangle with two equal corners after Key is dropped.
            if (Key(a) == Key(b) || Key(b) == Key(c) || Key(c) == Key(a)) return;
            tris.Add(new Tri(a, b, c));
        }

        foreach (Vector4 face in mesh.Faces)
        {
            // Face indices are stored as floats in a Vector4. A face with a non-finite or
            // out-of-range index is skipped.
            if (!float.IsFinite(face.X) || !float.IsFinite(face.Y) || !float.IsFinite(face.Z) || !float.IsFinite(face.W)) continue;
            int i0 = (int)face.X, i1 = (int)face.Y, i2 = (int)face.Z, i3 = (int)face.W;
            if (i0 < 0 || i1 < 0 || i2 < 0 || i3 < 0 || i0 >= vertices || i1 >= vertices || i2 >= vertices || i3 >= vertices) continue;
            Add(mesh.Vertices[i0], mesh.Vertices[i1], mesh.Vertices[i2]);
            // A face whose W differs from Z is a quad, split along the diagonal from i0 to i2.
            if (i2 != i3)
                Add(mesh.Vertices[i0], mesh.Vertices[i2], mesh.Vertices[i3]);
        }
        return Components(tris);
    }

    /// <summary>
    /// The boundary rings of a shell larger than minExtent, and larger than share of the
    /// shell's size, that are close to planar; each with target points between its center and
    /// its rim.
    /// </summary>
    private static List<SurfaceOpening> Openings(List<Tri> shell, float minExtent, float share, float planarShare)
    {
        List<SurfaceOpening> results = new();
        Dictionary<Vector3, int> ids = new(shell.Count * 2);
        List<Vector3> positions = new();

        int Id(Vector3 q)
        {
            q = Key(q);
            if (!ids.TryGetValue(q, out int i)) { i = ids.Count; ids.Add(q, i); positions.Add(q); }
            return i;
        }

        // parent is sized once every corner is numbered. Find is called only after that.
        int[] parent = new int[0];
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }

        Dictionary<(int, int), int> edges = new();
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        foreach (Tri t in shell)
        {
            lo = Vector3.Min(lo, Vector3.Min(t.A, Vector3.Min(t.B, t.C)));
            hi = Vector3.Max(hi, Vector3.Max(t.A, Vector3.Max(t.B, t.C)));
            int a = Id(t.A), b = Id(t.B), c = Id(t.C);
            foreach ((int x, int y) in new[] { (a, b), (b, c), (c, a) })
            {
                (int, int) key = x < y ? (x, y) : (y, x);
                // Edges are counted without direction, and an edge used by exactly one triangle
                // lies on the boundary.
                edges[key] = edges.TryGetValue(key, out int count) ? count + 1 : 1;
            }
        }

        parent = new int[positions.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;

        List<(int a, int b)> boundary = new();
        foreach (var (edge, count) in edges)
        {
            if (count != 1) continue;
            boundary.Add(edge);
            int ra = Find(edge.Item1), rb = Find(edge.Item2);
            // Corners joined by boundary edges fall into one ring, with the smaller root kept.
            if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
        }
        if (boundary.Count == 0) return results;

        // Example: tolerance 5 gives a floor of 10, and a shell diagonal of 100 with share 0.3
        // raises it to 30.
        minExtent = MathF.Max(minExtent, share * Vector3.Distance(lo, hi));
        Dictionary<int, List<int>> rings = new();
        HashSet<int> walked = new();
        // A ring is collected as a set of corners in edge order, not in order around the ring.
        foreach ((int a, int b) in boundary)
            foreach (int vertex in new[] { a, b })
                if (walked.Add(vertex))
                {
                    int root = Find(vertex);
                    if (!rings.TryGetValue(root, out List<int>? ring)) { ring = new List<int>(); rings.Add(root, ring); }
                    ring.Add(vertex);
                }

        foreach (List<int> ring in rings.Values)
        {
            Vector3 a = new(float.MaxValue), b = new(float.MinValue);
            Vector3 sum = Vector3.Zero;
            foreach (int v in ring)
            {
                Vector3 p = positions[v];
                a = Vector3.Min(a, p);
                b = Vector3.Max(b, p);
                sum += p;
            }
            float extent = Vector3.Distance(a, b);
            if (!(extent > minExtent)) continue;

            List<Vector3> sample = new(ring.Count);
            foreach (int v in ring) sample.Add(positions[v]);
            (Vector3[] _, float[] values) = Principal(sample);
            // values are spreads along the principal axes. With planarShare 0.2, a ring is refused
            // when its thinnest spread exceeds 0.04 of its largest.
            if (values[2] > planarShare * planarShare * values[0]) continue;

            Vector3 center = sum / ring.Count;

            // The center and up to eight points halfway out to the rim.
            List<Vector3> targets = new() { center };
            // A halfway point is added for every stride-th corner of the ring, stopping at nine
            // targets including the center. A ring of 40 corners gives stride 5.
            int stride = Math.Max(1, ring.Count / 8), taken = 0;
            foreach (int v in ring)
            {
                if (taken++ % stride == 0) targets.Add((center + positions[v]) * 0.5f);
                if (targets.Count > 8) break;
            }
            results.Add(new SurfaceOpening { Center = center, Extent = extent, Targets = targets.ToArray() });
        }
        return results;
    }

    private static List<Tri> Orient(List<Tri> shell)
    {
        Dictionary<Vector3, int> ids = new(shell.Count * 2);
        int[] tv = new int[shell.Count * 3];
        int Id(Vector3 id) { id = Key(id); if (!ids.TryGetValue(id, out int i)) { i = ids.Count; ids.Add(id, i); } return i; }
        for (int i = 0; i < shell.Count; i++) { tv[3 * i] = Id(shell[i].A); tv[3 * i + 1] = Id(shell[i].B); tv[3 * i + 2] = Id(shell[i].C); }

        // Tells whether the triangle uses the edge u to v in its stored direction, inverted when
        // flipped is set. Returns false when the edge is absent.
        bool Forward(int its, int u, int v, bool flipped)
        {
            for (int k = 0; k < 3; k++)
            {
                if (tv[3 * its + k] == u && tv[3 * its + (k + 1) % 3] == v) return !flipped;
                if (tv[3 * its + k] == v && tv[3 * its + (k + 1) % 3] == u) return flipped;
            }
            return false;
        }

        // Made consistent across every manifold edge first, part by part.
        Dictionary<(int, int), List<int>> across = new();
        for (int i = 0; i < shell.Count; i++)
            for (int e = 0; e < 3; e++)
            {
                int u = tv[3 * i + e], v = tv[3 * i + (e + 1) % 3];
                (int, int) key = u < v ? (u, v) : (v, u);
                if (!across.TryGetValue(key, out List<int>? list)) { list = new List<int>(2); across.Add(key, list); }
                list.Add(i);
            }

        bool[] outside = new bool[shell.Count];
        int[] part = new int[shell.Count];
        Array.Fill(part, -1);
        int parts = 0;
        Queue<int> spread = new();
        for (int seed = 0; seed < shell.Count; seed++)
        {
            if (part[seed] >= 0) continue;
            part[seed] = parts;
            spread.Enqueue(seed);
            while (spread.Count > 0)
            {
                int i = spread.Dequeue();
                for (int e = 0; e < 3; e++)
                {
                    int u = tv[3 * i + e], v = tv[3 * i + (e + 1) % 3];
                    List<int> list = across[u < v ? (u, v) : (v, u)];
                    // Only edges with exactly two triangles carry orientation. Boundary and
                    // non-manifold edges separate parts.
                    if (list.Count != 2) continue;
                    int j = list[0] == i ? list[1] : list[0];
                    if (j == i || part[j] >= 0) continue;
                    bool forwardSelf = Forward(i, u, v, outside[i]);
                    bool forwardOther = Forward(j, u, v, false);
                    // Neighbors agree when they cross the shared edge in opposite directions. j is
                    // marked flipped exactly when it crosses it the same way as i's effective
                    // winding.
                    outside[j] = forwardOther == forwardSelf;
                    part[j] = parts;
                    spread.Enqueue(j);
                }
            }
            parts++;
        }

        // Within each part, the winding held by the larger area wins.
        double[] total = new double[parts], signed = new double[parts];
        for (int i = 0; i < shell.Count; i++)
        {
            double area = shell[i].Area;
            total[part[i]] += area;
            if (outside[i]) signed[part[i]] += area;
        }

        List<Tri> oriented = new(shell.Count);
        for (int i = 0; i < shell.Count; i++)
        {
            // When the flipped triangles hold more than half a part's area, the others are flipped
            // instead, so the larger area keeps its winding.
            bool flip = outside[i] ^ (signed[part[i]] > 0.5 * total[part[i]]);
            oriented.Add(flip ? new Tri(shell[i].A, shell[i].C, shell[i].B) : shell[i]);
        }

        // A single closed part is turned outward by the sign of its volume.
        if (parts == 1 && across.Values.All(list => list.Count == 2))
        {
            Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
            foreach (Tri t in oriented) { lo = Vector3.Min(lo, Vector3.Min(t.A, Vector3.Min(t.B, t.C))); hi = Vector3.Max(hi, Vector3.Max(t.A, Vector3.Max(t.B, t.C))); }
            double extent = Vector3.Distance(lo, hi), volume = SignedVolume(oriented);
            // Negative volume means the faces point inward. A volume under 1e-6 of the box
            // diagonal cubed is left alone as too small to judge.
            if (volume < 0 && -volume > 1e-6 * extent * extent * extent)
                for (int i = 0; i < oriented.Count; i++)
                    oriented[i] = new Tri(oriented[i].A, oriented[i].C, oriented[i].B);
        }

        return oriented;
    }

    /// <summary>
    /// Signed volume enclosed by the triangles, taken about their mean corner.
    /// </summary>
    private static double SignedVolume(List<Tri> tris)
    {
        Vector3 origin = Vector3.Zero;
        int count = 0;
        foreach (Tri t in tris) { origin += t.A + t.B + t.C; count += 3; }
        origin /= Math.Max(1, count);

        double volume = 0;
        // Sum of the tetrahedra from origin, a·(b×c)/6. A closed surface wound outward gives a
        // positive total.
        foreach (Tri t in tris) volume += Vector3.Dot(t.A - origin, Vector3.Cross(t.B - origin, t.C - origin));
        return volume / 6.0;
    }

    /// <summary>
    /// The planes of the two faces at every inward-turning edge of the shell, weighted by the
    /// edge's length and the angle of the turn.
    /// </summary>
    private static List<ReflexPlane> ReflexPlanes(List<Tri> shell)
    {
        Dictionary<Vector3, int> ids = new();
        Dictionary<(int, int), List<(int face, Vector3 opposite)>> edges = new();
        int Id(Vector3 v) { v = Key(v); if (!ids.TryGetValue(v, out int i)) { i = ids.Count; ids.Add(v, i); } return i; }

        for (int t = 0; t < shell.Count; t++)
        {
            Tri tri = shell[t];
            int a = Id(tri.A), b = Id(tri.B), c = Id(tri.C);
            Edge(a, b, tri.C, t);
            Edge(b, c, tri.A, t);
            Edge(c, a, tri.B, t);
        }

        Vector3[] positions = new Vector3[ids.Count];
        foreach (KeyValuePair<Vector3, int> kv in ids) positions[kv.Value] = kv.Key;

        void Edge(int u, int v, Vector3 opposite, int face)
        {
            (int, int) key = u < v ? (u, v) : (v, u);
            if (!edges.TryGetValue(key, out List<(int, Vector3)>? faces)) { faces = new(); edges.Add(key, faces); }
            faces.Add((face, opposite));
        }

        var found = new List<ReflexPlane>();
        foreach (var (edge, faces) in edges)
        {
            // A manifold edge only.
            if (faces.Count != 2) continue;

            Vector3 p = positions[edge.Item1], q = positions[edge.Item2];
            float length = Vector3.Distance(p, q);
            if (!(length > 0)) continue;

            Tri f = shell[faces[0].face], g = shell[faces[1].face];
            Vector3 nf = f.AreaVector, ng = g.AreaVector;
            if (nf.LengthSquared() <= 0 || ng.LengthSquared() <= 0) continue;
            nf = Vector3.Normalize(nf);
            ng = Vector3.Normalize(ng);

            // Inward: g's far corner lies in front of f.
            if (!(Vector3.Dot(nf, faces[1].opposite - p) > 1e-4f * length)) continue;

            // turn is the angle between the two normals. Edges under 0.15 radians, about 8.6
            // degrees, are skipped.
            float turn = MathF.Acos(Math.Clamp(Vector3.Dot(nf, ng), -1f, 1f));
            if (turn < 0.15f) continue;

            Vector3 midpoint = (p + q) / 2;
            // Both face planes pass through the edge, and each carries the edge's length times its
            // angle.
            found.Add(new ReflexPlane { Plane = new Plane(nf, Vector3.Dot(nf, p)), Weight = length * turn, Midpoint = midpoint });
            found.Add(new ReflexPlane { Plane = new Plane(ng, Vector3.Dot(ng, p)), Weight = length * turn, Midpoint = midpoint });
        }
        return found;
    }

    /// <summary>
    /// Candidate cut planes for a piece: its largest flat walls on an open shell, the strongest
    /// reflex planes within its bounds, and planes across it along the main axes and through its
    /// worst point.
    /// </summary>
    private static List<Plane> Candidates(List<Tri> tris, List<ReflexPlane> reflex, float tolerance, Vector3 worst, bool openShell = false)
    {
        Vector3 lo = new(float.MaxValue), hi = new(float.MinValue);
        foreach (Tri t in tris) { lo = Vector3.Min(lo, Vector3.Min(t.A, Vector3.Min(t.B, t.C))); hi = Vector3.Max(hi, Vector3.Max(t.A, Vector3.Max(t.B, t.C))); }

        List<Plane> candidates = new();

        // On an open shell, the planes of its largest flat walls, bucketed by direction and offset.
        if (openShell)
        {
            Dictionary<(int, int, int, int), (Plane plane, float area)> walls = new();
            // Normals are rounded to thousandths and offsets to quarter-tolerance bins, at least
            // 0.01 wide. With tolerance 5, a bin is 1.25 wide.
            float grainWall = MathF.Max(0.01f, 0.25f * tolerance);
            float total = 0f;
            foreach (Tri t in tris)
            {
                Vector3 area = t.AreaVector;
                float length = area.Length();
                total += length;
                if (!(length > 0)) continue;
                Vector3 n = area / length;
                float offset = Vector3.Dot(n, t.A);
                // Normals are flipped so their first non-zero component is positive, so walls
                // facing opposite ways in one plane share a bucket.
                if (n.X < 0 || (n.X == 0 && (n.Y < 0 || (n.Y == 0 && n.Z < 0)))) { n = -n; offset = -offset; }
                (int, int, int, int) slot = ((int)MathF.Round(n.X * 1000), (int)MathF.Round(n.Y * 1000), (int)MathF.Round(n.Z * 1000), (int)MathF.Round(offset / grainWall));
                // The first plane in a bucket stands for it, and later ones only add their area.
                walls[slot] = walls.TryGetValue(slot, out var held) ? (held.plane, held.area + length) : (new Plane(n, offset), length);
            }
            candidates.AddRange(walls.Values.Where(w => w.area >= FacetShare * total).OrderByDescending(w => w.area).Select(w => w.plane).Take(MaxFacetPlanes));
        }

        // Reflex planes, bucketed by direction and offset so near-identical ones add up.
        Dictionary<(int, int, int, int), (Plane plane, float weight)> ridgesOf = new();
        float grain = MathF.Max(0.01f, 0.25f * tolerance);
        foreach (ReflexPlane r in reflex)
        {
            // Only ridges within this piece's bounds.
            if (r.Midpoint.X < lo.X || r.Midpoint.Y < lo.Y || r.Midpoint.Z < lo.Z || r.Midpoint.X > hi.X || r.Midpoint.Y > hi.Y || r.Midpoint.Z > hi.Z) continue;
            Vector3 n = r.Plane.N;
            float offset = r.Plane.D;
            if (n.X < 0 || (n.X == 0 && (n.Y < 0 || (n.Y == 0 && n.Z < 0)))) { n = -n; offset = -offset; }

            (int, int, int, int) slot = ((int)MathF.Round(n.X * 1000), (int)MathF.Round(n.Y * 1000), (int)MathF.Round(n.Z * 1000), (int)MathF.Round(offset / grain));
            ridgesOf[slot] = ridgesOf.TryGetValue(slot, out var held) ? (held.plane, held.weight + r.Weight) : (new Plane(n, offset), r.Weight);
        }
        // Heaviest buckets come first, so long, sharp ridges come before faint ones.
        candidates.AddRange(ridgesOf.Values.OrderByDescending(r => r.weight).Select(r => r.plane).Take(MaxReflexPlanes));

        // The world axes, plus the principal axes of the triangle centroids that differ from them.
        List<Vector3> centroids = new(tris.Count);
        foreach (Tri t in tris) centroids.Add((t.A + t.B + t.C) / 3);
        var (axes, _) = Principal(centroids);

        List<Vector3> watchlist = new() { Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ };
        foreach (Vector3 axis in axes)
        {
            // A principal axis within about 10 degrees of one already listed, where |cos| is at
            // least 0.985, is skipped. A non-finite axis is skipped too.
            if (!float.IsFinite(axis.X) || watchlist.Any(v => MathF.Abs(Vector3.Dot(v, axis)) >= 0.985f)) continue;
            watchlist.Add(axis);
        }

        foreach (Vector3 direction in watchlist)
        {
            // The piece's extent along this direction.
            float low = float.MaxValue, high = float.MinValue;
            foreach (Tri t in tris)
            {
                low = MathF.Min(low, MathF.Min(Vector3.Dot(direction, t.A), MathF.Min(Vector3.Dot(direction, t.B), Vector3.Dot(direction, t.C))));
                high = MathF.Max(high, MathF.Max(Vector3.Dot(direction, t.A), MathF.Max(Vector3.Dot(direction, t.B), Vector3.Dot(direction, t.C))));
            }
            // A direction along which the piece spans no more than the tolerance gets no planes.
            if (!(high - low > tolerance)) continue;

            // Evenly spaced positions, and one through the worst point.
            for (int step = 1; step <= AxisPositions; step++) candidates.Add(new Plane(direction, low + (high - low) * step / (AxisPositions + 1)));
            float through = Vector3.Dot(direction, worst);
            // The plane through the worst point is added only when it lies inside the extent by
            // more than a thousandth of it at each end.
            if (through > low + 1e-3f * (high - low) && through < high - 1e-3f * (high - low))
                candidates.Add(new Plane(direction, through));
        }
        return candidates;
    }

    /// <summary>
    /// Of their covariance: the axes the points are spread along, largest first, and how much
    /// each spreads along it. By Jacobi rotation.
    /// </summary>
    private static (Vector3[] axes, float[] values) Principal(List<Vector3> points)
    {
        Vector3 mean = Vector3.Zero;
        foreach (Vector3 p in points) mean += p;
        // An empty list leaves the mean at zero and every sum at zero.
        mean /= Math.Max(1, points.Count);

        double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
        foreach (Vector3 p in points)
        {
            Vector3 d = p - mean;
            xx += d.X * d.X;
            xy += d.X * d.Y;
            xz += d.X * d.Z;
            yy += d.Y * d.Y;
            yz += d.Y * d.Z;
            zz += d.Z * d.Z;
        }

        double[,] m = { { xx, xy, xz }, { xy, yy, yz }, { xz, yz, zz } };
        double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 32; sweep++)
        {
            // Stops once the off-diagonal entries are negligible against the diagonal, after at
            // most 32 sweeps.
            if (Math.Abs(m[0, 1]) + Math.Abs(m[0, 2]) + Math.Abs(m[1, 2]) < 1e-12 * (Math.Abs(m[0, 0]) + Math.Abs(m[1, 1]) + Math.Abs(m[2, 2]) + 1e-30)) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(m[p, q]) < 1e-300) continue;
                    double theta = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                    // t is the smaller root of t² + 2θt − 1 = 0, which keeps each rotation at most
                    // 45 degrees.
                    double t = theta == 0 ? 1 : Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++) { double mp = m[k, p], mq = m[k, q]; m[k, p] = c * mp - s * mq; m[k, q] = s * mp + c * mq; }
                    for (int k = 0; k < 3; k++) { double mp = m[p, k], mq = m[q, k]; m[p, k] = c * mp - s * mq; m[q, k] = s * mp + c * mq; }
                    // v accumulates every rotation, so its columns end as the axes that match the
                    // diagonal entries.
                    for (int k = 0; k < 3; k++) { double vp = v[k, p], vq = v[k, q]; v[k, p] = c * vp - s * vq; v[k, q] = s * vp + c * vq; }
                }
        }

        // The diagonal entries are sums of squares, not divided by the count. Axes are sorted to
        // match them, largest first.
        int[] order = new[] { 0, 1, 2 }.OrderByDescending(i => m[i, i]).ToArray();
        Vector3[] axes = order.Select(i => Vector3.Normalize(new Vector3((float)v[0, i], (float)v[1, i], (float)v[2, i]))).ToArray();
        float[] values = order.Select(i => (float)m[i, i]).ToArray();
        return (axes, values);
    }
}

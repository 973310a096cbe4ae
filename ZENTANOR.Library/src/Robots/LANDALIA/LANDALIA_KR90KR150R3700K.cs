/*
 * Builds a fixed description of one robot model behind IRobotProperties. The constructor fills the
 * per-axis arrays, selects LANDALIA_6DOF as the solver, derives the flange frame from the last
 * axis centre and decodes the mesh set from an embedded resource. Nothing here computes motion;
 * callers only read the populated properties. AxisMap and ExternalAxes are left null.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;
using System.Numerics;

namespace ZENTANOR.Library.Robots.LANDALIA
{
    /// <summary>
    /// LANDALIA Quantec KR90-KR150 R3700K
    /// </summary>
    public class LANDALIA_KR90KR150R3700K : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_KR90KR150R3700K()
        {
            Name = "LANDALIA Quantec KR90-KR150 R3700K";
            ShortName = "KR90-KR150 R3700K";
            Instance = "LANDALIA.LANDALIA_KR90KR150R3700K";

            KinematicsSolver = new LANDALIA_6DOF();

            // Six centres, matched row for row with AxisDirection. The fourth centre sits 41 below
            // the third on z (1899 against 1940). From there, x steps by 1600 to the fifth centre
            // and by 215 to the sixth.
            AxisCenter =
            [
                new(0, 0, 0),
                new(750, 0, 590),
                new(750, 0, 1940),
                new(750, 0, 1899),
                new(2350, 0, 1899),
                new(2565, 0, 1899),
            ];

            AxisDirection =
            [
                new(0, 0, 1),
                new(0, -1, 0),
                new(0, -1, 0),
                new(-1, 0, 0),
                new(0, -1, 0),
                new(1, 0, 0),
            ];

            // Speeds and limits hold six values each, aligned by index with AxisCenter. Every
            // minimum is below its maximum, and index 1 is asymmetric, running from -120 to 70.
            AxisSpeed = [105, 107, 114, 292, 258, 284];
            AxisRangeMin = [-185, -120, -120, -350, -125, -350];
            AxisRangeMax = [185, 70, 155, 350, 125, 350];

            RootCS = Matrix4x4.Identity;
            // This reads AxisCenter[5], so it has to stay after that assignment. The
            // CoordinateSystem is stored through its conversion to Matrix4x4, which puts the
            // flange origin at (2565, 0, 1899).
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            // The meshes come from Brotli-compressed JSON in the resource of the same name and are
            // decoded again on each construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR90KR150R3700K);
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }

        public IKinematicSolver KinematicsSolver { get; set; }

        public AxisName[]? AxisMap { get; set; }

        public Vector3[] AxisCenter { get; set; }

        public Vector3[] AxisDirection { get; set; }

        public Matrix4x4 RootCS { get; set; }

        public Matrix4x4 FlangeCS { get; set; }

        public float[] AxisSpeed { get; set; }

        public float[] AxisRangeMin { get; set; }

        public float[] AxisRangeMax { get; set; }

        public PolyMesh[] Geometry { get; set; }

        public PolyMesh[] CollisionGeometry { get; set; }

        public ExternalAxis[]? ExternalAxes { get; set; }

        public Dictionary<string, Tool> ToolDictionary { get; set; }

        public Base InitialBase { get; set; }

        public MetaData Data { get; set; }

        public PolyMesh CellGeometry { get; set; }

        public int RedundancyIndex { get; set; }

        /// <summary>
        /// This is the same literal as Name in the constructor, so edit the two together; the same
        /// applies to StaticShortName and ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA Quantec KR90-KR150 R3700K";

        public static string StaticShortName => "KR90-KR150 R3700K";
    }
}

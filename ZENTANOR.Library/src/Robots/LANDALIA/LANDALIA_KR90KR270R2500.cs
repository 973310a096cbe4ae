/*
 * Supplies the fixed geometry, limits and meshes of one robot model through IRobotProperties. The
 * constructor assigns the axis arrays first, because the flange frame is derived from the last
 * axis centre. It then decodes the meshes and sets empty defaults for tools, base, metadata and
 * collision geometry. LANDALIA_6DOF receives the data as the kinematic solver, and AxisMap and
 * ExternalAxes stay null.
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
    /// LANDALIA Quantec KR90-KR270 R2500
    /// </summary>
    public class LANDALIA_KR90KR270R2500 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_KR90KR270R2500()
        {
            Name = "LANDALIA Quantec KR90-KR270 R2500";
            ShortName = "KR90-KR270 R2500";
            Instance = "LANDALIA.LANDALIA_KR90KR270R2500";

            KinematicsSolver = new LANDALIA_6DOF();

            // Six centres in the x–z plane. The fourth centre lies 41 below the third (1825
            // against 1784 on z). Then x advances by 1000 to the fifth centre and by 215 to the
            // sixth.
            AxisCenter =
            [
                new(0, 0, 0),
                new(350, 0, 675),
                new(350, 0, 1825),
                new(350, 0, 1784),
                new(1350, 0, 1784),
                new(1565, 0, 1784),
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

            AxisSpeed = [123, 115, 120, 179, 172, 219];
            AxisRangeMin = [-185, -140, -120, -350, -125, -350];
            // Index 1 has both limits negative, running from -140 to -5. Every other range keeps
            // its minimum below zero and its maximum above it.
            AxisRangeMax = [185, -5, 155, 350, 125, 350];

            RootCS = Matrix4x4.Identity;
            // This depends on AxisCenter already being set. It places the flange origin at (1565,
            // 0, 1784), and the CoordinateSystem is converted implicitly to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR90KR270R2500);
            // The dictionary starts with a single entry under key "0", which holds a
            // default-constructed Tool.
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            // This class uses 0 here, while the seven-centre class sets 2.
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
        /// This must read the same as Name in the constructor, and StaticShortName must read the
        /// same as ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA Quantec KR90-KR270 R2500";

        public static string StaticShortName => "KR90-KR270 R2500";
    }
}

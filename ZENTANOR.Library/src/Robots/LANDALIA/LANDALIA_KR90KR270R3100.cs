/*
 * Captures one robot model's fixed kinematic data, limits and meshes for IRobotProperties
 * consumers, with LANDALIA_6DOF as the solver. The constructor order matters only where values
 * depend on each other: FlangeCS reads AxisCenter[5]. Tools, base, metadata and collision meshes
 * start empty or default, and AxisMap and ExternalAxes remain null.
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
    /// LANDALIA Quantec KR90-KR270 R3100
    /// </summary>
    public class LANDALIA_KR90KR270R3100 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_KR90KR270R3100()
        {
            Name = "LANDALIA Quantec KR90-KR270 R3100";
            ShortName = "KR90-KR270 R3100";
            Instance = "LANDALIA.LANDALIA_KR90KR270R3100";

            KinematicsSolver = new LANDALIA_6DOF();

            // Six centres. The third and fourth centres are 200 higher than in R2500 (2025 and
            // 1984), still 41 apart on z. Then x steps by 1400 to the fifth centre and by 240 to
            // the sixth.
            AxisCenter =
            [
                new(0, 0, 0),
                new(350, 0, 675),
                new(350, 0, 2025),
                new(350, 0, 1984),
                new(1750, 0, 1984),
                new(1990, 0, 1984),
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

            // The last three speeds differ from the R2500 class and match the KR90-KR150 R3700K
            // values.
            AxisSpeed = [123, 115, 120, 292, 258, 284];
            AxisRangeMin = [-185, -140, -120, -350, -122, -350];
            // Index 1 runs from -140 to -19, and index 4 is narrowed to ±122. Each minimum stays
            // below its maximum.
            AxisRangeMax = [185, -19, 155, 350, 122, 350];

            RootCS = Matrix4x4.Identity;
            // This uses AxisCenter[5], so it places the flange origin at (1990, 0, 1984). It must
            // follow the AxisCenter assignment.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            // Brotli-compressed JSON from the matching resource is turned into the mesh array at
            // construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR90KR270R3100);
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
        /// Keep this equal to the constructor's Name, and keep StaticShortName equal to ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA Quantec KR90-KR270 R3100";

        public static string StaticShortName => "KR90-KR270 R3100";
    }
}

/*
 * Holds the fixed description of a small six-joint model for IRobotProperties, solved by
 * LANDALIA_6DOF. The constructor sets the centres first because FlangeCS reads the last one. It
 * then decodes the meshes and leaves tools, base, metadata and collisions at defaults, with
 * AxisMap and ExternalAxes null.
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
    /// LANDALIA LBR iisy 3 R760
    /// </summary>
    public class LANDALIA_LBR3R760 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_LBR3R760()
        {
            Name = "LANDALIA LBR iisy 3 R760";
            ShortName = "LBR3 R760";
            Instance = "LANDALIA.LANDALIA_LBR3R760";

            KinematicsSolver = new LANDALIA_6DOF();

            // The third and fourth centres coincide at z = 515, with no 41 offset as in the KR
            // classes. Then x steps by 300 to the fifth centre and by 160.5 to the sixth. The f
            // suffix turns the double literal 460.5 into a float.
            AxisCenter =
            [
                new(0, 0, 0),
                new(0, 0, 215),
                new(0, 0, 515),
                new(0, 0, 515),
                new(300, 0, 515),
                new(460.5f, 0, 515),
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

            // These speeds are several times those of the KR classes, and index 5 reaches 800.
            AxisSpeed = [360, 360, 488, 600, 529, 800];
            AxisRangeMin = [-185, -230, -150, -175, -110, -220];
            // Only index 1 is asymmetric, from -230 to 50.
            AxisRangeMax = [185, 50, 150, 175, 110, 220];

            RootCS = Matrix4x4.Identity;
            // The flange origin is at (460.5, 0, 515), and it depends on AxisCenter already being
            // assigned.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_LBR3R760);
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
        /// Keep this equal to Name. StaticShortName likewise must equal ShortName, which here is
        /// not a substring of the full name.
        /// </summary>
        public static string StaticName => "LANDALIA LBR iisy 3 R760";

        public static string StaticShortName => "LBR3 R760";
    }
}

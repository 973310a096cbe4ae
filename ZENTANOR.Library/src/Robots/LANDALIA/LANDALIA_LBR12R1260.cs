/*
 * Defines one robot model's data for IRobotProperties and pairs it with LANDALIA_6DOF_Offset
 * instead of the plain six-axis solver. The axis centres here leave the x–z plane, unlike the KR
 * classes. The constructor sets arrays before the flange frame, which reads the last centre. It
 * then decodes meshes and installs empty defaults.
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
    /// LANDALIA iico LBR12 R1260
    /// </summary>
    public class LANDALIA_LBR12R1260 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_LBR12R1260()
        {
            Name = "LANDALIA iico LBR12 R1260";
            ShortName = "LBR12 R1260";
            Instance = "LANDALIA.LANDALIA_LBR12R1260";

            KinematicsSolver = new LANDALIA_6DOF_Offset();

            // The fourth centre shifts to y = -15, and the sixth shifts to y = -166.5. From the
            // fifth to the sixth centre, x grows by 160 while y drops by 151.5. The f suffix is
            // required because 166.5 is a double literal and Vector3 takes float arguments.
            AxisCenter =
            [
                new(0, 0, 0),
                new(0, 0, 290),
                new(0, 0, 838),
                new(0, -15, 838),
                new(550, -15, 838),
                new(710, -166.5f, 838),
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

            AxisSpeed = [120, 120, 180, 180, 180, 360];
            AxisRangeMin = [-185, -230, -150, -180, -110, -220];
            // Index 1 spans from -230 to 50. The other five ranges are symmetric about zero.
            AxisRangeMax = [185, 50, 150, 180, 110, 220];

            RootCS = Matrix4x4.Identity;
            // The flange origin lands at (710, -166.5, 838), taken from AxisCenter[5], which must
            // already be assigned.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            // The meshes are deserialized per instance from the compressed JSON resource.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_LBR12R1260);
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
        /// This must match the constructor's Name, and StaticShortName must match ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA iico LBR12 R1260";

        public static string StaticShortName => "LBR12 R1260";
    }
}

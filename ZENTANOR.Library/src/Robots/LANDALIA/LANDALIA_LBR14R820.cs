/*
 * Describes a seven-joint robot model for IRobotProperties. Every array holds seven entries, and
 * LANDALIA_7DOF is the solver. All centres lie on the z axis, and the flange frame is built from
 * the seventh centre, AxisCenter[6]. RedundancyIndex is set to 2, the only non-zero value among
 * these classes.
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
    /// LANDALIA LBR iiwa 14 R820
    /// </summary>
    public class LANDALIA_LBR14R820 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_LBR14R820()
        {
            Name = "LANDALIA LBR iiwa 14 R820";
            ShortName = "LBR iiwa 14 R820";
            Instance = "LANDALIA.LANDALIA_LBR14R820";

            KinematicsSolver = new LANDALIA_7DOF();

            // The centres stack on z at 0, 360, 360, 780, 780, 1180 and 1306, so the second and
            // third coincide, as do the fourth and fifth. The literal 000 is just 0.
            AxisCenter =
            [
                new(0, 0, 000),
                new(0, 0, 360),
                new(0, 0, 360),
                new(0, 0, 780),
                new(0, 0, 780),
                new(0, 0, 1180),
                new(0, 0, 1306),
            ];

            // The directions alternate between z and ±y, starting and ending on +z.
            AxisDirection =
            [
                new(0, 0, 1),
                new(0, 1, 0),
                new(0, 0, 1),
                new(0, -1, 0),
                new(0, 0, 1),
                new(0, 1, 0),
                new(0, 0, 1),
            ];

            AxisSpeed = [85, 85, 100, 75, 130, 135, 135];
            AxisRangeMin = [-170, -120, -170, -120, -170, -120, -175];
            // Every range is symmetric: ±170 on the z-direction entries, ±120 on the y-direction
            // entries, and ±175 on the last.
            AxisRangeMax = [170, 120, 170, 120, 170, 120, 175];

            RootCS = Matrix4x4.Identity;
            // This indexes element 6 rather than 5, matching the seven-entry array; using 5 would
            // take the wrong centre. The first vector here is (1, 0, 0), where the six-axis
            // classes pass (0, 0, -1).
            FlangeCS = new CoordinateSystem(AxisCenter[6], new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);

            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_LBR14R820);
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            // The value 2 is a valid index into the seven-entry arrays.
            RedundancyIndex = 2;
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
        /// Keep this identical to Name, and keep StaticShortName identical to ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA LBR iiwa 14 R820";

        public static string StaticShortName => "LBR iiwa 14 R820";
    }
}

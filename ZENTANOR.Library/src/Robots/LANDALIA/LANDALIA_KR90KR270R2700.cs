/*
 * Describes one robot model as plain data behind IRobotProperties. It differs from the R2500 class
 * only in the last two axis centres, its names and its mesh resource. The speeds, limits,
 * directions and the LANDALIA_6DOF solver are the same. The flange frame is computed from
 * AxisCenter[5] inside the constructor, so changing that centre moves the flange with it.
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
    /// LANDALIA Quantec KR90-KR270 R2700
    /// </summary>
    public class LANDALIA_KR90KR270R2700 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string Instance { get; set; } = string.Empty;

        public LANDALIA_KR90KR270R2700()
        {
            Name = "LANDALIA Quantec KR90-KR270 R2700";
            ShortName = "KR90-KR270 R2700";
            Instance = "LANDALIA.LANDALIA_KR90KR270R2700";

            KinematicsSolver = new LANDALIA_6DOF();

            // Six centres. The fourth centre is 41 below the third on z, and x then grows by 1200
            // to the fifth centre and by 215 to the sixth. Against R2500, only the fifth and sixth
            // x values change, each by 200.
            AxisCenter =
            [
                new(0, 0, 0),
                new(350, 0, 675),
                new(350, 0, 1825),
                new(350, 0, 1784),
                new(1550, 0, 1784),
                new(1765, 0, 1784),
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
            // As in the R2500 class, index 1 stays entirely negative, from -140 to -5. All six
            // minimums lie below their maximums.
            AxisRangeMax = [185, -5, 155, 350, 125, 350];

            RootCS = Matrix4x4.Identity;
            // This must follow the AxisCenter assignment because it indexes element 5. The result
            // converts to Matrix4x4 with its origin at (1765, 0, 1784).
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0, -1), new Vector3(0, 1, 0), true);

            // The compressed resource is decoded per instance, so every new object deserializes
            // its own mesh array.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR90KR270R2700);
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
        /// This repeats the constructor's Name literal, so keep the two identical; do the same for
        /// StaticShortName and ShortName.
        /// </summary>
        public static string StaticName => "LANDALIA Quantec KR90-KR270 R2700";

        public static string StaticShortName => "KR90-KR270 R2700";
    }
}

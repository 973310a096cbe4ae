using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;
using System.Numerics;
using AxisLimitCoupling = ZENTANOR.Core.Primitives.AxisLimitCoupling;
using ZENTANOR_Base = ZENTANOR.Core.Classes.Base;

namespace ZENTANOR.Library.Robots.LANDALIA
{
    /// <summary>
    /// Robot description for the six-axis Lego arm; per-axis arrays hold six entries in A1 to A6
    /// order.
    /// </summary>
    public class LANDALIA_OALego : IRobotProperties
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing OrangeApps Lego robot.
        /// Kinematic model: LANDALIA_6DOF
        /// </summary>
        public LANDALIA_OALego()
        {
            // Robot Name
            Name = StaticName;
            // Names come from the static properties so instance and type-level names match.
            ShortName = StaticShortName;
            // Instance is the vendor folder plus the class name.
            Instance = "LANDALIA.LANDALIA_OALego";

            // Definition for LandaLia Direct Kinematics
            KinematicsSolver = new LANDALIA_6DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(  0f,   0f,    0f),
                new( 16f,   0f,  132f),
                new( 16f,   0f,  244f),
                new( 16f,   0f,  284f),
                new(176f,   0f,  284f),
                new(220f,   0f,  284f),
            ];

            // Axis Directions [unitvectors in World space]
            AxisDirection =
            [
                new(0f,  0f,  1f), // A1 Axis direction BASE CS Zaxis
                new(0f, -1f,  0f), // A2 Axis direction BASE CS -Yaxis
                new(0f, -1f,  0f), // A3 Axis direction BASE CS -Yaxis
                new(-1f, 0f,  0f), // A4 Axis direction BASE CS -Xaxis
                new(0f, -1f,  0f), // A5 Axis direction BASE CS -Yaxis
                new(1f,  0f,  0f), // A6 Axis direction BASE CS Xaxis
            ];

            // Axis Velocity [°/s]
            AxisSpeed = [56f, 31f, 40f, 100f, 93f, 175f];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-170f, -150f, 10f, -350f, -115f, -350f];
            // A2 stays negative and A3 positive: A2 spans -150 to -10 and A3 spans 10 to 155, so
            // zero is outside both ranges.
            AxisRangeMax = [170f, -10f, 155f, 350f, 115f, 350f];

            // Absolute co-ordinate system for kinematic root
            RootCS = Matrix4x4.Identity;

            // Orientation of A6-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.LANDALIA_OALego);

            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new() } };

            // BaseFrame Definition
            InitialBase = new ZENTANOR_Base();

            // Empty metadata and no collision meshes; only the display geometry is loaded.
            Data = new();

            CollisionGeometry = [];

            // Zero for a six-axis arm, the same value every non-redundant robot here uses.
            RedundancyIndex = 0;
        }

        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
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
        public ZENTANOR_Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh? CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
        #endregion
        /// <summary>
        /// Static so the name is available without constructing the robot.
        /// </summary>
        public static string StaticName { get; } = "LANDALIA OrangeApps Lego";
        /// <summary>
        /// Short label for space-limited displays.
        /// </summary>
        public static string StaticShortName { get; } = "OA Lego";
    }
}

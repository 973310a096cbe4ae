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
    /// Robot description for the seven-axis arm; every per-axis array below holds seven entries in
    /// A1 to A7 order.
    /// </summary>
    public class LANDALIA_LBR7R800 : IRobotProperties
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing LBR iiwa 7 R800 robot.
        /// Kinematic model: LANDALIA_7DOF
        /// </summary>
        public LANDALIA_LBR7R800()
        {
            // Robot Name
            Name = StaticName;
            // Both names come from the static properties so the instance and the type-level names
            // stay identical.
            ShortName = StaticShortName;
            Instance = "LANDALIA.LANDALIA_LBR7R800";

            // Definition for LandaLia Direct Kinematics
            KinematicsSolver = new LANDALIA_7DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(  0f,   0f,    0f),
                new(  0f,   0f,  340f),
                new(  0f,   0f,  340f),
                new(  0f,   0f,  740f),
                new(  0f,   0f,  740f),
                new(  0f,   0f, 1140f),
                new(  0f,   0f, 1266f),
            ];

            // Axis Directions [unitvectors in World space]
            AxisDirection =
            [
                new(0f,  0f,  1f), // A1 Axis direction BASE CS Zaxis
                new(0f,  1f,  0f), // A2 Axis direction BASE CS Yaxis
                new(0f,  0f,  1f), // A3 Axis direction BASE CS Zaxis
                new(0f, -1f,  0f), // A4 Axis direction BASE CS -Yaxis
                new(0f,  0f,  1f), // A5 Axis direction BASE CS Zaxis
                new(0f,  1f,  0f), // A6 Axis direction BASE CS Yaxis
                new(0f,  0f,  1f), // A7 Axis direction BASE CS Zaxis
            ];

            // Axis Velocity [°/s]
            AxisSpeed = [98f, 98f, 100f, 130f ,140f, 180f, 180f];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-170f, -120f, -170f, -120f, -170f, -120f, -175f];
            // Each index pairs with the same index in AxisRangeMin, so A2, A4 and A6 sweep 120
            // degrees either way while A7 reaches 175.
            AxisRangeMax = [170f, 120f, 170f, 120f, 170f, 120f, 175f];

            // Absolute co-ordinate system for kinematic root
            RootCS = Matrix4x4.Identity;

            // Orientation of A7-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[6], new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.LANDALIA_LBR7R800);

            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new() } };

            // BaseFrame Definition
            InitialBase = new ZENTANOR_Base();

            // Empty metadata and no collision meshes; only the display geometry is loaded.
            Data = new();

            CollisionGeometry = [];

            // Index 2 picks A3 as the redundant axis of this seven-axis arm; the six-axis arms use
            // 0.
            RedundancyIndex = 2;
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
        /// <summary>
        /// Set to 2 here by the constructor; which joint it selects depends on the solver's reading
        /// of the index.
        /// </summary>
        public int RedundancyIndex { get; set; }
        #endregion
        /// <summary>
        /// Static so the name can be read without building the robot and unpacking its meshes.
        /// </summary>
        public static string StaticName { get; } = "LANDALIA LBR iiwa 7 R800";
        public static string StaticShortName { get; } = "LBR iiwa 7 R800";
    }
}

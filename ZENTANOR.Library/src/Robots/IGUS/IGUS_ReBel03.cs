using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.IGUS;
using System.Numerics;
using AxisLimitCoupling = ZENTANOR.Core.Primitives.AxisLimitCoupling;
using ZENTANOR_Base = ZENTANOR.Core.Classes.Base;

namespace ZENTANOR.Library.Robots.IGUS
{
    /// <summary>
    /// Robot description for the ReBel 03: same axis layout as the ReBel 01 with longer links and
    /// 60 degrees per second on every axis.
    /// </summary>
    public class IGUS_ReBel03 : IRobotProperties
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing ReBel 6DOF-03 robot.
        /// Kinematic model: IGUS_6DOF
        /// </summary>
        public IGUS_ReBel03()
        {
            // Robot Name
            Name = "IGUS ReBel 6DOF-03";
            // These literals repeat StaticName and StaticShortName below, so both places must
            // change together.
            ShortName = "ReBel-03";
            Instance = "IGUS.IGUS_ReBel03";

            // Definition for IGUS Direct Kinematics
            KinematicsSolver = new IGUS_6DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(   0f,  0f,  0f),
                new(   0f,  0f,  252.2f),
                new(   0f,  0f,  493.72f),
                new(   0f,  0f,  493.72f),
                new( 300f,  0f,  493.72f),
                new( 429f,  0f,  493.72f),
            ];

            // Axis Directions [unitvectors in World space]
            AxisDirection =
            [
                new(0f,  0f, 1f), // A1 Axis direction BASE CS Zaxis
                new(0f, -1f, 0f), // A2 Axis direction BASE CS -Yaxis
                new(0f, -1f, 0f), // A3 Axis direction BASE CS -Yaxis
                new(-1f, 0f, 0f), // A4 Axis direction BASE CS -Xaxis
                new(0f, -1f, 0f), // A5 Axis direction BASE CS -Yaxis
                new(1f,  0f, 0f), // A6 Axis direction BASE CS Xaxis
            ];

            // Axis Velocity [°/s]
            AxisSpeed = [60f, 60f, 60f, 60f, 60f, 60f];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-179f, -170f,  -80f, -179f,    -95f, -179f];
            // Ranges match the ReBel 01 exactly; only the link lengths and speeds differ.
            AxisRangeMax = [ 179f,   50f,  140f,  179f,     95f,  179f];

            // Absolute co-ordinate system for kinematic root
            RootCS = Matrix4x4.Identity;

            // Orientation of A6-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.IGUS_ReBel03);

            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new() } };

            // BaseFrame Definition
            InitialBase = new ZENTANOR_Base();

            // Empty metadata and no collision meshes; only the display geometry is loaded.
            Data = new();

            CollisionGeometry = [];
            
            // Zero for a six-axis arm, as with the other non-redundant robots here.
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
        public static string StaticName { get; } = "IGUS ReBel 6DOF-03";
        public static string StaticShortName { get; } = "ReBel-03";
    }
}

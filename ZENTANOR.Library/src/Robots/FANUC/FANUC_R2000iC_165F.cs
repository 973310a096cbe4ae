using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.FANUC;
using System.Numerics;
using AxisLimitCoupling = ZENTANOR.Core.Primitives.AxisLimitCoupling;
using ZENTANOR_Base = ZENTANOR.Core.Classes.Base;

namespace ZENTANOR.Library.Robots.FANUC
{
    /// <summary>
    /// Also implements ICoupledAxisLimits for the A2 and A3 coupling; per-axis arrays hold six
    /// entries.
    /// </summary>
    public class FANUC_R2000iC_165F : IRobotProperties, ICoupledAxisLimits
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing an 6-axis FANUC robot with a spherical wrist: R-2000iC/165F
        /// Kinematic model: FANUC_6DOF
        /// </summary>
        public FANUC_R2000iC_165F()
        {
            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool> { { "0", new() } };

            //  Robot Name
            Name = StaticName;
            // Names come from the static properties so instance and type-level names match.
            ShortName = StaticShortName;
            Instance = "FANUC.FANUC_R2000iC_165F";

            // Definition for FANUC Direct Kinematics
            KinematicsSolver = new FANUC_6DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(  0f,  0f,   0f),
                new(312f,  0f, 670f),
                new(312f,  0f,1745f),
                new(312f,  0f,1970f),
                new(1592f,  0f,1970f),
                new(1807f,  0f,1970f),
            ];

            // Axis Directions [unitvectors in World space]
            AxisDirection =
            [
                new(0.0f, 0.0f, 1.0f), // A1 Axis direction BASE CS Zaxis
                new(0.0f,  -1f, 0.0f), // A2 Axis direction BASE CS -Yaxis
                new(0.0f,  -1f, 0.0f), // A3 Axis direction BASE CS -Yaxis
                new( -1f, 0.0f, 0.0f), // A4 Axis direction BASE CS -Xaxis
                new(0.0f,  -1f, 0.0f), // A5 Axis direction BASE CS -Yaxis
                new( -1, 0.0f, 0.0f),  // A6 Axis direction BASE CS -Xaxis
            ];

            // Axis Velocity [°/s]
            AxisSpeed = [130, 115, 125, 180, 180, 260];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-185f, -60f, -132f, -360f, -125f, -360f];
            // A2 spans -60 to 76 and A3 spans -132 to 180, and the A2 and A3 coupling narrows the
            // combinations further.
            AxisRangeMax = [185f, 76f, 180f, 360f, 125f, 360f];

            // Coupling for Robot axes: A2 (number 1) <--> A3 (number 2)
            AxisLimitCouplings = [new(2, 1, 1f, -79f, 180f)];
            
            // Absolute co-ordinate system for kinematic root
            RootCS = new CoordinateSystem(new Vector3(0, 0, -670), new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);

            // Orientation of A6-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0,  1), new Vector3(0, -1,  0), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.FANUC_R2000iC_165F);

            // BaseFrame Definition
            InitialBase = new Base();

            // No collision meshes and empty metadata; only the display geometry is loaded.
            CollisionGeometry = [];

            Data = new();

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
        /// <summary>
        /// Holds one coupling, A3 against A2 with factor 1 and bounds -79 and 180; per the
        /// constructor's comment, indices count from zero.
        /// </summary>
        public AxisLimitCoupling[] AxisLimitCouplings { get; set; }
        #endregion

        /// <summary>
        /// Static so the name is available without constructing the robot.
        /// </summary>
        public static string StaticName { get; } = "FANUC R-2000iC/165F";
        public static string StaticShortName { get; } = "R-2000iC/165F";
    }
}

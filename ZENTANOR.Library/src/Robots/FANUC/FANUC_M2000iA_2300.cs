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
    public class FANUC_M2000iA_2300 : IRobotProperties, ICoupledAxisLimits
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing an 6-axis FANUC robot with a spherical wrist: M-2000iA/2300
        /// Kinematic model: FANUC_6DOF
        /// </summary>
        public FANUC_M2000iA_2300()
        {
            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool> { { "0", new() } };

            //  Robot Name
            Name = StaticName;
            // Names come from the static properties so instance and type-level names match.
            ShortName = StaticShortName;
            Instance = "FANUC.FANUC_M2000iA_2300";

            // Definition for FANUC Direct Kinematics
            KinematicsSolver = new FANUC_6DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(  0f,  0f,   0f),
                new(500f,  0f,1300f),
                new(500f,  0f,3000f),
                new(500f,  0f,3350f),
                new(2000f,  0f,3350f),
                new(2600f,  0f,3350f),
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
            AxisSpeed = [20, 14, 14, 18, 18, 40];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-165f, -60f, -130f, -360f, -120f, -360f];
            // A3 is lopsided, from -130 to 35, and is further limited by the A2 and A3 coupling
            // set in the constructor.
            AxisRangeMax = [ 165f,  100f, 35f, 360f,  120f,  360f];

            // Coupling for Robot axes: A2 (number 1) <--> A3 (number 2)
            AxisLimitCouplings = [new(2, 1, 1f, -65f, 70f)];
            
            // Absolute co-ordinate system for kinematic root
            RootCS = new CoordinateSystem(new Vector3(0, 0, -1300), new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);

            // Orientation of A6-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0,  1), new Vector3(0, -1,  0), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.FANUC_M2000iA_2300);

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
        /// Holds one coupling, A3 against A2 with factor 1 and bounds -65 and 70; per the
        /// constructor's comment, indices count from zero.
        /// </summary>
        public AxisLimitCoupling[] AxisLimitCouplings { get; set; }
        #endregion

        /// <summary>
        /// Static so the name is available without constructing the robot.
        /// </summary>
        public static string StaticName { get; } = "FANUC M-2000iA/2300";
        public static string StaticShortName { get; } = "M-2000iA/2300";
    }
}

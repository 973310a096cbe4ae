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
    /// Also implements ICoupledAxisLimits, so it must supply AxisLimitCouplings, which holds the A2
    /// and A3 limit coupling.
    /// </summary>
    public class FANUC_LRMate200iD : IRobotProperties, ICoupledAxisLimits
    {
        #region Robot Description
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        #endregion
        /// <summary>
        /// Creates a new object representing an 6-axis FANUC robot with a spherical wrist: LRMATE200iD
        /// Kinematic model: FANUC_6DOF
        /// </summary>
        public FANUC_LRMate200iD()
        {
            // ToolFrame Definition
            ToolDictionary = new Dictionary<string, Tool> { { "0", new() } };

            //  Robot Name
            Name = StaticName;
            // Names come from the static properties so instance and type-level names match.
            ShortName = StaticShortName;
            Instance = "FANUC.FANUC_LRMate200iD";

            // Definition for FANUC Direct Kinematics
            KinematicsSolver = new FANUC_6DOF();

            // Axis Centers [mm]
            AxisCenter =
            [
                new(  0f,  0f,   0f),
                new( 50f,  0f, 330f),
                new( 50f,  0f, 660f),
                new( 50f,  0f, 695f),
                new(385f,  0f, 695f),
                new(465f,  0f, 695f),
            ];

            // Axis Directions [unitvectors in World space]
            AxisDirection =
            [
                new(0.0f, 0.0f,  1.0f), // A1 Axis direction BASE CS Zaxis
                new(0.0f,  -1f,  0.0f), // A2 Axis direction BASE CS -Yaxis
                new(0.0f,  -1f,  0.0f), // A3 Axis direction BASE CS -Yaxis
                new( -1f,  0.0f, 0.0f), // A4 Axis direction BASE CS -Xaxis
                new(0.0f,  -1f,  0.0f), // A5 Axis direction BASE CS -Yaxis
                new( -1,  0.0f, 0.0f),  // A6 Axis direction BASE CS -Xaxis
            ];

            // Axis Velocity [°/s] CORRESPONDING TO LR MATE 200iD
            AxisSpeed = [450, 380, 520, 550, 545, 1000];

            // Axis Ranges [min°,max°]
            AxisRangeMin = [-170f, -100f, -140f, -190f, -125f, -360f];
            // A3 spans -140 to 280; the coupling set after these ranges further limits which A2
            // and A3 combinations are allowed.
            AxisRangeMax = [ 170f,  145f,  280f,  190f,  125f,  360f];

            // Coupling for Robot axes: A2 (number 1) <--> A3 (number 2)
            AxisLimitCouplings = [new(2, 1, 1f, -70f, 205f)];
            
            // Absolute co-ordinate system for kinematic root
            RootCS = new CoordinateSystem(new Vector3(0, 0, -330), new Vector3(1, 0, 0), new Vector3(0, 1, 0), true);

            // Orientation of A6-axis /Flange
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0, 0,  1), new Vector3(0, -1,  0), true);

            // 3D definition
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(ZENTANOR.Library.Resources.FANUC_LRMate200iD);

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
        /// Per the constructor's comment, indices 2 and 1 name A3 and A2, counting from zero; the
        /// remaining numbers are a factor and a lower and upper bound.
        /// </summary>
        public AxisLimitCoupling[] AxisLimitCouplings { get; set; }
        #endregion

        /// <summary>
        /// Static so the name is available without constructing the robot.
        /// </summary>
        public static string StaticName { get; } = "FANUC LR Mate 200iD";
        public static string StaticShortName { get; } = "LR Mate 200iD";
    }
}

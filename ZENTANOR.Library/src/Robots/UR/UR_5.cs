using System.Collections.Generic;
using System.Numerics;


using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Library.Solvers.UR;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Library.Robots.UR
{
    /// <summary>
    /// UR5 6-axis robot from Universal Robots.
    /// </summary>
    public class UR_5 : IRobotProperties
    {

        /// <summary>
        /// The full model name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticName { get; } = "Universal Robots UR5";

        /// <summary>
        /// The full model name.  Accessible from static & non-static contexts.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The manufacturer short name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticShortName { get; } = "UR5";

        /// <summary>
        /// The manufacturer short name.  Accessible from static & non-static contexts.
        /// </summary>
        public string ShortName { get; set; } = string.Empty;

        /// <summary>
        /// A string that will instantiate this class instance from its dll.
        /// </summary>
        public string Instance { get; set; } = string.Empty;

        /// <summary>
        /// Creates the default class instance.
        /// </summary>
        public UR_5()
        {
            ///
            /// BOILERPLATE - SET TO INDIVIDUAL ROBOT
            /// 

            // Set Names
            Name = "Universal Robots UR5";
            // ShortName repeats StaticShortName, and Name above repeats StaticName, so the static
            // and instance values read the same. If the model is renamed, change the two static
            // properties together with these lines.
            ShortName = "UR5";
            // Instance is the last namespace segment plus the class name ("UR" + "UR_5"). It must
            // follow any rename of the class or namespace.
            Instance = "UR.UR_5";

            // Set Kinematics Solver
            KinematicsSolver = new UR_6DOF();

            // Set Joint Centers
            AxisCenter = new Vector3[]
            {
                new Vector3(0, 0, 089.159f),
                new Vector3(0, 0, 089.159f),
                new Vector3(-425, 0, 089.159f),
                new Vector3(-817.25f, 0, 089.159f),
                new Vector3(-817.25f, -109.15f, 089.159f),
                new Vector3(-817.25f, -191.45f, -5.491f),
            };
            
            // Set Joint Directions
            AxisDirection = new Vector3[]
            {
                new Vector3(0, 0, 1),
                new Vector3(0, -1, 0),
                new Vector3(0, -1, 0),
                new Vector3(0, -1, 0),
                new Vector3(0, 0, -1),
                new Vector3(0, -1, 0),
            };

            // Set Speeds
            AxisSpeed = new float[]
            {
                180,
                180,
                180,
                180,
                180,
                180
            };

            // Set Ranges
            AxisRangeMin = new float[]
            {
                -360,
                -360,
                -360,
                -360,
                -360,
                -360
            };

            // Index i of AxisRangeMin, AxisRangeMax, AxisSpeed, AxisCenter and AxisDirection all
            // describe the same joint, so every array holds six entries. Each joint spans
            // -360..360, or 720° of travel, which is more than one full turn. FlangeCS below reads
            // AxisCenter[5], so AxisCenter must keep at least six entries before the flange is
            // built.
            AxisRangeMax = new float[]
            {
                360,
                360,
                360,
                360,
                360,
                360,
            };

            // Set CS
            RootCS = Matrix4x4.Identity;

            // Set Flange
            FlangeCS = new CoordinateSystem(
                AxisCenter[5],
                new Vector3(1, 0, 0),
                new Vector3(0, 0, 1),
                true
            );

            ///
            /// ROBOT DATA
            /// 

            // Decompress geometries
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.UR_5); 

            ///
            /// OPTIONAL - REQUIRES CONTROLLER DEFINITION BY USER
            /// 

            // Tools - 0 Conventional Tool
            ToolDictionary = new Dictionary<string, Tool> { { "0", new Tool() } };

            // Bases - default to Root
            InitialBase = new Base();

            // Meta - Uninitialized MetaData
            Data = new MetaData();

            // Collision Meshes - none for now
            CollisionGeometry = [];

            // Redundancy Index
            RedundancyIndex = 0;
        }

        ///
        /// BOILERPLATE - SET TO INDIVIDUAL ROBOT
        ///    

        /// <summary>
        /// Inverse Kinematics solver class.
        /// Will do Forward Kinematics by default.
        /// </summary>
        public IKinematicSolver KinematicsSolver { get; set; }

        /// <summary>
        /// Define kinematics coordinate system
        /// </summary>
        public AxisName[] AxisMap { get; set; }

        /// <summary>
        /// Kinematic Joint Center Locations in local CS
        /// </summary>
        public Vector3[] AxisCenter { get; set; }

        /// <summary>
        /// Kinematic Joint Direction relative to parent CS, before rotation
        /// </summary>
        public Vector3[] AxisDirection { get; set; }

        /// <summary>
        /// World CS placement of robot.
        /// </summary>
        public Matrix4x4 RootCS { get; set; }

        /// <summary>
        /// End of Arm CS placement of robot.
        /// </summary>
        public Matrix4x4 FlangeCS { get; set; }

        /// <summary>
        /// Max Axis Speeds (°/s)
        /// </summary>
        public float[] AxisSpeed { get; set; }

        /// <summary>
        /// Axis Range Min (°)
        /// </summary>
        public float[] AxisRangeMin { get; set; }

        /// <summary>
        /// Axis Range Max (°)
        /// </summary>
        public float[] AxisRangeMax { get; set; }


        ///
        /// ROBOT DATA
        /// 

        /// <summary>
        /// Gets Geometry Meshes
        /// </summary>
        public PolyMesh[] Geometry { get; set; }


        ///
        /// OPTIONAL - REQUIRES CONTROLLER DEFINITION BY USER
        /// 

        /// <summary>
        /// Collision meshes
        /// If array is of length 0 and CellGeometry is null, singularities will be detected
        /// </summary>
        public PolyMesh[] CollisionGeometry { get; set; }

        /// <summary>
        /// External Axes Group info - includes geo, etc.
        /// </summary>
        public ExternalAxis[] ExternalAxes { get; set; }

        /// <summary>
        /// Access tool by tool number, where "0" is a conventional tool
        /// </summary>
        public Dictionary<string, Tool> ToolDictionary { get; set; }

        /// <summary>
        /// Initial Base of motion program
        /// </summary>
        public Base InitialBase { get; set; }

        /// <summary>
        /// Universal key-value pair dictionary
        /// </summary>
        public MetaData Data { get; set; }

        ///
        /// OPTIONAL - FOR OPERATING CELL / SIMPLIFIED MODELS
        /// 

        /// <summary>
        /// Physical Cell Model as PolyMesh
        /// If CellGeometry is of a null state, singularities will be detected
        /// </summary>
        public PolyMesh CellGeometry { get; set; }

        /// <summary>
        /// Values to change inverse kinematics solutions when machine configuration allows multiple solutions at waypoint
        /// </summary>
        public int RedundancyIndex { get; set; }

    }
}

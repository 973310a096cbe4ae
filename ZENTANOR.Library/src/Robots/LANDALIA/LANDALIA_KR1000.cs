using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.LANDALIA;

using System.Collections.Generic;
using System.IO.Compression;
using System.Numerics;


namespace ZENTANOR.Library.Robots.LANDALIA
{
    /// <summary>
    /// LANDALIA KR1000 Titan.
    /// </summary>
    public class LANDALIA_KR1000 : IRobotProperties
    {

        /// <summary>
        /// The full model name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticName { get; } = "LANDALIA KR1000 Titan";

        /// <summary>
        /// The full model name.  Accessible from static & non-static contexts.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The manufacturer short name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticShortName { get; } = "KR1000";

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
        public LANDALIA_KR1000()
        {
            ///
            /// BOILERPLATE - SET TO INDIVIDUAL ROBOT
            /// 

            // Set Names
            Name = "LANDALIA KR1000 Titan";
            // ShortName repeats StaticShortName, and Name above repeats StaticName, so the static
            // and instance values read the same.
            ShortName = "KR1000";
            // Instance is the last namespace segment plus the class name ("LANDALIA" + "LANDALIA_KR1000").
            // It must follow any rename of the class or namespace.
            Instance = "LANDALIA.LANDALIA_KR1000";

            // Set Kinematics Solver
            KinematicsSolver = new LANDALIA_6DOF();

            // Set Joint Centers
            AxisCenter = new Vector3[]
            {
                new Vector3(0000, 0, 0000),
                new Vector3(0600, 0, 1100),
                new Vector3(0600, 0, 2500),
                new Vector3(0600, 0, 2565),
                new Vector3(1800, 0, 2565),
                new Vector3(2172, 0, 2565),
            };

            // Set Joint Directions
            AxisDirection = new Vector3[]
            {
                new Vector3(0, 0, 1),
                new Vector3(0, -1, 0),
                new Vector3(0, -1, 0),
                new Vector3(-1, 0, 0),
                new Vector3(0, -1, 0),
                new Vector3(1, 0, 0),
            };

            // Set Speeds
            AxisSpeed = new float[]
            {
            
                58f,
                50f,
                50f,
                60f,
                60f,
                72f,
            };

            // Set Ranges
            AxisRangeMin = new float[]
            {
                -150,
                -130,
                -110,
                -350,
                -118,
                -350,
            };

            // The limits are not symmetric for every joint. Joint 2 runs -130..17, a 147° span,
            // and joint 3 runs -110..145, a 255° span. Each entry pairs with AxisRangeMin at the
            // same index. FlangeCS reads AxisCenter[5], which puts the flange at (2172, 0, 2565).
            AxisRangeMax = new float[]
            {
                150,
                17,
                145,
                350,
                118,
                350,
            };
            // Set CS
            RootCS = Matrix4x4.Identity;

            // Set Flange
            FlangeCS = new CoordinateSystem(
                AxisCenter[5],
                new Vector3(0, 0, -1),
                new Vector3(0, 1, 0),
                true
            );

            ///
            /// ROBOT DATA
            /// 

            // Decompress geometries
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.LANDALIA_KR1000);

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
        /// Define kinematics coordinate system.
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
        /// If CellGeometry is of a null state, singularities will be detected.
        /// </summary>
        public PolyMesh CellGeometry { get; set; }

        /// <summary>
        /// Values to change inverse kinematics solutions when machine configuration allows multiple solutions at waypoint
        /// </summary>
        public int RedundancyIndex { get; set; } = 0;

    }
}

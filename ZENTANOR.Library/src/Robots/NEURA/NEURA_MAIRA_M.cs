using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.NEURA;

using System.Collections.Generic;
using System.Numerics;


namespace ZENTANOR.Library.Robots.NEURA
{
    /// <summary>
    /// Neura MAiRA M robots from NEURA Robotics.
    /// </summary>
    public class NEURA_MAIRA_M : IRobotProperties
    {

        /// <summary>
        /// The full model name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticName { get; } = "Neura MAiRA M";

        /// <summary>
        /// The full model name.  Accessible from static & non-static contexts.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The manufacturer short name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticShortName { get; } = "MAiRA M";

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
        public NEURA_MAIRA_M()
        {
            ///
            /// BOILERPLATE - SET TO INDIVIDUAL ROBOT
            /// 

            // Set Names
            Name = "Neura MAiRA M";
            // ShortName repeats StaticShortName, and Name above repeats StaticName, so the static
            // and instance values read the same.
            ShortName = "MAiRA M";
            // Instance is the last namespace segment plus the class name ("NEURA" +
            // "NEURA_MAIRA_M"). It must follow any rename of the class or namespace.
            Instance = "NEURA.NEURA_MAIRA_M";

            // Set Kinematics Solver
            KinematicsSolver = new NEURA_7DOF();

            // Set Joint Centers
            AxisCenter = new Vector3[]
            {
                new Vector3(000, 000, 0000),
                new Vector3(000, 000, 0438),
                new Vector3(000, 000, 0438),
                new Vector3(000, 000, 1138),
                new Vector3(000, 000, 1138),
                new Vector3(000, 000, 1838),
                new Vector3(000, 000, 1953)
            };

            // Set Joint Directions
            AxisDirection = new Vector3[]
            {
                new Vector3(000, 000, 001),
                new Vector3(000, 001, 000),
                new Vector3(000, 000, 001),
                new Vector3(000, 001, 000),
                new Vector3(000, 000, 001),
                new Vector3(000, 001, 000),
                new Vector3(000, 000, 001)
            };

            // Set Speeds
            AxisSpeed = new float[]
            {
                120,
                120,
                150,
                150,
                220,
                220,
                360
            };

            // Set Ranges
            AxisRangeMin = new float[]
            {
                -180,
                -120,
                -180,
                -150,
                -180,
                -145,
                -180
            };

            // This arm has seven joints, so every per-axis array holds seven entries. FlangeCS
            // reads AxisCenter[6], not [5], which puts the flange at height 1953. RedundancyIndex
            // is set to 2 here, while the six-axis classes use 0. Joint 2 spans ±120 (240°), joint
            // 4 ±150 (300°) and joint 6 ±145 (290°).
            AxisRangeMax = new float[]
            {
                180,
                120,
                180,
                150,
                180,
                145,
                180
            };

            // Set CS
            RootCS = Matrix4x4.Identity;

            // Set Flange
            FlangeCS = new CoordinateSystem(
                AxisCenter[6],
                new Vector3(001, 000, 000),
                new Vector3(000, 001, 000),
                true
            );

            ///
            /// ROBOT DATA
            /// 

            // Decompress geometries
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.NEURA_MAIRA_M);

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
            RedundancyIndex = 2;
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
        public int RedundancyIndex { get; set; }

    }
}

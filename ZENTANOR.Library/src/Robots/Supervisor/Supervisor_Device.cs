using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace ZENTANOR.Library.Robots.Supervisor
{
    /// <summary>
    /// Generic Supervisor Device - basic definition.
    /// </summary>
    public class Supervisor_Device : IRobotProperties
    {

        /// <summary>
        /// The full model name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticName { get; } = "Supervisor Device";

        /// <summary>
        /// The full model name.  Accessible from static & non-static contexts.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The manufacturer short name. Accessible from static & non-static contexts.
        /// </summary>
        public static string StaticShortName { get; } = "Supervisor";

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
        public Supervisor_Device()
        {
            ///
            /// BOILERPLATE - SET TO INDIVIDUAL ROBOT
            /// 

            // Set Names
            Name = "Supervisor Device";
            // ShortName repeats StaticShortName, and Name above repeats StaticName, so the static
            // and instance values read the same.
            ShortName = "Supervisor";
            // Instance is the last namespace segment plus the class name ("Supervisor" +
            // "Supervisor_Device"). It must follow any rename of the class or namespace. This
            // device has no axes. KinematicsSolver is left null, and every per-axis array is empty
            // rather than null, so a loop over them runs zero times. FlangeCS is set to Identity
            // and not built from AxisCenter[5], because AxisCenter has no entries. Unlike the arm
            // classes, this one also sets ExternalAxes to an empty array.
            Instance = "Supervisor.Supervisor_Device";

            // Set Kinematics Solver
            KinematicsSolver = null;

            // Set Axis Map
            AxisMap = Array.Empty<AxisName>();

            // Set Joint Centers
            AxisCenter = Array.Empty<Vector3>();

            // Set Joint Directions
            AxisDirection = Array.Empty<Vector3>();

            // Set Speeds
            AxisSpeed = Array.Empty<float>();

            // Set Ranges
            AxisRangeMin = Array.Empty<float>();

            // Set Ranges
            AxisRangeMax = Array.Empty<float>();

            // Set CS
            RootCS = Matrix4x4.Identity;

            // Set Flange
            FlangeCS = Matrix4x4.Identity;

            ///
            /// ROBOT DATA
            /// 
            
            Geometry = Array.Empty<PolyMesh>();

            ///
            /// OPTIONAL - REQUIRES CONTROLLER DEFINITION BY USER
            /// 

            // Collision Meshes - none for now
            CollisionGeometry = [];

            // External Axes - none for now
            ExternalAxes = [];

            // Tools - 0 Conventional Tool
            ToolDictionary = new Dictionary<string, Tool> { { "0", new Tool() } };

            // Bases - default to Root
            InitialBase = new Base();

            // Meta - Uninitialized MetaData
            Data = new MetaData();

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

/*
 * Describes one six-axis arm as an IRobotProperties. The constructor fills the set properties with
 * fixed joint positions, axis directions, speed and range limits, a flange frame, a mesh decoded
 * from an embedded resource and a new UR_6DOF solver. FlangeCS is derived from AxisCenter, so
 * AxisCenter has to be assigned first.
 */
using System.Numerics;
using System.Collections.Generic;

using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Library.Solvers.UR;

namespace ZENTANOR.Library.Robots.UR
{
    public class UR_10e : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;

        public UR_10e()
        {
            Name = "Universal Robots UR10e";
            ShortName = "UR10e";
            Instance = "UR.UR_10e";
            KinematicsSolver = new UR_6DOF();
            // Six joint centres in the zero pose, indexed like AxisDirection, AxisSpeed and the
            // range arrays. Consecutive X values give link lengths of 612.7 (0 to -612.7) and
            // 571.55 (-612.7 to -1184.25), both at height 180.7.
            AxisCenter = new Vector3[]
            {
                new Vector3(0f, 0f, 0f),
                new Vector3(0f, 0f, 180.7f),
                new Vector3(-612.7f, 0f, 180.7f),
                new Vector3(-1184.25f, 0f, 180.7f),
                new Vector3(-1184.25f, -174.15f, 180.7f),
                new Vector3(-1184.25f, -290.7f, 60.85f)
            };
            // Rotation axes for the centres above: axis 1 along +Z, axes 2 to 4 and 6 along -Y,
            // axis 5 along -Z.
            AxisDirection = new Vector3[]
            {
                new Vector3(0f, 0f, 1f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, 0f, -1f),
                new Vector3(0f, -1f, 0f)
            };
            AxisSpeed = new float[] { 120f, 120f, 180f, 180f, 180f, 180f };
            AxisRangeMin = new float[] { -360f, -360f, -360f, -360f, -360f, -360f };
            AxisRangeMax = new float[] { 360f, 360f, 360f, 360f, 360f, 360f };
            RootCS = Matrix4x4.Identity;
            // Reads AxisCenter[5], so moving this line above the AxisCenter assignment would throw
            // a NullReferenceException.
            FlangeCS = (Matrix4x4)new CoordinateSystem(AxisCenter[5], new Vector3(1f, 0f, 0f), new Vector3(0f, 0f, 1f), true);
            // This decoding runs on every construction of the class.
            Geometry = ZENTANOR.Core.Data.Compression.FromBrotliJson<PolyMesh[]>(Resources.UR_10e);
            ToolDictionary = new Dictionary<string, Tool> { { "0", new Tool() } };
            InitialBase = new Base();
            Data = new MetaData();
            CollisionGeometry = new PolyMesh[0];
            RedundancyIndex = 0;
        }

        public IKinematicSolver KinematicsSolver { get; set; }
        /// <summary>
        /// AxisMap, ExternalAxes and CellGeometry are not set by the constructor and stay null
        /// until a caller assigns them.
        /// </summary>
        public ZENTANOR.Core.Primitives.Enums.AxisName[] AxisMap { get; set; }
        public Vector3[] AxisCenter { get; set; }
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[] ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }

        /// <summary>
        /// Static copies of Name and ShortName that can be read without constructing an instance,
        /// which would decode the mesh.
        /// </summary>
        public static string StaticName { get; } = "Universal Robots UR10e";
        public static string StaticShortName { get; } = "UR10e";
    }
}

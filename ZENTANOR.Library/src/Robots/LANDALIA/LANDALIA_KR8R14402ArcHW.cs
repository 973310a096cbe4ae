/*
 * Defines the fixed description of one six-axis arm for IRobotProperties, all assigned in its
 * constructor. Names, a LANDALIA_6DOF solver, six-entry arrays of axis centres, directions, speeds
 * and limits, root and flange frames, meshes read from an embedded resource and default tool, base
 * and metadata are set there. The per-axis arrays line up by index, 0 being A1 and 5 being A6, so
 * one axis is always edited across all of them. FlangeCS is built from AxisCenter, which therefore
 * has to be set before it.
 */
using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Data;
using ZENTANOR.Library.Solvers.LANDALIA;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Robots.LANDALIA
{
   
    public class LANDALIA_KR8R14402ArcHW : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// Replaced by the constructor body, which runs after these initializers.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR8R14402ArcHW()
        {
            Name = "LANDALIA Cybertech nano KR8 R1440-2 Arc HW";
            ShortName = "KR8 R1440-2 Arc HW";
            // Last namespace segment and class name joined by a dot, so it follows any rename of
            // the class.
            Instance = "LANDALIA.LANDALIA_KR8R14402ArcHW";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(180f, 0f, 453f), // A2
                new Vector3(180f, 0f, 1053f), // A3
                new Vector3(180f, 0f, 1255f), // A4
                new Vector3(810f, 0f, 1255f), // A5
                new Vector3(910f, 0f, 1255f), // A6
            ];

            //Axis Direction Vectors
            AxisDirection = [
                new Vector3(0f, 0f, 1f), // A1
                new Vector3(0f, -1f, 0f), // A2
                new Vector3(0f, -1f, 0f), // A3
                new Vector3(-1f, 0f, 0f), // A4
                new Vector3(0f, -1f, 0f), // A5
                new Vector3(1f, 0f, 0f), // A6
            ];

            // Axis Speeds
            AxisSpeed = [
                230f, // A1
                230f, // A2
                230f, // A3
                430f, // A4
                430f, // A5
                630f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -170f, // A1
                -185f, // A2
                -122f, // A3
                -165f, // A4
                -140f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                170f, // A1
                65f, // A2
                178f, // A3
                165f, // A4
                140f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // Origin is the A6 centre, (910, 0, 1255); with fewer than six AxisCenter entries the
            // index throws IndexOutOfRangeException. The CoordinateSystem converts implicitly to
            // Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // Each construction calls FromBrotliJson on this class's embedded resource to get the
            // meshes.
            Geometry = Resources.LANDALIA_KR8R14402ArcHW.FromBrotliJson<PolyMesh[]>();

            // One default Tool is registered under key "0".
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // Empty, not null; AxisMap, ExternalAxes and CellGeometry receive no value here and
            // stay null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Spacing: A2 to A3 is 1053 − 453 = 600 in z, A3 to A4 is 202, A4 to A5 is 810 − 180 = 630
        /// in x.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// A2, A3 and A5 share (0, −1, 0); A1 points up z, A4 along −x and A6 along +x.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Read with AxisRangeMax by index; A2 runs from −185 to 65, while A4 is ±165.
        /// </summary>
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
		#endregion
		#region Static Properties For Documents

		/// <summary>
		/// Repeats the Name literal independently; keep the two equal by hand.
		/// </summary>
		public static string StaticName => "LANDALIA Cybertech nano KR8 R1440-2 Arc HW";

		public static string StaticShortName => "KR8 R1440-2 Arc HW";

		#endregion
	}
}

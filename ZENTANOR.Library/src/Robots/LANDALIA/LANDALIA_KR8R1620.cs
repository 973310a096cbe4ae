/*
 * Describes one six-axis arm as fixed data for IRobotProperties, filled in the constructor. It
 * assigns names, a LANDALIA_6DOF solver, six-entry arrays of axis centres, directions, speeds and
 * limits, root and flange frames, meshes read from an embedded resource, and default tool, base
 * and metadata. All per-axis arrays use index 0 for A1 to 5 for A6, so they must be changed in
 * step. The flange frame takes its origin from AxisCenter, which must be assigned first.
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
   
    public class LANDALIA_KR8R1620 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// These initial empty strings are overwritten once the constructor body runs.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR8R1620()
        {
            Name = "LANDALIA Cybertech nano KR8 R1620";
            ShortName = "KR8 R1620";
            // Formed from the namespace's last segment and the class name; update it if either
            // changes.
            Instance = "LANDALIA.LANDALIA_KR8R1620";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(150f, 0f, 450f), // A2
                new Vector3(150f, 0f, 1260f), // A3
                new Vector3(150f, 0f, 1280f), // A4
                new Vector3(810f, 0f, 1280f), // A5
                new Vector3(890f, 0f, 1280f), // A6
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
                220f, // A1
                210f, // A2
                270f, // A3
                381f, // A4
                311f, // A5
                492f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -170f, // A1
                -185f, // A2
                -137f, // A3
                -185f, // A4
                -120f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                170f, // A1
                65f, // A2
                163f, // A3
                185f, // A4
                120f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // Depends on AxisCenter[5], (890, 0, 1280), being set already, so this line must
            // follow AxisCenter. The CoordinateSystem is converted implicitly to the Matrix4x4
            // property.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // FromBrotliJson produces the mesh array from this class's embedded resource on every
            // construction.
            Geometry = Resources.LANDALIA_KR8R1620.FromBrotliJson<PolyMesh[]>();

            // Starts with a single default Tool keyed "0".
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // An empty array, not null; AxisMap, ExternalAxes and CellGeometry stay null because
            // nothing assigns them here.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Spacing: A2 to A3 is 1260 − 450 = 810 in z, A3 to A4 only 20, A4 to A5 is 810 − 150 =
        /// 660 in x.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// A2, A3 and A5 rotate about parallel axes, each along (0, −1, 0).
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Matched with AxisRangeMax by index; A3 runs from −137 to 163, A1 is ±170.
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
		/// A separate literal that equals Name; the two must be changed together.
		/// </summary>
		public static string StaticName => "LANDALIA Cybertech nano KR8 R1620";

		public static string StaticShortName => "KR8 R1620";

		#endregion
	}
}

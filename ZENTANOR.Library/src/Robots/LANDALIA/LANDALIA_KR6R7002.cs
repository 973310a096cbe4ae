/*
 * Describes one six-axis arm as fixed data behind IRobotProperties. The constructor fills the name
 * strings, a LANDALIA_6DOF solver, per-axis arrays of centres, directions, speeds and limits, the
 * root and flange frames, a mesh set read from an embedded resource, and default tool, base and
 * metadata objects. All six per-axis arrays share one index order, 0 for A1 through 5 for A6, so
 * an edit to one axis must touch every array at the same index. The flange frame reads AxisCenter,
 * so AxisCenter has to be assigned before it.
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
   
    public class LANDALIA_KR6R7002 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// The string.Empty initializers run before the constructor body, which then replaces all
        /// three strings.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR6R7002()
        {
            Name = "LANDALIA Agilus KR6 R700-2";
            ShortName = "KR6 R700-2";
            // Instance is the last namespace segment and the class name joined by a dot, so it
            // must change if the class is renamed or moved.
            Instance = "LANDALIA.LANDALIA_KR6R7002";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(25f, 0f, 400f), // A2
                new Vector3(25f, 0f, 735f), // A3
                new Vector3(25f, 0f, 760f), // A4
                new Vector3(390f, 0f, 760f), // A5
                new Vector3(480f, 0f, 760f), // A6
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
                360f, // A1
                300f, // A2
                360f, // A3
                450f, // A4
                450f, // A5
                540f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -170f, // A1
                -190f, // A2
                -120f, // A3
                -185f, // A4
                -120f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                170f, // A1
                45f, // A2
                156f, // A3
                185f, // A4
                120f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // Must follow the AxisCenter assignment: index 5 needs six centres or it throws
            // IndexOutOfRangeException. The origin is the A6 centre, (480, 0, 760), and the
            // CoordinateSystem converts implicitly into the Matrix4x4 property.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // FromBrotliJson is called on this class's embedded resource on every construction to
            // produce the mesh array.
            Geometry = Resources.LANDALIA_KR6R7002.FromBrotliJson<PolyMesh[]>();

            // The dictionary starts with one entry, key "0", holding a default Tool.
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // CollisionGeometry starts as an empty array, not null, while AxisMap, ExternalAxes
            // and CellGeometry are not assigned here and stay null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Spacing along the chain: A2 to A3 is 735 − 400 = 335 in z, A4 to A5 is 390 − 25 = 365 in
        /// x, with y = 0 throughout.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// A2, A3 and A5 all point along (0, −1, 0), so those three turn about parallel axes.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Paired by index with AxisRangeMax; A2 runs from −190 to 45, not symmetric like A1 at
        /// ±170.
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
		/// A separate literal equal to Name; changing one leaves the other unchanged.
		/// </summary>
		public static string StaticName => "LANDALIA Agilus KR6 R700-2";

		public static string StaticShortName => "KR6 R700-2";

		#endregion
	}
}

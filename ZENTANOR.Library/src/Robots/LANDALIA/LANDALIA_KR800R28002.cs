/*
 * Gives the fixed properties of one six-axis arm through IRobotProperties, all set once in the
 * constructor. Names, a LANDALIA_6DOF solver, six-entry arrays of axis centres, directions, speeds
 * and limits, root and flange frames, meshes read from an embedded resource and default tool, base
 * and metadata objects are assigned there. Every per-axis array uses index 0 for A1 up to 5 for
 * A6, so the arrays must stay in step. The flange frame is derived from AxisCenter, so that array
 * has to be assigned first.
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
   
    public class LANDALIA_KR800R28002 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// These empty defaults exist only until the constructor body runs and replaces them.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR800R28002()
        {
            Name = "LANDALIA Fortec-2 ultra KR800 R2800-2";
            ShortName = "KR800 R2800-2";
            // Last namespace segment plus class name, separated by a dot; keep it in line with any
            // rename.
            Instance = "LANDALIA.LANDALIA_KR800R28002";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(500f, 0f, 860f), // A2
                new Vector3(500f, 0f, 2110f), // A3
                new Vector3(500f, 0f, 2290f), // A4
                new Vector3(1534.5f, 0f, 2290f), // A5
                new Vector3(1839.5f, 0f, 2290f), // A6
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
                80f, // A1
                60f, // A2
                60f, // A3
                90f, // A4
                80f, // A5
                130f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -185f, // A1
                -130f, // A2
                -100f, // A3
                -350f, // A4
                -120f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                185f, // A1
                20f, // A2
                165f, // A3
                350f, // A4
                120f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // Uses the A6 centre, (1839.5, 0, 2290), as origin, so it fails with
            // IndexOutOfRangeException if AxisCenter has fewer than six points; the
            // CoordinateSystem converts implicitly to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // The mesh array comes from FromBrotliJson applied to this class's embedded resource,
            // on each construction.
            Geometry = Resources.LANDALIA_KR800R28002.FromBrotliJson<PolyMesh[]>();

            // Begins with exactly one tool, a default Tool stored under key "0".
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // Set to an empty array, not null; AxisMap, ExternalAxes and CellGeometry have no
            // assignment here and stay null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Link offsets: A2 to A3 is 2110 − 860 = 1250 in z, A4 to A5 is 1534.5 − 500 = 1034.5 in
        /// x, and A5 to A6 is 305.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// A2, A3 and A5 share the direction (0, −1, 0), making them parallel axes.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Read together with AxisRangeMax by index; A2 spans −130 to 20, and A4 and A6 both reach
        /// ±350.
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
		/// Kept as its own literal matching Name; edit both at once.
		/// </summary>
		public static string StaticName => "LANDALIA Fortec-2 ultra KR800 R2800-2";

		public static string StaticShortName => "KR800 R2800-2";

		#endregion
	}
}

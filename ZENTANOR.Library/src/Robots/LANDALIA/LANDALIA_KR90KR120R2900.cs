/*
 * Holds the fixed data of one six-axis arm for IRobotProperties, set once in the constructor.
 * Names, a LANDALIA_6DOF solver, six-entry arrays of axis centres, directions, speeds and limits,
 * root and flange frames, meshes read from an embedded resource and default tool, base and
 * metadata are all assigned there. The per-axis arrays share index order, 0 for A1 up to 5 for A6,
 * so any axis change spans all of them. AxisCenter must be assigned before FlangeCS, which reads
 * its last entry.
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
   
    public class LANDALIA_KR90KR120R2900 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// Initializers run first; the constructor body then replaces all three strings.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR90KR120R2900()
        {
            Name = "LANDALIA Quantec KR90-KR120 R2900";
            ShortName = "KR90-KR120 R2900";
            // Namespace tail joined to the class name with a dot; it needs editing on any rename.
            Instance = "LANDALIA.LANDALIA_KR90KR120R2900";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(350f, 0f, 675f), // A2
                new Vector3(350f, 0f, 2025f), // A3
                new Vector3(350f, 0f, 1984f), // A4
                new Vector3(1550f, 0f, 1984f), // A5
                new Vector3(1765f, 0f, 1984f), // A6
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
                123f, // A1
                115f, // A2
                120f, // A3
                292f, // A4
                258f, // A5
                284f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -185f, // A1
                -140f, // A2
                -120f, // A3
                -350f, // A4
                -125f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                185f, // A1
                -5f, // A2
                155f, // A3
                350f, // A4
                125f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // Origin is the A6 centre, (1765, 0, 1984), so AxisCenter must already hold six
            // points. The CoordinateSystem converts implicitly to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // On each construction the meshes come from FromBrotliJson applied to this class's
            // embedded resource.
            Geometry = Resources.LANDALIA_KR90KR120R2900.FromBrotliJson<PolyMesh[]>();

            // Contains one default Tool, key "0", from the start.
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // Empty rather than null; AxisMap, ExternalAxes and CellGeometry are not assigned here
            // and stay null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Offsets: A2 to A3 is 2025 − 675 = 1350 in z, A4 to A5 is 1550 − 350 = 1200 in x, A5 to
        /// A6 is 215.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// A2, A3 and A5 all use (0, −1, 0), so they are parallel rotation axes.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Paired with AxisRangeMax by index; A2's whole range is negative, −140 to −5, so zero
        /// lies outside it.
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
		/// Equal to Name but held as its own literal, so edits to one do not reach the other.
		/// </summary>
		public static string StaticName => "LANDALIA Quantec KR90-KR120 R2900";

		public static string StaticShortName => "KR90-KR120 R2900";

		#endregion
	}
}

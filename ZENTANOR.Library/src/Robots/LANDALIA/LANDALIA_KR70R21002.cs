/*
 * Holds the fixed description of one six-axis arm for IRobotProperties, filled entirely in the
 * constructor. It sets names, a LANDALIA_6DOF solver, six-entry arrays for axis centres,
 * directions, speeds and angle limits, root and flange frames, meshes read from an embedded
 * resource, and default tool, base and metadata. The arrays line up by index, A1 at 0 to A6 at 5,
 * so one axis is edited across all of them. FlangeCS depends on AxisCenter, which fixes the order
 * of those two assignments.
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
   
    public class LANDALIA_KR70R21002 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// Both initializers are overwritten by the constructor body, which runs after them.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR70R21002()
        {
            Name = "LANDALIA Iontec-2 KR70 R2100-2";
            ShortName = "KR70 R2100-2";
            // Built from the namespace's last segment and the class name, so a rename of either
            // needs this string changed too.
            Instance = "LANDALIA.LANDALIA_KR70R21002";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(190f, 0f, 557f), // A2
                new Vector3(190f, 0f, 1447f), // A3
                new Vector3(190f, 0f, 1597f), // A4
                new Vector3(1200f, 0f, 1597f), // A5
                new Vector3(1384.9f, 0f, 1597f), // A6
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
                180f, // A1
                150f, // A2
                180f, // A3
                240f, // A4
                240f, // A5
                320f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -185f, // A1
                -175f, // A2
                -110f, // A3
                -180f, // A4
                -125f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                185f, // A1
                60f, // A2
                165f, // A3
                180f, // A4
                125f, // A5
                350f, // A6
            ];

            RootCS = Matrix4x4.Identity;
            // AxisCenter[5] is the A6 centre, (1384.9, 0, 1597), so AxisCenter must already hold
            // six entries here. The CoordinateSystem is converted implicitly to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // Every new instance calls FromBrotliJson on the embedded resource named after this
            // class.
            Geometry = Resources.LANDALIA_KR70R21002.FromBrotliJson<PolyMesh[]>();

            // A single default Tool under key "0" is present from the start.
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // An empty array rather than null; AxisMap, ExternalAxes and CellGeometry get no value
            // here and remain null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Offsets from these centres: A2 to A3 is 1447 − 557 = 890 in z, A4 to A5 is 1200 − 190 =
        /// 1010 in x.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// The same seven-file pattern of directions: A1 up z, A2, A3 and A5 along −y, A4 along −x,
        /// A6 along +x.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Matched by index to AxisRangeMax; A2 is lopsided at −175 to 60, while A1 is ±185.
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
		/// Duplicates the Name literal, so the two must be edited together to stay equal.
		/// </summary>
		public static string StaticName => "LANDALIA Iontec-2 KR70 R2100-2";

		public static string StaticShortName => "KR70 R2100-2";

		#endregion
	}
}

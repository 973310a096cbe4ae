/*
 * Supplies the fixed data of one six-axis arm for IRobotProperties, all assigned in the
 * constructor. It sets names, a LANDALIA_6DOF solver, six-entry arrays of axis centres,
 * directions, speeds and limits, the root and flange frames, meshes from an embedded resource and
 * default tool, base and metadata. The per-axis arrays share index order, 0 for A1 to 5 for A6, so
 * each axis is changed in all of them together. AxisCenter is assigned before FlangeCS because the
 * flange frame reads from it.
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
   
    public class LANDALIA_KR816R20102 : IRobotProperties
    {
        
        #region Properties
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        /// <summary>
        /// The constructor body runs after these initializers and overwrites all three values.
        /// </summary>
        public string Instance { get; set; } = string.Empty;
		#endregion
		#region Constructors

		public LANDALIA_KR816R20102()
        {
            Name = "LANDALIA Cybertech KR8-16 R2010-2";
            ShortName = "KR8-16 R2010-2";
            // Namespace tail and class name joined with a dot; a rename of the class needs this
            // updated.
            Instance = "LANDALIA.LANDALIA_KR816R20102";
            KinematicsSolver = new LANDALIA_6DOF();

			// Axis Center Points
			AxisCenter = [
                new Vector3(0f, 0f, 0f), // A1
                new Vector3(160f, 0f, 520f), // A2
                new Vector3(160f, 0f, 1500f), // A3
                new Vector3(160f, 0f, 1650f), // A4
                new Vector3(1020f, 0f, 1650f), // A5
                new Vector3(1173f, 0f, 1650f), // A6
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
                200f, // A1
                175f, // A2
                190f, // A3
                430f, // A4
                430f, // A5
                630f, // A6
            ];

            // Axis Range Minimums
            AxisRangeMin = [
                -185f, // A1
                -185f, // A2
                -138f, // A3
                -350f, // A4
                -130f, // A5
                -350f, // A6
            ];

            // Axis Range Maximums
            AxisRangeMax = [
                185f, // A1
                65f, // A2
                175f, // A3
                350f, // A4
                130f, // A5
                350f, // A6
            ];

            // The root frame here is a default-constructed CoordinateSystem, converted implicitly
            // to the Matrix4x4 property.
            RootCS = new CoordinateSystem();
            // Origin is AxisCenter[5], (1173, 0, 1650), so it must come after AxisCenter is filled
            // with six points.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new Vector3(0f, 0f, -1f), new Vector3(0f, 1f, 0f));

            // FromBrotliJson turns this class's embedded resource into the mesh array on every
            // construction.
            Geometry = Resources.LANDALIA_KR816R20102.FromBrotliJson<PolyMesh[]>();

            // Holds one default Tool under key "0" from the start.
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };

            InitialBase = new Base();
            Data = new MetaData();
            // Empty array rather than null; AxisMap, ExternalAxes and CellGeometry remain null
            // after construction.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        #endregion
        #region Interface Properties
        public IKinematicSolver KinematicsSolver { get; set; }
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// Offsets between centres: A2 to A3 is 1500 − 520 = 980 in z, A4 to A5 is 1020 − 160 = 860
        /// in x.
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// Parallel rotation axes A2, A3 and A5 all use (0, −1, 0); A4 and A6 lie along x in
        /// opposite senses.
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        public Matrix4x4 RootCS { get; set; }
        public Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Paired by index with AxisRangeMax; A2 spans −185 to 65, while A4 and A6 are ±350.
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
		/// Same text as Name but a separate literal, so the two are not linked.
		/// </summary>
		public static string StaticName => "LANDALIA Cybertech KR8-16 R2010-2";

		public static string StaticShortName => "KR8-16 R2010-2";

		#endregion
	}
}

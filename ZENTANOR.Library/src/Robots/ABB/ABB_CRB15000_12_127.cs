/*
 * Holds the fixed description of one six-axis robot behind IRobotProperties, built entirely in the
 * parameterless constructor: identity strings, the kinematics solver, centers and directions of
 * the six axes, speed and range limits, the flange frame, meshes and a default tool, base and
 * metadata. The axis arrays are read in parallel, with index i of each belonging to the same
 * joint. Anything the constructor skips keeps its default value.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Library.Solvers.ABB;
using System.Collections.Generic;
using System.Numerics;

namespace ZENTANOR.Library.Robots.ABB
{
    /// <summary>
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_CRB15000_12_127 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/04/25.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_CRB15000_12_127 : IRobotProperties
    {
        #region Properties.

        /// <inheritdoc/>
        public string Name { get; set; } = string.Empty;

        /// <inheritdoc/>
        public string ShortName { get; set; } = string.Empty;

        /// <inheritdoc/>
        public string Instance { get; set; } = string.Empty;

        #endregion Properties.

        #region Constructors.

        /// <inheritdoc cref="ABB_CRB15000_12_127"/>
        public ABB_CRB15000_12_127()
        {
            // These literals match StaticName and StaticShortName; keep the instance and static
            // pairs in step when renaming.
            Name = "ABB GoFa CRB15000-12/1.27";
            ShortName = "ABB GoFa 12";
            // Instance joins the last namespace segment and the class name with a dot.
            Instance = "ABB.ABB_CRB15000_12_127";

            // The offset solver goes with this layout, in which the axis 6 center is 80 higher
            // than axes 4 and 5 (1235 against 1155).
            KinematicsSolver = new ABB_6DOF_Offset();

            // Axes 1 to 4 share x = 0, so the shoulder has no x offset; axis 2 to 3 spans 1045 -
            // 338 = 707 in z and axis 4 to 5 spans 534 in x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(0.0f, 0.0f, 338.0f),
                new(0.0f, 0.0f, 1045.0f),
                new(0.0f, 0.0f, 1155.0f),
                new(534.0f, 0.0f, 1155.0f),
                new(635.0f, 0.0f, 1235.0f)];

            // Each direction pairs with the center of the same index: axis 1 turns about +z, axes
            // 2, 3 and 5 about -y, axes 4 and 6 about -x.
            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            AxisSpeed = [120.0f, 120.0f, 125.0f, 200.0f, 200.0f, 200.0f];
            // Each minimum pairs with the AxisRangeMax entry of the same index; axis 1 covers -270
            // to 270, a span of 540.
            AxisRangeMin = [-270.0f, -180.0f, -225.0f, -180.0f, -180.0f, -270.0f];
            AxisRangeMax = [270.0f, 180.0f, 85.0f, 180.0f, 180.0f, 270.0f];

            RootCS = Matrix4x4.Identity;
            // AxisCenter must already be set, since the flange origin is its last entry, (635, 0,
            // 1235); the CoordinateSystem is stored through its conversion to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_CRB15000_12_127);

            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };
            InitialBase = new Base();
            Data = new MetaData();

            // Collision meshes start as an empty array, not null.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }

        #endregion Constructors.

        #region IRobotProperties Interface.

        /// <inheritdoc/>
        public IKinematicSolver KinematicsSolver { get; set; }

        /// <inheritdoc/>
        public AxisName[] AxisMap { get; set; }

        /// <inheritdoc/>
        public Vector3[] AxisCenter { get; set; }

        /// <inheritdoc/>
        public Vector3[] AxisDirection { get; set; }

        /// <inheritdoc/>
        public Matrix4x4 RootCS { get; set; }

        /// <inheritdoc/>
        public Matrix4x4 FlangeCS { get; set; }

        /// <inheritdoc/>
        public float[] AxisSpeed { get; set; }

        /// <inheritdoc/>
        public float[] AxisRangeMin { get; set; }

        /// <inheritdoc/>
        public float[] AxisRangeMax { get; set; }

        /// <inheritdoc/>
        public PolyMesh[] Geometry { get; set; }

        /// <inheritdoc/>
        public PolyMesh[] CollisionGeometry { get; set; }

        /// <inheritdoc/>
        public ExternalAxis[] ExternalAxes { get; set; }

        /// <inheritdoc/>
        public Dictionary<string, Tool> ToolDictionary { get; set; }

        /// <inheritdoc/>
        public Base InitialBase { get; set; }

        /// <inheritdoc/>
        public MetaData Data { get; set; }

        /// <inheritdoc/>
        public PolyMesh CellGeometry { get; set; }

        /// <inheritdoc/>
        public int RedundancyIndex { get; set; }

        #endregion IRobotProperties Interface.

        #region Static Properties.

        /// <summary>
        /// Gets the full name of the robot without creating an instance.
        /// </summary>
        public static string StaticName { get; } = "ABB GoFa CRB15000-12/1.27";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB GoFa 12";

        #endregion Static Properties.
    }
}

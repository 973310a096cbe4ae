/*
 * Describes one six-axis robot through IRobotProperties, with every value fixed in the
 * parameterless constructor: names, kinematics solver, six axis centers and rotation directions,
 * speeds, joint limits, flange frame, display meshes, and default tool, base and metadata. The
 * per-axis arrays are parallel, so position i in each refers to one joint and all must keep six
 * entries. Members the constructor does not touch keep their defaults.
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
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_CRB15000_5_095 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/05/02.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_CRB15000_5_095 : IRobotProperties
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

        /// <inheritdoc cref="ABB_CRB15000_5_095"/>
        public ABB_CRB15000_5_095()
        {
            // Name and ShortName duplicate StaticName and StaticShortName below; both copies must
            // change together.
            Name = "ABB GoFa CRB15000-5/0.95";
            ShortName = "ABB GoFa 5";
            Instance = "ABB.ABB_CRB15000_5_095";

            // The offset solver pairs with this geometry, where the axis 6 center lies 80 above
            // axes 4 and 5 (899 against 819).
            KinematicsSolver = new ABB_6DOF_Offset();

            // Centers lie in the y = 0 plane; axis 2 to 3 is 709 - 265 = 444 in z, axis 3 to 4 is
            // 110 in z, and axis 4 to 5 is 470 in x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(0.0f, 0.0f, 265.0f),
                new(0.0f, 0.0f, 709.0f),
                new(0.0f, 0.0f, 819.0f),
                new(470.0f, 0.0f, 819.0f),
                new(571.0f, 0.0f, 899.0f)];

            // Each direction belongs to the center with the same index: axis 1 about +z, axes 2, 3
            // and 5 about -y, axes 4 and 6 about -x.
            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            // AxisSpeed follows the same axis order as AxisCenter and needs one value per axis.
            AxisSpeed = [125.0f, 125.0f, 140.0f, 200.0f, 200.0f, 200.0f];
            // Minimum and maximum pair by index; axis 1 spans -180 to 180 (360), while axis 3 is
            // lopsided, -225 to 85 (310).
            AxisRangeMin = [-180.0f, -180.0f, -225.0f, -180.0f, -180.0f, -270.0f];
            AxisRangeMax = [180.0f, 180.0f, 85.0f, 180.0f, 180.0f, 270.0f];

            RootCS = Matrix4x4.Identity;
            // The flange origin is taken from AxisCenter[^1], (571, 0, 899), so AxisCenter must be
            // assigned first; the CoordinateSystem reaches the Matrix4x4 property by conversion.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            // Display meshes are rebuilt from an embedded resource by Compression.FromBrotliJson
            // on each construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_CRB15000_5_095);

            // The tool table starts with one default Tool keyed "0".
            ToolDictionary = new Dictionary<string, Tool>() { { "0", new Tool() } };
            InitialBase = new Base();
            Data = new MetaData();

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
        public static string StaticName { get; } = "ABB GoFa CRB15000-5/0.95";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB GoFa 5";

        #endregion Static Properties.
    }
}

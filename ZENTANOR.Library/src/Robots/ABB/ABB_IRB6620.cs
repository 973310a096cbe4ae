/*
 * Defines one six-axis robot as constant IRobotProperties data set by the parameterless
 * constructor: identity strings, a kinematics solver, the centers and rotation directions of six
 * axes, speeds and joint limits, the flange frame, meshes, and a default tool, base and metadata.
 * Every axis array is indexed by joint, so position i in each belongs to the same axis. Members
 * not assigned here keep their defaults.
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
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_IRB6620 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/05/02.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_IRB6620 : IRobotProperties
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

        /// <inheritdoc cref="ABB_IRB6620"/>
        public ABB_IRB6620()
        {
            // These literals repeat StaticName and StaticShortName; change both when renaming.
            Name = "ABB IRB6620-150/2.2";
            ShortName = "ABB IRB6620";
            Instance = "ABB.ABB_IRB6620";

            // The non-offset solver is chosen; centers 4, 5 and 6 share z = 1855.
            KinematicsSolver = new ABB_6DOF();

            // Centers lie in the y = 0 plane; axis 2 to 3 is 1655 - 680 = 975 in z, axis 3 to 4 is
            // 200 in z, axis 4 to 5 is 1207 - 320 = 887 in x and axis 5 to 6 is 200 in x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(320.0f, 0.0f, 680.0f),
                new(320.0f, 0.0f, 1655.0f),
                new(320.0f, 0.0f, 1855.0f),
                new(1207.0f, 0.0f, 1855.0f),
                new(1407.0f, 0.0f, 1855.0f)];

            // Each direction belongs to the center of the same index: axis 1 about +z, axes 2, 3
            // and 5 about -y, axes 4 and 6 about -x.
            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            AxisSpeed = [100.0f, 90.0f, 90.0f, 150.0f, 120.0f, 190.0f];
            // Minima pair with AxisRangeMax by index; axis 2 runs -65 to 140 (205) while axis 4
            // runs -300 to 300 (600).
            AxisRangeMin = [-170.0f, -65.0f, -115.0f, -300.0f, -130.0f, -300.0f];
            AxisRangeMax = [170.0f, 140.0f, 70.0f, 300.0f, 130.0f, 300.0f];

            RootCS = Matrix4x4.Identity;
            // The flange origin comes from AxisCenter[^1], (1407, 0, 1855), so AxisCenter must be
            // set first; the CoordinateSystem is stored via conversion to Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            // Meshes come from an embedded resource through Compression.FromBrotliJson, once per
            // construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_IRB6620);

            // The tool table holds a single default Tool keyed "0".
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
        public static string StaticName { get; } = "ABB IRB6620-150/2.2";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB IRB6620";

        #endregion Static Properties.
    }
}

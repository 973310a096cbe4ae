/*
 * Fills the IRobotProperties contract for one six-axis robot with fixed data, all set in the
 * parameterless constructor: names, a kinematics solver, per-axis centers, directions, speeds and
 * limits, the flange frame, display meshes and a default tool, base and metadata. Entry i of every
 * six-element axis array describes the same axis, so the arrays must stay aligned and equally
 * long. Properties the constructor leaves unassigned keep their default values, and all of them
 * stay settable afterwards.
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
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_CRB15000_10_152 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/04/25.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_CRB15000_10_152 : IRobotProperties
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

        /// <inheritdoc cref="ABB_CRB15000_10_152"/>
        public ABB_CRB15000_10_152()
        {
            // Name and ShortName repeat the literals of StaticName and StaticShortName, so a
            // rename must change both places or the instance and static values disagree.
            Name = "ABB GoFa CRB15000-10/1.52";
            ShortName = "ABB GoFa 10";
            Instance = "ABB.ABB_CRB15000_10_152";

            // The offset solver is used with this geometry, in which the axis 6 center sits 80
            // above the shared height of axes 4 and 5 (1297 against 1217).
            KinematicsSolver = new ABB_6DOF_Offset();

            // All centers lie in the y = 0 plane of the root frame; the axis 2 to 3 segment is
            // 1107 - 400 = 707 along z and the axis 4 to 5 segment is 787 - 150 = 637 along x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(150.0f, 0.0f, 400.0f),
                new(150.0f, 0.0f, 1107.0f),
                new(150.0f, 0.0f, 1217.0f),
                new(787.0f, 0.0f, 1217.0f),
                new(888.0f, 0.0f, 1297.0f)];

            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            AxisSpeed = [120.0f, 120.0f, 125.0f, 200.0f, 200.0f, 200.0f];
            // Each minimum pairs with the AxisRangeMax entry of the same index, and the limits are
            // not all symmetric: axis 3 runs from -225 to 85, a span of 310.
            AxisRangeMin = [-270.0f, -180.0f, -225.0f, -180.0f, -180.0f, -270.0f];
            AxisRangeMax = [270.0f, 180.0f, 85.0f, 180.0f, 180.0f, 270.0f];

            RootCS = Matrix4x4.Identity;
            // FlangeCS reads AxisCenter[^1], the sixth center (888, 0, 1297), so AxisCenter must
            // be set before this line; the CoordinateSystem is stored through its conversion to
            // Matrix4x4.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_CRB15000_10_152);

            // Tool lookup starts with a single default Tool under the key "0".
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
        public static string StaticName { get; } = "ABB GoFa CRB15000-10/1.52";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB GoFa 10";

        #endregion Static Properties.
    }
}

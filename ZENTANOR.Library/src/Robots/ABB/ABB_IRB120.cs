/*
 * Supplies IRobotProperties data for one six-axis robot; the parameterless constructor sets
 * identity strings, a kinematics solver, the center and rotation direction of each axis, speed and
 * range limits, the flange frame, display meshes and a default tool, base and metadata. Index i in
 * every axis array describes the same joint, so the six-entry arrays must stay aligned. Unassigned
 * members keep their default values.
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
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_IRB120 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/04/20.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_IRB120 : IRobotProperties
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

        /// <inheritdoc cref="ABB_IRB120"/>
        public ABB_IRB120()
        {
            // These strings match StaticName and StaticShortName and must be renamed together with
            // them.
            Name = "ABB IRB120-3/0.6";
            ShortName = "ABB IRB120";
            Instance = "ABB.ABB_IRB120";

            // The non-offset solver is used here, and the last three centers share one height, z =
            // 630.
            KinematicsSolver = new ABB_6DOF();

            // Centers lie in the y = 0 plane; axis 2 to 3 is 560 - 290 = 270 in z, axis 3 to 4 is
            // 70 in z, axis 4 to 5 is 302 in x and axis 5 to 6 is 374 - 302 = 72 in x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(0.0f, 0.0f, 290.0f),
                new(0.0f, 0.0f, 560.0f),
                new(0.0f, 0.0f, 630.0f),
                new(302.0f, 0.0f, 630.0f),
                new(374.0f, 0.0f, 630.0f)];

            // Directions match the centers by index: axis 1 about +z, axes 2, 3 and 5 about -y,
            // axes 4 and 6 about -x.
            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            AxisSpeed = [250.0f, 250.0f, 250.0f, 320.0f, 320.0f, 420.0f];
            // Limits pair with AxisRangeMax by index; axis 3 runs -110 to 70 (180) and axis 6 runs
            // -400 to 400, a span of 800.
            AxisRangeMin = [-165.0f, -110.0f, -110.0f, -160.0f, -120.0f, -400.0f];
            AxisRangeMax = [165.0f, 110.0f, 70.0f, 160.0f, 120.0f, 400.0f];

            RootCS = Matrix4x4.Identity;
            // The flange origin is AxisCenter[^1], (374, 0, 630), so AxisCenter must be set
            // earlier; the CoordinateSystem is stored in the Matrix4x4 property by conversion.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            // Meshes are read from an embedded resource through Compression.FromBrotliJson on each
            // construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_IRB120);

            // One default Tool is registered under the key "0"; CollisionGeometry below starts
            // empty rather than null.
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
        public static string StaticName { get; } = "ABB IRB120-3/0.6";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB IRB120";

        #endregion Static Properties.
    }
}

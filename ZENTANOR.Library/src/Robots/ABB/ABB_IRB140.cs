/*
 * Gives one six-axis robot its fixed IRobotProperties values, all assigned in the parameterless
 * constructor: names, kinematics solver, axis centers and directions, speeds and joint limits,
 * flange frame, display meshes, and a default tool, base and metadata. The axis arrays are
 * parallel, so entry i of each describes one joint and all need six entries. Members the
 * constructor leaves out keep their defaults.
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
    /// This class contains the geometric, kinematic and dynamic properties of the ABB_IRB140 industrial robot.
    /// </summary>
    /// <remarks>This class implements the <see cref="IRobotProperties"/> interface.</remarks>
    /// <revision>
    /// <version>1.0.0.0</version>
    /// <date>2025/04/20.</date>
    /// <summary>Programmed all attributes.</summary>
    /// </revision>
    public class ABB_IRB140 : IRobotProperties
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

        /// <inheritdoc cref="ABB_IRB140"/>
        public ABB_IRB140()
        {
            // Name and ShortName must stay identical to StaticName and StaticShortName.
            Name = "ABB IRB140-6/0.8";
            ShortName = "ABB IRB140";
            Instance = "ABB.ABB_IRB140";

            // The non-offset solver is used; centers 4, 5 and 6 all sit at z = 712.
            KinematicsSolver = new ABB_6DOF();

            // Axes 3 and 4 share the same center (70, 0, 712); axis 2 to 3 is 712 - 352 = 360 in
            // z, axis 4 to 5 is 450 - 70 = 380 in x and axis 5 to 6 is 65 in x.
            AxisCenter = [
                new(0.0f, 0.0f, 0.0f),
                new(70.0f, 0.0f, 352.0f),
                new(70.0f, 0.0f, 712.0f),
                new(70.0f, 0.0f, 712.0f),
                new(450.0f, 0.0f, 712.0f),
                new(515.0f, 0.0f, 712.0f)];

            // Directions pair with centers by index: axis 1 about +z, axes 2, 3 and 5 about -y,
            // axes 4 and 6 about -x.
            AxisDirection = [
                new(0.0f, 0.0f, 1.0f),
                new(0.0f, -1.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f),
                new(0.0f, -1.0f, 0.0f),
                new(-1.0f, 0.0f, 0.0f)];

            AxisSpeed = [200.0f, 200.0f, 260.0f, 360.0f, 360.0f, 450.0f];
            // Minima pair with AxisRangeMax by index; axis 2 runs -90 to 110 and axis 3 runs -230
            // to 50, so neither is symmetric.
            AxisRangeMin = [-180.0f, -90.0f, -230.0f, -200.0f, -115.0f, -400.0f];
            AxisRangeMax = [180.0f, 110.0f, 50.0f, 200.0f, 115.0f, 400.0f];

            RootCS = Matrix4x4.Identity;
            // The flange origin is AxisCenter[^1], (515, 0, 712), so AxisCenter must be assigned
            // before this line; the CoordinateSystem reaches the Matrix4x4 property by conversion.
            FlangeCS = new CoordinateSystem(AxisCenter[^1], new(0.0f, 0.0f, -1.0f), new(0.0f, 1.0f, 0.0f), true);
            // Display meshes are decoded from an embedded resource by Compression.FromBrotliJson
            // on every construction.
            Geometry = Compression.FromBrotliJson<PolyMesh[]>(Resources.ABB_IRB140);

            // Tool lookup begins with one default Tool under "0"; collision meshes start as an
            // empty array.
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
        public static string StaticName { get; } = "ABB IRB140-6/0.8";

        /// <summary>
        /// Gets the short name of the robot without creating an instance.
        /// </summary>
        public static string StaticShortName { get; } = "ABB IRB140";

        #endregion Static Properties.
    }
}

/*
 * Seven classes each describe one six-axis arm model as a fixed set of values behind the same
 * IRobotProperties members. Every constructor fills the same properties in the same order: display
 * names, a new solver instance, six joint centres and axis directions, per-axis speeds and limits,
 * the flange frame, visual meshes decoded from an embedded resource, and empty defaults for tools,
 * base, metadata and collision meshes. Index i means the same joint in AxisCenter, AxisDirection,
 * AxisSpeed, AxisRangeMin and AxisRangeMax, so all five arrays must keep six entries in matching
 * order. The classes differ only in their names, their numbers and the resource they load.
 */
using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Library.Solvers.LANDALIA;
using S = ZENTANOR.Core.Primitives.Enums.AxisName;

namespace ZENTANOR.Library.Robots.LANDALIA
{
    /// <summary>
    /// Each constructor builds new arrays and a new dictionary, so changing an array element or
    /// tool on one instance does not affect another freshly constructed instance.
    /// </summary>
    public class LANDALIA_KR610R900 : IRobotProperties
    {
        /// <summary>
        /// These empty-string initializers run before the constructor body, which then overwrites
        /// all three names, so they matter only if the body stops assigning them.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        /// <summary>
        /// Assignment order matters in one place: FlangeCS reads AxisCenter[5], so AxisCenter must
        /// be assigned first or that index would be taken on a null array.
        /// </summary>
        public LANDALIA_KR610R900()
        {
            Name = "LANDALIA Agilus KR6-10 R900";
            ShortName = "KR6-10 R900";
            Instance = "LANDALIA.LANDALIA_KR610R900";
            // Each instance gets its own solver object rather than sharing one.
            KinematicsSolver = new LANDALIA_6DOF();
            // All six centres have Y = 0, so the joints lie in the XZ plane. Axis 1 is at the
            // origin. Axes 2 and 3 share X = 25, giving 855 − 400 = 455 between them. Axis 4 is 35
            // higher at Z = 890, and axes 4 to 6 share that height, giving 445 − 25 = 420 from
            // axis 4 to 5 and 525 − 445 = 80 from axis 5 to the flange point.
            AxisCenter = [new(0f, 0f, 0f), new(25f, 0f, 400f), new(25f, 0f, 855f), new(25f, 0f, 890f), new(445f, 0f, 890f), new(525f, 0f, 890f)];
            // Axis 1 turns about +Z, axes 2, 3 and 5 about −Y, axis 4 about −X and axis 6 about
            // +X; all seven classes use this same set of directions.
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            // One value per axis, in the same order as AxisCenter. Here axis 6 is fastest at 615
            // and axis 2 slowest at 300.
            AxisSpeed = [360f, 300f, 360f, 381f, 388f, 615f];
            // Min and max pair up by index. Axis 2 is asymmetric, from −190 to 45, while axis 1 is
            // symmetric at ±170.
            AxisRangeMin = [-170, -190, -120, -185, -120, -350];
            AxisRangeMax = [170, 45, 156, 185, 120, 350];
            // Identity, so the root frame adds no offset or rotation to the AxisCenter values.
            RootCS = System.Numerics.Matrix4x4.Identity;
            // The origin is the last joint centre, (525, 0, 890). The vectors and flag are passed
            // to CoordinateSystem as given. Storing the result in a Matrix4x4 property needs an
            // implicit conversion from CoordinateSystem, since Matrix4x4 is a struct and cannot be
            // inherited.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            // The meshes come from a resource named after this class and are decoded by
            // FromBrotliJson. The ! only silences the nullable warning and adds no runtime check,
            // so a null result would be stored as is.
            Geometry = Resources.LANDALIA_KR610R900.FromBrotliJson<PolyMesh[]>()!;
            // Starts with exactly one tool, under key "0", built with Tool's parameterless
            // constructor.
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            // An empty array rather than null, so a loop over CollisionGeometry runs zero times.
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        /// <summary>
        /// The static copies let callers read the model name without constructing an instance,
        /// which would decode the meshes. These literals must be kept equal to Name and ShortName
        /// by hand.
        /// </summary>
        public static string StaticName { get; } = "LANDALIA Agilus KR6-10 R900";
        public static string StaticShortName { get; } = "KR6-10 R900";
        public IKinematicSolver KinematicsSolver { get; set; }
        /// <summary>
        /// The constructor never assigns AxisMap, ExternalAxes or CellGeometry, so all three are
        /// null on a new instance.
        /// </summary>
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// Same layout as the first class, with the axis 4 to 6 height at 880 instead of 890, the
    /// flange point 10 further out, its own wrist speeds and its own mesh resource.
    /// </summary>
    public class LANDALIA_KR610R9002 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR610R9002()
        {
            Name = "LANDALIA Agilus KR6-10 R900-2";
            ShortName = "KR6-10 R900-2";
            Instance = "LANDALIA.LANDALIA_KR610R9002";
            KinematicsSolver = new LANDALIA_6DOF();
            // Link steps here are 455 from axis 2 to 3, 25 up to axis 4 (880 − 855), 420 from axis
            // 4 to 5, and 90 to the flange point (535 − 445).
            AxisCenter = [new(0f, 0f, 0f), new(25f, 0f, 400f), new(25f, 0f, 855f), new(25f, 0f, 880f), new(445f, 0f, 880f), new(535f, 0f, 880f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            // Axes 1 to 3 match the first class. Axes 4 to 6 run at 450, 450 and 540.
            AxisSpeed = [360f, 300f, 360f, 450f, 450f, 540f];
            AxisRangeMin = [-170, -190, -120, -185, -120, -350];
            AxisRangeMax = [170, 45, 156, 185, 120, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR610R9002.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA Agilus KR6-10 R900-2";
        public static string StaticShortName { get; } = "KR6-10 R900-2";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// A larger arm. Axis 2 sits 260 out and 675 up from the origin.
    /// </summary>
    public class LANDALIA_KR61620 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR61620()
        {
            Name = "LANDALIA KR6/16/20-3";
            ShortName = "KR6-16-20";
            Instance = "LANDALIA.LANDALIA_KR61620";
            KinematicsSolver = new LANDALIA_6DOF();
            // Axis 4 is at Z = 1320, 35 below axis 3 at 1355, so the step from axis 3 to axis 4 is
            // downward here. The other steps are 1355 − 675 = 680 from axis 2 to 3, 930 − 260 =
            // 670 from axis 4 to 5, and 1088 − 930 = 158 to the flange point.
            AxisCenter = [new(0f, 0f, 0f), new(260f, 0f, 675f), new(260f, 0f, 1355f), new(260f, 0f, 1320f), new(930f, 0f, 1320f), new(1088f, 0f, 1320f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            AxisSpeed = [156f, 156f, 156f, 343f, 362f, 659f];
            // Axes 4 and 6 both span ±350 here, whereas axis 4 spans ±185 in the two classes
            // above.
            AxisRangeMin = [-185, -155, -130, -350, -130, -350];
            AxisRangeMax = [185, 35, 154, 350, 130, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR61620.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA KR6/16/20-3";
        public static string StaticShortName { get; } = "KR6-16-20";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// Every Z value is 240 lower than in the previous class (435 against 675, 1115 against 1355,
    /// 1080 against 1320). The X offsets for axes 2 to 5 match that class, and the flange point
    /// moves from 1088 to 1045.
    /// </summary>
    public class LANDALIA_KR616Arc : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR616Arc()
        {
            Name = "LANDALIA KR6/16 Arc";
            ShortName = "KR6-16 Arc";
            Instance = "LANDALIA.LANDALIA_KR616Arc";
            KinematicsSolver = new LANDALIA_6DOF();
            AxisCenter = [new(0f, 0f, 0f), new(260f, 0f, 435f), new(260f, 0f, 1115f), new(260f, 0f, 1080f), new(930f, 0f, 1080f), new(1045f, 0f, 1080f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            // The speeds are identical to the previous class.
            AxisSpeed = [156f, 156f, 156f, 343f, 362f, 659f];
            // Axis 1 is limited to ±114 here, against ±185 in the previous class. All other limits
            // are the same.
            AxisRangeMin = [-114, -155, -130, -350, -130, -350];
            AxisRangeMax = [114, 35, 154, 350, 130, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR616Arc.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA KR6/16 Arc";
        public static string StaticShortName { get; } = "KR6-16 Arc";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// Same layout again, with the upper arm and forearm both longer than in the first two classes.
    /// </summary>
    public class LANDALIA_KR6R1820 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR6R1820()
        {
            Name = "LANDALIA Cybertech nano KR6 R1820";
            ShortName = "KR6 R1820";
            Instance = "LANDALIA.LANDALIA_KR6R1820";
            KinematicsSolver = new LANDALIA_6DOF();
            // The X offset is 150. Steps are 1260 − 450 = 810 from axis 2 to 3, 20 up to axis 4,
            // 1010 − 150 = 860 from axis 4 to 5, and 80 to the flange point at X = 1090.
            AxisCenter = [new(0f, 0f, 0f), new(150f, 0f, 450f), new(150f, 0f, 1260f), new(150f, 0f, 1280f), new(1010f, 0f, 1280f), new(1090f, 0f, 1280f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            AxisSpeed = [220f, 210f, 270f, 381f, 311f, 492f];
            AxisRangeMin = [-170, -185, -137, -185, -120, -350];
            // Axis 2 runs from −185 to 65 and axis 3 from −137 to 163, both wider on the positive
            // side than the first two classes.
            AxisRangeMax = [170, 65, 163, 185, 120, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR6R1820.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA Cybertech nano KR6 R1820";
        public static string StaticShortName { get; } = "KR6 R1820";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// The limits match the previous class, and the link lengths between axes 2 and 5 do too.
    /// </summary>
    public class LANDALIA_KR6R18402 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR6R18402()
        {
            Name = "LANDALIA Cybertech nano KR6 R1840-2";
            ShortName = "KR6 R1840-2";
            Instance = "LANDALIA.LANDALIA_KR6R18402";
            KinematicsSolver = new LANDALIA_6DOF();
            // Steps of 810, 20 and 860 repeat the previous class, on a different base offset of
            // 170 out and 425 up. The flange point is 100 beyond axis 5 (1130 − 1030) instead of
            // 80.
            AxisCenter = [new(0f, 0f, 0f), new(170f, 0f, 425f), new(170f, 0f, 1235f), new(170f, 0f, 1255f), new(1030f, 0f, 1255f), new(1130f, 0f, 1255f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            // Only the axis 6 speed differs from the previous class: 472 instead of 492.
            AxisSpeed = [220f, 210f, 270f, 381f, 311f, 472f];
            AxisRangeMin = [-170, -185, -137, -185, -120, -350];
            AxisRangeMax = [170, 65, 163, 185, 120, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR6R18402.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA Cybertech nano KR6 R1840-2";
        public static string StaticShortName { get; } = "KR6 R1840-2";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }

    /// <summary>
    /// The shortest arm in the file, sharing its base height and wrist offset with the first class.
    /// </summary>
    public class LANDALIA_KR6R700 : IRobotProperties
    {
        public string Name { get; set; } = string.Empty;
        public string ShortName { get; set; } = string.Empty;
        public string Instance { get; set; } = string.Empty;
        public LANDALIA_KR6R700()
        {
            Name = "LANDALIA Agilus KR6 R700";
            ShortName = "KR6 R700";
            Instance = "LANDALIA.LANDALIA_KR6R700";
            KinematicsSolver = new LANDALIA_6DOF();
            // The step from axis 2 to 3 is 715 − 400 = 315, and from axis 4 to 5 it is 390 − 25 =
            // 365, against 455 and 420 in the first class. The flange point is still 80 beyond
            // axis 5, at X = 470.
            AxisCenter = [new(0f, 0f, 0f), new(25f, 0f, 400f), new(25f, 0f, 715f), new(25f, 0f, 750f), new(390f, 0f, 750f), new(470f, 0f, 750f)];
            AxisDirection = [new(0, 0, 1), new(0, -1, 0), new(0, -1, 0), new(-1, 0, 0), new(0, -1, 0), new(1, 0, 0)];
            // The speeds and limits are the same as the R900 (LANDALIA_KR610R900). Only the link
            // lengths above differ.
            AxisSpeed = [360f, 300f, 360f, 381f, 388f, 615f];
            AxisRangeMin = [-170, -190, -120, -185, -120, -350];
            AxisRangeMax = [170, 45, 156, 185, 120, 350];
            RootCS = System.Numerics.Matrix4x4.Identity;
            // Because AxisCenter[5] is now (470, 0, 750), the flange frame moves there with no
            // other change to this call.
            FlangeCS = new CoordinateSystem(AxisCenter[5], new(0, 0, -1), new(0, 1, 0), true);
            Geometry = Resources.LANDALIA_KR6R700.FromBrotliJson<PolyMesh[]>()!;
            ToolDictionary = new() { { "0", new() } };
            InitialBase = new();
            Data = new();
            CollisionGeometry = [];
            // Every constructor in the file sets this to 0.
            RedundancyIndex = 0;
        }
        public static string StaticName { get; } = "LANDALIA Agilus KR6 R700";
        public static string StaticShortName { get; } = "KR6 R700";
        public IKinematicSolver KinematicsSolver { get; set; }
        public S[] AxisMap { get; set; }
        public System.Numerics.Vector3[] AxisCenter { get; set; }
        public System.Numerics.Vector3[] AxisDirection { get; set; }
        public System.Numerics.Matrix4x4 RootCS { get; set; }
        public System.Numerics.Matrix4x4 FlangeCS { get; set; }
        public float[] AxisSpeed { get; set; }
        public float[] AxisRangeMin { get; set; }
        public float[] AxisRangeMax { get; set; }
        public PolyMesh[] Geometry { get; set; }
        public PolyMesh[] CollisionGeometry { get; set; }
        public ExternalAxis[]? ExternalAxes { get; set; }
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        public Base InitialBase { get; set; }
        public MetaData Data { get; set; }
        public PolyMesh CellGeometry { get; set; }
        public int RedundancyIndex { get; set; }
    }
}

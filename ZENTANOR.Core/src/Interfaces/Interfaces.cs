using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.Core.Classes;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;

namespace ZENTANOR.Core.Interfaces
{

    /// <summary>
    /// Base interface defining how the <see cref="ZENTANOR.Core.Classes.Robot"/> should be structured.
    /// Creating a new interface instance allows for any new type of robot to be incorporated.
    /// </summary>
    public interface IRobotProperties
    {
        /// <summary>
        /// Kinematic solver instance (must be non-null).
        /// </summary>
        public IKinematicSolver KinematicsSolver { get; set; }
        /// <summary>
        /// Axis map of the robot. This is more or less a list of unit vectors for each axis (first entry is not used).
        /// <example>
        /// Example:
        /// <code>
        /// Robot.AxisMap = new[]{ AxisName.A1, AxisName.A2, AxisName.A3, AxisName.A4, AxisName.A5, AxisName.A6 };
        /// </code>
        /// </example>
        /// </summary>
        public AxisName[] AxisMap { get; set; }
        /// <summary>
        /// List of vectors that state where the center of each axis is, the Vector3 is in meters.
        /// <example>
        /// Example:
        /// <code>
        /// Robot.AxisCenter = new[] {
        ///       new Vector3(0, 0, 0), // Not used
        ///       new Vector3(0.610f, 0.185f, 0.41f),
        ///       new Vector3(0.940f, 0.185f, 1.245f),
        ///       new Vector3(0.975f, 0.185f, 1.485f),
        ///       new Vector3(1.340f, 0.185f, 1.470f),
        ///       new Vector3(1.365f, 0.185f, 1.470f)
        /// };
        /// </code>
        /// </example>
        /// </summary>
        public Vector3[] AxisCenter { get; set; }
        /// <summary>
        /// List of vectors that state what direction each axis's rotational axis is pointing.
        /// <example>
        /// Example:
        /// <code>
        /// Robot.AxisDirection = new[] {
        ///       new Vector3(0, 0, 0), // Not used
        ///       new Vector3(0, -1, 0),
        ///       new Vector3(0, 1, 0),
        ///       new Vector3(-1, 0, 0),
        ///       new Vector3(0, 1, 0),
        ///       new Vector3(-1, 0, 0)
        /// };
        /// </code>
        /// </example>
        /// </summary>
        public Vector3[] AxisDirection { get; set; }
        /// <summary>
        /// Matrix describing the rotation/orientation of the root/base of the robot timber.
        /// </summary>
        public Matrix4x4 RootCS { get; set; }
        /// <summary>
        /// Matrix describing the rotation/orientation of the last coordinate system of the robot (normally this is used for tools).
        /// </summary>
        public Matrix4x4 FlangeCS { get; set; }
        /// <summary>
        /// Max speed of each axis (for linear axis it's mm/s, for non-linear axis is deg/s).
        /// </summary>
        public float[] AxisSpeed { get; set; }
        /// <summary>
        /// Min range of each axis (normally this is -360), format is same as <see cref="AxisCenter"/>.
        /// </summary>
        public float[] AxisRangeMin { get; set; }
        /// <summary>
        /// Max range of each axis (normally this is 360), format is same as <see cref="AxisCenter"/>.
        /// </summary>
        public float[] AxisRangeMax { get; set; }
        /// <summary>
        /// Name of the robot (this gets displayed throughout the UI).
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Short name for robot used for identification elsewhere, should probably remove this in future.
        /// </summary>
        public string ShortName { get; set; }
        /// <summary>
        /// Instance of robot, essentially a custom identification of each robot. User should set this.
        /// </summary>
        public string Instance { get; set; }
        /// <summary>
        /// Geometry of the robot, this will be displayed in the UI and in simulations. This array should be an <see cref="NumberOfAxis"/> length.
        /// </summary>
        public PolyMesh[] Geometry { get; set; }
        /// <summary>
        /// Collision geometry of the robot, also used by the UI. This should use simple geometry. This array should be an <see cref="NumberOfAxis"/> length.
        /// </summary>
        public PolyMesh[] CollisionGeometry { get; set; }
        /// <summary>
        /// Geometry of the cell - used for collision detection as well. <see cref="CollisionGeometry"/>.
        /// </summary>
        public PolyMesh CellGeometry { get; set; }
        /// <summary>
        /// Dictionary containing each unique tool object by its unique key. The string should be the unique 'Tool ID'.
        /// Tools should always be defined in the robot space.
        /// </summary>
        /// <example>
        /// Example:
        /// <code>
        /// Robot.ToolDictionary = new Dictionary<string, Tool>(){
        ///        {"0", Tooling.Tool0() }    
        /// };
        /// </code>
        /// </example>
        public Dictionary<string, Tool> ToolDictionary { get; set; }
        /// <summary>
        /// Initial base of the robot. This should be of type "fixed", because the robot cannot export a base that is
        /// based off of a dynamic object. For the next base, create a new base cartesian target in a later timestamp.
        /// </summary>
        public Base InitialBase { get; set; }

        /// <summary>
        /// Array containing each external axis that isn't part of the kinematics solver itself.
        /// </summary>
        public ExternalAxis[] ExternalAxes { get; set; }

        /// <summary>
        /// If the robot kinematic model supports different solutions for the same cartesian position, set this variable to change between them (maximum determined by <see cref="ZENTANOR.Core.Interfaces.IKinematicSolver"/>).
        /// </summary>
        public int RedundancyIndex { get; set; }

        /// <summary>Metadata within this robot properties.</summary>
        public MetaData Data { get; set; }
    }

    /// <summary>
    /// Base interface for robot drivers.
    /// </summary>
    public interface IRobotDriver
    {
        /// <summary>
        /// Name of this driver for UI and identification.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The robot assigned to this driver. Both the move exporter and the online driver run it; a driver with
        /// several robots routes them through <see cref="ZENTANOR.Core.Classes.RobotGroup"/>.
        /// </summary>
        public Robot Robot { get; set; }
        /// <summary>
        /// Used to determine what capabilities the driver has (if any).
        /// </summary>
        public List<Commands.Task> CurrentTasks { get; set; }
        /// <summary>
        /// Contains any drivers' instance specific settings.
        /// </summary>
        public IRobotDriverSettings Settings { get; set; }
        /// <summary>
        /// Constains any drivers' method of returning robot feedback internally (as in not as part of the simulation).
        /// </summary>
        public IDriverFeedback Feedback { get; set; }
        /// <summary>
        /// Per-command simulation output that ToSimulationResult turns into the displayed result.
        /// </summary>
        public List<SimulationDataContainer> SimulationData { get; set; }
        /// <summary>
        /// Result of the last invokation of the <see cref="AddTask"/> method.
        /// </summary>
        public SimulationResult SimulationResult { get; set; }

        /// <summary>
        /// Main method to call the driver to carry out tasks on the simulation.
        /// </summary>
        /// <param name="task">The rask that should be run.</param>
        /// <returns></returns>
        public Task<SimulationResult> AddTask(Commands.Task task);

        /// <summary>
        /// Destructor to destroy all unmanaged reasources.
        /// </summary>
        public void Dispose();
        
        /// <summary>
        /// Drive the live robot state to a normalized position along the active simulation (0..1, where 0 is the
        /// start and 1 the end), interpolating every robot pose, axis, collision geometry and tooling collider in
        /// lockstep. Drivers with several robots apply one alignment to all of them and gather every robot's
        /// collision geometry, so they all update together.
        /// </summary>
        /// <param name="normalizedState">Position along the simulation, 0..1.</param>
        /// <param name="toStream">When true, only collision geometry is regenerated (no other transforms are updated). Used to keep tooling highlighted green during a running cycle by overriding tool pose with the last received fraction. No effect on online drivers.</param>
        /// <returns>Response <see cref="ZENTANOR.Core.Primitives.RobotState"/> describing the live state at the given normalized position.</returns>
        public Task<RobotState> UpdateSimulation(float normalizedState, bool toStream, bool includeVariables = true);
        
        /// <summary>
        /// Determines if the driver requires a license to run.
        /// Overriden by default "true"
        /// </summary>
        public bool RequiresLicense { get; }

        /// <summary>
        /// Used to determine if any offsets must be applied to the axis visualization and post-impact to get comparable results 
        /// </summary>
        public AxisOffset AxisOffset { get; }
    }

    /// <summary>
    /// <see cref="IRobotDriver"/>
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Type of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>.
        /// </summary>
        public CommandType Type { get; }

        /// <summary>
        /// Category of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandCategory"/>.
        /// </summary>
        public CommandCategory Category { get; }

        /// <summary>
        /// Basic element of any command which is something more readable to display in the UI, </summary>
        public string ToString { get; }
    }

    /// <summary>
    /// <see cref="IRobotDriver"/>
    /// </summary>
    public interface IMotionGroup
    {
        /// <summary>
        /// <see cref="Classes.SimulationData"/>.
        /// This contains the information that should usually be simulated.
        /// </summary>
        public SimulationData[] SimulationData { get; }

        /// <summary>
        /// <see cref="Classes.Base"/>, defines a base that should be active from this motion forwards.
        /// </summary>
        public Base Base { get; set; }
        /// <summary>
        /// <see cref="Classes.Base"/>, there are situations where translating a base frame can be troublesome, setting this as false allows for some of these problems to be ignored.
        /// </summary>
        public bool BaseUndefined { get; set; }

        /// <summary>
        /// This is technically the same as one of the ID's in <see cref="Data"/>. However, it is the name of the tool (so who it's mounted to).
        /// This can be done to avoid collision detection between parent items (robot arm - tool) and to more easily determine how the tool should be handled when transitioning between controllers.
        /// </summary>
        public string ToolID { get; set; }
        /// <summary>
        /// Some drivers will still want to remove a tool definition, in these cases this should be true. The driver will be 
        /// instructed to remove all tools, and then is still allowed to readjust them if needed.
        /// </summary>
        public bool ToolIDUndefined { get; set; }

        /// <summary>
        /// Type of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>.
        /// </summary>
        public CommandType Type { get; }

        /// <summary>
        /// Category of command, normally this will be <see cref="ZENTANOR.Core.Primitives.Enums.CommandCategory.Motion"/>.
        /// </summary>
        public CommandCategory Category { get; }
    }

    /// <summary>
    /// Interface to be used when writing new collision detection algorithms.
    /// </summary>
    public interface ICollisionCheck
    {
        /// <summary>
        /// Check for collision
        /// </summary>
        /// <param name="robot"><see cref="Robot"/>The robot data</param>
        /// <param name="simulationResult">Simualtion result</param>
        void CheckCollision(ref Robot robot, ref SimulationData simulationResult, IMotionGroup motionGroup);
    }

    /// <summary>
    /// <see cref="IRobotProperties"/>, CoupledAxisLimits.
    /// </summary>
    public interface ICoupledAxisLimits
    {
        /// <summary>
        /// Coupled axis limits of the robot instance.
        /// </summary>
        AxisLimitCoupling[] AxisLimitCouplings { get; }
    }

    /// <summary>
    /// Interface used to determine how the kinematic solver should perform IK and FK. Also determines what collision type should be used.
    /// </summary>
    public interface IKinematicSolver
    {
        /// <summary>
        /// Inverse kinematics, used to translate the cartesian target into axis angles.
        /// </summary>
        /// <param name="target">Cartesian target <see cref="ZENTANOR.Core.Primitives.CartesianTarget"/></param>
        /// <param name="robot">Robot with primitive definitions and save-state - <see cref="ZENTANOR.Core.Classes.Robot"/></param>
        /// <param name="motion"><see cref="ZENTANOR.Core.Interfaces.IMotion"/></param>
        /// <returns><see cref="ZENTANOR.Core.Classes.SimulationData"/></returns>
        public SimulationData InverseKinematics(CartesianTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion);
        /// <summary>
        /// Forward kinematics, used to translate the axis angles into a tcp position. In addition, this also returns all other x-forms of the robots' axes.
        /// </summary>
        /// <param name="target">Joint target <see cref="ZENTANOR.Core.Primitives.JointTarget"/></param>
        /// <param name="robot">Robot with primitive definitions and save-state - <see cref="ZENTANOR.Core.Classes.Robot"/></param>
        /// <param name="motion"><see cref="ZENTANOR.Core.Interfaces.IMotion"/></param>
        /// <param name="visualizationXForms">List of all coordinate system visualizing markers for each joint - <see cref="ZENTANOR.Core.Geometry.CoordinateSystem"/></param>
        /// <returns><see cref="ZENTANOR.Core.Classes.SimulationData"/></returns>
        public SimulationData ForwardKinematics(JointTarget target, Robot robot, IMotionGroup motionGroup, IMotion motion, List<List<CoordinateSystem>> visualizationXForms = null);

        /// <summary>
        /// <see cref="IKinematicSolver"/>, CollisionCheck.
        /// </summary>
        public ICollisionCheck CollisionCheck { get; }

        /// <summary>
        /// <see cref="IKinematicSolver"/>, name of solver.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Used to report how far a simulation is from being completed.
        /// </summary>
        public double SimulationProgress { get; }
    }

    /// <summary>
    /// Some robots need additional settings to configure the postprocessor based on the users need. This interface contains most shared settings between manufacturers.
    /// </summary>
    public interface IKinematicSolverSettings
    {
        /// <summary>
        /// In a lot of situations we can determine the final robot-driver to be used by viewing the robot arm configuration. This allows for changing of the robot.
        /// </summary>
        Robot Robot { get; set; }
        /// <summary>
        /// Whether or not to export a double turn (turn + 360) when the initial robot state is c1: -180 < A1 < 180C2: -360 < A1 < 0, otherwise ignored. 
        /// </summary>
        string StatusTurn { get; set; }
        /// <summary>
        /// Whether or not collision detection should be done during motions in <see cref="ZENTANOR.Core.Interfaces.IKinematicSolver"/>. This is only used in special cases when this variable is already used in <see cref="ZENTANOR.Core.Interfaces.IRobotDriver"/>.
        /// </summary>
        string CollisionChecking { get; set; }
        /// <summary>
        /// File/folder path. "null" when not used, such as for online drivers, normally empty string when path not selected.
        /// </summary>
        string SavePath { get; set; }
        /// <summary>
        /// While motion blending in some controllers like LANDALIA and ZENTANOR Sim, they can happen faster than robot time. This is an option to allow for the same behaviour. 
        /// If this option is used, it's recommended that he user raises the blending percentage (to carry a constant velocity through the blend - as if no blend existed).
        /// </summary>
        bool UseExplicitMotionTimes { get; set; }

        /// <summary>
        /// If MoveJ/PTP motions should use interpolated splines from point to point, instead of sending each position seperately.
        /// </summary> 
        bool SplineInterpolation { get; set; }

        /// <summary>
        /// Rule for how motions are blended by this solver.
        /// </summary>
        public BlendRule BlendRule { get; set; }
    }

    /// <summary>
    /// <see cref="IRobotDriver"/>, RequiresLicense.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Default ip address for the specific driver.
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Default port for the specific driver.
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Instantiate a communication channel without creating a socket connection just yet.
        /// </summary>
        public void InstantiateCommunication();

        /// <summary>
        /// Communicate with the robot TCP port according to the communication protocol.
        /// </summary>
        public void Communicate();

        /// <summary>
        /// Disconnect socket connection between driver and robot end. Clean up any left-over instances.
        /// </summary>
        public void Disconnect();
    }

    /// <summary>
    /// <see cref="IRobotDriver"/>, Feedback
    /// </summary>
    public interface IDriverFeedback
    {
        /// <summary>
        /// After a predefined command-response is sent by the robot, the driver might want to include certain elements (such as setting variables) to the main code.
        /// Each response must be followed by a call to this function!
        /// </summary>
        /// <param name="feedbackItem">The data that the robot or driver <see cref="ZENTANOR.Core.Interfaces.IDriverFeedback"/> should parse.</param>
        public Task ReturnRobotFeedback(IDriverFeedbackItem feedbackItem);

        /// <summary>
        /// Type of feedback returned by this driver.
        /// </summary>
        public string DriverFeedbackType { get; }
    }

    /// <summary>
    /// <see cref="IDriverFeedback"/>
    /// </summary>
    public interface IDriverFeedbackItem
    {
        /// <summary>
        /// What type of returning data the robot program is returning, see <see cref="Primitives.Enums.FeedbackType"/>.
        /// </summary>
        public ZENTANOR.Core.Primitives.Enums.FeedbackType FeedbackType { get; }
    }


    /// <summary>
    /// <see cref="IMotionGroup"/>
    /// </summary>
    public interface IMotion
    {
        /// <summary>
        /// Type of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>.
        /// Technically this is part of data aswell, but can avoid extra fiddling when reading the type a lot.
        /// </summary>
        public CommandType Type { get; }

        /// <summary>
        /// <see cref="IGeneric"/> (used for some documentation).
        /// </summary>
        public MetaData Data { get; set; }
    }
        
    /// <summary>
    /// An object that can translate retrieved <see cref="ZENTANOR.Core.Commands.IFlow"/> from the simulation output of a kinematic solver into something that can be transmitted across to a robot (or driver if that's how it's implemented).
    /// </summary>
    public interface IFlow
    {
        /// <summary>
        /// Type of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>.
        /// </summary>
        public CommandType Type { get; }

        /// <summary>
        /// Type of command, for more info check <see cref="ZENTANOR.Core.Primitives.Enums.CommandCategory"/>.
        /// </summary>
        public CommandCategory Category { get; }
    }


    /// <summary>
    /// Interface used by settings items
    /// </summary>
    public interface ISettingsItem
    {
        /// <summary>
        /// Decides how the settings form draws this item.
        /// </summary>
        public ZENTANOR.Core.Primitives.Enums.SettingsType GUIType { get; }
        public string Tooltip { get; set; }
        public string Label { get; set; }
        /// <summary>
        /// Returns a key and value pair for saving this setting.
        /// </summary>
        public (string, string) ToDictionary();
        public string Field { get; set; }
        public string ToString { get; }
        /// <summary>
        /// Gives an independent copy so a settings page can be changed without touching the source.
        /// </summary>
        public ISettingsItem Clone();
    }

    /// <summary>
    /// Base class for generic methodology.
    /// </summary>
    public interface IGeneric
    {
        /// <summary>Metadata instance for this class, see <see cref="MetaData"/>.</summary>
        public MetaData Data { get; set; }
    }
}

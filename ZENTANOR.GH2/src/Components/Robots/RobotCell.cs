using System.Linq;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH2.Static;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Defines robot cell geometry for a robot.
/// </summary>
[IoId("5a71f18f-312d-42fc-832b-7cf1a2b515b9")]
public sealed class RobotCell : Component
{
    /// <summary>
    ///     Represents the icon used for the RobotCell component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.robot_cell.png", typeof(RobotCell)));

    /// <summary>
    ///     Constructor method for the RobotCell class.
    ///     Initializes a new instance of the RobotCell class.
    /// </summary>
    public RobotCell() : base(new Nomen("Robot Cell", "Set robot cell geometry. Used for visualization.", "ZENTANOR", "04 | Other Robots", 7, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the RobotCell class.
    ///     Initializes a new instance of the RobotCell class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public RobotCell(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the RobotCell component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the RobotCell component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Robot", "ROBOT", "Robot to modify.", Grasshopper2.Parameters.Access.Item, Grasshopper2.Parameters.Requirement.Mandatory);
        inputs.AddGeneric("Cell Geometry", "CELL", "Use the Collision Geometry Builder to generate the robot cell geometry.",
            Grasshopper2.Parameters.Access.Item, Grasshopper2.Parameters.Requirement.Mandatory);
    }

    /// <summary>
    ///     Adds outputs to the RobotCell component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Modified Robot", "ROBOT", "Modified Robot.", Grasshopper2.Parameters.Access.Item);
    }

    /// <summary>
    ///     Executes the code for the RobotCell component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out IRobotProperties baseRobot);
        // The cell input is read as a PolyMesh, the form the collision geometry builder is
        // expected to provide.
        access.GetItem(1, out PolyMesh cellGeometry);

        // If either input is missing, the solve ends with no error and no output.
        if (baseRobot is null || cellGeometry is null)
        {
            return;
        }

        // The cell geometry is set on a new CustomRobotProperties built from the base robot, not
        // on the base robot itself.
        var robot = new CustomRobotProperties(baseRobot);
        // A custom base robot passes on its own mesh flag. Any other robot uses meshes from its
        // instance only when its Instance string is non-empty.
        robot.UseMeshesFromInstance = baseRobot is CustomRobotProperties ? ((CustomRobotProperties)baseRobot).UseMeshesFromInstance : !string.IsNullOrEmpty(baseRobot.Instance);
        robot.CellGeometry = cellGeometry;

        access.SetItem(0, robot);
    }
}

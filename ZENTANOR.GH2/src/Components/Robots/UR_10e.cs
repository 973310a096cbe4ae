using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Robots.UR;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Represents a pre-modeled robot component in ZENTANOR.Library.
/// </summary>
[IoId("65aa5a71-f0c4-48a1-b419-db9f72b43a06")]
public sealed class UR_10e : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.UR10E_24px.png", typeof(UR_10e)));

    /// <summary>
    ///     Represents a robot object.
    /// </summary>
    private IRobotProperties robot;

    /// <summary>
    ///     Constructor method for the UR_10e class.
    ///     Initializes a new instance of the UR_10e class.
    /// </summary>
    public UR_10e() : base(new Nomen(ZENTANOR.Library.Robots.UR.UR_10e.StaticName,
        "Robot definition of " + ZENTANOR.Library.Robots.UR.UR_10e.StaticName, "ZENTANOR",
        "04 | Other Robots", 5, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the UR_10e class.
    ///     Initializes a new instance of the UR_10e class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public UR_10e(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the UR_10e component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the UR_10e component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
    }

    /// <summary>
    ///     Adds outputs to the UR_10e component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // The output takes its name, nickname and description from the library model's static
        // names, so it matches the model built below.
        outputs.AddGeneric(ZENTANOR.Library.Robots.UR.UR_10e.StaticName, ZENTANOR.Library.Robots.UR.UR_10e.StaticShortName,
            "Robot definition of " + ZENTANOR.Library.Robots.UR.UR_10e.StaticName);
    }

    /// <summary>
    ///     Executes the code for the UR_10e component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        // The model is built lazily and cached in the field. It is rebuilt only when nothing is
        // cached or the cached instance has null or empty geometry, so such an instance is
        // replaced on the next solve.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new ZENTANOR.Library.Robots.UR.UR_10e();
        }

        // While the cached instance has geometry, each solve passes out that same instance rather
        // than a new model.
        access.SetItem(0, this.robot);
    }
}

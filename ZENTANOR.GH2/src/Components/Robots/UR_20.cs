using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Robots.UR;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Represents a pre-modeled robot component in ZENTANOR.Library.
/// </summary>
[IoId("6e54345d-b38a-4d74-8312-42565159a581")]
public sealed class UR_20 : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.UR20_24px.png", typeof(UR_20)));

    /// <summary>
    ///     Represents a robot object.
    /// </summary>
    private IRobotProperties robot;

    /// <summary>
    ///     Constructor method for the UR_20 class.
    ///     Initializes a new instance of the UR_20 class.
    /// </summary>
    public UR_20() : base(new Nomen(ZENTANOR.Library.Robots.UR.UR_20.StaticName,
        "Robot definition of " + ZENTANOR.Library.Robots.UR.UR_20.StaticName, "ZENTANOR",
        "04 | Other Robots", 5, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the UR_20 class.
    ///     Initializes a new instance of the UR_20 class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public UR_20(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the UR_20 component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the UR_20 component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
    }

    /// <summary>
    ///     Adds outputs to the UR_20 component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // The output takes its name, nickname and description from the library model's static
        // names, so it matches the model built below.
        outputs.AddGeneric(ZENTANOR.Library.Robots.UR.UR_20.StaticName, ZENTANOR.Library.Robots.UR.UR_20.StaticShortName,
            "Robot definition of " + ZENTANOR.Library.Robots.UR.UR_20.StaticName);
    }

    /// <summary>
    ///     Executes the code for the UR_20 component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        // The model is built lazily and cached in the field. It is rebuilt only when nothing is
        // cached or the cached instance has null or empty geometry, so such an instance is
        // replaced on the next solve.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new ZENTANOR.Library.Robots.UR.UR_20();
        }

        // While the cached instance has geometry, each solve passes out that same instance rather
        // than a new model.
        access.SetItem(0, this.robot);
    }
}

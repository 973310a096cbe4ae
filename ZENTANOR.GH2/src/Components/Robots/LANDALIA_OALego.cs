using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Robots.LANDALIA;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Represents a pre-modeled robot component in ZENTANOR.Library.
/// </summary>
[IoId("dd900753-d7ae-4d1d-95ec-ed44728e6aa8")]
public sealed class LANDALIA_OALego : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(
            Bitmap.FromResource("ZENTANOR.GH2.Resources.LANDALIA_OALego.png", typeof(LANDALIA_OALego)));

    /// <summary>
    ///     Represents a robot object.
    /// </summary>
    private IRobotProperties robot;

    /// <summary>
    ///     Constructor method for the LANDALIA_OALego class.
    ///     Initializes a new instance of the LANDALIA_OALego class.
    /// </summary>
    public LANDALIA_OALego() : base(new Nomen(ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego.StaticName,
        "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego.StaticName, "ZENTANOR",
        "04 | LANDALIA Robots", 1, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the LANDALIA_OALego class.
    ///     Initializes a new instance of the LANDALIA_OALego class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public LANDALIA_OALego(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the LANDALIA_OALego component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the LANDALIA_OALego component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
    }

    /// <summary>
    ///     Adds outputs to the LANDALIA_OALego component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // The output takes its name, nickname and description from the library model's static
        // names, so it is labelled with the same model this component builds.
        outputs.AddGeneric(ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego.StaticName,
            ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego.StaticShortName,
            "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego.StaticName);
    }

    /// <summary>
    ///     Executes the code for the LANDALIA_OALego component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        // The model is built lazily and kept in the field between solutions. It is rebuilt only
        // when nothing is cached yet or the cached instance has null or empty geometry, so such an
        // instance is replaced on the next solve.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new ZENTANOR.Library.Robots.LANDALIA.LANDALIA_OALego();
        }

        // While the cached instance has geometry, every solve passes out that same instance and no
        // fresh model is built.
        access.SetItem(0, this.robot);
    }
}

using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Robots.LANDALIA;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Represents a pre-modeled robot component in ZENTANOR.Library.
/// </summary>
[IoId("5d83e727-e43f-4ab7-b2c6-7800ed79cc44")]
public sealed class LANDALIA_LBR3R760 : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(
            Bitmap.FromResource("ZENTANOR.GH2.Resources.LANDALIA_LBR3R760.png", typeof(LANDALIA_LBR3R760)));

    /// <summary>
    ///     Represents a robot object.
    /// </summary>
    private IRobotProperties robot;

    /// <summary>
    ///     Constructor method for the LANDALIA_LBR3R760 class.
    ///     Initializes a new instance of the LANDALIA_LBR3R760 class.
    /// </summary>
    public LANDALIA_LBR3R760() : base(new Nomen(ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760.StaticName,
        "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760.StaticName,
        "ZENTANOR", "04 | LANDALIA Robots", 1, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the LANDALIA_LBR3R760 class.
    ///     Initializes a new instance of the LANDALIA_LBR3R760 class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public LANDALIA_LBR3R760(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the LANDALIA_LBR3R760 component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the LANDALIA_LBR3R760 component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
    }

    /// <summary>
    ///     Adds outputs to the LANDALIA_LBR3R760 component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // The output takes its name, nickname and description from the library model's static
        // names, so it is labelled with the same model this component builds.
        outputs.AddGeneric(ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760.StaticName,
            ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760.StaticShortName,
            "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760.StaticName);
    }

    /// <summary>
    ///     Executes the code for the LANDALIA_LBR3R760 component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        // The model is built lazily and kept in the field between solutions. It is rebuilt only
        // when nothing is cached yet or the cached instance has null or empty geometry, so such an
        // instance is replaced on the next solve instead of being reused.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR3R760();
        }

        // While the cached instance has geometry, every solve passes out that same instance and no
        // fresh model is built.
        access.SetItem(0, this.robot);
    }
}

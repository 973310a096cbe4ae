using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Robots.NEURA;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
///     Represents a pre-modeled robot component in ZENTANOR.Library.
/// </summary>
[IoId("db8b115d-6f52-4ea3-95c8-16eb70451518")]
public sealed class NEURA_MAIRA_M : Component
{
    /// <summary>
    ///     Icon of the component.
    /// </summary>
    private static readonly IIcon _icon =
        AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.NEURA_MAIRA_M_24px.png", typeof(NEURA_MAIRA_M)));

    /// <summary>
    ///     Represents a robot object.
    /// </summary>
    private IRobotProperties robot;

    /// <summary>
    ///     Constructor method for the NEURA_MAIRA_M class.
    ///     Initializes a new instance of the NEURA_MAIRA_M class.
    /// </summary>
    public NEURA_MAIRA_M() : base(new Nomen(ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName,
        "Robot definition of " + ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName,
        "ZENTANOR", "04 | Other Robots", 4, rank: Rank.Minor))
    {
    }

    /// <summary>
    ///     Constructor method for the NEURA_MAIRA_M class.
    ///     Initializes a new instance of the NEURA_MAIRA_M class by reading data from a stream.
    /// </summary>
    /// <param name="reader">The stream reader.</param>
    public NEURA_MAIRA_M(IReader reader) : base(reader)
    {
    }

    /// <summary>
    ///     Gets the icon that should be used to represent the NEURA_MAIRA_M component on the toolbar.
    /// </summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>
    ///     Adds inputs to the NEURA_MAIRA_M component.
    /// </summary>
    /// <param name="inputs">The InputAdder object used to add inputs to the component.</param>
    protected override void AddInputs(InputAdder inputs)
    {
    }

    /// <summary>
    ///     Adds outputs to the NEURA_MAIRA_M component.
    /// </summary>
    /// <param name="outputs">The OutputAdder object to add outputs to.</param>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // The output takes its name, nickname and description from the library model's static
        // names, so it is labelled with the same model this component builds.
        outputs.AddGeneric(ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName,
            ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticShortName,
            "Robot definition of " + ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName);
    }

    /// <summary>
    ///     Executes the code for the NEURA_MAIRA_M component.
    /// </summary>
    /// <param name="access">The data access object for getting and setting output values.</param>
    protected override void Process(IDataAccess access)
    {
        // The model is built lazily and kept in the field between solutions. It is rebuilt only
        // when nothing is cached yet or the cached instance has null or empty geometry, so such an
        // instance is replaced on the next solve instead of being reused.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M();
        }

        // While the cached instance has geometry, every solve passes out that same instance and no
        // fresh model is built.
        access.SetItem(0, this.robot);
    }
}

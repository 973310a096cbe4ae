using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;

namespace ZENTANOR.GH2.Components.Motions;

/// <summary>Defines an AXIS motion for a seven-axis robot such as the NEURA MAiRA or the LANDALIA LBR iiwa.
/// The seven angles follow the robot's machine order A1..A7 starting from the base.</summary>
[IoId("6402008E-3D96-403C-9231-D7FDFEC44756")]
public sealed class AXIS_7DOF : MotionComponent
{
    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="AXIS_7DOF"/> class.</summary>
    public AXIS_7DOF() : base(new Nomen(
        "AXIS Motion (7DOF)",
        "AXIS motions define a target position for all 7 axes of a seven-axis robot such as the NEURA MAiRA or the LANDALIA LBR iiwa (machine order A1..A7).",
        "ZENTANOR",
        "02 | Motion",
        20,
        Rank.Sinus))
    {

    }

    /// <summary>Initializes a new instance of the <see cref="AXIS_7DOF" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public AXIS_7DOF(IReader reader) : base(reader)
    {

    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        // The seven-axis defaults are all zero, unlike the six-axis pose. Speed follows at index
        // 7, so Process reads it one slot later than in AXIS_6DOF.
        inputs.AddNumber("A01", "A01",
            "Axis 1 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A02", "A02",
            "Axis 2 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A03", "A03",
            "Axis 3 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A04", "A04",
            "Axis 4 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A05", "A05",
            "Axis 5 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A06", "A06",
            "Axis 6 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A07", "A07",
            "Axis 7 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("Speed", "Speed",
            "Movement speed.", Access.Item).Set(0);
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("AXIS", "AXIS", "AXIS motion output.");
    }

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out double A01);
        access.GetItem(1, out double A02);
        access.GetItem(2, out double A03);
        access.GetItem(3, out double A04);
        access.GetItem(4, out double A05);
        access.GetItem(5, out double A06);
        access.GetItem(6, out double A07);
        access.GetItem(7, out double speed);
        var move = new ZENTANOR.Core.Commands.Motion.Axis(new ZENTANOR.Core.Primitives.JointTarget()
        {
            AxisValues = [(float)A01, (float)A02, (float)A03, (float)A04, (float)A05, (float)A06, (float)A07],
            Speed = [(float)speed]
        });
        move.Data.ID = ShortInstanceId;
        // PTPPath copies this "7" into its group's "DOF" entry. Mixing AXIS_6DOF and AXIS_7DOF
        // moves in one path leaves only the last one's value.
        move.Data.Data["DOF"] = "7";
        access.SetItem(0, move);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.7axmovcmd.png", typeof(AXIS_7DOF)));

}

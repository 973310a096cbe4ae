/*
 * Turns six joint angles and a speed into a single Axis motion command for a six-axis robot.
 * AddInputs registers seven number inputs in a fixed order, and Process reads them back by
 * position, so inserting or reordering an input shifts every later index. The command carries the
 * component's short instance id and a "DOF" tag of "6".
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;

namespace ZENTANOR.GH2.Components.Motions;

/// <summary>Defines an AXIS motion for a six-axis robot.</summary>
[IoId("81cd30a3-e6a6-474a-88e5-156bbe381a81")]
public sealed class AXIS_6DOF : MotionComponent
{
    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;
    
    /// <summary>Initializes a new instance of the <see cref="AXIS_6DOF"/> class.</summary>
    public AXIS_6DOF() : base(new Nomen(
        "AXIS Motion (6DOF)",
        "AXIS motions define a target position for all 6 axes.",
        "ZENTANOR",
        "02 | Motion",
        20,
        Rank.Sinus))
    {
    
    }


    /// <summary>Initializes a new instance of the <see cref="AXIS_6DOF" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public AXIS_6DOF(IReader reader) : base(reader)
    {
    
    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        
        // With these defaults an unwired component still emits a full pose: AxisValues [0, -90,
        // 90, 0, 0, 0] and Speed [0].
        inputs.AddNumber("A01", "A01",
            "Axis 1 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A02", "A02",
            "Axis 2 angle in degrees.", Access.Item).Set(-90);
        inputs.AddNumber("A03", "A03",
            "Axis 3 angle in degrees.", Access.Item).Set(90);
        inputs.AddNumber("A04", "A04",
            "Axis 4 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A05", "A05",
            "Axis 5 angle in degrees.", Access.Item).Set(0);
        inputs.AddNumber("A06", "A06",
            "Axis 6 angle in degrees.", Access.Item).Set(0);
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
        // Indices 0 to 5 are the axes and index 6 is speed, matching the registration order in
        // AddInputs.
        access.GetItem(0, out double A01);
        access.GetItem(1, out double A02); 
        access.GetItem(2, out double A03);
        access.GetItem(3, out double A04);
        access.GetItem(4, out double A05);
        access.GetItem(5, out double A06);
        access.GetItem(6, out double speed);
        // Each double is narrowed to float, so precision beyond float is lost, and the single
        // speed is wrapped in a one-element array.
        var move = new ZENTANOR.Core.Commands.Motion.Axis(new ZENTANOR.Core.Primitives.JointTarget()
        {
            AxisValues = [(float)A01, (float)A02, (float)A03, (float)A04, (float)A05, (float)A06],
            Speed = [(float)speed]
        });
        move.Data.ID = ShortInstanceId;
        // PTPPath reads this "DOF" tag from Axis motions and copies it onto its motion group, so
        // the value here decides what that group reports.
        move.Data.Data["DOF"] = "6";
        access.SetItem(0, move);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources._6amovcmd.png", typeof(AXIS_6DOF)));

}

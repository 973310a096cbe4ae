/*
 * Creates a PTP motion from a target plane, a speed and a posture string. The plane is converted
 * with ToCS into a CartesianPosition, and the speed and posture are set on one CartesianTarget
 * that the PTP command wraps. The command is tagged with the component's short instance id.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;
using ZENTANOR.GH2.Converters;

namespace ZENTANOR.GH2.Components.Motions;
using Core = ZENTANOR.Core;

/// <summary>Defines a PTP motion.</summary>
[IoId("3dfe1eae-a1bb-4e77-958a-30c46a989394")]
public sealed class PTP : MotionComponent
{
    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="PTP"/> class.</summary>
    public PTP() : base(new Nomen(
        "PTP Motion",
        "PTP motions define the target and the robot posture.",
        "ZENTANOR",
        "02 | Motion",
        20,
        Rank.Sinus))
    {

    }

    /// <summary>Initializes a new instance of the <see cref="PTP" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public PTP(IReader reader) : base(reader)
    {

    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddPlane("Plane", "PLN",
            "Target plane.", Access.Item);
        // The NaN default survives the float cast, so an unwired speed reaches the target as NaN.
        inputs.AddNumber("Speed", "VEL",
            "Speed.", Access.Item).Set(double.NaN);
        // The posture defaults to "010" and is passed on unchanged, with no check on its length or
        // characters.
        inputs.AddText("Posture", "POSTURE",
            "Posture string.", Access.Item).Set("010");
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("PTP", "PTP", "PTP motion output.");
    }

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Index 0 is the plane, 1 the speed and 2 the posture, matching the order in AddInputs.
        access.GetItem(0, out Rhino.Geometry.Plane target);
        access.GetItem(1, out double speed);
        access.GetItem(2, out string posture);

        var ptp = new Core.Commands.Motion.PTP(new Core.Primitives.CartesianTarget()
        {
            Position = new Core.Primitives.CartesianPosition(target.ToCS()),
            Speed = [(float)speed],
            Posture = posture,

        });
        ptp.Data.ID = ShortInstanceId;
        access.SetItem(0, ptp);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ptpmovcmd.png", typeof(PTP)));

}

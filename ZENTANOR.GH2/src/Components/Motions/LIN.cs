using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;
using ZENTANOR.GH2.Converters;

namespace ZENTANOR.GH2.Components.Motions;
using Core = ZENTANOR.Core;

/// <summary>Defines a linear motion.</summary>
[IoId("79d86398-576c-4045-af23-cd3bd4f58a22")]
public sealed class LIN : MotionComponent
{

    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="LIN" /> class.</summary>
    public LIN() : base(new Nomen(
        "LIN Motion",
        "A LIN Motion moves the robot in a straight line.",
        "ZENTANOR",
        "02 | Motion",
        30,
        Rank.Sinus))
    {

    }

    /// <summary>Initializes a new instance of the <see cref="LIN" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public LIN(IReader reader) : base(reader)
    {

    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddPlane("Plane", "PLN",
            "Target plane.", Access.Item);
        // NaN is the default speed, so an unconnected speed stays NaN after the float cast.
        inputs.AddNumber("Speed", "VEL",
            "Speed.", Access.Item).Set(double.NaN);
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("LIN", "LIN", "LIN motion output.");
    }

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out Rhino.Geometry.Plane target);
        access.GetItem(1, out double speed);

        // The target plane is converted with ToCS, and its speed is stored as a one-element array.
        var lin = new Core.Commands.Motion.LIN(new Core.Primitives.CartesianTarget()
        {
            Position = new Core.Primitives.CartesianPosition(target.ToCS()),
            Speed = [(float)speed],
        });
        lin.Data.ID = ShortInstanceId;
        access.SetItem(0, lin);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.linmovcmd.png", typeof(LIN)));

}

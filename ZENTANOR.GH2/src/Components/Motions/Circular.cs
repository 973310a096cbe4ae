/*
 * Builds a circular motion from three planes and one speed. Process converts each plane with ToCS
 * into a CartesianPosition and creates three CartesianTargets, one per plane, all with the same
 * speed. The targets go into the array in start, middle, end order. The command carries the
 * component's short instance id and is sent to the single CIRC output.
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

/// <summary>Defines a circular motion.</summary>
[IoId("c447bba0-bf3a-43bc-adec-0d9331f5c4e4")]
public sealed class Circular : MotionComponent
{

    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="Circular" /> class.</summary>
    public Circular() : base(new Nomen(
        "Circular Motion",
        "Circular motions define a circle based on three target frames.",
        "ZENTANOR",
        "02 | Motion",
        30,
        Rank.Sinus))
    {

    }

    /// <summary>Initializes a new instance of the <see cref="Circular" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public Circular(IReader reader) : base(reader)
    {

    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddPlane("Arc Start", "START",
            "Start plane.", Access.Item);
        inputs.AddPlane("Arc Middle", "MIDDLE",
            "Middle plane.", Access.Item);
        inputs.AddPlane("Arc End", "END",
            "End plane.", Access.Item);
        // Speed defaults to double.NaN, and casting NaN to float keeps it NaN, so an unwired speed
        // reaches all three targets as NaN.
        inputs.AddNumber("Speed", "VEL",
            "Speed.", Access.Item).Set(double.NaN);
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("CIRC", "CIRC", "Circular motion output.");
    }

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Indices follow the registration order in AddInputs: 0 start, 1 middle, 2 end, 3 speed.
        access.GetItem(0, out Rhino.Geometry.Plane start);
        access.GetItem(1, out Rhino.Geometry.Plane middle);
        access.GetItem(2, out Rhino.Geometry.Plane end);
        access.GetItem(3, out double speed);

        // Only the position in this array tells the three planes apart, so the start, middle, end
        // order has to be kept.
        var cir = new Core.Commands.Motion.Circular()
        {
            Targets = new Core.Primitives.CartesianTarget[3] {
                new ()
                {
                    Position = new Core.Primitives.CartesianPosition(start.ToCS()),
                    Speed = [(float)speed],
                },
                  new ()
                {
                    Position = new Core.Primitives.CartesianPosition(middle.ToCS()),
                    Speed = [(float)speed],
                },
                  new ()
                {
                    Position = new Core.Primitives.CartesianPosition(end.ToCS()),
                    Speed = [(float)speed],
                },
            }
        };
        // The id is the shortened InstanceId from MotionComponent, which ties the command back to
        // this component instance.
        cir.Data.ID = ShortInstanceId;
        access.SetItem(0, cir);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.cirmovcmd.png", typeof(Circular)));

}

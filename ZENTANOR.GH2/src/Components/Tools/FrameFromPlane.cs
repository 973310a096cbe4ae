/*
 * Grasshopper component that turns a Rhino plane and an integer frame ID into a CartesianPosition
 * frame. Process reads both inputs by index, converts the plane through the ToCS extension and
 * stores the ID as text on the new frame.
 */
using Eto.Drawing;

using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using GrasshopperIO;

using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Converters;

using Rhino.Geometry;

namespace ZENTANOR.GH2.Components.Tools;

/// <summary>
/// Defines a frame via a plane.
/// </summary>
[IoId("06f2b54d-7a52-4f3c-8070-c9e7aa5a2e2a")]
public sealed class FrameFromPlane : Component
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromPlane)));

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public FrameFromPlane() : base(new Nomen("[LANDALIA] Frame via Plane", "Defines a frame via a plane.", "ZENTANOR", "05 | Tools", 2, Rank.Secondary)) { }
    /// <inheritdoc />
    public FrameFromPlane(IReader reader) : base(reader) { }
    
    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddPlane("Plane", "PLN", "Plane.");
        var frameIdParam = inputs.AddInteger("Frame ID", "FRAME ID", "Frame ID.");
        // Sets 6 as the stored value of the frame ID parameter.
        frameIdParam.Set(6);
    }
    
    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Frame", "FRAME", "Frame defining the XYZABC values of a tool or base.");
    }
    
    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Indices 0 and 1 follow the order the inputs are added in AddInputs; reordering the
        // inputs means changing these indices too.
        access.GetItem(0, out Rhino.Geometry.Plane plane);
        access.GetItem(1, out int frameId);

        // The integer ID is stored as text, so an ID of 6 becomes "6".
        CartesianPosition frame = new(plane.ToCS())
        {
            Id = frameId.ToString()
        };

        // Only the frame is output here; unlike the other frame components, no plane output is
        // declared.
        access.SetItem(0, frame);
    }
}

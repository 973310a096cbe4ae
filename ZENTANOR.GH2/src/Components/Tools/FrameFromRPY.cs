/*
 * Grasshopper component that builds a CartesianPosition frame from an XYZ position in millimetres,
 * A, B and C angles in degrees, and a text frame name. Process narrows the six numbers to float,
 * packs them into an RPY value, wraps that in the frame and derives the plane output from the
 * frame's matrix.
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
/// Defines a frame via roll, pitch, yaw angles.
/// </summary>
[IoId("800dbd8c-3010-4d28-8049-22c4c2361363")]
public sealed class FrameFromRPY : Component
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromRPY)));

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public FrameFromRPY() : base(new Nomen("[NEURA] Frame via XYZRPY", "For Neura: Defines a frame via XYZABC (RPY).", "ZENTANOR", "05 | Tools", 2, Rank.Secondary)) { }
    /// <inheritdoc />
    public FrameFromRPY(IReader reader) : base(reader) { }
    
    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        var xParam = inputs.AddNumber("X", "X", "X in mm.");
        xParam.Set(0);

        var yParam = inputs.AddNumber("Y", "Y", "Y in mm.");
        yParam.Set(0);

        var zParam = inputs.AddNumber("Z", "Z", "Z in mm.");
        zParam.Set(0);

        // Angles are entered in degrees and, like the position inputs, store 0 as their value.
        var aParam = inputs.AddNumber("A", "A", "A in degrees.");
        aParam.Set(0);

        var bParam = inputs.AddNumber("B", "B", "B in degrees.");
        bParam.Set(0);

        var cParam = inputs.AddNumber("C", "C", "C in degrees.");
        cParam.Set(0);

        var frameIdParam = inputs.AddText("Frame Name", "FRAME ID", "Frame ID, e.g. the base number for a LANDALIA robot.");
        frameIdParam.Set("6");
    }
    
    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Frame", "FRAME", "Frame defining the XYZABC values of a tool or base.");
        outputs.AddPlane("Plane", "PLN", "Plane representing the defined XYZABC values.");
    }
    
    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Indices 0 to 6 follow the order of AddInputs; index 6 is the text frame name.
        access.GetItem(0, out double x);
        access.GetItem(1, out double y);
        access.GetItem(2, out double z);
        access.GetItem(3, out double a);
        access.GetItem(4, out double b);
        access.GetItem(5, out double c);
        access.GetItem(6, out string frameId);

        // The float cast drops precision beyond about seven significant digits, so 0.123456789
        // degrees becomes roughly 0.1234568.
        RPY rpy = new((float)x, (float)y, (float)z, (float)a, (float)b, (float)c);
        CartesianPosition frame = new(rpy)
        {
            Id = frameId
        };
        // Output 0 carries the frame and output 1 the plane, matching AddOutputs.
        access.SetItem(0, frame);

        // Deriving the plane from frame.Matrix keeps output 1 consistent with output 0 for the
        // same inputs.
        Rhino.Geometry.Plane plane = new CoordinateSystem(frame.Matrix).ToPlane();

        access.SetItem(1, plane);
    }
}

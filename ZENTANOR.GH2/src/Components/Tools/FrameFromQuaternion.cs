/*
 * Grasshopper component that builds a CartesianPosition frame from an XYZ position in millimetres,
 * four quaternion values Q1 to Q4 and a text frame name. Process reads the eight inputs by index,
 * packs them into a Core Quaternion, wraps that in the frame and then derives a Rhino plane from
 * the frame's matrix, so both outputs come from the same data.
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
/// Defines a frame via a quaternion.
/// </summary>
[IoId("1fe47f97-1aa1-483c-b113-186e409779af")]
public sealed class FrameFromQuaternion : Component
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromQuaternion)));

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public FrameFromQuaternion() : base(new Nomen("[ABB] Frame via Quaternion", "For ABB: Defines a frame via XYZ Q1-Q4.", "ZENTANOR", "05 | Tools", 2, Rank.Secondary)) { }
    /// <inheritdoc />
    public FrameFromQuaternion(IReader reader) : base(reader) { }
    
    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        // Each numeric input stores 0 as its value.
        var xParam = inputs.AddNumber("X", "X", "X in mm.");
        xParam.Set(0);

        var yParam = inputs.AddNumber("Y", "Y", "Y in mm.");
        yParam.Set(0);

        var zParam = inputs.AddNumber("Z", "Z", "Z in mm.");
        zParam.Set(0);

        var q1Param = inputs.AddNumber("Q1", "Q1", "Q1.");
        q1Param.Set(0);

        var q2Param = inputs.AddNumber("Q2", "Q2", "Q2.");
        q2Param.Set(0);

        var q3Param = inputs.AddNumber("Q3", "Q3", "Q3.");
        q3Param.Set(0);

        var q4Param = inputs.AddNumber("Q4", "Q4", "Q4.");
        q4Param.Set(0);

        var frameIdParam = inputs.AddText("Frame Name", "FRAME ID", "Frame ID, e.g. the base number for a LANDALIA robot.");
        // The frame name is text, unlike the integer ID of the plane-based component, and is
        // copied onto the frame unchanged.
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
        // Indices 0 to 7 must match the order in which inputs are added in AddInputs.
        access.GetItem(0, out double x);
        access.GetItem(1, out double y);
        access.GetItem(2, out double z);
        access.GetItem(3, out double q1);
        access.GetItem(4, out double q2);
        access.GetItem(5, out double q3);
        access.GetItem(6, out double q4);
        access.GetItem(7, out string frameId);

        // Narrowing to float keeps about seven significant digits, so a position of 1234.56789 mm
        // is held as roughly 1234.568.
        ZENTANOR.Core.Primitives.Quaternion quaternion = new((float)x, (float)y, (float)z, (float)q1, (float)q2, (float)q3, (float)q4);
        CartesianPosition frame = new(quaternion)
        {
            Id = frameId
        };
        access.SetItem(0, frame);

        // The plane is rebuilt from frame.Matrix rather than from the raw inputs, so it shows what
        // the frame itself computed.
        Rhino.Geometry.Plane plane = new CoordinateSystem(frame.Matrix).ToPlane();

        // Output 1 is the plane, after the frame at output 0, matching AddOutputs.
        access.SetItem(1, plane);
    }
}

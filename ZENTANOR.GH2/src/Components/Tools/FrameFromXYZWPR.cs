/*
 * Grasshopper component that builds a CartesianPosition frame from FANUC-style XYZWPR values: a
 * position in millimetres, three angles in degrees and an integer frame number. Process reads the
 * inputs by index, passes the six values directly to the CartesianPosition constructor and derives
 * a Rhino plane from the resulting matrix for the second output.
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
/// Defines a frame via FANUC XYZWPR angles.
/// </summary>
[IoId("a9f61f6d-b8de-41d8-9fb1-ca3a4e83dbad")]
public sealed class FrameFromXYZWPR : Component
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromXYZWPR)));

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public FrameFromXYZWPR() : base(new Nomen("[FANUC] Frame via XYZWPR", "For FANUC: Defines a frame via XYZWPR. The frame number is the number the controller carries: the UTOOL number for a tool, the UFRAME number for a base.", "ZENTANOR", "05 | Tools", 2, Rank.Secondary)) { }
    /// <inheritdoc />
    public FrameFromXYZWPR(IReader reader) : base(reader) { }
    
    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        var xParam = inputs.AddNumber("X", "X", "X in mm.");
        xParam.Set(0);

        var yParam = inputs.AddNumber("Y", "Y", "Y in mm.");
        yParam.Set(0);

        var zParam = inputs.AddNumber("Z", "Z", "Z in mm.");
        zParam.Set(0);

        var wParam = inputs.AddNumber("W", "W", "W in degrees.");
        wParam.Set(0);

        var pParam = inputs.AddNumber("P", "P", "P in degrees.");
        pParam.Set(0);

        var rParam = inputs.AddNumber("R", "R", "R in degrees.");
        rParam.Set(0);

        // Integer frame number with a stored value of 1; its description gives 0 as no tool or the
        // world frame.
        var frameNrParam = inputs.AddInteger("Frame Number", "FRAME NR", "Frame number on the controller: the UTOOL number for a tool (0 = no tool), the UFRAME number for a base (0 = world).");
        frameNrParam.Set(1);
    }
    
    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Frame", "FRAME", "Frame defining the XYZWPR values of a tool or base.");
        outputs.AddPlane("Plane", "PLN", "Plane representing the defined XYZWPR values.");
    }
    
    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Indices 0 to 6 follow the AddInputs order: X, Y, Z, W, P, R, then the frame number.
        access.GetItem(0, out double x);
        access.GetItem(1, out double y);
        access.GetItem(2, out double z);
        access.GetItem(3, out double w);
        access.GetItem(4, out double p);
        access.GetItem(5, out double r);
        // The frame number is read as an integer and later stored as text, so 3 becomes "3".
        access.GetItem(6, out int frameId);

        // The angles are passed as R, P, W, the reverse of their input order W, P, R; any change
        // here must stay in step with the constructor's parameter order.
        CartesianPosition frame = new((float)x, (float)y, (float)z, (float)r, (float)p, (float)w)
        {
            Id = frameId.ToString()
        };
        access.SetItem(0, frame);

        // The plane comes from frame.Matrix, so it reflects how the constructor interpreted the
        // angles.
        Rhino.Geometry.Plane plane = new CoordinateSystem(frame.Matrix).ToPlane();
        access.SetItem(1, plane);
    }
}

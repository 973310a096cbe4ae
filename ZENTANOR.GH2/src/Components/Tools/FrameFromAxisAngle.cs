/*
 * Builds a robot frame from a position in millimetres and an axis-angle orientation in degrees,
 * and outputs it both as a frame object and as a Rhino plane. Process reads the seven inputs by
 * position, narrows the six numbers to single precision for AxisAngle, and wraps the result in a
 * CartesianPosition tagged with the optional name. The plane is derived from that position's own
 * matrix, so both outputs always describe the same pose.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;
using Rhino;
using Rhino.Geometry;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Converters;

namespace ZENTANOR.GH2.Components.Tools;

/// <summary>
/// Grasshopper uses this id to recognise the component type in saved documents, so it has to stay
/// the same for existing files to load.
/// </summary>
[IoId("346ee398-8c8d-43f6-9e4f-f8a17be179f8")]
public sealed class FrameFromAxisAngle : Component
{
    protected override IIcon IconInternal => _icon;
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(
        Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromAxisAngle))
    );

    public FrameFromAxisAngle() : base(
        new Nomen("[UR] Frame via XYZ RxRyRz", "For UR: Defines a frame via an origin (XYZ) and an orientation in the Axis Angle format.",
        "ZENTANOR", "05 | Tools", 2, Rank.Secondary))
    {

    }

    /// <summary>
    /// Used when a saved document is read back; the component builds its inputs and outputs again
    /// through AddInputs and AddOutputs.
    /// </summary>
    public FrameFromAxisAngle(IReader reader) : base(reader)
    {

    }

    /// <summary>
    /// The order of these inputs sets the indices 0 to 6 read in Process, so reordering them means
    /// changing those indices too. Every input is optional and defaults to zero or an empty name.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddNumber("X", "X",
            "X in mm.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddNumber("Y", "Y",
            "Y in mm.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddNumber("Z", "Z",
            "Z in mm.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddNumber("RX", "RX",
            "RX in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.00 });
        inputs.AddNumber("RY", "RY",
            "RY in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.00 });
        inputs.AddNumber("RZ", "RZ",
            "RZ in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.00 });
        inputs.AddText("Frame Name", "FRAME NAME",
            "Frame name (optional).",
            Access.Item, Requirement.Optional).Set(new string[] { "" });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Frame", "FRAME",
            "Frame defining the position and orientation of a tool or base.",
            Access.Item);
        outputs.AddPlane("Plane", "PLN",
            "Plane representing the defined XYZABC values.",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out double x);
        access.GetItem(1, out double y);
        access.GetItem(2, out double z);
        access.GetItem(3, out double rx);
        access.GetItem(4, out double ry);
        access.GetItem(5, out double rz);
        access.GetItem(6, out string frameName);

        // The casts narrow double to float, so a value such as 1234.56789 mm keeps only about
        // seven significant digits.
        var axisAngle = new AxisAngle((float)x, (float)y, (float)z, (float)rx, (float)ry, (float)rz);
        var cp = new CartesianPosition(axisAngle);
        // An unset name arrives as the empty default and is stored in Id unchanged.
        cp.Id = frameName;
        access.SetItem(0, cp);

        // The plane is built from cp.Matrix rather than from the raw inputs, so the PLN output
        // matches whatever AxisAngle and CartesianPosition computed.
        var coordinateSystem = new CoordinateSystem(cp.Matrix);
        var plane = coordinateSystem.ToPlane();
        access.SetItem(1, plane);
    }
}

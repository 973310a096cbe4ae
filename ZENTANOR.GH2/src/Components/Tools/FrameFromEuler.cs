/*
 * Builds a robot frame from a position and three A, B, C angles and also returns it as a Rhino
 * plane. AddInputs declares six number inputs defaulting to zero and an integer frame number
 * defaulting to 6; Process reads them by index, so its indices must keep the declaration order.
 * The plane is derived from the frame's own matrix, so the two outputs describe one pose.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH2.Converters;

namespace ZENTANOR.GH2.Components.Tools;

/// <summary>
/// The IoId identifies this type in saved documents, so it must stay fixed for existing files to
/// load.
/// </summary>
[IoId("3a50a5b4-7b83-47eb-bae0-6d229140f8ff")]
public sealed class FrameFromEuler : Component
{
    protected override IIcon IconInternal => _icon;
    /// <summary>
    /// The icon is built once for the type from the embedded resource, the same bitmap the
    /// axis-angle frame component uses.
    /// </summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(
        Bitmap.FromResource("ZENTANOR.GH2.Resources.prcframe.png", typeof(FrameFromEuler))
    );

    public FrameFromEuler() : base(new Nomen("[LANDALIA] Frame via XYZABC", "For LANDALIA: Defines a frame via XYZABC.",
        "ZENTANOR", "05 | Tools", 2, Rank.Secondary))
    {
    }

    public FrameFromEuler(IReader reader) : base(reader)
    {
    }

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
        inputs.AddNumber("A", "A",
            "A in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddNumber("B", "B",
            "B in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddNumber("C", "C",
            "C in degrees.",
            Access.Item, Requirement.Optional).Set(new double[] { 0.000 });
        inputs.AddInteger("Frame Number", "FRAME NR",
            "Frame number.",
            Access.Item, Requirement.Optional).Set(new[] { 6 });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Frame", "FRAME",
            "Frame defining the XYZABC values of a tool or base.",
            Access.Item);
        outputs.AddPlane("Plane", "PLN",
            "Plane representing the defined XYZABC values.",
            Access.Item);
    }

    /// <summary>
    /// Defines a frame from position and A, B, C angles; the frame number becomes its Id as text.
    /// </summary>
    protected override void Process(IDataAccess access)
    {
        // Indices 0 to 5 are X, Y, Z, A, B, C in AddInputs order; reordering the inputs there
        // requires changing these indices.
        access.GetItem(0, out double x);
        access.GetItem(1, out double y);
        access.GetItem(2, out double z);
        access.GetItem(3, out double a);
        access.GetItem(4, out double b);
        access.GetItem(5, out double c);
        // The default of 6 means an unwired frame number yields Id "6".
        access.GetItem(6, out int frameNr);

        // Inputs are narrowed from double to float before building the position.
        var cp = new CartesianPosition((float)x, (float)y, (float)z, (float)a, (float)b, (float)c);
        // The Id is plain text of the integer, e.g. 12 becomes "12" and -1 becomes "-1"; no range
        // is enforced.
        cp.Id = frameNr.ToString();
        access.SetItem(0, cp);

        // The Plane comes from cp.Matrix rather than the raw inputs, so it shows the pose after
        // the float conversion.
        var coordinateSystem = new ZENTANOR.Core.Geometry.CoordinateSystem(cp.Matrix);
        // ToPlane turns the frame's coordinate system into the Rhino plane for the second output.
        var plane = coordinateSystem.ToPlane();
        access.SetItem(1, plane);
    }
}

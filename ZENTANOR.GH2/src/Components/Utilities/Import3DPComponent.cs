/*
 * Turns G-code, given as a file path or as raw text, into robot commands through
 * Imports.Import3DP, but only under a full license. Process reads nine inputs, rejects an external
 * axis index outside 0–4, passes tolerances and speed as floats and blank variable names as null,
 * then forwards the importer's errors and warnings. Only an error-free result yields commands,
 * tagged with the optional tool ID, plus the plane of the first target. The icon is built lazily
 * and gets a lock badge unless the license is valid and not community.
 */
using Eto.Drawing;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Utility;
using Rhino;
using System.IO;
using Rhino.Geometry;
using Rhino.UI;
using Eto.Forms;


namespace ZENTANOR.GH2.Components.Utilities;

[IoId("d785ed3d-10b8-4f39-903e-7707a980ae8f")]
public sealed class Import3DPComponent : Component
{
    private static IIcon _icon;
    /// <summary>
    /// The field is static, so the first access decides the icon for every instance; a later
    /// license change does not rebuild it once it is set.
    /// </summary>
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        var baseBitmap = Bitmap.FromResource("ZENTANOR.GH2.Resources.slicer.png",
            typeof(Import3DPComponent));

        var license = Configuration.LicenseState;
        // A null LicenseState fails this pattern just like an invalid or community license, so
        // both fall through to the badged icon.
        if (license is { IsValid: true, IsCommunity: false })
            return AbstractIcon.FromBitmap(baseBitmap);

        return AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(baseBitmap));
    }

    public Import3DPComponent() : base(new Nomen("Import: 3D Print",
        "Imports a 3D printing G-code file as robot motions with extrusion control. " +
        "Handles relative/absolute extrusion (M83/M82), G92 resets, relative blocks (G91), " +
        "G2/G3 arcs (as short linear moves), G4 dwells and inches (G20), and emits common M-codes as comments. " +
        "Requires license.", "ZENTANOR", "06 | Utilities", 5))
    {
    }

    /// <summary>
    /// The component keeps no state of its own, so reading needs nothing beyond the base.
    /// </summary>
    public Import3DPComponent(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Process reads inputs by index, so the order here is the contract: Data 0 through Tool ID 8.
    /// The default Speed Multiplier 1/60/1000 converts mm/min to m/s, e.g. F1800 gives 1800 / 60000
    /// = 0.03 m/s.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddText("Data", "DATA",
            "File path or raw G-code string. If the string is a valid file path, the file is read; otherwise the string is parsed directly.",
            Access.Item);
        inputs.AddPoint(
            "Orient Point",
            "OPOINT",
            "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.",
            Access.Item);
        ((Parameter<double>)inputs.AddNumber("XYZ Tolerance", "XYZ TOL",
            "Point reduction tolerance. Set to 0 for no reduction.", Access.Item)).Set(new double[] { 0 });
        ((Parameter<double>)inputs.AddNumber("Extrude Tolerance", "EXT TOL",
            "Extrusion value change tolerance. Set to 0 for no filtering.", Access.Item)).Set(new double[] { 0 });
        ((Parameter<double>)inputs.AddNumber("Speed Multiplier", "SPEED",
            "Multiplier applied to the G-code feed rate (mm/min). " +
            "Default converts mm/min to m/s.",
            Access.Item)).Set(new double[] { 1.0 / 60.0 / 1000.0 });
        ((Parameter<int>)inputs.AddInteger("Mode: Ext Axis", "EAXIS",
            "External axis index (1-4) to write the extrusion value to. Set to 0 to disable external axis output.",
            Access.Item)).Set(new int[] { 1 });
        ((Parameter<string>)inputs.AddText("Mode Bool Var", "BVAR",
            "Variable name for boolean extrusion on/off control (e.g. '$OUT[1]'). If set, overrides external axis mode. Leave empty to disable.",
            Access.Item)).Set(new string[] { "LA_EXT_MODE_VAR" });
        ((Parameter<string>)inputs.AddText("Mode Float Var", "FVAR",
            "Variable name for float extrusion value control. If set, overrides external axis mode (but not bool variable). Leave empty to disable.",
            Access.Item)).Set(new string[] { "LA_EXT_EXT_VAR" });
        ((Parameter<int>)inputs.AddInteger("Tool ID", "TOOL ID",
            "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.",
            Access.Item)).Set(new int[] { -1 });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Commands", "CMD", "Imported robot commands.", Access.Twig);
        outputs.AddPlane("PTP First Plane", "PTP PLN",
            "Plane of the first parsed target, can be used to define a PTP approach motion.",
            Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // 1. License check
        if (!Configuration.HasFullLicense())
        {
            // The license is checked before any input is read, so an unlicensed run produces no
            // outputs at all.
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        // 2. Read inputs
        access.GetItem(0, out string data);
        access.GetItem(1, out Point3d orientPoint);
        access.GetItem(2, out double xyzTolerance);
        access.GetItem(3, out double extrudeTolerance);
        access.GetItem(4, out double speedMultiplier);
        access.GetItem(5, out int extAxis);
        access.GetItem(6, out string modeBoolVar);
        access.GetItem(7, out string modeFloatVar);
        access.GetItem(8, out int toolId);
        // The range is checked here, before the import; -1 or 5 stop the run with an error, while
        // 0 passes through to disable external axis output.
        if (extAxis is < 0 or > 4)
        {
            access.AddError("Ext Axis must be 0 (disabled) or 1-4.");
            return;
        }

        // 3. Import
        var result = Imports.Import3DP(
            data,
            orientPoint.ToVector3(),
            (float)xyzTolerance,
            (float)extrudeTolerance,
            (float)speedMultiplier,
            extAxis,
            string.IsNullOrWhiteSpace(modeBoolVar) ? null : modeBoolVar,
            string.IsNullOrWhiteSpace(modeFloatVar) ? null : modeFloatVar);

        // Every error and warning is reported before the early return below, so warnings still
        // show when the import fails.
        foreach (var err in result.Errors)
            access.AddError(err);
        foreach (var warn in result.Warnings)
            access.AddWarning(warn);

        // On errors both outputs are left unset rather than filled with partial commands.
        if (result.HasErrors) return;

        // 4. Set outputs
        string? toolIdString = toolId >= 0 ? toolId.ToString() : null;
        // Any negative Tool ID becomes null and leaves the tool unset; 3 becomes "3". The cast
        // lets the commands go into the generic twig as ICommand.
        access.SetTwig(0, result.BuildCommands(toolIdString).Cast<ICommand>().ToArray());
        // If the importer found no first coordinate system, the plane output is simply left empty.
        if (result.FirstCoordinateSystem is not null)
            access.SetItem(1, result.FirstCoordinateSystem.ToPlane());
    }
}

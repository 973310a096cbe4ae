/*
 * Imports an Autodesk Fusion NC program, given as a file path or as raw XML, and outputs it as
 * robot commands. Process checks the license first, reads the seven inputs by index, narrows the
 * numbers to float and passes everything to Imports.ImportFusionNC. It forwards every importer
 * error and warning, stops if there were errors, and otherwise builds the commands with an
 * optional tool ID and outputs the first target's plane. The input panel adds a button that writes
 * the embedded Fusion post-processor to a file chosen by the user.
 */
using Eto.Drawing;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using Eto.Forms;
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

namespace ZENTANOR.GH2.Components.Utilities;

[IoId("485dea8a-cbff-4059-a630-29940f5e83e6")]
public sealed class ImportFusionNCComponent : Component
{
    private const string PostProcessorResource = "ZENTANOR.GH2.Resources.KUKAprcFusionCAM.cps";

    private static IIcon _icon;
    /// <summary>
    /// The icon is built once per process and shared by all instances, so the license state is read
    /// only on first use; a later license change does not alter the icon.
    /// </summary>
    protected override IIcon IconInternal => _icon ??= CreateIcon();

    private static IIcon CreateIcon()
    {
        var baseBitmap = Bitmap.FromResource("ZENTANOR.GH2.Resources.ncfusion.png",
            typeof(ImportFusionNCComponent));

        var license = Configuration.LicenseState;
        // A null license state fails this pattern, as does a community or invalid license, so each
        // of those gets the lock badge.
        if (license is { IsValid: true, IsCommunity: false })
            return AbstractIcon.FromBitmap(baseBitmap);

        return AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(baseBitmap));
    }

    public ImportFusionNCComponent() : base(new Nomen("Import: Fusion NC",
        "Imports an Autodesk Fusion 360 NC XML file as robot motions. Requires license.",
        "ZENTANOR", "06 | Utilities", 5))
    {
    }

    public ImportFusionNCComponent(IReader reader) : base(reader)
    {
    }

    /// <summary>
    /// Inputs are registered in this order and Process reads them by the same indices 0 to 6. The
    /// speed multiplier default is 1/60/1000, so 60000 mm/min times the default gives 1 m/s.
    /// </summary>
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddText("Data", "DATA",
            "File path or raw XML string. If the string is a valid file path, the file is read; otherwise the string is parsed as XML directly.",
            Access.Item);
        inputs.AddPoint(
            "Orient Point",
            "OPOINT",
            "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.",
            Access.Item);
        ((Parameter<double>)inputs.AddNumber("XYZ Tolerance", "XYZ TOL",
            "Point reduction tolerance. Set to 0 for no reduction.", Access.Item)).Set(new double[] { 0 });
        ((Parameter<double>)inputs.AddNumber("Angle Tolerance", "ANG TOL",
            "Angle reduction tolerance in radians. Set to 0 for no reduction.", Access.Item)).Set(new double[] { 0 });
        ((Parameter<double>)inputs.AddNumber("Rapid Speed", "RAPID",
            "Speed for rapid movements in mm/min.", Access.Item)).Set(new double[] { 50000 });
        ((Parameter<double>)inputs.AddNumber("Speed Multiplier", "SPEED",
            "Multiplier applied to all speeds (mm/min). " +
            "Default converts mm/min to m/s.",
            Access.Item)).Set(new double[] { 1.0 / 60.0 / 1000.0 });
        ((Parameter<int>)inputs.AddInteger("Tool ID", "TOOL ID",
            "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.",
            Access.Item)).Set(new int[] { -1 });
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        // Twig access outputs the whole array of commands from one solve as a single branch.
        outputs.AddGeneric("Commands", "CMD", "Imported robot commands.", Access.Twig);
        outputs.AddPlane("PTP First Plane", "PTP PLN",
            "Plane of the first parsed target, can be used to define a PTP approach motion.",
            Access.Item);
    }

    public override void AppendToInputPanel(InputPanel panel)
    {
        // The base entries are added first, so the Fusion 360 category appears after them.
        base.AppendToInputPanel(panel);

        using var category = panel.BeginCategory("Fusion 360");
        // The click handler runs SavePostProcessor through RhinoApp.InvokeOnUiThread, so the save
        // dialog is shown on Rhino's UI thread.
        panel.AddBar(false, new PushButton(null, new Nomen(
            "Save Post-Processor (.cps)",
            "Save the LANDALIA|zentanor Fusion 360 post-processor to disk for use in Fusion 360 CAM"),
            () => RhinoApp.InvokeOnUiThread((System.Action)SavePostProcessor)));
    }

    private static void SavePostProcessor()
    {
        var dialog = new SaveFileDialog
        {
            FileName = "KUKAprcFusionCAM.cps",
            Filters = { new FileFilter("Fusion 360 post-processor", ".cps") }
        };

        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(RhinoEtoApp.MainWindow) != DialogResult.Ok) return;

        // The resource name must match the embedded file's manifest name; a mismatch yields null
        // and only a console message.
        using var stream = typeof(ImportFusionNCComponent).Assembly
            .GetManifestResourceStream(PostProcessorResource);

        if (stream is null)
        {
            RhinoApp.WriteLine("ZENTANOR: embedded post-processor resource not found.");
            return;
        }

        // File.Create overwrites an existing file of the same name without asking beyond the
        // dialog's own prompt.
        using var file = File.Create(dialog.FileName);
        // The whole embedded resource is copied into the new file, and both streams are disposed
        // when the method exits.
        stream.CopyTo(file);
    }

    protected override void Process(IDataAccess access)
    {
        // 1. License check
        if (!Configuration.HasFullLicense())
        {
            // Returning here leaves both outputs unset, and the inputs are never read.
            access.AddError("This component requires a full ZENTANOR license.");
            return;
        }

        // 2. Read inputs
        access.GetItem(0, out string? data);
        access.GetItem(1, out Point3d orientPoint);
        access.GetItem(2, out double xyzTolerance);
        access.GetItem(3, out double angleTolerance);
        access.GetItem(4, out double rapidSpeed);
        access.GetItem(5, out double speedMultiplier);
        // The getters' results are not checked, and the values go to the importer as read.
        access.GetItem(6, out int toolId);

        // 3. Import
        var result = Imports.ImportFusionNC(
            data!,
            orientPoint.ToVector3(),
            (float)xyzTolerance,
            (float)angleTolerance,
            (float)rapidSpeed,
            (float)speedMultiplier);

        // Errors and warnings are both reported before the HasErrors check, so warnings still show
        // when the import fails.
        foreach (var err in result.Errors)
            access.AddError(err);
        foreach (var warn in result.Warnings)
            access.AddWarning(warn);

        // On any error neither output is set, even if some commands could have been built.
        if (result.HasErrors) return;

        // 4. Set outputs
        string? toolIdString = toolId >= 0 ? toolId.ToString() : null;
        // A tool ID of -1 or any other negative value becomes null, leaving the tool unset. A tool
        // ID of 7 is passed as "7".
        access.SetTwig(0, result.BuildCommands(toolIdString).Cast<ICommand>().ToArray());
        // If no first coordinate system was parsed, the plane output stays empty while the
        // commands are still output.
        if (result.FirstCoordinateSystem is not null)
            access.SetItem(1, result.FirstCoordinateSystem.ToPlane());
    }
}

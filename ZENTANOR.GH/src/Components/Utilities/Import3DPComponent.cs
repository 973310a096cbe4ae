/*
 * Imports G-code, given either as a file path or as raw text, into robot commands, but only when a
 * full license is present. SolveInstance reads the inputs and passes the tolerances, speed factor
 * and extrusion mode to the library importer. It reports every error and warning, then stops if
 * there were errors. Otherwise it wraps the built commands, tagged with an optional tool ID, for
 * Grasshopper and outputs the plane of the first target. The icon gains a lock badge when
 * unlicensed, and that badged image is built once and reused.
 */
using System;
using System.Drawing;
using System.Linq;

using Grasshopper.Kernel;

using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Static;

namespace ZENTANOR.GH.Components.Utilities;

/// <summary>
/// A licensed-only importer that hands G-code to the ZENTANOR library and wraps the resulting commands
/// for Grasshopper.
/// </summary>
public class Import3DPComponent :
  GH_Component
{
  public Import3DPComponent():
    base("Import: 3D Print", "3DP",
      "Imports a 3D printing G-code file as robot motions with extrusion control. Handles relative/absolute extrusion (M83/M82), G92 resets, relative blocks (G91), G2/G3 arcs (as short linear moves), G4 dwells and inches (G20), and emits common M-codes as comments. Requires license.",
      "ZENTANOR Preview", "06 | Utilities")
  { }
  /// <summary>
  /// Inputs 5 to 8 are optional, so an unconnected one keeps the default set in SolveInstance.
  /// </summary>
  protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
  {
    pManager.AddTextParameter("Data", "DATA", "File path or raw G-code string. If the string is a valid file path, the file is read; otherwise the string is parsed directly.", GH_ParamAccess.item);
    pManager.AddPointParameter("Orient Point", "OPOINT", "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.", GH_ParamAccess.item);
    pManager.AddNumberParameter("XYZ Tolerance", "XYZ TOL", "Point reduction tolerance. Set to 0 for no reduction.", GH_ParamAccess.item, 0);
    pManager.AddNumberParameter("Extrude Tolerance", "EXT TOL", "Extrusion value change tolerance. Set to 0 for no filtering.", GH_ParamAccess.item, 0);
    pManager.AddNumberParameter("Speed Multiplier", "SPEED", "Multiplier applied to the G-code feed rate (mm/min). Default converts mm/min to m/s.", GH_ParamAccess.item, 0.001 / 60.0);
    pManager.AddIntegerParameter("Mode: Ext Axis", "EAXIS", "External axis index (1-4) to write the extrusion value to. Set to 0 to disable external axis output.", GH_ParamAccess.item, 1);
    pManager.AddTextParameter("Mode Bool Var", "BVAR", "Variable name for boolean extrusion on/off control (e.g. '$OUT[1]'). If set, overrides external axis mode. Leave empty to disable.", GH_ParamAccess.item, "");
    pManager.AddTextParameter("Mode Float Var", "FVAR", "Variable name for float extrusion value control. If set, overrides external axis mode (but not bool variable). Leave empty to disable.", GH_ParamAccess.item, "");
    pManager.AddIntegerParameter("Tool ID", "TOOL ID", "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.", GH_ParamAccess.item, -1);
    pManager[5].Optional = true;
    pManager[6].Optional = true;
    pManager[7].Optional = true;
    pManager[8].Optional = true;
  }
  protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
  {
    pManager.AddParameter(new ZENTANOR.GH.Params.CommandParam(), "Commands", "CMD", "Imported robot commands.", GH_ParamAccess.list);
    pManager.AddPlaneParameter("PTP First Plane", "PTP PLN", "Plane of the first parsed target, can be used to define a PTP approach motion.", GH_ParamAccess.item);
  }
  protected override void SolveInstance(IGH_DataAccess DA)
  {
    // Checked before any input is read, so an unlicensed component only shows this error.
    if (!Configuration.HasFullLicense())
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
      return;
    }

    string path = "";
    Rhino.Geometry.Point3d orientPoint = new();
    double xyzTolerance = 0, extrudeTolerance = 0;
    // The default turns feed rates in mm/min into m/s. Example: F1200 gives 1200 × 0.001 / 60 =
    // 0.02 m/s.
    double speedMultiplier = 0.001 / 60.0;
    int extAxis = 1;
    string boolVar = "", floatVar = "";
    int toolID = -1;

    // Without data or an orient point the component outputs nothing.
    if (!DA.GetData(0, ref path)) return;
    if (!DA.GetData(1, ref orientPoint)) return;
    DA.GetData(2, ref xyzTolerance);
    DA.GetData(3, ref extrudeTolerance);
    DA.GetData(4, ref speedMultiplier);
    DA.GetData(5, ref extAxis);
    DA.GetData(6, ref boolVar);
    DA.GetData(7, ref floatVar);
    DA.GetData(8, ref toolID);

    // 0 turns off external-axis output and 1 to 4 choose an axis; anything else stops before
    // importing.
    if (extAxis < 0 || extAxis > 4)
    {
      AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ext Axis must be 0 (disabled) or 1-4.");
      return;
    }

    // Blank variable names become null, which the importer receives as an unused mode. The tool ID
    // is not passed here; it is applied when the commands are built.
    ZENTANOR.Library.Utility.ImportResult result = ZENTANOR.Library.Utility.Imports.Import3DP(
      path, orientPoint.ToVector3(), (float)xyzTolerance, (float)extrudeTolerance, (float)speedMultiplier, extAxis,
      string.IsNullOrWhiteSpace(boolVar) ? null : boolVar, string.IsNullOrWhiteSpace(floatVar) ? null : floatVar);

    // All messages are added before the error check, so warnings show even when the import fails.
    foreach (string err in result.Errors) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
    foreach (string warn in result.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);

    if (result.HasErrors) return;

    // Any negative ID, not only the default -1, gives null and leaves the tool unset.
    string? toolIDStr = toolID >= 0 ? toolID.ToString() : null;

    DA.SetDataList(0, result.BuildCommands(toolIDStr).Select(c => new ZENTANOR.GH.Params.Command(c)).ToList());
    // When the importer found no coordinate system, the plane output stays empty while the
    // commands are still set.
    if (result.FirstCoordinateSystem is not null) DA.SetData(1, result.FirstCoordinateSystem.ToPlane());
  }
  public override GH_Exposure Exposure => GH_Exposure.quinary;
  /// <summary>
  /// Holds the badged icon so it is composited only once; the licensed path returns the resource
  /// directly and never uses it.
  /// </summary>
  private Bitmap? _cachedIcon;
  protected override Bitmap Icon => Configuration.HasFullLicense()
      ? ZENTANOR.GH.Properties.Resources.slicer
      : _cachedIcon ??= BitmapOperations.OverlayLockBadge(ZENTANOR.GH.Properties.Resources.slicer, ZENTANOR.GH.Properties.Resources.member_watermark);
  public override Guid ComponentGuid => new Guid("d785ed3d-10b8-4f39-903e-7707a980ae8f");
}

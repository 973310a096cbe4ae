/*
 * Turns a G-code NC file or string into robot commands. Process stops with an error unless a full
 * license is present, then reads seven inputs, narrows the numeric ones to float and hands them to
 * Imports.ImportGenericNC together with the orient point as a vector. Every error and warning from
 * that result is copied onto the component, and any error ends the run before output. Otherwise
 * the result builds the command list, tagged with the tool ID if it is zero or more, and the plane
 * of the first parsed coordinate system fills the second output when one exists.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Utility;
using Eto.Drawing;
using Rhino.Geometry;

namespace ZENTANOR.GH2.Components.Utilities
{
   [IoId("9da60117-a464-4441-bd0f-88f3e4eeefa2")]
   public sealed class ImportGenericNCComponent : Component
   {
      private static Grasshopper2.UI.Icon.IIcon _icon;
      /// <summary>
      /// The icon is built on first access and kept in the static field, so the license state read
      /// at that moment decides the badge for the rest of the session.
      /// </summary>
      protected override Grasshopper2.UI.Icon.IIcon IconInternal => _icon ??= CreateIcon();

      private static Grasshopper2.UI.Icon.IIcon CreateIcon()
      {
         var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.nc5ax.png", typeof(ImportGenericNCComponent));
         var licenseState = Configuration.LicenseState;
         // A null license state fails this pattern as well, so it gets the locked icon too.
         return licenseState is { IsValid: true, IsCommunity: false }
           ? Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bmp)
           : Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(bmp));
      }

      public ImportGenericNCComponent() : base(new Nomen(
        "Import: Generic NC",
        "Imports a generic G-code NC file as robot motions. Supports 3-axis and 5-axis (AB or AC rotation) " +
        "with G00/G01 (linear) and G02/G03 (circular) commands, modal as CAM posts write them: arcs by centre " +
        "(I/J/K as offsets from the start, or as the centre itself with G90.1 or where the file shows it) " +
        "or radius (R), full circles, the G17/G18/G19 planes, helices (as short linear moves) and inches (G20). " +
        "G4 dwells become holds. Canned cycles, incremental (G91) moves, " +
        "G28/G53-style lines, rotated, scaled, mirrored or polar coordinates and unknown G codes are reported, not converted. " +
        "Requires license.",
        "ZENTANOR", "06 | Utilities",
        5, Rank.Normal))
      {
      }

      public ImportGenericNCComponent(IReader reader) : base(reader) { }

      protected override void AddInputs(InputAdder inputs)
      {
         inputs.AddText("Data", "DATA",
           "File path or raw G-code string. If the string is a valid file path, the file is read; otherwise the string is parsed directly.",
           Access.Item, Requirement.Optional);
         inputs.AddPoint("Orient Point", "OPOINT",
           "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.",
           Access.Item, Requirement.Optional);
         inputs.AddNumber("XYZ Tolerance", "XYZ TOL",
           "Point reduction tolerance. Set to 0 for no reduction.",
           Access.Item, Requirement.Optional).Set(0.0);
         inputs.AddNumber("Angle Tolerance", "ANG TOL",
           "Angle reduction tolerance in degrees. Set to 0 for no reduction.",
           Access.Item, Requirement.Optional).Set(0.0);
         inputs.AddNumber("Speed Multiplier", "SPEED",
           "Multiplier applied to all speeds (mm/min). Default converts mm/min to m/s.",
           Access.Item, Requirement.Optional).Set(1.6666666666666667E-05);
         inputs.AddNumber("Rapid Speed", "RAPID",
           "Speed for rapid (G00) movements in mm/min.",
           Access.Item, Requirement.Optional).Set(50000.0);
         inputs.AddInteger("Tool ID", "TOOL ID",
           "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.",
           Access.Item, Requirement.Optional).Set(-1);
      }

      protected override void AddOutputs(OutputAdder outputs)
      {
         outputs.AddGeneric("Commands", "CMD", "Imported robot commands.", Access.List);
         outputs.AddPlane("PTP First Plane", "PTP PLN",
           "Plane of the first parsed target, can be used to define a PTP approach motion.", Access.Item);
      }

      protected override void Process(IDataAccess access)
      {
         // The license is checked before any input is read, so an unlicensed run produces only
         // this error and no outputs.
         if (!Configuration.HasFullLicense())
         {
            access.AddError("This component requires a full ZENTANOR license."); return;
         }

         access.GetItem(0, out string data);
         access.GetItem(1, out Point3d orientPoint);
         access.GetItem(2, out double xyzTol);
         access.GetItem(3, out double angTol);
         access.GetItem(4, out double speedMult);
         access.GetItem(5, out double rapidSpeed);
         access.GetItem(6, out int toolId);

         // All tolerances and speeds are narrowed from double to float here, which keeps about
         // seven significant digits.
         var result = Imports.ImportGenericNC(
           data,
           orientPoint.ToVector3(),
           (float)xyzTol,
           (float)angTol,
           (float)speedMult,
           (float)rapidSpeed);

         // All errors and warnings are reported before the early return, so a failed import still
         // shows every warning alongside the errors.
         foreach (var e in result.Errors) access.AddError(e);
         foreach (var w in result.Warnings) access.AddWarning(w);
         if (result.HasErrors) return;

         // A negative ID becomes null so the motion groups stay untagged; the default -1 gives
         // null, while 3 gives "3".
         string toolIdStr = toolId >= 0 ? toolId.ToString() : null;

         access.SetTwig(0, result.BuildCommands(toolIdStr).Cast<ICommand>().ToArray());

         // When the import yields no first coordinate system, the plane output is left empty
         // rather than set to a default plane.
         if (result.FirstCoordinateSystem != null)
            access.SetItem(1, result.FirstCoordinateSystem.ToPlane());
      }
   }
}

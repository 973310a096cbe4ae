/*
 * Turns a KRL program file or string into robot commands. After a full license check, only the
 * data text goes to Imports.ImportKRL; the tool ID input is applied later, when the commands are
 * built. Errors and warnings from the import are copied onto the component, and any error ends the
 * run with no output.
 */
using System.Collections.Generic;
using System.Linq;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH2.Static;
using ZENTANOR.Library.Utility;
using Eto.Drawing;
using Rhino.Geometry;

namespace ZENTANOR.GH2.Components.Utilities
{
   [IoId("017ce560-a267-486c-b78f-f848347cb02f")]
   public sealed class ImportKRLComponent : Component
   {
      private static Grasshopper2.UI.Icon.IIcon _icon;
      protected override Grasshopper2.UI.Icon.IIcon IconInternal => _icon ??= CreateIcon();

      /// <summary>
      /// The icon is created once and cached, so it reflects the license state at first access; a
      /// null or community state gets the lock badge.
      /// </summary>
      private static Grasshopper2.UI.Icon.IIcon CreateIcon()
      {
         var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.importkrl.png", typeof(ImportKRLComponent));
         var licenseState = Configuration.LicenseState;
         return licenseState is { IsValid: true, IsCommunity: false }
           ? Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(bmp)
           : Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(BitmapOperations.OverlayLockBadge(bmp));
      }

      public ImportKRLComponent() : base(new Nomen(
        "Import: KRL",
        "Imports a LANDALIA Robot Language (.src or .dat) file as robot motions: LIN, PTP, CIRC and the single spline motions SLIN, SPTP and SCIRC with inline positions, " +
        "their approximation, the speeds the program sets and E1-E6. Motions to named points, relative motions, spline blocks and literals that are not KRL " +
        "are reported, not imported. Requires license.",
        "ZENTANOR", "06 | Utilities",
        5, Rank.Normal))
      {
      }

      public ImportKRLComponent(IReader reader) : base(reader) { }

      protected override void AddInputs(InputAdder inputs)
      {
         inputs.AddText("Data", "DATA", "File path or raw KRL string. If the string is a valid file path, the file is read; otherwise the string is parsed directly. For files, .src and .dat are supported. For raw strings, format is auto-detected.", Access.Item);
         inputs.AddInteger("Tool ID", "TOOL ID", "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.", Access.Item).Set(-1);
      }

      protected override void AddOutputs(OutputAdder outputs)
      {
         outputs.AddGeneric("Commands", "CMD", "Imported robot commands.", Access.List);
      }

      protected override void Process(IDataAccess access)
      {
         if (!Configuration.HasFullLicense())
         {
            access.AddError("This component requires a full ZENTANOR license."); return;
         }

         access.GetItem(0, out string data);
         access.GetItem(1, out int toolId);

         // The importer receives only the text; the tool ID is not part of parsing and is used
         // only when the commands are built from the result.
         var result = Imports.ImportKRL(data);

         foreach (var e in result.Errors) access.AddError(e);
         foreach (var w in result.Warnings) access.AddWarning(w);
         // Warnings are still shown when errors stop the run, since both loops run before this
         // check.
         if (result.HasErrors) return;

         // -1 or any other negative ID becomes null, which leaves the motion groups without a
         // tool; 0 and above are passed as their decimal text.
         string toolIdStr = toolId >= 0 ? toolId.ToString() : null;

         access.SetTwig(0, result.BuildCommands(toolIdStr).Cast<ICommand>().ToArray());
      }
   }
}

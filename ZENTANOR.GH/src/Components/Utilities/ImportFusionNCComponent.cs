/*
 * Turns NC XML, given as text or a file path, into ZENTANOR command goo and a start plane by
 * handing the inputs to the library importer. Each solve checks the license, reads the inputs by
 * index, converts the numbers to float for the call, and reports the importer's errors and
 * warnings as runtime messages. Any error stops the run before an output is set. A separate menu
 * item copies the post-processor embedded in the assembly to a file the user picks.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.Utility;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ZENTANOR.GH.Components.Utilities
{
    /// <summary>
    /// Grasshopper component that imports Autodesk Fusion 360 NC XML files as robot motions via ZENTANOR.Library.
    /// </summary>
    public class ImportFusionNCComponent : GH_Component
    {
        public ImportFusionNCComponent()
            : base("Import: Fusion NC", "FUSION NC", "Imports an Autodesk Fusion 360 NC XML file as robot motions. Requires license.", "ZENTANOR Preview", "06 | Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Data", "DATA", "File path or raw XML string. If the string is a valid file path, the file is read; otherwise the string is parsed as XML directly.", GH_ParamAccess.item);
            pManager.AddPointParameter("Orient Point", "OPOINT", "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.", GH_ParamAccess.item);
            pManager.AddNumberParameter("XYZ Tolerance", "XYZ TOL", "Point reduction tolerance. Set to 0 for no reduction.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Angle Tolerance", "ANG TOL", "Angle reduction tolerance in radians. Set to 0 for no reduction.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Rapid Speed", "RAPID", "Speed for rapid movements in mm/min.", GH_ParamAccess.item, 50000.0);
            pManager.AddNumberParameter("Speed Multiplier", "SPEED", "Multiplier applied to all speeds (mm/min). Default converts mm/min to m/s.", GH_ParamAccess.item, 1.0 / 60000.0);
            pManager.AddIntegerParameter("Tool ID", "TOOL ID", "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.", GH_ParamAccess.item, -1);

            // Index 6 is Tool ID; because it is optional, an unconnected Tool ID does not block
            // the solve and the value -1 stands.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.CommandParam(), "Commands", "CMD", "Imported robot commands.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("PTP First Plane", "PTP PLN", "Plane of the first parsed target, can be used to define a PTP approach motion.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Checked before any input is read, so without a license every output stays empty and
            // only this error shows.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            string data = "";
            Point3d orientPoint = Point3d.Unset;
            double xyzTol = 0.0;
            double angleTol = 0.0;
            double rapidSpeed = 50000.0;
            double speedMult = 1.0 / 60000.0;
            int toolId = -1;

            // Data and Orient Point have no default, so a missing value ends the run with nothing
            // output.
            if (!DA.GetData(0, ref data)) return;
            if (!DA.GetData(1, ref orientPoint)) return;
            DA.GetData(2, ref xyzTol);
            DA.GetData(3, ref angleTol);
            DA.GetData(4, ref rapidSpeed);
            DA.GetData(5, ref speedMult);
            DA.GetData(6, ref toolId);

            // Rapid speed comes before the multiplier here, the reverse of the generic NC
            // importer. With the default multiplier, 60000 mm/min × 1/60000 = 1, one metre per
            // second.
            ImportResult result = Imports.ImportFusionNC(
                data, orientPoint.ToVector3(),
                (float)xyzTol, (float)angleTol, (float)rapidSpeed, (float)speedMult);

            // Messages are posted before the error check, so every warning still shows when errors
            // stop the run.
            foreach (string e in result.Errors)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            if (result.HasErrors)
                return;

            // Any negative value, not just -1, yields null and so no override; a Tool ID of 3 is
            // passed as "3".
            string? override_tool_id = toolId >= 0 ? toolId.ToString() : null;
            var commands = result.BuildCommands(override_tool_id).Select(c => new Params.Command(c)).ToList();
            DA.SetDataList(0, commands);

            // If the importer found no first coordinate system, the commands are still output and
            // the plane stays empty.
            if (result.FirstCoordinateSystem != null)
                DA.SetData(1, result.FirstCoordinateSystem.ToPlane());
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            Menu_AppendSeparator(menu);
            Menu_AppendItem(menu, "Save Fusion 360 Post-Processor (.cps)…", (s, e) => SavePostProcessor(), true);
        }

        /// <summary>
        /// Resource path of the bundled Fusion 360 post-processor.
        /// </summary>
        private const string PostProcessorResource = "ZENTANOR.GH.Resources.KUKAprcFusionCAM.cps";

        /// <summary>
        /// Writes the bundled Fusion 360 post-processor to a user-chosen .cps path.
        /// </summary>
        private void SavePostProcessor()
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "Fusion 360 post-processor (*.cps)|*.cps",
                FileName = "KUKAprcFusionCAM.cps",
                RestoreDirectory = true
            };

            if (dialog.ShowDialog() != DialogResult.OK)
                return;

            // The name must match the manifest name the build gives the embedded file; otherwise
            // the stream is null and the error below replaces the write.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PostProcessorResource);
            if (stream == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Embedded post-processor resource not found.");
                return;
            }

            // File.Create overwrites an existing file at the chosen path.
            using var output = File.Create(dialog.FileName);
            stream.CopyTo(output);
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        private Bitmap? _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense()) return Resources.ncfusion;
                // Without a license the lock-badged icon is composed once and kept in _cachedIcon;
                // the license is rechecked on each call, so a licensed session gets the plain
                // icon.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.ncfusion, Resources.member_watermark);
            }
        }

        public override Guid ComponentGuid => Id;

        /// <summary>
        /// Public so other code can refer to this component's GUID; changing it would stop saved
        /// documents from matching placed components to this class.
        /// </summary>
        public static readonly Guid Id = new("485dea8a-cbff-4059-a630-29940f5e83e6");
    }
}

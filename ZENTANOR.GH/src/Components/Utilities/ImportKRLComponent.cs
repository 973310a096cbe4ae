/*
 * Parses robot program text, or a .src/.dat file path, through the library KRL importer and
 * outputs the motions as ZENTANOR command goo. Unlike the NC importers it takes only the data and
 * a tool ID, and it produces no start plane. The license check, the message reporting and the stop
 * on errors follow the same pattern.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.Utility;
using System;
using System.Drawing;
using System.Linq;

namespace ZENTANOR.GH.Components.Utilities
{
    /// <summary>
    /// Grasshopper component that parses KRL motion files via ZENTANOR.Library and converts them into ZENTANOR commands.
    /// </summary>
    public class ImportKRLComponent : GH_Component
    {
        public ImportKRLComponent()
            : base("Import: KRL", "IMPORT KRL", "Imports a LANDALIA Robot Language (.src or .dat) file as robot motions: LIN, PTP, CIRC and the single spline motions SLIN, SPTP and SCIRC with inline positions, their approximation, the speeds the program sets and E1-E6. Motions to named points, relative motions, spline blocks and literals that are not KRL are reported, not imported. Requires license.", "ZENTANOR Preview", "06 | Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Data", "DATA", "File path or raw KRL string. If the string is a valid file path, the file is read; otherwise the string is parsed directly. For files, .src and .dat are supported. For raw strings, format is auto-detected.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Tool ID", "TOOL ID", "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.", GH_ParamAccess.item, -1);

            // Tool ID may stay unconnected; -1 then leaves the imported tool IDs as they are.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.CommandParam(), "Commands", "CMD", "Imported robot commands.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            string data = "";
            int toolId = -1;

            // Only Data is required; a missing value ends the run before the importer is called.
            if (!DA.GetData(0, ref data)) return;
            DA.GetData(1, ref toolId);

            // The importer receives only the data string; no orientation, tolerance or speed input
            // exists here.
            ImportResult result = Imports.ImportKRL(data);

            // Errors and warnings are all posted before the error check, so warnings still show on
            // a failed import.
            foreach (string e in result.Errors)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            if (result.HasErrors)
                return;

            // Negative IDs give null, so BuildCommands gets no override; a Tool ID of 5 becomes
            // "5".
            string? override_tool_id = toolId >= 0 ? toolId.ToString() : null;
            var commands = result.BuildCommands(override_tool_id).Select(c => new Params.Command(c)).ToList();
            DA.SetDataList(0, commands);
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        private Bitmap? _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense()) return Resources.importkrl;
                // The lock-badged icon is composed on first unlicensed use and cached in
                // _cachedIcon.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.importkrl, Resources.member_watermark);
            }
        }

        /// <summary>
        /// Saved documents find this component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new("017ce560-a267-486c-b78f-f848347cb02f");
    }
}

/*
 * Turns G-code, given as text or a file path, into ZENTANOR command goo and a start plane through
 * the library importer. A solve needs a full license, reads seven inputs by index, narrows the
 * numbers to float, posts every importer error and warning as a runtime message, and sets outputs
 * only when there are no errors. The flow matches the other NC import component, except that speed
 * multiplier and rapid speed swap places, both as inputs and as arguments.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.Utility;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;

namespace ZENTANOR.GH.Components.Utilities
{
    /// <summary>
    /// Grasshopper component that imports generic NC / 5-axis G-code files as robot motions via ZENTANOR.Library.
    /// </summary>
    public class ImportGenericNCComponent : GH_Component
    {
        public ImportGenericNCComponent()
            : base("Import: Generic NC", "GENERIC NC", "Imports a generic G-code NC file as robot motions. Supports 3-axis and 5-axis (AB or AC rotation) with G00/G01 (linear) and G02/G03 (circular) commands, modal as CAM posts write them: arcs by centre (I/J/K as offsets from the start, or as the centre itself with G90.1 or where the file shows it) or radius (R), full circles, the G17/G18/G19 planes, helices (as short linear moves) and inches (G20). G4 dwells become holds. Canned cycles, incremental (G91) moves, G28/G53-style lines, rotated, scaled, mirrored or polar coordinates and unknown G codes are reported, not converted. Requires license.", "ZENTANOR Preview", "06 | Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Data", "DATA", "File path or raw G-code string. If the string is a valid file path, the file is read; otherwise the string is parsed directly.", GH_ParamAccess.item);
            pManager.AddPointParameter("Orient Point", "OPOINT", "Point for tool orientation. If at distance 1 from origin, treated as a direction vector.", GH_ParamAccess.item);
            pManager.AddNumberParameter("XYZ Tolerance", "XYZ TOL", "Point reduction tolerance. Set to 0 for no reduction.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Angle Tolerance", "ANG TOL", "Angle reduction tolerance in degrees. Set to 0 for no reduction.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Speed Multiplier", "SPEED", "Multiplier applied to all speeds (mm/min). Default converts mm/min to m/s.", GH_ParamAccess.item, 1.0 / 60000.0);
            pManager.AddNumberParameter("Rapid Speed", "RAPID", "Speed for rapid (G00) movements in mm/min.", GH_ParamAccess.item, 50000.0);
            pManager.AddIntegerParameter("Tool ID", "TOOL ID", "Tool ID to apply to the imported motion groups. Set to -1 to leave unset.", GH_ParamAccess.item, -1);

            // Tool ID at index 6 may stay unconnected; its default of -1 then means no override.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.CommandParam(), "Commands", "CMD", "Imported robot commands.", GH_ParamAccess.list);
            pManager.AddPlaneParameter("PTP First Plane", "PTP PLN", "Plane of the first parsed target, can be used to define a PTP approach motion.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked first: an unlicensed solve reads nothing and sets no output.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            string data = "";
            Point3d orientPoint = Point3d.Unset;
            double xyzTol = 0.0;
            double angleTol = 0.0;
            double speedMult = 1.0 / 60000.0;
            double rapidSpeed = 50000.0;
            int toolId = -1;

            // Data and Orient Point carry no default, so leaving either empty ends the run here.
            if (!DA.GetData(0, ref data)) return;
            if (!DA.GetData(1, ref orientPoint)) return;
            DA.GetData(2, ref xyzTol);
            DA.GetData(3, ref angleTol);
            DA.GetData(4, ref speedMult);
            DA.GetData(5, ref rapidSpeed);
            DA.GetData(6, ref toolId);

            // Arguments follow input order, with the multiplier at index 4 before rapid speed at
            // index 5. Swapping them here without swapping the inputs would feed a rapid speed of
            // 50000 in as the multiplier.
            ImportResult result = Imports.ImportGenericNC(
                data, orientPoint.ToVector3(),
                (float)xyzTol, (float)angleTol, (float)speedMult, (float)rapidSpeed);

            // Warnings are posted even when errors follow, so the user sees all the importer's
            // messages at once.
            foreach (string e in result.Errors)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            if (result.HasErrors)
                return;

            // Negative IDs give null and no override; a Tool ID of 12 is passed as "12".
            string? override_tool_id = toolId >= 0 ? toolId.ToString() : null;
            var commands = result.BuildCommands(override_tool_id).Select(c => new Params.Command(c)).ToList();
            DA.SetDataList(0, commands);

            // The plane output stays empty when no first coordinate system was parsed, while the
            // commands are still set.
            if (result.FirstCoordinateSystem != null)
                DA.SetData(1, result.FirstCoordinateSystem.ToPlane());
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        private Bitmap? _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense()) return Resources.nc5ax;
                // The badged icon is built once on the first unlicensed call and reused; the
                // license check runs on every call.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.nc5ax, Resources.member_watermark);
            }
        }

        /// <summary>
        /// This GUID ties saved documents to the class and must stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new("9da60117-a464-4441-bd0f-88f3e4eeefa2");
    }
}

/*
 * Turns a JSON string into robot commands and optional data, but only when a full license is
 * present. The JSON is parsed as a gRPC Task message and converted to the core model with
 * FromGRPCConverter. Each resulting command is wrapped in a Command for the list output, and the
 * Value of each data entry goes to a second text list. Without a license, the component reports an
 * error and outputs nothing, and its icon carries a lock badge.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Google.Protobuf;
using ZENTANOR.GH.Params;
using ZENTANOR.Core.Commands;
using ZENTANOR.GRPC;
using ZENTANOR.GRPC.Converters;
using ZENTANOR.GH.Static;
using ZENTANOR.GH.Properties;
using Rhino.Geometry;

namespace ZENTANOR.GH.Components.Automation
{
    public class Deserialize : GH_Component
    {
        private System.Drawing.Bitmap? _cachedIcon;

        public Deserialize()
          : base("Deserialize Commands", "DESERIALIZE",
              "Takes a JSON string and turns it into a list of robot commands. Requires license.",
              "ZENTANOR Preview", "07 | Automation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Serialized JSON", "JSON", "Commands serialized in JSON format.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "ZENTANOR Commands", "CMDS", "ZENTANOR Commands.", GH_ParamAccess.list);
            pManager.AddTextParameter("Optional Data", "DATA", "Optional data, such as simulation validity, job length etc.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read, so an unlicensed solve leaves both
            // outputs empty.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            string json = string.Empty;
            // If the input has no value, the solve ends here and both outputs stay unset.
            if (!DA.GetData(0, ref json)) return;
            // Default parser settings reject unknown fields, so JSON carrying a field that the
            // Task message lacks fails to parse rather than being ignored.
            var task = new JsonParser(JsonParser.Settings.Default).Parse<GRPC.Task>(json);
            var gh = FromGRPCConverter.FromGRPC(task);
            var GHCommands = new List<Command>();
            var GHOptionalData = new List<string>();
            foreach (var command in gh.Commands)
            {
                GHCommands.Add(new Command(command));
            }

            // Data may be null or empty; either way the DATA output is an empty list. Only each
            // entry's Value is kept.
            if (gh.Data != null && gh.Data.Data.Count > 0)
            {
                foreach (var data in gh.Data.Data)
                {
                    GHOptionalData.Add(data.Value);
                }
            }

            DA.SetDataList(0, GHCommands);
            DA.SetDataList(1, GHOptionalData);
            
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (ZENTANOR.GH.Static.Configuration.HasFullLicense())
                    return ZENTANOR.GH.Properties.Resources.deserialize;
                // The unlicensed icon is composed once and reused from _cachedIcon. The licensed
                // icon is returned directly.
                return _cachedIcon ?? (_cachedIcon = ZENTANOR.GH.Static.BitmapOperations.OverlayLockBadge(
                    ZENTANOR.GH.Properties.Resources.deserialize,
                    ZENTANOR.GH.Properties.Resources.member_watermark));
            }
        }
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Grasshopper matches saved instances to this class by this id.
        /// </summary>
        public override Guid ComponentGuid => new Guid("701B04D9-B0E3-4690-A3B5-17C6C6B3C72A");
    }
}

/*
 * Packs a list of commands, plus optional text entries, into a container task and outputs it as a
 * JSON string. The solve runs only under a full license. It copies each text entry into the task's
 * data keyed by its index and appends each non-null command's inner value in input order. It then
 * converts the task to its gRPC message and formats that with protobuf's JSON formatter. The icon
 * shows a lock badge when no full license is present and builds that badged image only once.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Primitives.Enums;
using System.Windows.Forms;
using ZENTANOR.GRPC;
using ZENTANOR.GRPC.Converters;
using ZENTANOR.GH.Static;
using ZENTANOR.GH.Properties;
using Google.Protobuf;
using TaskType = ZENTANOR.Core.Primitives.Enums.TaskType;

namespace ZENTANOR.GH.Components.Automation
{
    public class Serialize : GH_Component
    {
        /// <summary>
        /// Holds the lock-badged icon after its first use, so the overlay is not rebuilt on each
        /// redraw.
        /// </summary>
        private System.Drawing.Bitmap? _cachedIcon;

        public Serialize()
          : base("Serialize Commands", "SERIALIZE",
              "Takes a list of commands as an input and returns it as a JSON string. Requires license.",
              "ZENTANOR Preview", "07 | Automation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access hands the whole command list to a single solve, so all commands end up
            // in one task.
            pManager.AddParameter(new CommandParam(), "ZENTANOR Commands", "CMDS", "ZENTANOR Commands to be serialized.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Optional Data", "DATA",
                "Optional data, such as simulation validity, job length etc.", GH_ParamAccess.list);
            // Optional data may stay unwired; the commands input is still required.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Serialized JSON", "JSON", "Commands serialized in JSON format.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license is checked before any input is read. Without it, the error is the only
            // result and the output stays empty.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            var commands = new List<object>();
            var jsonData = new List<string>();
            // An empty or unconnected command input stops the solve with no output.
            if (!DA.GetDataList(0, commands)) return;
            // The return value is ignored because this input is optional. When it is unwired, the
            // list stays empty and no data entries are added.
            DA.GetDataList(1, jsonData);

            // A container task wraps the commands. Its data dictionary receives the optional
            // entries, and its command list receives the commands.
            var task = new ZENTANOR.Core.Commands.Task();
            task.TaskType = TaskType.Container;
            ZENTANOR.GRPC.Task gRpcTask;
            if (jsonData != null && jsonData.Count > 0)
            {
                for (int i = 0; i < jsonData.Count; i++)
                {
                    // Each entry is keyed by its list index, for example "0", "1", "2".
                    task.Data.Data.Add(i.ToString(), jsonData[i]);
                }
            }
            foreach (var comm in commands)
            {
                // Null items are skipped.
                if (comm is null) continue;
                // Direct cast; each item is expected to be a Command goo from CommandParam.
                Command command = (Command)comm;
                // Commands are appended in the order they arrive in the input list, so that order
                // is what the JSON holds.
                task.Commands.Add(command.Value);
            }

            // Conversion to the gRPC message happens only after the data and commands are filled,
            // so the JSON reflects both.
            gRpcTask = ToGRPCConverter.ToGRPC(task);

            // Uses protobuf's JSON format so the Deserialize component can parse the output back.
            DA.SetData(0, JsonFormatter.Default.Format(gRpcTask));
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The license is checked on every icon request. A licensed user gets the plain
                // resource, and the cached badged image is not touched.
                if (ZENTANOR.GH.Static.Configuration.HasFullLicense())
                    return ZENTANOR.GH.Properties.Resources.serialize;
                return _cachedIcon ?? (_cachedIcon = ZENTANOR.GH.Static.BitmapOperations.OverlayLockBadge(
                    ZENTANOR.GH.Properties.Resources.serialize,
                    ZENTANOR.GH.Properties.Resources.member_watermark));
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Documents find the component by this id, so changing it would break saved files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6dd0476e-ada1-4c6f-b649-7f50bab50592");
    }
}

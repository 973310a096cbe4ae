/*
 * A Grasshopper component that turns a number of seconds into a ZENTANOR Hold command. The command
 * is wrapped in a Command so that downstream components can consume it.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using System;
using System.Drawing;
using CmdHold = ZENTANOR.Core.Commands.Action.Hold;

namespace ZENTANOR.GH.Components.Action
{
    public class Hold : GH_Component
    {
        public Hold()
          : base("Hold", "HOLD",
              "Prompts the robot to stop for a time in seconds.",
              "ZENTANOR Preview", "03 | Flow & Action")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Time (sec)", "TIME", "Time in seconds to wait.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Command to Hold", "CMD", "ZENTANOR Command to hold for a given time.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double timeValue = 0;
            // If the input is missing or cannot be read as a number, the solve ends without
            // setting the output.
            if (!DA.GetData<double>(0, ref timeValue))
                return;

            var cmd = new CmdHold();
            // Hold stores its time as a float, so the double input loses precision here. For
            // example, 1.23456789012 becomes roughly 1.2345679.
            cmd.Time = (float)timeValue;
            // The core command is wrapped in the Grasshopper-side Command type that the
            // CommandParam output carries.
            DA.SetData(0, new Params.Command(cmd));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Hold;
        public override Guid ComponentGuid => new Guid("{56e7b280-890b-4c91-937f-1e06ab636baa}");
    }
}

/*
 * A Grasshopper component that builds a SetVariable command targeting an indexed digital output
 * variable. It takes an integer output ID and a boolean, and outputs the wrapped command.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.GH.Params;
using System;
using System.Drawing;
using CmdSetVariable = ZENTANOR.Core.Commands.Action.SetVariable;

namespace ZENTANOR.GH.Components.Action
{
    using Core = ZENTANOR.Core;
    public class SetDigitalOutput_KSS : GH_Component
    {
        public SetDigitalOutput_KSS()
          : base("Set Digital Output (LANDALIA KSS)", "SET DIGOUT",
              "Set digital output for a LANDALIA KSS robot.",
              "ZENTANOR Preview", "03 | Flow & Action")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Output ID", "ID", "ID of the digital output.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Value", "VALUE", "Boolean value of the digital output.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Set Variable Command", "VAR CMD", "ZENTANOR Command to set the value of a variable.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int varID = 1;

            bool outputValue = false;

            // Both inputs must be read successfully, otherwise the solve returns with no output.
            if (!DA.GetData<int>(0, ref varID))
                return;

            if (!DA.GetData<bool>(1, ref outputValue))
                return;

            var cmd = new CmdSetVariable();
            // For ID 5 and true, the variable name is "$OUT[5]". The boolean is handed to the
            // Variable constructor as is, unlike the analog component, which passes preformatted
            // text.
            cmd.VariableToSet = new Core.Classes.Variable("$OUT[" + varID + "]", outputValue);
            DA.SetData(0, new Params.Command(cmd));
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.digitalio;

        public override Guid ComponentGuid => new Guid("{cdcf308f-9095-4900-86f4-2e5e02f0018d}");
    }
}

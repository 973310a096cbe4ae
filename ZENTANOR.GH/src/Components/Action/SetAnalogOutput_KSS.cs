/*
 * A Grasshopper component that builds a SetVariable command targeting an indexed analog output
 * variable. It takes an integer output ID and a numeric value, formats both into a variable name
 * and value text, and outputs the wrapped command.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.GH.Params;
using System;
using System.Drawing;
using System.Globalization;
using CmdSetVariable = ZENTANOR.Core.Commands.Action.SetVariable;

namespace ZENTANOR.GH.Components.Action
{
    using Core = ZENTANOR.Core;
    public class SetAnalogOutput_KSS : GH_Component
    {
        public SetAnalogOutput_KSS()
          : base("Set Analog Output (LANDALIA KSS)", "SET ANOUT",
              "Set analog output for a LANDALIA KSS robot.",
              "ZENTANOR Preview", "03 | Flow & Action")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Output ID", "ID", "ID of the analog output.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Value", "VALUE", "Number value of the analog output.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Set Variable Command", "VAR CMD", "ZENTANOR Command to set the value of a variable.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The default of 1 is never used in a command, because a failed read of input 0
            // returns before the command is built.
            int varID = 1;

            double outputValue = 0;

            if (!DA.GetData<int>(0, ref varID))
                return;

            if (!DA.GetData<double>(1, ref outputValue))
                return;

            var cmd = new CmdSetVariable();
            // For ID 3 and value 0.5, the variable becomes "$ANOUT[3]" with the text "0.5". The
            // invariant culture keeps the dot decimal separator even on locales that would
            // otherwise write "0,5".
            cmd.VariableToSet = new Core.Classes.Variable("$ANOUT[" + varID + "]", outputValue.ToString(CultureInfo.InvariantCulture));
            DA.SetData(0, new Params.Command(cmd));
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.analogueio;
        public override Guid ComponentGuid => new Guid("{b463e5b6-fb86-47c2-b13c-eba78ffaa76c}");
    }
}

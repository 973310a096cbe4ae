/*
 * Turns a name and a value into a Core variable and outputs it twice: once inside a set-variable
 * command and once on its own as a condition for comparison. The value's runtime type picks the
 * branch. A number is narrowed to a float, while an integer or Boolean is passed through
 * unchanged. Any other type raises an error and leaves both outputs unset.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ZENTANOR.GH.Params;
using System;
using System.Drawing;
using CmdSetVariable = ZENTANOR.Core.Commands.Action.SetVariable;

namespace ZENTANOR.GH.Components.Action
{
    using Core = ZENTANOR.Core;
    public class Variable : GH_Component
    {
        public Variable()
          : base("Set Variable", "VARIABLE",
              "Set Variable.",
              "ZENTANOR Preview", "03 | Flow & Action")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Variable Name", "NAME", "Variable name.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Variable Value", "VALUE", "Variable value. Provide either a number, an integer, or a Boolean value.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Set Variable Command", "VAR CMD", "ZENTANOR Command to set the value of a variable.", GH_ParamAccess.item);
            pManager.AddParameter(new VariableParam(), "Condition", "CONDITION", "Condition to compare with.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string varName = "";
            object varValue = null;

            // A missing name or value ends the solve before any type check, so nothing is output
            // and no error is raised.
            if (!DA.GetData<string>(0, ref varName))
                return;

            if (!DA.GetData<object>(1, ref varValue))
                return;

            // The exact runtime type is matched by full name, so only these three goo types are
            // accepted. A type derived from one of them falls to the error branch.
            var _t = varValue.GetType();

            var cmd = new CmdSetVariable();
            // This default instance is replaced in every accepted branch. The rejecting branch
            // returns before it is used.
            var para = new Core.Classes.Variable();
            if (_t.FullName == "Grasshopper.Kernel.Types.GH_Number")
            {
                // Convert.ToSingle narrows the double to a float. For example, 2.5 stays 2.5,
                // while 0.1 becomes the nearest float value.
                cmd.VariableToSet = new Core.Classes.Variable(varName, Convert.ToSingle(((GH_Number)varValue).Value));
                para = new Core.Classes.Variable(varName, Convert.ToSingle(((GH_Number)varValue).Value));
            }
            else if (_t.FullName == "Grasshopper.Kernel.Types.GH_Integer")
            {
                cmd.VariableToSet = new Core.Classes.Variable(varName, ((GH_Integer)varValue).Value);
                para = new Core.Classes.Variable(varName, ((GH_Integer)varValue).Value);
            }
            else if (_t.FullName == "Grasshopper.Kernel.Types.GH_Boolean")
            {
                cmd.VariableToSet = new Core.Classes.Variable(varName, ((GH_Boolean)varValue).Value);
                para = new Core.Classes.Variable(varName, ((GH_Boolean)varValue).Value);
            }
            else
            {
                // Text or any other goo type ends up here. The solve returns with neither output
                // set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Variable value must be a number, an integer, or a Boolean value.");
                return;
            }

            // The command and the condition each hold their own Variable instance, built from the
            // same name and value.
            DA.SetData(0, new Params.Command(cmd));
            DA.SetData(1, new Params.Variable(para));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.variable;
        public override Guid ComponentGuid => new Guid("{af3eff53-093a-48b3-bffe-867712e28bd6}");
    }
}

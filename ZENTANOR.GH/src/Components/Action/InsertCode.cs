/*
 * A Grasshopper component that collects a list of text lines into a ZENTANOR InsertCode command.
 * It emits one command carrying all of the lines in input order.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using System;
using System.Collections.Generic;
using System.Drawing;
using CmdInsertCode = ZENTANOR.Core.Commands.Action.InsertCode;

namespace ZENTANOR.GH.Components.Action
{
    public class InsertCode : GH_Component
    {
        public InsertCode()
          : base("Insert Code", "INSERT CODE",
              "Inserts code into the generated robot program.",
              "ZENTANOR Preview", "03 | Flow & Action")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access makes the whole input list arrive in one solve, so one command holds
            // every line instead of one command per line.
            pManager.AddTextParameter("Code", "CODE", "Code to insert into the robot program.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParam(), "Insert Code Command", "CMD", "ZENTANOR Command to insert the provided code.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputCode = new List<string>();

            // If the list cannot be read, the solve stops and no command is produced.
            if (!DA.GetDataList(0, inputCode))
                return;

            var cmd = new CmdInsertCode();
            // A fresh list is built on every solve, so each command gets its own list and never
            // shares one with an earlier solution.
            cmd.Code = inputCode;
            DA.SetData(0, new Params.Command(cmd));
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.krlcmd;
        public override Guid ComponentGuid => new Guid("{28f937dc-19e8-4db4-9d38-1ab48fb6a0a8}");
    }
}

/*
 * Defines a Grasshopper component that wraps a list of text lines in a core InsertCode command.
 * Process collects the whole CODE list at once and emits one command holding those lines.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using System.Linq;

namespace ZENTANOR.GH2.Components.Action
{
    [IoId("28f937dc-19e8-4db4-9d38-1ab48fb6a0a8")]
    public sealed class InsertCode : Component
    {
        private static readonly IIcon _icon = AbstractIcon.FromBitmap(Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.krlcmd.png", typeof(InsertCode)));

        protected override IIcon IconInternal => _icon;

        public InsertCode() :
          base(new Nomen(
              "Insert Code",
              "Inserts code into the generated robot program.",
              "ZENTANOR",
              "03 | Flow & Action",
              0,
              Rank.Senary,
              null))
        { }

        public InsertCode(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            // List access hands the full list to one Process call, and MustExist marks the input
            // as required.
            inputs.AddText("Code", "CODE", "Code to insert into the robot program.", Access.List, Requirement.MustExist);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Insert Code Command", "CMD", "ZENTANOR Command to insert the provided code.", Access.Item);
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItemArray(0, out string[] code);

            var cmd = new ZENTANOR.Core.Commands.Action.InsertCode();
            // ToList copies the array into a new list in input order, so three input lines become
            // one command with three entries.
            cmd.Code = code.ToList();
            access.SetItem(0, cmd);
        }
    }
}

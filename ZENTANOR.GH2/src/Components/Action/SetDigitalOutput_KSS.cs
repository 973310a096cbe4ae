/*
 * Defines a Grasshopper component that builds a SetVariable command for a digital output. Process
 * reads an integer ID and a boolean, names the variable after the ID and emits the command on the
 * single output.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;

namespace ZENTANOR.GH2.Components.Action
{
    /// <summary>
    /// A Grasshopper component that generates a command to set a robot variable.
    /// </summary>
    [IoId("cdcf308f-9095-4900-86f4-2e5e02f0018d")]
    public sealed class SetDigitalOutput_KSS : Component
    {
        private static readonly IIcon _icon = AbstractIcon.FromBitmap(Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.digitalio.png", typeof(SetDigitalOutput_KSS)));

        protected override IIcon IconInternal => _icon;

        public SetDigitalOutput_KSS() :
          base(new Nomen(
              "Set Digital Output (LANDALIA KSS)",
              "Set digital output for a LANDALIA KSS robot.",
              "ZENTANOR",
              "03 | Flow & Action",
              0,
              Rank.Senary,
              null))
        { }

        public SetDigitalOutput_KSS(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddInteger("Output ID", "ID", "ID of the digital output.", Access.Item);
            // The boolean stays a bool all the way into the command, unlike the analog component,
            // which passes its value as text.
            inputs.AddBoolean("Value", "VALUE", "Boolean value of the digital output.", Access.Item);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Set Variable Command", "VAR CMD", "ZENTANOR Command to set the value of a variable.", Access.Item);
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out int _id);
            access.GetItem(1, out bool _val);

            var cmd = new ZENTANOR.Core.Commands.Action.SetVariable();
            // The name is the ID wrapped in "$OUT[...]". ID 7 with VALUE true gives variable
            // "$OUT[7]" holding true, and VALUE false gives the same name holding false.
            cmd.VariableToSet = new ZENTANOR.Core.Classes.Variable("$OUT[" + _id.ToString() + "]",_val);
            access.SetItem(0, cmd);
        }
    }
}

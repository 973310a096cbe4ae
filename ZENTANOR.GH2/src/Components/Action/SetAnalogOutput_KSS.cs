/*
 * Defines a Grasshopper component that builds a SetVariable command for an analog output. Process
 * reads an integer ID and a number, formats them into a variable name and a text value, and emits
 * the command on the single output.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using System.Globalization;

namespace ZENTANOR.GH2.Components.Action
{
    /// <summary>
    /// A Grasshopper component that generates a command to set a robot variable.
    /// </summary>
    [IoId("b463e5b6-fb86-47c2-b13c-eba78ffaa76c")]
    public sealed class SetAnalogOutput_KSS : Component
    {
        private static readonly IIcon _icon = AbstractIcon.FromBitmap(Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.analogueio.png", typeof(SetAnalogOutput_KSS)));

        protected override IIcon IconInternal => _icon;

        public SetAnalogOutput_KSS() :
          base(new Nomen(
              "Set Analog Output (LANDALIA KSS)",
              "Set analog output for a LANDALIA KSS robot.",
              "ZENTANOR",
              "03 | Flow & Action",
              0,
              Rank.Senary,
              null))
        { }

        public SetAnalogOutput_KSS(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddInteger("Output ID", "ID", "ID of the analog output.", Access.Item);
            // Read as a double but later passed to the command as text, not as a number.
            inputs.AddNumber("Value", "VALUE", "Number value of the analog output.", Access.Item);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Set Variable Command", "VAR CMD", "ZENTANOR Command to set the value of a variable.", Access.Item);
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out int _id);
            access.GetItem(1, out double _val);

            var cmd = new ZENTANOR.Core.Commands.Action.SetVariable();
            // The name is the ID wrapped in "$ANOUT[...]", so ID 3 gives "$ANOUT[3]". The value is
            // formatted with the invariant culture, so 0.5 always becomes "0.5" and never "0,5" on
            // a system whose culture uses a decimal comma.
            cmd.VariableToSet = new ZENTANOR.Core.Classes.Variable("$ANOUT[" + _id.ToString() + "]", _val.ToString(CultureInfo.InvariantCulture));
            access.SetItem(0, cmd);
        }
    }
}

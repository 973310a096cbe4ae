/*
 * Defines a Grasshopper component that turns one number of seconds into a core Hold command.
 * Process reads the TIME input, copies it into a new command and emits that command as the single
 * CMD output, so each solve creates a fresh command object.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace ZENTANOR.GH2.Components.Action
{
    /// <summary>
    /// A Grasshopper component that generates a "Hold" command for a specified time.
    /// </summary>
    [IoId("56e7b280-890b-4c91-937f-1e06ab636baa")]
    public sealed class Hold : Component
    {
        /// <summary>
        /// Loaded once from the embedded resource and shared by every Hold instance through
        /// IconInternal.
        /// </summary>
        private static readonly IIcon _icon = AbstractIcon.FromBitmap(Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.Hold.png", typeof(Hold)));

        protected override IIcon IconInternal => _icon;

        public Hold() :
          base(new Nomen(
              "Hold",
              "Prompts the robot to stop for a time in seconds.",
              "ZENTANOR",
              "03 | Flow & Action",
              0,
              Rank.Senary,
              null))
        { }

        public Hold(IReader reader) : base(reader) { }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddNumber("Time (sec)", "TIME", "Time in seconds to wait.", Access.Item);
        }

        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Command to Hold", "CMD", "ZENTANOR Command to hold for a given time.", Access.Item);
        }

        protected override void Process(IDataAccess access)
        {
            access.GetItem(0, out double time);

            var cmd = new ZENTANOR.Core.Commands.Action.Hold();
            // Narrowed from double to float, which keeps about seven significant digits, so
            // 2.123456789 seconds is stored as roughly 2.123457.
            cmd.Time = (float)time;
            access.SetItem(0, cmd);
        }
    }
}

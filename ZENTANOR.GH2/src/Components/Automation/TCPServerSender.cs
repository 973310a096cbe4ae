using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.GH2.Static;

namespace ZENTANOR.GH2.Components.Automation
{
    /// <summary>
    /// A production-quality component to send data over a TCP server.
    /// It keeps the last received server reference to send through.
    /// </summary>
    [IoId("a970deab-84e1-41d6-a700-9ed55232afb7")]
    public sealed class TCPServerSender : Component
    {
        private static IIcon _icon;
        // The server instance received from the linked receiver component.
        private TcpJsonServer server;
        /// <summary>
        /// The icon is cached in a static field, so the license state is read only once, at first
        /// use; a later license change does not update the icon in that session.
        /// </summary>
        protected override IIcon IconInternal => _icon ??= CreateIcon();

        private static IIcon CreateIcon()
        {
            // Load the original icon
            var bmp = Bitmap.FromResource("ZENTANOR.GH2.Resources.tcp_send.png", typeof(TCPServerSender));

            // Check license
            var license = Configuration.LicenseState;
            // A missing license state is treated the same as a community or invalid one.
            if (license != null && license.IsValid && !license.IsCommunity)
            {
                return AbstractIcon.FromBitmap(bmp); // full license → normal icon
            }

            // Community or invalid → overlay lock
            var overlay = BitmapOperations.OverlayLockBadge(bmp);
            return AbstractIcon.FromBitmap(overlay);
        }

        public TCPServerSender() :
          base(new Nomen(
              "TCP Server: Sender",
              "Returns data to the client connected to linked 'TCP Server: Receiver' component. Requires license.",
              "ZENTANOR",
              "07 | Automation",
              1,
              Rank.Senary,
              null))
        { }

        public TCPServerSender(IReader reader) : base(reader) { }

        /// <summary>
        /// The main processing method of the component, executed each time the Grasshopper solution is computed.
        /// It sends the input data to the client connected to the referenced TCP server.
        /// </summary>
        protected override void Process(IDataAccess access)
        {
            // This check runs before the inputs are read, so without a full license the stored
            // server is never replaced.
            if (!Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.", "");
                return;
            }
            access.GetItem(0, out string data);
            access.GetItem(1, out TcpJsonServer serverReference);

            // A null reference keeps the previous server, so data still goes to the last linked
            // server after the input is disconnected.
            if (serverReference != null)
                this.server = serverReference;

            if (this.server != null && this.server.GetStatus().IsRunning)
            {
                // Blocks the solution until the send finishes, and send exceptions surface here.
                this.server.SendAsync(data).GetAwaiter().GetResult();
            }
        }

        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddText("Data", "DATA", "Data to send to the connected client.", Access.Item);
            inputs.AddGeneric("Server Reference", "REFERENCE", "Server Reference from the TCP Server: Receiver component.", Access.Item);
        }


        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddText("Debug", "DEBUG", "Debug information.", Access.Item);
        }
    }

}

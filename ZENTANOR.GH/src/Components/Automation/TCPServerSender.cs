/*
 * A Grasshopper component that pushes a text payload to the client of a TcpJsonServer, which it
 * receives through a generic input. The license is checked first, then the payload and server are
 * read, and a send happens only while the server reports that it is running. When no full license
 * is present, the icon is overlaid with a lock badge.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Static;
using System;
using System.Drawing;
using ZENTANOR.GH.Properties;

namespace ZENTANOR.GH.Components.Automation
{
    public class TCPServerSender : GH_Component
    {
        /// <summary>
        /// Refreshed from input 1 on every solve. If that read fails, the reference from the
        /// previous solve stays in this field.
        /// </summary>
        private TcpJsonServer server;
        private Bitmap _cachedIcon;

        public TCPServerSender()
          : base("TCP Server: Sender", "TCP SENDER",
              "Returns data to the client connected to linked 'TCP Server: Receiver' component. Requires license.",
              "ZENTANOR Preview", "07 | Automation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Data", "DATA", "Data", GH_ParamAccess.item);
            pManager.AddGenericParameter("Server Reference", "REFERENCE", "Server Reference", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Debug", "DEBUG", "Debug", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The license gate runs before any input is read, so unlicensed use only adds an error
            // message and produces nothing.
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            string input = string.Empty;

            if (!DA.GetData<string>(0, ref input))
                return;

            if (!DA.GetData<TcpJsonServer>(1, ref server))
                return;

            // A stopped or errored server is skipped silently. SendAsync itself returns false when
            // no client is connected.
            if (server != null)
                if (server.GetStatus().IsRunning)
                    server.SendAsync(input);
        }

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                {
                    return Resources.tcp_send;
                }
                else
                {
                    // The badged bitmap is composed once and then reused from _cachedIcon on later
                    // icon requests.
                    return _cachedIcon ?? (_cachedIcon = BitmapOperations.OverlayLockBadge(
                        Resources.tcp_send,
                        ZENTANOR.GH.Properties.Resources.member_watermark));
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("a970deab-84e1-41d6-a700-9ed55232afb7");
    }
}

using Grasshopper;
using Grasshopper.Kernel;
using ZENTANOR.GH.Static;
using ZENTANOR.Core.Primitives.Enums;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.UI;

namespace ZENTANOR.GH.Components.Automation
{
    using Action = System.Action;
    /// <summary>
    /// The Class defines the behavior of the TCP Server Receiver Component.
    /// </summary>
    public class TCPServerReceiver : GH_Component
    {
        /// <summary>
        /// Kept across solves so one server lives as long as the component and Enable stays true.
        /// </summary>
        private TcpJsonServer server;
        /// <summary>
        /// Set on the server's callback and cleared after output, so each message is written out
        /// only once.
        /// </summary>
        private bool newData = false;
        private System.Drawing.Bitmap? _cachedIcon;


        /// <summary>
        /// The Data string received from the connected client.
        /// </summary>
        private string dataReceived = string.Empty;


        /// <summary>
        /// Initializes a new instance of the TCPServerReceiver Component.
        /// </summary>
        public TCPServerReceiver()
          : base("TCP Server: Receiver", "TCP RECEIVER",
              "Creates a TCP server at a given port and outputs data received from " +
              "the connected client, formatted as a string. Requires license.",
              "ZENTANOR Preview", "07 | Automation")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Use the pManager object to register your input parameters.
            // You can often supply default values when creating parameters.
            // All parameters must have the correct access type. If you want
            // to import lists or trees of values, modify the ParamAccess flag.
            pManager.AddIntegerParameter("Port", "Port", "Port", GH_ParamAccess.item, 5005);
            // Off by default, so placing the component opens no port until Enable is set.
            pManager.AddBooleanParameter("Enable", "Enable", "Enable", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Reset", "Reset", "Reset", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// This method is called when the client has sent data.
        /// It sets the newData parameter to true, updates the
        /// dataReceived string and expires the Grasshopper solution
        /// if the component is not locked.
        /// </summary>
        /// <param name="dataJson">String representation of the JSON data
        /// message recieved.</param>
        internal void UpdateGH(string dataJson)
        {

            // Only the latest message is kept; messages that arrive before the next solve replace
            // the earlier ones.
            dataReceived = dataJson;

            newData = true;

            if (!Locked)
            {
                // A blank phase means no solution has run yet; expiring then is skipped and the
                // data waits for the next solve.
                if (Phase == GH_SolutionPhase.Blank)
                    return;

                var doc = OnPingDocument();

                if (doc != null)
                {
                    // Only the document on the active canvas is expired.
                    if (doc == Instances.ActiveCanvas?.Document)
                    {
                        // The callback comes from the server's side, so expiring is sent to the UI
                        // thread.
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(delegate
                        { ExpireSolution(true); }));
                    }
                }
            }
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Use the pManager object to register your output parameters.
            // Output parameters do not have default values, but they too must have
            // the correct access type.
            pManager.AddTextParameter("Debug", "DEBUG", "Debug", GH_ParamAccess.item);
            pManager.AddTextParameter("Data", "DATA", "Data", GH_ParamAccess.item);
            pManager.AddGenericParameter("Server Reference", "REFERENCE",
                "Server Reference. Connect to the 'TCP Server: Sender' component to " +
                "send data to the connected client.", GH_ParamAccess.item);
        }

        /// <summary>
        /// DataReceived method, called from the EventHandler when the connected client
        /// has sent data. It calls the UpdateGH method, to update the Grasshopper 
        /// component.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="json">String representation of the JSON data
        /// message recieved.</param>
        private void OnServerDataReceived(object sender, string json)
        {
            UpdateGH(json);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and
        /// store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            // Declare the variables to be used in our code.
            int port = 1234;
            bool enable = false;
            bool reset = false;

            // Get the values from the input parameters.
            if (!DA.GetData(0, ref port)) return;
            if (!DA.GetData(1, ref enable)) return;
            if (!DA.GetData(2, ref reset)) return;

            if (enable)
            {
                // A new server is made only when none is running, so a port change takes effect
                // only after the old server stops.
                if (server == null || !server.GetStatus().IsRunning)
                {
                    if (server != null)
                    {
                        server.DataReceived -= OnServerDataReceived;
                        server.Stop();
                        server.Dispose();
                    }
                    server = new TcpJsonServer(port);
                    // This handler is removed in RemovedFromDocument or when the server is replaced.
                    server.DataReceived += OnServerDataReceived;
                }
                else if (reset)
                {
                    // Reset acts only on a running server and restarts its client side rather than
                    // the whole server.
                    server.RestartClient();
                }

                // Debug and Data are set only when a message is waiting, so on other solves these
                // outputs are empty.
                if (newData)
                {
                    if (server != null)
                        DA.SetData(0, server.GetStatus().ToString());

                    DA.SetData(1, dataReceived);
                    newData = false;
                }
            }
            else
            {
                if (server != null && server.GetStatus().IsRunning)
                {
                    // Disabling stops and disposes the server but keeps the reference, so the
                    // running check above makes a new one next time.
                    server.Stop();
                    server.Dispose();
                }
            }           

            // The reference is output even when stopped or null, so connected Sender components
            // always get this value.
            DA.SetData(2, server);
        }

        /// <summary>
        /// Stops the server when the component is removed.
        /// </summary>
        /// <param name="document"></param>
        public override void RemovedFromDocument(GH_Document document)
        {
            if (server != null)
            {
                // Unsubscribed first so a late message cannot expire a component that is being
                // removed.
                server.DataReceived -= OnServerDataReceived;

                // Shutdown errors are swallowed so removal from the document always completes.
                try
                {
                    server.Stop();
                    server.Dispose();
                }
                catch (Exception)
                {
                }
            }

            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// The Exposure property controls where in the panel a component icon 
        /// will appear. There are seven possible locations (primary to septenary), 
        /// each of which can be combined with the GH_Exposure.obscure flag, which 
        /// ensures the component will only be visible on panel dropdowns.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (ZENTANOR.GH.Static.Configuration.HasFullLicense())
                    return ZENTANOR.GH.Properties.Resources.tcp_receive;
                return _cachedIcon ?? (_cachedIcon = ZENTANOR.GH.Static.BitmapOperations.OverlayLockBadge(
                    ZENTANOR.GH.Properties.Resources.tcp_receive,
                    ZENTANOR.GH.Properties.Resources.member_watermark));
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Documents find the component by this id; changing it would break saved files.
            get { return new Guid("1E4EA0E3-D088-4932-82E2-0D4143B2C537"); }
        }     
    }
}

using System;
using ZENTANOR.Core.Primitives;
using Grasshopper.Kernel;
using ZENTANOR.Core.Geometry;
using Rhino.Geometry;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Params;

namespace ZENTANOR.GH.Components.Tools
{
    /// <summary>
    /// [FANUC] Frame via XYZWPR
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromXYZWPR : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromXYZWPR" /> class.
        /// </summary>
        public FrameFromXYZWPR()
          : base("[FANUC] Frame via XYZWPR", "[FANUC] XYZ WPR",
              "For FANUC: Defines a frame via XYZWPR. The frame number is the number the controller carries: the UTOOL number for a tool, the UFRAME number for a base.",
              "ZENTANOR Preview", "05 | Tools")
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager">
        /// The <see cref="T:GH_Component.GH_InputParamManager" /> to register parameters with.
        /// </param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("X", "X", "X in mm.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Y", "Y", "Y in mm.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Z", "Z", "Z in mm.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("W", "W", "W in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("P", "P", "P in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("R", "R", "R in degrees.", GH_ParamAccess.item, 0.0);
            // The default frame number is 1. A value of 0 is accepted and passed through as the ID
            // "0".
            pManager.AddIntegerParameter("Frame Number", "FRAME NR", "Frame number on the controller: the UTOOL number for a tool (0 = no tool), the UFRAME number for a base (0 = world).", GH_ParamAccess.item, 1);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        /// <param name="pManager">
        /// The <see cref="T:GH_Component.GH_OutputParamManager" /> to register parameters with.
        /// </param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Frame defining the XYZWPR values of a tool or base.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "PLN", "Plane representing the defined XYZWPR values.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0.0, y = 0, z = 0.0, w = 0.0, p = 0.0, r = 0.0;
            int frame_id = 0;

            if (!DA.GetData(0, ref x)) return;
            if (!DA.GetData(1, ref y)) return;
            if (!DA.GetData(2, ref z)) return;
            if (!DA.GetData(3, ref w)) return;
            if (!DA.GetData(4, ref p)) return;
            if (!DA.GetData(5, ref r)) return;
            if (!DA.GetData(6, ref frame_id)) return;


            // The W, P, R inputs go into the last three rotation slots in reverse order, as r, p,
            // w. Swapping them back changes every FANUC frame produced.
            CartesianPosition frame = new CartesianPosition((float)x, (float)y, (float)z, (float)r, (float)p, (float)w);
            // The integer frame number becomes the ID string, for example UTOOL 3 gives "3".
            frame.Id = frame_id.ToString();

            // The plane output is derived from the same matrix as the frame, so it reflects the
            // reordered rotation above.
            var plane = new CoordinateSystem(frame.Matrix);

            DA.SetData(0, new Params.Frame(frame));
            DA.SetData(1, Converters.Geometry.ToPlane(plane));
        }

        /// <summary>
        /// Gets the exposure.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the icon that will be visible on the component.
        /// </summary>
        /// <value>
        /// An <see cref="T:Bitmap" /> object that represents the icon.
        /// </value>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.prcframe;

        /// <summary>
        /// Gets the GUID of this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{a9f61f6d-b8de-41d8-9fb1-ca3a4e83dbad}");

        #endregion
    }
}

using System;
using System.Collections.Generic;
using ZENTANOR.Core.Primitives;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using Rhino.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Params;
using Mesh = Rhino.Geometry.Mesh;

namespace ZENTANOR.GH.Components.Tools
{
    /// <summary>
    /// Frame via Plane.
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromPlane : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromPlane" /> class.
        /// </summary>
        public FrameFromPlane()
          : base("Frame via Plane", "Frame", "Defines a frame via a plane.",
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
            pManager.AddPlaneParameter("Plane", "PLN", "Plane.", GH_ParamAccess.item);
            pManager.AddTextParameter("Frame ID", "FRAME ID", "Frame ID.", GH_ParamAccess.item, "6");
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        /// <param name="pManager">
        /// The <see cref="T:GH_Component.GH_OutputParamManager" /> to register parameters with.
        /// </param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Frame defining the XYZABC values of a tool or base.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Plane plane = new Plane();
            string frame_id = "0";

            List<Mesh> meshes = new List<Mesh>() { };

            // A plane is required and has no default, so with nothing connected the component
            // outputs nothing.
            if (!DA.GetData(0, ref plane)) return;
            // Frame ID defaults to "6" and is stored as given, without parsing, so any text is
            // accepted.
            if (!DA.GetData(1, ref frame_id)) return;


            // The plane is converted through the core coordinate system type, and no plane is
            // output because the input already is one.
            CartesianPosition frame = new CartesianPosition(Converters.Geometry.ToCS(plane));
            frame.Id = frame_id;

            DA.SetData(0, new Params.Frame(frame));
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
        public override Guid ComponentGuid => new Guid("{06f2b54d-7a52-4f3c-8070-c9e7aa5a2e2a}");

        #endregion
    }
}

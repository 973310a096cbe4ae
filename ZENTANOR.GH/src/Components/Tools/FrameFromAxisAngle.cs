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
    /// [UR] Frame via Axis Angle.
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromAxisAngle : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromAxisAngle" /> class.
        /// </summary>
        public FrameFromAxisAngle()
          : base("[UR] Frame via XYZ RxRyRz", "[UR] XYZ RxRyRz",
              "For UR: Defines a frame via an origin (XYZ) and an orientation in the Axis Angle format, as used by UR.",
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
            pManager.AddNumberParameter("RX", "RX", "RX in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("RY", "RY", "RY in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("RZ", "RZ", "RZ in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddTextParameter("Frame ID", "FRAME ID", "Frame ID (optional).", GH_ParamAccess.item, "");
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        /// <param name="pManager">
        /// The <see cref="T:GH_Component.GH_OutputParamManager" /> to register parameters with.
        /// </param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Frame defining the position and orientation of a tool or base.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "PLN", "Plane representing the defined XYZABC values.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0.0, y = 0, z = 0.0, a = 0.0, b = 0.0, c = 0.0;
            string frame_id = "";

            List<Mesh> meshes = new List<Mesh>() { };

            // All seven inputs have defaults, so a false return only occurs when an input is wired
            // but yields no data. In that case no frame or plane is output.
            if (!DA.GetData(0, ref x)) return;
            if (!DA.GetData(1, ref y)) return;
            if (!DA.GetData(2, ref z)) return;
            if (!DA.GetData(3, ref a)) return;
            if (!DA.GetData(4, ref b)) return;
            if (!DA.GetData(5, ref c)) return;
            if (!DA.GetData(6, ref frame_id)) return;


            // The position and the axis-angle rotation are narrowed from double to float, so very
            // large millimetre values lose precision.
            var axisAngle = new AxisAngle((float)x, (float)y, (float)z, (float)a, (float)b, (float)c);
            CartesianPosition frame = new CartesianPosition(axisAngle);
            // The Frame ID arrives as a string, so ToString only copies it. Its default is empty,
            // unlike the "6" used by the other frame components.
            frame.Id = frame_id.ToString();

            // The plane output is derived from the same matrix as the frame, so the two outputs
            // always agree.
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
        public override Guid ComponentGuid => new Guid("{346ee398-8c8d-43f6-9e4f-f8a17be179f8}");

        #endregion
    }
}

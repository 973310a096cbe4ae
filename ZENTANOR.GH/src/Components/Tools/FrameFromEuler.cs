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
    /// [LANDALIA] Frame via Euler
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromEuler : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromEuler" /> class.
        /// </summary>
        public FrameFromEuler()
          : base("[LANDALIA] Frame via XYZABC", "[LANDALIA] XYZ ABC", "For LANDALIA: Defines a frame via XYZABC.",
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
            pManager.AddNumberParameter("A", "A", "A in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("B", "B", "B in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("C", "C", "C in degrees.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Frame Number", "FRAME NR", "Frame number.", GH_ParamAccess.item, 6);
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
            pManager.AddPlaneParameter("Plane", "PLN", "Plane representing the defined XYZABC values.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0.0, y = 0, z = 0.0, a = 0.0, b = 0.0, c = 0.0;
            int frame_id = 0;

            List<Mesh> meshes = new List<Mesh>() { };

            if (!DA.GetData(0, ref x)) return;
            if (!DA.GetData(1, ref y)) return;
            if (!DA.GetData(2, ref z)) return;
            if (!DA.GetData(3, ref a)) return;
            if (!DA.GetData(4, ref b)) return;
            if (!DA.GetData(5, ref c)) return;
            // Frame Number is an integer input with a default of 6. Non-integer text on this input
            // fails the GetData call and stops the solve.
            if (!DA.GetData(6, ref frame_id)) return;


            // A, B and C are passed straight into the CartesianPosition constructor in input
            // order, and all six values are narrowed to float.
            CartesianPosition frame = new CartesianPosition((float)x, (float)y, (float)z, (float)a, (float)b, (float)c);
            // The frame ID is the decimal string of the number, for example 6 becomes "6".
            frame.Id = frame_id.ToString();

            // The plane output is built from the frame matrix, so it reflects the float-rounded
            // values rather than the raw inputs.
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
        public override Guid ComponentGuid => new Guid("{3a50a5b4-7b83-47eb-bae0-6d229140f8ff}");

        #endregion
    }
}

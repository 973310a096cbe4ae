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
    /// [NEURA] Frame via RPY
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromRPY : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromRPY" /> class.
        /// </summary>
        public FrameFromRPY()
          : base("[NEURA] Frame via XYZRPY", "[NEURA] XYZ RPY", "For Neura: Defines a frame via XYZABC (RPY).",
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
            pManager.AddTextParameter("Frame ID", "FRAME ID", "Frame ID, e.g. the base number for a LANDALIA robot.", GH_ParamAccess.item, "6");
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
            string frame_id = "0";

            List<Mesh> meshes = new List<Mesh>() { };

            if (!DA.GetData(0, ref x)) return;
            if (!DA.GetData(1, ref y)) return;
            if (!DA.GetData(2, ref z)) return;
            if (!DA.GetData(3, ref a)) return;
            if (!DA.GetData(4, ref b)) return;
            if (!DA.GetData(5, ref c)) return;
            // Like the other frame components, all inputs have defaults. A false return only comes
            // from wired inputs that carry no data.
            if (!DA.GetData(6, ref frame_id)) return;


            // A, B and C are handed to the RPY type in input order, so the RPY convention is
            // applied in the core rather than here. All values are narrowed to float.
            var rpy = new RPY((float)x, (float)y, (float)z, (float)a, (float)b, (float)c);
            CartesianPosition frame = new CartesianPosition(rpy);
            // The string ID is stored as given. The "0" initialiser is replaced by the input
            // default "6".
            frame.Id = frame_id.ToString();

            // The plane output is built from the computed frame matrix, so it matches the Frame
            // output.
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
        public override Guid ComponentGuid => new Guid("{800dbd8c-3010-4d28-8049-22c4c2361363}");

        #endregion
    }
}

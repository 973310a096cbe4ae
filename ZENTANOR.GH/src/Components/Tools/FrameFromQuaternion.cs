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
    /// [ABB] Frame via Quaternion
    /// </summary>
    /// <seealso cref="T:GH_Component.GH_Component" />
    public class FrameFromQuaternion : GH_Component
    {
        #region Constructors, Destructors 

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameFromQuaternion" /> class.
        /// </summary>
        public FrameFromQuaternion()
          : base("[ABB] Frame via Quaternion", "[ABB] XYZ Q1-4", "For ABB: Defines a frame via XYZ Q1-Q4.",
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
            pManager.AddNumberParameter("Q1", "Q1", "Q1.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Q2", "Q2", "Q2.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Q3", "Q3", "Q3.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Q4", "Q4", "Q4.", GH_ParamAccess.item, 0.0);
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
            double x = 0.0, y = 0, z = 0.0, q1 = 0.0, q2 = 0.0, q3 = 0.0, q4 = 0.0;
            string frame_id = "0";

            List<Mesh> meshes = new List<Mesh>() { };

            if (!DA.GetData(0, ref x)) return;
            if (!DA.GetData(1, ref y)) return;
            if (!DA.GetData(2, ref z)) return;
            if (!DA.GetData(3, ref q1)) return;
            if (!DA.GetData(4, ref q2)) return;
            if (!DA.GetData(5, ref q3)) return;
            if (!DA.GetData(6, ref q4)) return;
            // Every input has a default, so these checks only fail when a connected input supplies
            // no data.
            if (!DA.GetData(7, ref frame_id)) return;


            // The position and the four quaternion values are passed in input order, Q1 to Q4. No
            // normalisation happens here, so the default of all zeros reaches the constructor
            // unchanged.
            var quaternion = new ZENTANOR.Core.Primitives.Quaternion((float)x, (float)y, (float)z, (float)q1, (float)q2, (float)q3, (float)q4);
            CartesianPosition frame = new CartesianPosition(quaternion);
            // The text ID is stored unchanged. Its default "6" comes from the input registration,
            // not from the local "0".
            frame.Id = frame_id.ToString();

            // The plane output is derived from the frame matrix, so whatever the core does with a
            // non-unit quaternion shows up in both outputs alike.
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
        public override Guid ComponentGuid => new Guid("{1fe47f97-1aa1-483c-b113-186e409779af}");

        #endregion
    }
}

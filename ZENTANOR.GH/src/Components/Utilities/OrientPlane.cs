using System;
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.GH.Static;

namespace ZENTANOR.GH.Components.Utilities
{
    /// <summary>
    /// Grasshopper component that reorients one plane per solution by rotating it about its own
    /// normal.
    /// </summary>
    public class OrientPlane : GH_Component
    {
        public OrientPlane() : base("Orient Plane", "ORIENT", "Rotates a plane around its Z-axis so that the positive X axis faces away from a given point.", "ZENTANOR Preview", "06 | Utilities") { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Plane", "PLN", "Plane to orient towards point", GH_ParamAccess.item);
            pManager.AddPointParameter("Orient Point", "OPOINT", "Point to orient to.", GH_ParamAccess.item);

        }

        /// <summary>
        /// Registers the output parameters for this instance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Oriented Plane", "PLN", "Oriented Plane", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object can be used to retrieve data from input parameters and 
        /// to store data in output parameters.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Point3d ptTest = new Rhino.Geometry.Point3d();
            Rhino.Geometry.Plane pnIn = new Rhino.Geometry.Plane();

            // Both inputs are required; if either is missing the solution stops and the output
            // stays empty.
            if (!DA.GetData(0, ref pnIn)) return;
            if (!DA.GetData(1, ref ptTest)) return;

            // The plane goes to OrientCS as a coordinate system and the point as a vector, and the
            // result is converted back to a Rhino plane.
            Rhino.Geometry.Plane pnOut = Converters.Geometry.ToPlane(Library.Utility.Geometry.OrientCS(Converters.Geometry.ToCS(pnIn), Converters.Geometry.ToVector3(ptTest)));

            DA.SetData(0, pnOut);
        }

        /// <summary>
        /// Provides an Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.orienttopt;
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;
        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Grasshopper identifies placed components by this ID, so changing it breaks existing
            // definitions.
            get { return new Guid("63ace25a-228e-4d6a-b34d-a9ccc69a037c"); }
        }
    }
}

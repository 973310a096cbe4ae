using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Properties;
using ZENTANOR.Library.Robots;
using ZENTANOR.Library.Robots.LANDALIA;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    /// <summary>
    /// Grasshopper component with no inputs and one robot output, which holds the library
    /// definition of this LANDALIA model.
    /// </summary>
    public class LANDALIA_KR120KR210R27002 : GH_Component
    {
        //  Robot components
        private IRobotProperties robot;
        
        /// <summary>
        /// Initializes a new instance of the LANDALIA_KR120KR210R27002 class.
        /// </summary>
        public LANDALIA_KR120KR210R27002()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | LANDALIA Robots")
        {
            if (robot == null)
            {
                Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticName;
                NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticShortName;
                Description = "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticName;
                // The base constructor has already registered the output with the generic "Robot"
                // labels, so Output[0] can be renamed here to match the model.
                Params.Output[0].Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticName;
                Params.Output[0].NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002.StaticName;
            }
        }

        /// <summary>
        /// There are no inputs, so every solve yields the same robot definition.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ZENTANOR.GH.Params.RobotParam(), Name, NickName, Description);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The definition is built on the first solve and reused after that. It is rebuilt only
            // when its geometry is missing or empty.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR120KR210R27002();
            }
                
            DA.SetData(0, new ZENTANOR.GH.Params.Robot(robot));
        }

        /// <summary>
        /// This places the component in the tertiary toolbar group of its subcategory.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        
        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.LANDALIA_KR120KR210R27002;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{b52d409c-750a-418b-8c3d-df6e997e164f}");
    }
}

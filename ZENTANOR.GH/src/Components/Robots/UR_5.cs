using Grasshopper.Kernel;
using ZENTANOR.GH.Properties;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Provides a way of defining a robot, so that components may influence
    /// settings reflected on the controller.
    /// </summary>
    public class UR_5 : GH_Component
    {
        /// <summary>
        /// Cached definition reused across solutions; it is rebuilt only while null or while it has
        /// no geometry.
        /// </summary>
        private Core.Interfaces.IRobotProperties robot = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="UR_5"/> class.
        /// </summary>
        public UR_5()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // Always true here because the field starts null; the renaming runs once, after the
            // base constructor has registered the output parameter.
            if (robot == null)
            {
                Name = Library.Robots.UR.UR_5.StaticName;
                NickName = Library.Robots.UR.UR_5.StaticShortName;
                Description = "Robot definition of " + Library.Robots.UR.UR_5.StaticName;
                // Output index 0 already exists because the base constructor ran
                // RegisterOutputParams with the generic name.
                Params.Output[0].Name = Library.Robots.UR.UR_5.StaticName;
                Params.Output[0].NickName = Library.Robots.UR.UR_5.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + Library.Robots.UR.UR_5.StaticName;
            }
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        /// <param name="pManager"></param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Params.RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // An empty Geometry array counts as missing, so the definition is recreated rather
            // than output without geometry.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new Library.Robots.UR.UR_5();
            }
            // Each solve wraps the same cached definition instance until it is rebuilt.
            DA.SetData(0, new Params.Robot(robot));
        }

        /// <summary>
        /// Gets the exposure level for this component. The exposure level determines in which
        /// parts of the Grasshopper interface the component is visibile.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quinary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.UR57E_24px;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{9baf57dd-1a9f-440c-b661-a875d68da313}");
    }
}

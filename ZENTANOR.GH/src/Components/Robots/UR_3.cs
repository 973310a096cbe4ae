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
    public class UR_3 : GH_Component
    {
        /// <summary>
        /// Cached definition reused across solutions; it is rebuilt only while null or while it has
        /// no geometry, so a loaded definition is not recreated on every solve.
        /// </summary>
        private Core.Interfaces.IRobotProperties robot = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="UR_3"/> class.
        /// </summary>
        public UR_3()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // Always true here because the field starts null; the renaming runs once per instance,
            // after the base constructor has already registered the output parameter.
            if (robot == null)
            {
                Name = Library.Robots.UR.UR_3.StaticName;
                NickName = Library.Robots.UR.UR_3.StaticShortName;
                Description = "Robot definition of " + Library.Robots.UR.UR_3.StaticName;
                // Params.Output[0] exists at this point because the base constructor calls
                // RegisterOutputParams, which adds the single output under the generic name before
                // it is replaced.
                Params.Output[0].Name = Library.Robots.UR.UR_3.StaticName;
                Params.Output[0].NickName = Library.Robots.UR.UR_3.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + Library.Robots.UR.UR_3.StaticName;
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
            // Name, NickName and Description still hold the generic values passed to the base
            // constructor; the constructor overwrites them afterwards.
            pManager.AddParameter(new Params.RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the method that actually does the work.
        /// </summary>
        /// <param name="DA">The DA object is used to retrieve from inputs and store in outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Rebuild when nothing is cached or the cached definition carries no geometry, so an
            // empty Geometry array is treated the same as a missing robot.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new Library.Robots.UR.UR_3();
            }
            // A new wrapper is made on each solve, but the wrapped definition object is the same
            // cached instance until it is rebuilt.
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
        protected override System.Drawing.Bitmap Icon => Resources.UR3_24px;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("{e3fc2bc2-02da-4d9b-b094-0e9a269df138}");
    }
}

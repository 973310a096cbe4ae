/*
 * Turns one library robot model into a Grasshopper component that has no inputs and outputs that
 * model. The constructor copies the library class's static name and short name onto the component
 * and its only output. SolveInstance keeps the constructed model in a field and only rebuilds it
 * when it is missing or its geometry array is null or empty.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using ZENTANOR.Library.Robots.LANDALIA;
using System;
using System.Drawing;

namespace ZENTANOR.GH.Components.Robots
{
    using Core = ZENTANOR.Core;
    /// <summary>
    /// Grasshopper component that outputs a ready-made LANDALIA_LBR7R800 robot definition. It has no
    /// inputs.
    /// </summary>
    public class LANDALIA_LBR7R800 : GH_Component
    {
        /// <summary>
        /// Cached robot model. It is created lazily in SolveInstance and kept across solutions.
        /// </summary>
        private Core.Interfaces.IRobotProperties robot = null;

        public LANDALIA_LBR7R800()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | LANDALIA Robots")
        {
            if (this.robot == null)
            {
                this.Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticName;
                this.NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticShortName;
                this.Description = "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticName;
                // Output 0 was registered by the base constructor before this body ran, under the
                // generic name, nickname and description. It is renamed here.
                this.Params.Output[0].Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticName;
                this.Params.Output[0].NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticShortName;
                this.Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800.StaticName;
            }
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), this.Name, this.NickName, this.Description, GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A null model or a null or zero-length Geometry array triggers a fresh library
            // instance; any other state keeps the existing one.
            if (this.robot == null || this.robot.Geometry == null || this.robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.LANDALIA.LANDALIA_LBR7R800();
            }

            DA.SetData(0, new Robot(this.robot));
        }

        /// <summary>
        /// Shows the component in the first section of its panel group.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.LANDALIA_LBR7R800;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get
            { return new Guid("{91c2ef05-4a07-408b-a727-dd586f24ab8e}"); }
        }
    }
}

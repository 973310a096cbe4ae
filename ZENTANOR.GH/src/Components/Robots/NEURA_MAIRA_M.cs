/*
 * Wraps a single predefined robot model as an input-free Grasshopper component with one robot
 * output. Construction swaps the generic component and output names for the library class's static
 * names. Each solution reuses a model kept in a field, rebuilding it only when it is absent or
 * lacks geometry, and sends it out in a new wrapper.
 */
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using ZENTANOR.Library.Robots.NEURA;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    using Core = ZENTANOR.Core;
    public class NEURA_MAIRA_M : GH_Component
    {
        /// <summary>
        /// Library model kept between solutions of this component instance.
        /// </summary>
        private Core.Interfaces.IRobotProperties robot = null;

        public NEURA_MAIRA_M()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // The field initializer runs before the constructor body, so robot is null here and
            // the static names are applied at construction.
            if (this.robot == null)
            {
                this.Name = ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName;
                this.NickName = ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticShortName;
                this.Description = "Robot definition of " + ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName;
                // The output was registered by the base constructor under the generic names, so it
                // can be renamed here.
                this.Params.Output[0].Name = ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName;
                this.Params.Output[0].NickName = ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticShortName;
                this.Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M.StaticName;
            }

        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), this.Name, this.NickName, this.Description, GH_ParamAccess.item);
        }

        private void InitializeRobot()
        {
            robot = new ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M();
            this.Name = robot.Name;
            this.NickName = robot.ShortName;
            this.Description = "Robot definition of " + robot.Name;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The model is rebuilt when missing or when its Geometry is null or of length 0.
            if (this.robot == null || this.robot.Geometry == null || this.robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.NEURA.NEURA_MAIRA_M();
            }

            DA.SetData(0, new Robot(this.robot));
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.NEURA_MAIRA_M_24px;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("{db8b115d-6f52-4ea3-95c8-16eb70451518}"); }
        }
    }
}

/*
 * Outputs a fixed FANUC robot definition from the library through a Grasshopper component that has
 * no inputs. The constructor renames the component and its one output from the library class's
 * static names. SolveInstance creates the library robot only when the cached field is empty or has
 * no geometry, then passes it to output 0 inside a new Robot object on every solution.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Properties;
using ZENTANOR.Library.Robots.FANUC;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    public class FANUC_R2000iC_165F : GH_Component
    {
        //  Robot components
        private IRobotProperties robot;
        
        /// <summary>
        /// Initializes a new instance of the FANUC_R2000iC_165F class.
        /// </summary>
        public FANUC_R2000iC_165F()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // The robot field is always null at this point in construction, so the relabelling
            // below always happens.
            if (robot == null)
            {
                Name = ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticName;
                NickName = ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticShortName;
                Description = "Robot definition of " + ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticName;
                // Index 0 is valid because Grasshopper's base constructor has already run
                // RegisterOutputParams, which added the output with the generic labels. These
                // lines swap in the model's names.
                Params.Output[0].Name = ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticName;
                Params.Output[0].NickName = ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F.StaticName;
            }
        }

        /// <summary>
        /// No inputs are registered, so every solution produces the same definition.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ZENTANOR.GH.Params.RobotParam(), Name, NickName, Description);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // An empty Geometry array is treated the same as no robot, so the definition is
            // rebuilt. A populated one is kept across solutions.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.FANUC.FANUC_R2000iC_165F();
            }

            DA.SetData(0, new ZENTANOR.GH.Params.Robot(robot));
        }

        /// <summary>
        /// Groups the component in the secondary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.R2000ic165F_24px;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{fb1adf24-0c37-48f3-a44f-fd2f0d124129}");
    }
}

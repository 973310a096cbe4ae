/*
 * Outputs a fixed FANUC robot definition from the library through a Grasshopper component that has
 * no inputs. The constructor relabels the component and its single output using the library
 * class's static names. SolveInstance builds the library robot on first use, keeps it in a field,
 * and on each solution sends it to output 0 in a new Robot object.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Properties;
using ZENTANOR.Library.Robots.FANUC;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    public class FANUC_M2000iA_2300 : GH_Component
    {
        //  Robot components
        private IRobotProperties robot;
        
        /// <summary>
        /// Initializes a new instance of the FANUC_M2000iA_2300 class.
        /// </summary>
        public FANUC_M2000iA_2300()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // The field is still unassigned during construction, so this block runs for every new
            // instance.
            if (robot == null)
            {
                Name = ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticName;
                NickName = ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticShortName;
                Description = "Robot definition of " + ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticName;
                // Grasshopper registers the output in the base constructor, under the generic
                // "Robot"/"ROBOT" labels. That is why index 0 already exists here, and these lines
                // replace those labels with the model's names.
                Params.Output[0].Name = ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticName;
                Params.Output[0].NickName = ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300.StaticName;
            }
        }

        /// <summary>
        /// With no inputs, the output depends only on the cached field.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ZENTANOR.GH.Params.RobotParam(), Name, NickName, Description);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A new robot is built when nothing is cached or the cached one has no geometry.
            // Otherwise every later solution reuses the same definition.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300();
            }

            DA.SetData(0, new ZENTANOR.GH.Params.Robot(robot));
        }

        /// <summary>
        /// Places the component in the secondary section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.M2000iA_2300_24px;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{e5eb5f5c-af6f-4d07-9644-287e8d7c1f6d}");
    }
}

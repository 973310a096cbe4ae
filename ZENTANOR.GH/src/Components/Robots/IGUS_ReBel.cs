/*
 * Outputs a fixed IGUS robot definition from the library through a Grasshopper component that has
 * no inputs. The constructor takes the component and output labels from the library class's static
 * names. SolveInstance lazily creates and caches the library robot, then sends it to output 0 in a
 * new Robot object. InitializeRobot is a second way to fill the cache, one that reads names from
 * the robot instance instead of the static members.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Properties;
using ZENTANOR.Library.Robots.IGUS;
using System;

namespace ZENTANOR.GH.Components.Robots
{
    public class IGUS_ReBel : GH_Component
    {
        //  Robot components
        private IRobotProperties robot;
        
        /// <summary>
        /// Initializes a new instance of the IGUS_ReBel class.
        /// </summary>
        public IGUS_ReBel()
          : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
        {
            // The field cannot be set yet during construction, so this condition always holds
            // here.
            if (robot == null)
            {
                Name = ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticName;
                NickName = ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticShortName;
                Description = "Robot definition of " + ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticName;
                // The output already exists because Grasshopper registers parameters inside the
                // base constructor, using the generic labels passed to it. These lines rename it
                // to match the model.
                Params.Output[0].Name = ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticName;
                Params.Output[0].NickName = ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticShortName;
                Params.Output[0].Description = "Robot definition of " + ZENTANOR.Library.Robots.IGUS.IGUS_ReBel.StaticName;
            }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ZENTANOR.GH.Params.RobotParam(), Name, NickName, Description);
        }

        /// <summary>
        /// Creates the robot and copies its instance Name and ShortName into the component's own
        /// labels. Unlike the constructor, it leaves output 0's labels as they are.
        /// </summary>
        private void InitializeRobot()
        {
            robot = new ZENTANOR.Library.Robots.IGUS.IGUS_ReBel();
            Name = robot.Name;
            NickName = robot.ShortName;
            Description = "Robot definition of " + robot.Name;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The robot is rebuilt only when none is cached or its Geometry array is null or
            // empty, so a loaded definition is kept between solutions.
            if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
            {
                robot = new ZENTANOR.Library.Robots.IGUS.IGUS_ReBel();
            }

            DA.SetData(0, new ZENTANOR.GH.Params.Robot(robot));
        }

        /// <summary>
        /// Puts the component in the tertiary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Gets the Icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.IGUS_ReBel;

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{2c5c510a-84c2-48de-b726-acbe17db1c10}");
    }
}

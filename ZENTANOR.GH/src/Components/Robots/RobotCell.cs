/*
 * Attaches cell geometry to a robot model for visualization. SolveInstance needs both the robot
 * and a collision-geometry input, and it stops when NotPersisted.CollisionRestored returns false.
 * It then builds a new CustomRobotProperties from the robot, carries over the mesh-source flag,
 * sets CellGeometry and outputs the result.
 */
using Eto.Forms;
using Grasshopper.Kernel;
using ZENTANOR.GH.Params;
using System;
using System.Drawing;

namespace ZENTANOR.GH.Components.Robots
{
    using Core = ZENTANOR.Core;
    public class RobotCell : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the RobotCell class.
        /// </summary>
        public RobotCell()
          : base("Robot Cell", "CELL", "Set robot cell geometry. Used for visualization ", "ZENTANOR Preview", "04 | Other Robots")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to modify.", GH_ParamAccess.item);
            pManager.AddParameter(new CollisionGeometryParam(), "Cell Geometry", "CELL", "Use the Collision Geometry Builder to generate the robot cell geometry.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Modified Robot", "ROBOT", "Modified Robot.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Robot robot = null;
            CollisionGeometry cellGeometry = null;
            // Both inputs are required; a missing one ends the solution with no output.
            if (!DA.GetData(0, ref robot)) return;
            if (!DA.GetData(1, ref cellGeometry)) return;
            // When CollisionRestored returns false the solution stops here with no output.
            if (!ZENTANOR.GH.Params.NotPersisted.CollisionRestored(this, cellGeometry, "The Cell Geometry input")) return;

            var modifiedRobot = new Core.Classes.CustomRobotProperties(robot.Value);
            // An input that is already CustomRobotProperties passes on its own
            // UseMeshesFromInstance flag. Any other robot gets true only when its Instance string
            // is non-empty. Example: a library robot with an empty Instance yields false.
            modifiedRobot.UseMeshesFromInstance = robot.Value is Core.Classes.CustomRobotProperties original ? original.UseMeshesFromInstance : !string.IsNullOrEmpty(robot.Value.Instance);
            // The assigned cell geometry replaces whatever CellGeometry the new properties object
            // held.
            modifiedRobot.CellGeometry = cellGeometry.Value;

            DA.SetData(0, new Robot(modifiedRobot));
        }

        /// <summary>
        /// Puts the component in the eighth section of its panel group.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.octonary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.robot_cell;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("{5a71f18f-312d-42fc-832b-7cf1a2b515b9}"); }
        }
    }
}

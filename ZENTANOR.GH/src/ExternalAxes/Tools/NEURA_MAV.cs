/*
 * Puts a robot of the required family on a mobile platform axis. It clones the input robot for
 * modification and carries over its data, collision geometry and tool dictionary. Each existing
 * external axis is cloned, and a new MAV500 axis is appended last. The output is only set after
 * the family check passes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.ExternalAxes.NEURA;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Robot = ZENTANOR.GH.Params.Robot;


namespace ZENTANOR.GH.ExternalAxes.Tools
{
    public class NEURA_MAV : GH_Component
    {
        public NEURA_MAV() : base("NEURA MAV-500", "MAV-500",
            "Definition of the NEURA AGV MAV-500. Requires license.",
            "ZENTANOR Preview", "04 | Other Robots")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be mounted on the NEURA MAV500 AGV.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot on MAV500", "MAV500", "Robot on MAV500 AGV.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            Robot _robot = null;
            // No robot, or a null value, ends the solve with no output.
            if (!DA.GetData(0, ref _robot) || _robot?.Value == null) { return; }
            Robot outputRobot = new Robot {
                Value = ZENTANOR.Core.Classes.CustomRobotProperties.CloneForModification(_robot.Value)
            };
            outputRobot.Value.Data = _robot.Value.Data;

            if (!CustomKinematics.IsFamily(_robot.Value, "NEURA"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The robot is not a NEURA robot.");
                return;
            }
            // Collision geometry and tool dictionary are assigned straight from the input robot,
            // like Data above, while external axes go through Clone one by one.
            outputRobot.Value.CollisionGeometry = _robot.Value.CollisionGeometry;
            outputRobot.Value.ToolDictionary = _robot.Value.ToolDictionary;
            // A null axis array becomes an empty one, so the list step below always has an array
            // to read.
            if (_robot.Value.ExternalAxes != null)
                outputRobot.Value.ExternalAxes = _robot.Value.ExternalAxes.Select(axis => axis.Clone()).ToArray();
            else
                outputRobot.Value.ExternalAxes = new ExternalAxis[0];
            var axes = outputRobot.Value.ExternalAxes.ToList();
            // The platform is appended after any existing axes: a robot with one rail axis leaves
            // with two, with the MAV500 second.
            axes.Add(new NEURA_MAV500());
            outputRobot.Value.ExternalAxes = axes.ToArray();
            // The modified value is wrapped in a fresh Robot rather than returning outputRobot
            // itself.
            DA.SetData(0, new Robot(outputRobot.Value));
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        private Bitmap _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Resources.MAV500_24px;
                // The badged icon is built once per instance and reused.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.MAV500_24px, Resources.member_watermark);
            }
        }

        /// <summary>
        /// The GUID stays fixed so saved definitions keep finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4562fa7c-ed8e-4859-9933-b48a12728703");
    }
}

/*
 * Produces an edited version of an incoming robot model, with new axis limits, axis speeds, root
 * coordinate system or name. SolveInstance first checks for a full license. It then reads the
 * robot and the optional edits, clones the robot with its axis arrays, and validates each supplied
 * list against the existing axis count. It applies only the inputs that were given and passes the
 * result through CustomKinematics.WrapCustom before output. Empty lists, an empty name and an
 * unset plane each mean the existing value is kept.
 */
using Eto.Forms;
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Plane = Rhino.Geometry.Plane;
using Robot = ZENTANOR.GH.Params.Robot;

namespace ZENTANOR.GH.Components.Robots
{
    public class ModifyRobot : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the ModifyRobot class.
        /// </summary>
        public ModifyRobot()
          : base("Modify Robot", "MOD ROBOT", "Modifies an existing robot model, e.g. to adjust axis limits.", "ZENTANOR Preview", "04 | Other Robots")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to modify.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Minimum Axis Limits", "MIN LIM", "Minimum axis limits in degrees. Use default empty list to keep existing limits.", GH_ParamAccess.list, new List<double>());
            pManager.AddNumberParameter("Maximum Axis Limits", "MAX LIM", "Maximum axis limits in degrees. Use default empty list to keep existing limits.", GH_ParamAccess.list, new List<double>());
            pManager.AddNumberParameter("Axis Speed", "VEL", "Axis speed in degrees per second. Use default empty list to keep existing limits.", GH_ParamAccess.list, new List<double>());
            pManager.AddPlaneParameter("Root CS", "ROOT CS", "Root coordinate system of the robot. Do not set a value to keep default.", GH_ParamAccess.item, Plane.Unset);
            pManager.AddTextParameter("Name", "NAME", "Robot name. Use empty string to keep existing name.", GH_ParamAccess.item, "");

            // With Optional set and empty-list defaults, inputs 1 to 3 may stay unconnected. An
            // empty list then means the existing values are kept.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Modified Robot", "ROBOT", "Modified Robot.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without a full license the component reports an error and sets no output.
            if (!Configuration.HasFullLicense())
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"This component requires a full ZENTANOR license.");
                return;
            }

            List<double> MinAxLim = new List<double>();
            List<double> Speed = new List<double>();
            List<double> MaxAxLim = new List<double>();
            string name = "";
            Plane rootCS = Plane.Unset;
            Robot robot = null;

            // With no robot connected the solution ends without output, since every edit below
            // needs an existing model.
            if (!DA.GetData(0, ref robot))
            {
                return;
            }

            DA.GetDataList(1, MinAxLim);
            DA.GetDataList(2, MaxAxLim);
            DA.GetDataList(3, Speed);
            DA.GetData(4, ref rootCS);
            DA.GetData(5, ref name);

            var existingRobot = robot.Value;
            if (existingRobot == null)
            {
                return;
            }

            // Clone the existing robot so it can be modified
            var modifiedRobot = ZENTANOR.Core.Classes.CustomRobotProperties.CloneForModification(existingRobot);
            // Each axis array is copied, and a null array becomes an empty one. Later steps then
            // work on arrays held by the modified robot, and the validation sees the existing axis
            // counts.
            modifiedRobot.AxisRangeMin = (float[])(existingRobot.AxisRangeMin ?? Array.Empty<float>()).Clone();
            modifiedRobot.AxisRangeMax = (float[])(existingRobot.AxisRangeMax ?? Array.Empty<float>()).Clone();
            modifiedRobot.AxisSpeed = (float[])(existingRobot.AxisSpeed ?? Array.Empty<float>()).Clone();
            if (existingRobot.ExternalAxes != null && existingRobot.ExternalAxes.Length > 0)
            {
                // External axes are cloned element by element only when there are any. Otherwise
                // modifiedRobot keeps what CloneForModification gave it.
                modifiedRobot.ExternalAxes = existingRobot.ExternalAxes.Select(x => x.Clone()).ToArray();
            }

            // Validate sizes against the robot's actual DOF before touching any arrays
            bool ValidateAxisList(List<double> values, string inputName, float[] existing)
            {
                // An empty list passes, meaning keep existing. A non-empty list must match the
                // existing array's length, unless that array is null or empty. Example: a six-axis
                // robot given five minimum limits reports "Minimum Axis Limits expects 6 values
                // for this robot but received 5." and returns false.
                if (values.Count == 0) return true;
                if (existing != null && existing.Length > 0 && values.Count != existing.Length)
                {
                    this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"{inputName} expects {existing.Length} values for this robot but received {values.Count}.");
                    return false;
                }
                return true;
            }
            // The non-short-circuit & runs all three checks, so each mismatched list gets its own
            // error before the solution stops; && would report only the first mismatch. The checks
            // run before any array is replaced, so they compare against the original counts.
            if (!(ValidateAxisList(MinAxLim, "Minimum Axis Limits", modifiedRobot.AxisRangeMin) &
                  ValidateAxisList(MaxAxLim, "Maximum Axis Limits", modifiedRobot.AxisRangeMax) &
                  ValidateAxisList(Speed, "Axis Speed", modifiedRobot.AxisSpeed))) return;

            // Update AxisRangeMax if provided
            if (MaxAxLim.Count > 0)
            {
                // Values arrive as doubles in degrees and are stored as floats without unit
                // conversion.
                modifiedRobot.AxisRangeMax = MaxAxLim.Select(x => (float)x).ToArray();
            }

            // Update AxisRangeMin if provided
            if (MinAxLim.Count > 0)
            {
                modifiedRobot.AxisRangeMin = MinAxLim.Select(x => (float)x).ToArray();
            }

            if (Speed.Count > 0)
            {
                modifiedRobot.AxisSpeed = Speed.Select(x => (float)x).ToArray();
            }

            // Update Name if provided (non-empty string)
            if (!string.IsNullOrEmpty(name))
            {
                // The single name input sets both Name and ShortName.
                modifiedRobot.Name = name;
                modifiedRobot.ShortName = name;
            }

            // Update RootCS if provided (not unset)
            if (rootCS != Plane.Unset)
            {
                // ToCS from the converters namespace turns the Rhino plane into the value RootCS
                // stores.
                modifiedRobot.RootCS = rootCS.ToCS();
            }

            // WrapCustom receives both the edited properties and the original robot, and its
            // result is what the output carries.
            var cloned = CustomKinematics.WrapCustom(modifiedRobot, existingRobot);

            DA.SetData(0, new Robot(cloned));
        }

        /// <summary>
        /// Places the component in the eighth section of its panel group.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.octonary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.custom_robot;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component. Do not change this ID after release.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("{644a4c96-346e-4797-a8dc-caa9c49025cb}"); }
        }
    }
}

/*
 * Mounts a robot of the required family on a rail axis whose travel range and direction come from
 * the inputs. SolveInstance stops after the license check, on missing inputs, on a family mismatch
 * or on an invalid range. It then builds the rail from the frame, the range bounds as floats and
 * the direction. Argument errors from the rail's constructor become component errors, and the
 * built axis is added to the robot through AppendExternalAxis.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Robot = ZENTANOR.GH.Params.Robot;


namespace ZENTANOR.GH.ExternalAxes.Tools
{
    /// <summary>
    /// Grasshopper component that puts a LANDALIA robot on a KL4000 rail whose length and direction
    /// come from the inputs rather than a fixed model.
    /// </summary>
    public class LANDALIA_KL4000_Modular : GH_Component
    {
        public LANDALIA_KL4000_Modular() : base("LANDALIA KL4000 Modular", "KL4000 MOD",
            "Definition of a KL4000 linear axis with a custom travel range and direction. The rail is built to fit the range and laid along the direction. Requires license.",
            "ZENTANOR Preview", "04 | LANDALIA Robots")
        {
        }

        /// <summary>
        /// Range and Direction have defaults, so they fall back to 0 to 3400 and world X when
        /// unconnected; only Frame is marked optional.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be mounted on the LANDALIA KL4000 rail.", GH_ParamAccess.item);
            pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Robot position at axis value 0, in world coordinates. Default: world origin, the centre of the carriage's mounting face.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Axis Range", "RANGE", "Travel range in mm. The rail is built to fit it: it reaches beyond the carriage at axis value 0 by the range's maximum in the rail direction and by its minimum against it, e.g. -1500 to 1500 for a robot starting in the middle. Default: 0 to 3400, the standard KL4000.", GH_ParamAccess.item, new Interval(0, 3400));
            pManager.AddVectorParameter("Direction", "DIR", "Direction of the rail in the robot's world coordinates: the rail is laid along it with its top facing up, and positive axis values move the robot this way. Default: world X.", GH_ParamAccess.item, Vector3d.XAxis);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new RobotParam(), "Robot on KL4000", "KL4000", "Robot with the LANDALIA KL4000 rail.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            Robot _robot = null;
            Frame _frame = null;
            Interval _range = Interval.Unset;
            Vector3d _direction = Vector3d.Unset;

            if (!DA.GetData(0, ref _robot) || _robot?.Value == null) { return; }
            // The result is ignored: with no frame, _frame stays null and the rail is placed at a
            // default CartesianPosition.
            DA.GetData(1, ref _frame);
            // Range and direction are required; a failed read ends the solve with no output.
            if (!DA.GetData(2, ref _range)) { return; }
            if (!DA.GetData(3, ref _direction)) { return; }

            if (!CustomKinematics.IsFamily(_robot.Value, "LANDALIA"))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The robot is not a LANDALIA robot.");
                return;
            }

            // IsValid rejects unset or non-finite intervals. A reversed interval passes, because
            // Rhino's Min and Max return the smaller and larger end: 1500 to -1500 yields Min
            // -1500 and Max 1500.
            if (!_range.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The Axis Range is invalid."); return; }

            ExternalAxis axis;
            try
            {
                // The bounds are narrowed from double to float before they reach the rail.
                axis = new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KL4000_Modular(_frame?.Value ?? new CartesianPosition(), (float)_range.Min, (float)_range.Max, _direction.ToVector3());
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is turned into a message; other exception types are not
                // caught here.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }

            DA.SetData(0, CustomKinematics.AppendExternalAxis(_robot.Value, axis));
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        private Bitmap _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Resources.kl4000_modular;
                // The badged icon is made once and kept on the instance.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.kl4000_modular, Resources.member_watermark);
            }
        }

        /// <summary>
        /// Must stay fixed so saved definitions keep finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1b953476-6af0-4453-add9-76e546fafbe2");
    }
}

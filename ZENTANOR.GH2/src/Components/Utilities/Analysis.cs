/*
 * Exposes a finished simulation result as per-position Grasshopper outputs. Process first requires
 * a full license, then walks SimulationResultData once. It fills eight parallel arrays in which
 * index i always refers to the same simulated position. Finally it writes the arrays to the
 * outputs in the order AddOutputs registered them. The component icon is built lazily and cached
 * in a static field shared by all instances.
 */
using ZENTANOR.Core.Static;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Static;

namespace ZENTANOR.GH2.Components.Utilities
{
    [GrasshopperIO.IoId("a0887af5-dce8-47cb-b317-e4e91c60f693")]
    public sealed class Analysis : Grasshopper2.Components.Component
    {
        /// <summary>
        /// Shared by every instance and built only on the first request, so the icon reflects the
        /// license state at that moment.
        /// </summary>
        private static Grasshopper2.UI.Icon.IIcon _icon;

        protected override Grasshopper2.UI.Icon.IIcon IconInternal => _icon ??= CreateIcon();

        private static Grasshopper2.UI.Icon.IIcon CreateIcon()
        {
            var color = Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.analysis.png", typeof(Analysis));
            var license = Configuration.LicenseState;
            // Only a valid, non-community license gets the plain icon; anything else, including a
            // null license state, gets the lock badge overlay.
            if (license is { IsValid: true, IsCommunity: false })
            {
                return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(color);
            }
            return Grasshopper2.UI.Icon.AbstractIcon.FromBitmap(color.OverlayLockBadge());
        }

        public Analysis() : base(new Grasshopper2.UI.Nomen(
            "Simulation Analysis",
            "Outputs the simulated data per-position. Requires license.",
            "ZENTANOR",
            "06 | Utilities",
            3,
            Grasshopper2.UI.Rank.Sub))
        { }

        /// <summary>
        /// Used when a saved component is read back; restoring its state is left to the base class.
        /// </summary>
        public Analysis(GrasshopperIO.IReader reader) : base(reader)
        { }

        protected override void AddInputs(Grasshopper2.Components.InputAdder inputs)
        {
            inputs.AddGeneric("Simulation Result", "SIM", "Result of the ZENTANOR simulation.",
                Grasshopper2.Parameters.Access.Item,
                Grasshopper2.Parameters.Requirement.Mandatory);
        }

        protected override void AddOutputs(Grasshopper2.Components.OutputAdder outputs)
        {
            outputs.AddGeneric("Axis Values", "AXIS", "Axis values.",
                Grasshopper2.Parameters.Access.Tree);
            outputs.AddGeneric("Cartesian Position", "PLN", "Cartesian position as a plane.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("Time", "TIME", "Time in seconds.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("Colliding", "COLLISION", "Is colliding.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("Out of Reach", "OOR", "Is out of reach.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("Singularity", "SINGULARITY", "Is close to a singularity.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("Interpolation Factor", "FACTOR", "Interpolation factor.",
                Grasshopper2.Parameters.Access.Twig);
            outputs.AddGeneric("ID", "ID", "ID.",
                Grasshopper2.Parameters.Access.Twig);
            // Code and Robot ID describe the whole result, so they are single items rather than
            // per-position twigs.
            outputs.AddText("Code", "CODE", "Generated robot code.",
                Grasshopper2.Parameters.Access.Item);
            outputs.AddText("Robot ID", "ROBOT_ID",
                "Internal robot client ID for the robot that produced this simulation.",
                Grasshopper2.Parameters.Access.Item);
        }

        protected override void Process(Grasshopper2.Components.IDataAccess access)
        {
            // Without a full license the component reports an error and leaves every output unset.
            if (!Configuration.HasFullLicense())
            {
                access.AddError("This component requires a full ZENTANOR license.");
                return;
            }

            access.GetItem(0, out ZENTANOR.Core.Classes.SimulationResult simResult);
            // A null result, a missing data list or an empty one all end with the same error, so n
            // is at least 1 below.
            if (simResult is null || simResult.SimulationResultData is null || simResult.SimulationResultData.Count == 0)
            {
                access.AddError("Invalid simulation data.");
                return;
            }

            int n = simResult.SimulationResultData.Count;
            var axisOut = new double[n][];
            var planes = new Rhino.Geometry.Plane[n];
            var timeOut = new double[n];
            var collisionOut = new bool[n];
            var oorOut = new bool[n];
            var singularityOut = new bool[n];
            var factorOut = new double[n];
            var idOut = new string[n];

            for (int i = 0; i < n; i++)
            {
                var unit = simResult.SimulationResultData[i];

                // Joins the robot axes and then the external axes into one list, widening each
                // float to double; for example, 6 robot axes and 1 external axis give a 7-value
                // array for this position.
                var axisList = new System.Collections.Generic.List<double>();
                foreach (float axis in unit.AxisValues) axisList.Add(axis);
                foreach (float axis in unit.ExternalAxisValues) axisList.Add(axis);
                axisOut[i] = axisList.ToArray();

                // The position becomes a CoordinateSystem and then a Plane built from its origin
                // and its X and Y axes.
                planes[i] = new ZENTANOR.Core.Geometry.CoordinateSystem(unit.Position).ToPlane();
                timeOut[i] = unit.Time;
                collisionOut[i] = Utility.BooleanSum(unit.IsColliding);
                oorOut[i] = Utility.BooleanSum(unit.IsOutOfReach);
                singularityOut[i] = Utility.BooleanSum(unit.IsSingularity);
                factorOut[i] = unit.InterpolationFactor;
                idOut[i] = unit.ID;
            }

            // Output indexes must match the registration order in AddOutputs: 0 is the axis tree,
            // 1 to 7 are the twigs, and 8 and 9 are the text items.
            access.SetTree(0, Grasshopper2.Data.Garden.TreeFromArrays(axisOut));
            access.SetTwig(1, planes);
            access.SetTwig(2, timeOut);
            access.SetTwig(3, collisionOut);
            access.SetTwig(4, oorOut);
            access.SetTwig(5, singularityOut);
            access.SetTwig(6, factorOut);
            access.SetTwig(7, idOut);
            // A null code or robot ID is written as an empty string rather than left null.
            access.SetItem(8, simResult.Code ?? "");
            access.SetItem(9, simResult.RobotID ?? "");
        }
    }
}

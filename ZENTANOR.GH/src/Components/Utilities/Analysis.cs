/*
 * Turns a simulation result into Grasshopper outputs: one tree branch per simulated position, plus
 * the generated code and robot ID as single items. SolveInstance checks the license and the input,
 * then asks a weak table for the trees built for that exact result object. It calls BuildTrees
 * only on the first request for that object. The table is static, so every component instance
 * shares the trees built for one result, and the entry goes away once that result object is no
 * longer referenced elsewhere.
 */
using ZENTANOR.Core.Static;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using System.Drawing;
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Types = Grasshopper.Kernel.Types;

namespace ZENTANOR.GH.Components.Utilities
{
    public class Analysis : GH_Component
    {
        public Analysis() : base("Simulation Analysis", "ANALYSIS", "Outputs the simulated data per-position. Requires license.", "ZENTANOR Preview", "06 | Utilities")
        {
        }

        /// <summary>
        /// Keyed by reference, not by content: a different result object with equal data gets its
        /// own build, and the table does not keep a result alive by itself.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ZENTANOR.Core.Classes.SimulationResult, BuiltTrees> _builtTrees = new();

        /// <summary>
        /// Holds one tree per tree output; in each tree, branch {n} holds the values of position n.
        /// </summary>
        private sealed class BuiltTrees
        {
            public DataTree<Types.GH_Number> AxisValues = new();
            public DataTree<Types.GH_Plane> CartesianPositions = new();
            public DataTree<Types.GH_Number> Times = new();
            public DataTree<Types.GH_Boolean> Colliding = new();
            public DataTree<Types.GH_Boolean> OutOfReach = new();
            public DataTree<Types.GH_Boolean> Singularity = new();
            public DataTree<Types.GH_String> Ids = new();
            public DataTree<Types.GH_Number> InterpolationFactors = new();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new SimulationResultParam(), "Simulation Result", "SIM", "Result of the ZENTANOR simulation.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Axis Values", "AXIS", "Axis values.", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("Cartesian Position", "PLN", "Cartesian position as a plane.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Time", "TIME", "Time in seconds.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Colliding", "COLLISION", "Is colliding.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Out of Reach", "OOR", "Is out of reach.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Singularity", "SINGULARITY", "Is close to a singularity.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Interpolation Factor", "FACTOR", "Interpolation factor.", GH_ParamAccess.tree);
            pManager.AddTextParameter("ID", "ID", "ID.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Code", "CODE", "Generated robot code.", GH_ParamAccess.item);
            pManager.AddTextParameter("ZENTANOR ID", "ZENTANOR ID", "Internal ZENTANOR ID.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Walks the positions in order and uses the position index as the branch path. Example:
        /// for 3 positions, every tree gets branches {0}, {1} and {2}, and each branch of the time,
        /// flag, ID and factor trees holds exactly one item.
        /// </summary>
        private static BuiltTrees BuildTrees(ZENTANOR.Core.Classes.SimulationResult result)
        {
            var trees = new BuiltTrees();

            //Iterate on per-position unit
            for (int position = 0; position < result.SimulationResultData.Count; position++)
            {
                var posData = result.SimulationResultData[position];
                var path = new Grasshopper.Kernel.Data.GH_Path(position);
                //Axis values per path.
                foreach (var axisValue in posData.AxisValues)
                    trees.AxisValues.Add(new Types.GH_Number(axisValue), path);
                // External axis values go into the same branch after the robot's own. A position
                // with 6 robot axes and 1 external axis gives 7 numbers, with the external value
                // at index 6, so splitting them needs the robot axis count.
                foreach (var axisValue in posData.ExternalAxisValues)
                    trees.AxisValues.Add(new Types.GH_Number(axisValue), path);

                //Cartesian position as a plane.
                trees.CartesianPositions.Add(new Types.GH_Plane(new ZENTANOR.Core.Geometry.CoordinateSystem(posData.Position).ToPlane()), path);

                //Timee in seconds.
                trees.Times.Add(new Types.GH_Number(posData.Time), path);

                //Is colliding.
                trees.Colliding.Add(new Types.GH_Boolean(posData.IsColliding.BooleanSum()), path);

                //Is out of reach.
                trees.OutOfReach.Add(new Types.GH_Boolean(posData.IsOutOfReach.BooleanSum()), path);

                //Is close to a singularity.
                trees.Singularity.Add(new Types.GH_Boolean(posData.IsSingularity.BooleanSum()), path);

                //ID per position.
                trees.Ids.Add(new Types.GH_String(posData.ID), path);

                //Interpolation factor.
                trees.InterpolationFactors.Add(new Types.GH_Number(posData.InterpolationFactor), path);
            }
            return trees;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!Configuration.HasFullLicense())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
                return;
            }

            //Get inputs.
            SimulationResult result = new();
            // A missing or unreadable input ends the solve with no outputs set and no message.
            if (!DA.GetData(0, ref result)) { return; }

            // A null result, a null data list or zero positions stops here, so BuildTrees always
            // sees at least one position.
            if (result.Value == null || result.Value.SimulationResultData == null || result.Value.SimulationResultData.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid simulation data.");
                return;
            }

            // GetValue runs BuildTrees only when no trees are stored for this result yet; later
            // solves with the same object reuse them.
            var trees = _builtTrees.GetValue(result.Value, BuildTrees);

            //Set outputs.
            DA.SetDataTree(0, trees.AxisValues);
            DA.SetDataTree(1, trees.CartesianPositions);
            DA.SetDataTree(2, trees.Times);
            DA.SetDataTree(3, trees.Colliding);
            DA.SetDataTree(4, trees.OutOfReach);
            DA.SetDataTree(5, trees.Singularity);
            // Output indices follow the registration order, where Interpolation Factor is 6 and ID
            // is 7, the reverse of the field order in BuiltTrees.
            DA.SetDataTree(6, trees.InterpolationFactors);
            DA.SetDataTree(7, trees.Ids);
            DA.SetData(8, result.Value.Code);
            // A null robot ID is sent as an empty string.
            DA.SetData(9, result.Value?.RobotID ?? "");
        }

        private Bitmap _cachedIcon;

        protected override Bitmap Icon
        {
            get
            {
                if (Configuration.HasFullLicense())
                    return Resources.analysis;
                // The badged icon is built once per component instance and then reused; the
                // licensed path returns the plain resource each time.
                return _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.analysis, Resources.member_watermark);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Saved definitions find the component by this GUID, so it must stay the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a0887af5-dce8-47cb-b317-e4e91c60f693");
    }
}

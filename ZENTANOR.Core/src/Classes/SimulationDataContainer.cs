using ZENTANOR.Core.Data;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Static;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ZENTANOR.Core.Classes
{
    /// <summary>
    /// Container used throughout the pipeline to transport simulation data.
    /// This class itself is a container for multiple <see cref="SimulationData"/>. Each <see cref="SimulationData"/> contains a full cartesian pose and axis configuration. 
    /// It also contains a <see cref="ZENTANOR.Core.Interfaces.ICommand"/> that states by which method this was created (<see cref="ZENTANOR.Core.Primitives.Enums.CommandType"/>) which matches the UI.
    /// </summary>
    public class SimulationDataContainer
    {
        /// <summary>Simulation data contained in this object.</summary>
        public SimulationData[] SimulationData;
        /// <summary>Motion command used to generate this simulation data.</summary>
        public ICommand Command;
        /// <summary>Time that expired during this motion.</summary>
        public float Time;
        /// <summary>Flow check command (<see cref="CommandType"/>) to determine if additional handling is required.</summary>
        public string FlowCheck;
        /// <summary>Flow warning message.</summary>
        public string FlowWarning;
        /// <summary>Flow error message.</summary>
        public string FlowError;

        /// <summary>
        /// Whether this container represents a flow check command rather than a motion result.
        /// </summary>
        public bool IsFlowCheck => FlowCheck != null || FlowWarning != null || FlowError != null;

        /// <summary>
        /// Instantiate a new Simulation data container.
        /// </summary>
        public SimulationDataContainer()
        {
            // An empty array rather than null lets ToSimulationResult read SimulationData.Length
            // without a null check.
            SimulationData = new SimulationData[]
            {
                    
            };
        }

        /// <summary>
        /// Instantiate a new Simulation data container.
        /// </summary>
        /// <param name="robotCommand"><see cref="ICommand"/> that generates this container.</param>
        /// <param name="simulationDataInput">Contained <see cref="SimulationData"/>.</param>
        public SimulationDataContainer(ICommand robotCommand, SimulationData[] simulationDataInput)
        {
            // The array is stored as given, not copied, so later changes by the caller show
            // through this container.
            SimulationData = simulationDataInput;
            Command = robotCommand;
        }

        /// <summary>
        /// Instantiate a new Simulation data container.
        /// </summary>
        /// <param name="robotCommand"><see cref="ICommand"/> that generates this container.</param>
        /// <param name="simulationDataInput">Contained <see cref="SimulationData"/>.</param>
        /// <param name="time">Time that expired during this container.</param>
        public SimulationDataContainer(ICommand robotCommand, SimulationData[] simulationDataInput, float time)
        {
            SimulationData = simulationDataInput;
            Command = robotCommand;
            Time = time;
        }

        /// <summary>
        /// Instantiate a new Simulation data container.
        /// </summary>
        /// <param name="robotCommand"><see cref="ICommand"/> that generates this container.</param>
        public SimulationDataContainer(ICommand robotCommand)
        {
            // Empty rather than null so the result loop can read Length on a command-only
            // container.
            SimulationData = new SimulationData[]
            {

            };
            Command = robotCommand;
        }

        /// <summary>
        /// Transform list of <see cref="SimulationDataContainer"/>  into <see cref="SimulationResult"/>, makes more sense to move into <see cref="SimulationResult"/>.
        /// </summary>
        /// <param name="simulationData"><see cref="List{SimulationDataContainer}"/>.</param>
        /// <param name="axisOffset">Applying an additional offset in post for showing to user</param>
        /// <returns><see cref="SimulationResult"/>.</returns>
        public static SimulationResult ToSimulationResult(List<SimulationDataContainer> simulationData, AxisOffset axisOffset)
        {
            // A null list is logged and yields null rather than an empty result, so callers must
            // handle a null return.
            if (simulationData == null)
            {
                Logging.WriteLine("Null reference found. Make sure that you are awaiting all async calls.");
                return null;
            }    

            SimulationResult returnResult = new SimulationResult();

            // Starts valid; any flow error, flow-check problem or alarmed sample below clears it
            // and nothing sets it back.
            returnResult.IsValid = true;

            // Aggregate flow errors/warnings across the whole program. Any error makes the simulation invalid;
            // errors and warnings are each joined into a single message.
            List<string> flowErrors = null;
            List<string> flowWarnings = null;

            for (int i = 0; i < simulationData.Count; i++)
            {
                SimulationDataContainer container = simulationData[i];

                // Flow-check containers add no units to the timeline; they only add messages and
                // may clear IsValid.
                if (container.IsFlowCheck)
                {
                    if (container.FlowError != null)
                    {
                        returnResult.IsValid = false;
                        (flowErrors ?? (flowErrors = new List<string>())).Add(container.FlowError);
                    }

                    if (container.FlowWarning != null)
                        (flowWarnings ?? (flowWarnings = new List<string>())).Add(container.FlowWarning);

                    // Report a problem of the checked motion when it is colliding or out of reach.
                    string firstProblem = container.FlowCheck != null ? FirstFlowProblem(container) : null;

                    // Only the first colliding or out-of-reach sample of the checked motion is
                    // reported, prefixed with the check name.
                    if (firstProblem != null)
                    {
                        returnResult.IsValid = false;
                        (flowErrors ?? (flowErrors = new List<string>())).Add(container.FlowCheck + ": " + firstProblem);
                    }

                    continue;
                }

                for (int j = 0; j < container.SimulationData.Length; j++)
                {
                    var contained = container.SimulationData[j];
                    // Containers without interpolated samples add nothing to the timeline.
                    if (contained.InterpolatedData == null || contained.InterpolatedData.Length == 0)
                        continue;

                    for (int k = 0; k < contained.InterpolatedData.Length; k++)
                    {
                        var interpolated = contained.InterpolatedData[k];

                        SimulationResultUnit resultMove = new SimulationResultUnit();

                        // An offset matrix, when present, replaces the cartesian pose as the
                        // displayed position.
                        resultMove.Position = interpolated.HasOffset ? interpolated.OffsetMatrix : interpolated.CartesianData.Position.Matrix;
                        resultMove.AxisValues = interpolated.JointData.AxisValues;
                        resultMove.Time = interpolated.Time;
                        resultMove.IsSingularity = interpolated.IsSingularity;
                        resultMove.IsColliding = interpolated.IsColliding;
                        resultMove.IsOutOfReach = interpolated.IsOutOfReach;
                        resultMove.ExternalAxisValues = interpolated.JointData.ExternalAxisValues;
                        resultMove.ExternalAxisOutOfReach = interpolated.ExternalAxisOutOfReach;
                        resultMove.Time = interpolated.Time;
                        // Even spread over the samples of one SimulationData: with 5 samples
                        // k=0..4 gives 0, 0.25, 0.5, 0.75, 1; a single sample gets 0.
                        resultMove.InterpolationFactor = contained.InterpolatedData.Length <= 1 ? 0f : ((float)k / (contained.InterpolatedData.Length - 1));
                        returnResult.SimulationResultData.Add(resultMove);

                        if (interpolated.Motion != null)
                        {
                            resultMove.MotionType = interpolated.Motion.Type;
                        }

                        // Units without motion data get an empty ID rather than null.
                        if (interpolated.Motion?.Data != null)
                        {
                            resultMove.ID = interpolated.Motion.Data.ID;
                        }
                        else resultMove.ID = string.Empty;

                        // Apply the axis offsets to the axis values when visualizing the motion
                        if(axisOffset.Active)
                            resultMove.AxisValues = ApplyAxisOffset(resultMove.AxisValues, axisOffset);

                        // Singularity alone raises no alarm; only collision or out of reach marks
                        // the unit and clears IsValid.
                        if (Utility.BooleanSum(interpolated.IsColliding) || Utility.BooleanSum(interpolated.IsOutOfReach))
                        {
                            resultMove.isAlarm = true;
                            returnResult.IsValid = false;
                        }
                    }                                       
                }
            }

            int count = returnResult.SimulationResultData.Count;
            // Total time is the time of the last unit, not a sum, so unit times are taken as
            // cumulative; an empty result gives 0.
            returnResult.Time = count == 0 ? 0f : returnResult.SimulationResultData[count - 1].Time;

            if (flowErrors != null)
                returnResult.Data.Data["Error"] = string.Join("; ", flowErrors);

            if (flowWarnings != null)
                returnResult.Data.Data["Warning"] = string.Join("; ", flowWarnings);

            return returnResult;
        }

        /// <summary>
        /// If the robot move that triggered a flow check is colliding or out of reach, builds a short
        /// summary of it. Returns null when no sample is colliding or out of reach.
        /// </summary>
        private static string FirstFlowProblem(SimulationDataContainer check)
        {
            foreach (SimulationData data in check.SimulationData)
            {
                // A sample without interpolated data is checked as its own single sample.
                SimulationData[] samples = data.InterpolatedData != null && data.InterpolatedData.Length > 0 ? data.InterpolatedData : new[] { data };
                foreach (SimulationData sample in samples)
                {
                    bool outOfReach = Utility.BooleanSum(sample.IsOutOfReach);

                    if (!outOfReach && !Utility.BooleanSum(sample.IsColliding))
                        continue;

                    string motion = sample.Motion?.Type.ToString() ?? "motion";
                    string id = sample.Motion?.Data?.ID;

                    // Out of reach wins over colliding when both hold, e.g. "out of reach on the
                    // LIN p1"; an empty ID is left out.
                    return (outOfReach ? "out of reach" : "colliding") + " on the " + motion + (id != null && id.Length > 0 ? " " + id : "");
                }
            }

            return null;
        }

        /// <summary>
        /// Function to properly apply the axis offsets.
        /// </summary>
        /// <param name="axisValues"></param>
        /// <param name="axisOffset"></param>
        /// <returns></returns>
        public static float[] ApplyAxisOffset(float[] axisValues, AxisOffset axisOffset)
        {
            // Works on a copy so the caller's array is never changed.
            float[] offset = new float[axisValues.Length];

            for (int i = 0; i < axisValues.Length; i++)
            {
                offset[i] = axisValues[i];
            }

            // Each step applies only when its array length matches the axis count; a mismatched
            // array is skipped, not partly applied.
            if (axisValues.Length == axisOffset.OffsetMultipliers.Length)
            {
                for (int i = 0; i < axisValues.Length; i++)
                {
                    // Divide first, then subtract: value 90, multiplier 2, offset 5 gives 90/2-5 =
                    // 40.
                    offset[i] /= axisOffset.OffsetMultipliers[i];
                }
            }

            if (axisValues.Length == axisOffset.NumericOffsets.Length)
            {
                for (int i = 0; i < axisValues.Length; i++)
                {
                    offset[i] -= axisOffset.NumericOffsets[i];
                }
            }

            return offset;
        }
    }
}

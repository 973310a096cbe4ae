/*
 * Flattens a SimulationResult into parallel arrays indexed by sample for graphing, so index i of
 * every array and row i of AxisPlots describe the same result unit. The constructor sizes all
 * arrays from the unit count and copies each unit's values in one pass. The axis column count
 * comes from the first unit's AxisValues, so the result must hold at least one unit.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Static;
using System.Numerics;

namespace ZENTANOR.Core.Classes
{
    public class SimulationGraph
    {
        public float[,] AxisPlots { get; set; }
        public bool[] IsColliding { get; set; }
        public bool[] IsSingularity { get; set; }
        public bool[] IsOutOfRange { get; set; }
        public float[] Time { get; set; }
        public Matrix4x4[] Toolpath { get; set; }

        public SimulationGraph(SimulationResult simulationResult)
        {
            // Rows are samples and columns are axes; for example, 200 units of a 6-axis robot give
            // a 200 by 6 array.
            AxisPlots = new float[simulationResult.SimulationResultData.Count, simulationResult.SimulationResultData[0].AxisValues.Length];
            IsColliding = new bool[simulationResult.SimulationResultData.Count];
            IsSingularity = new bool[simulationResult.SimulationResultData.Count];
            IsOutOfRange = new bool[simulationResult.SimulationResultData.Count];
            Time = new float[simulationResult.SimulationResultData.Count];
            Toolpath = new Matrix4x4[simulationResult.SimulationResultData.Count];

            for (int i = 0; i < simulationResult.SimulationResultData.Count; i++)
            {
                // The first unit's axis count is the bound for every row, so each unit is read for
                // that many values.
                for (int j = 0; j < simulationResult.SimulationResultData[0].AxisValues.Length; j++)
                {
                    AxisPlots[i, j] = simulationResult.SimulationResultData[i].AxisValues[j];
                }

                // Each unit's flags are reduced to a single bool per sample by Utility.BooleanSum.
                IsColliding[i] = Utility.BooleanSum(simulationResult.SimulationResultData[i].IsColliding);
                IsSingularity[i] = Utility.BooleanSum(simulationResult.SimulationResultData[i].IsSingularity);
                IsOutOfRange[i] = Utility.BooleanSum(simulationResult.SimulationResultData[i].IsOutOfReach);
                Time[i] = simulationResult.SimulationResultData[i].Time;
                // Position already holds the offset matrix when the sample had one, as set in
                // ToSimulationResult.
                Toolpath[i] = simulationResult.SimulationResultData[i].Position;
            }
        }
    }
}

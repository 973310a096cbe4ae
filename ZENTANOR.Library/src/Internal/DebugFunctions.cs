using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace ZENTANOR.Library.Internal
{
    /// <summary>
    /// This class contains functions for use during code development.
    /// </summary>
    /// <revision>
    /// <version>0.2.0.0</version>
    /// <date>2025/03/03.</date>
    /// <summary>Updated documentation.</summary>
    /// </revision>
    public static class DebugFunctions
    {
        #region Debug.

        /// <summary>
        /// Converts the provided simulation data into a CSV file.
        /// </summary>
        /// <param name="simulationData">The simulation data to be converted.</param>
        /// <param name="savePath">The save path for the CSV file.</param>
        /// <returns>A task.</returns>
        public static async Task ToCSV(this List<SimulationDataContainer> simulationData, string savePath)
        {
            using TextWriter sw = new StreamWriter(savePath);

            // The whole file is built in memory by repeated string concatenation, so the cost
            // grows quickly with the number of interpolated points. An empty list yields an empty
            // file.
            string csv = "";

            // The first block writes one X,Y,Z line per interpolated point, in container, data and
            // interpolation order.
            foreach (SimulationDataContainer container in simulationData) 
            {
                foreach (SimulationData data in container.SimulationData)
                {
                    foreach (SimulationData interpolated in data.InterpolatedData)
                    {
                        CoordinateSystem coordinateSystem = new(interpolated.CartesianData.Position.Matrix);
                        csv += coordinateSystem.OriginX.ToString(CultureInfo.InvariantCulture) + "," + coordinateSystem.OriginY.ToString(CultureInfo.InvariantCulture) + "," + coordinateSystem.OriginZ.ToString(CultureInfo.InvariantCulture) + Environment.NewLine;
                    }
                }

            }

            // The second block walks the same order again, so its nth joint line matches the nth
            // position line of the first block.
            foreach (SimulationDataContainer container in simulationData) 
            {
                foreach (SimulationData data in container.SimulationData) 
                {
                    foreach (SimulationData interpolated in data.InterpolatedData) 
                    {
                        string line = "";
                        foreach(float axisValue in interpolated.JointData.AxisValues) 
                        {
                            // Values use the invariant culture's number format, and every joint line
                            // ends with a trailing comma.
                            line += axisValue.ToString(CultureInfo.InvariantCulture) + ",";
                        }

                        line += Environment.NewLine;

                        csv += line;
                    }
                }
            }

            // The text is written in one call, and the writer is disposed when the method returns.
            await sw.WriteAsync(csv);
        }
        #endregion Debug.
    }
}

/*
 * Small static helpers: an any-true check over a bool array, a float clamp, the largest per-axis
 * gap between two axis arrays, an OS-dependent path join, and a CSV appender for benchmark timings
 * on the desktop. The helpers share no state.
 */
using System.Runtime.InteropServices;

namespace ZENTANOR.Core.Static
{
    public static class Utility
    {
        /// <summary>
        /// Acts as a logical OR: it returns true at the first true element, and false for null or
        /// empty arrays.
        /// </summary>
        public static bool BooleanSum(this bool[] boolArray)
        {
            if (boolArray is null)
                return false;

            foreach (var item in boolArray)
            {
                if (item)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the nearer bound when value lies outside [min, max]. NaN passes through, because
        /// both comparisons are false for it.
        /// </summary>
        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        /// Returns the largest per-axis absolute difference between two equal-length axis-value arrays.
        /// Inputs are assumed to already name the same axes in the same order.
        /// Returns 0 for null inputs, mismatched lengths, or empty arrays.
        public static float GetMaximumAxisDifference(float[]? axisValues1, float[]? axisValues2)
        {
            if (axisValues1 == null || axisValues2 == null || axisValues1.Length != axisValues2.Length || axisValues1.Length == 0)
                return 0f;

            float maxDifference = 0f;
            // Example: [10, 20, 30] and [12, 15, 30] give differences 2, 5 and 0, so the result is
            // 5.
            for (int i = 0; i < axisValues1.Length; i++)
            {
                var difference = MathF.Abs(axisValues1[i] - axisValues2[i]);
                if (difference > maxDifference)
                    maxDifference = difference;
            }

            return maxDifference;
        }

        public static string ConstructPathXPlattform(string folder, string filename, string extension)
        {
            string path = "";
            // Uses a backslash on Windows and a forward slash elsewhere. The extension is appended
            // verbatim, so it must include its leading dot.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                path = folder + @"\" + filename + extension;
            }
            else
            {
                path = folder + @"/" + filename + extension;
            }

            return path;
        }

        public static void SaveBenchmarkResults(string filename, string id, long startTime, long duration, string captureState, long size, long cmds)
        {
            // Output goes to the current user's desktop folder.
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            DateTime now = DateTime.UtcNow;
            // Midnight of the current UTC day. startTime is reported as ticks since this point, so
            // startTime and duration are expected in the 100 ns ticks of DateTime.Ticks.
            DateTime midnightUtc = new DateTime(
                now.Year,
                now.Month,
                now.Day,
                0, 0, 0);
            // Integer division truncates, so 25,000 ticks become 2 ms.
            long _duration = duration / TimeSpan.TicksPerMillisecond;
            // The header row is written only when the file does not exist yet; every call then
            // appends one data row.
            if (!File.Exists(Path.Combine(folderPath, filename)))
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(folderPath, filename)))
                {
                    sw.WriteLine("id,captureState,startTime (ticks),endTime (ticks),duration (ms),cmds,size (MB)");
                }
            }

            using (StreamWriter sw = new StreamWriter(Path.Combine(folderPath, filename), append: true))
            {
                if (cmds == 0)
                {
                    // Size is converted from bytes to MB, so 1,572,864 bytes gives 1.5. The end
                    // column is start plus duration, both relative to midnight.
                    sw.WriteLine($"{id},{captureState},{startTime - midnightUtc.Ticks},{startTime - midnightUtc.Ticks + duration},{_duration},{cmds},{size / 1024.0 / 1024.0}");
                }
                else
                {
                    sw.WriteLine($"{id},{captureState},{startTime - midnightUtc.Ticks},{startTime - midnightUtc.Ticks + duration},{_duration},{cmds},{size / 1024.0 / 1024.0}");
                }
            }
        }
    }
}

/*
 * Holds a process-wide, thread-safe directory of Robot objects keyed by string. GetAllVariables
 * gathers every robot's variables into a new dictionary keyed the same way.
 */
using ZENTANOR.Core.Classes;
using System.Collections.Concurrent;

namespace ZENTANOR.Core.Static
{
    public static class Data
    {
        public static ConcurrentDictionary<string, Robot> RobotDirectory = new ConcurrentDictionary<string, Robot>();

        public static Dictionary<string, List<Variable>> GetAllVariables()
        {
            Dictionary<string, List<Variable>> result = new Dictionary<string, List<Variable>>();
            foreach (var robot in RobotDirectory)
            {
                // Keys from the concurrent directory are unique, so each TryAdd succeeds.
                // Enumeration takes no lock, so robots added or removed meanwhile may or may not
                // appear.
                result.TryAdd(robot.Key, robot.Value.VariableDirectory.Values.ToList());
            }

            return result;
        }
    }
}

/*
 * The driver takes no tasks and instead reports a snapshot of every machine in the static robot
 * directory. AddTask always answers with an invalid result carrying an error message.
 * UpdateSimulation builds an idle RobotState whose Data maps each directory key plus a suffix ("
 * Name", " Model", " Driver", " Status") to that machine's values, and lists all keys comma-joined
 * under "Machines".
 */
using ZENTANOR.Core.Interfaces; 
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.Supervisor
{
    public class Supervisor_Driver : IRobotDriver
    {
        public string Name { get { return "Supervisor"; } }

        public Robot Robot { get; set; }  
        public List<Task> CurrentTasks { get; set; }
        public List<SimulationDataContainer> SimulationData { get; set; } 
        public SimulationResult SimulationResult { get; set; } 
        public IDriverFeedback Feedback { get; set; }
        public IRobotDriverSettings Settings { get; set; } = new Supervisor_Settings();

        public virtual ZENTANOR.Core.Primitives.AxisOffset AxisOffset { get; } = new ZENTANOR.Core.Primitives.AxisOffset();

        public bool RequiresLicense {  get { return false; } } 
        /// <summary>
        /// Every task is rejected by returning a completed result with IsValid false instead of
        /// throwing, so callers must check IsValid.
        /// </summary>
        public Task<SimulationResult> AddTask(Task task)
        {
            return System.Threading.Tasks.Task.FromResult(new SimulationResult { IsValid = false, Data = new MetaData("Error", "The Supervisor Driver does not support adding tasks") });
        }

        public void Dispose()
        {
        } 

        public async Task<RobotState> UpdateSimulation(float normalizedState, bool toStream, bool includeVariables = true)
        { 
            var state = new RobotState
            {
                RobotID = Robot?.ID ?? "",
                Status = Core.Primitives.Enums.RobotStatus.Idle,
                ConnectionFeedback = "Supervisor driver: variable snapshot of all connected machines",
                LogFeedback = false
            };

            // Variables are gathered only when requested, so calls that need only machine status
            // skip the global variable collection.
            if (includeVariables)
                state.Variables = ZENTANOR.Core.Static.Data.GetAllVariables();

            var names = new List<string>();
            foreach (var entry in ZENTANOR.Core.Static.Data.RobotDirectory)
            {
                names.Add(entry.Key);
                var robot = entry.Value;

                // Name and Model are written only when Properties exist, and Driver and Status
                // only when State exists. A machine with neither shows up only in "Machines"; key
                // "R1" with a State yields an "R1 Status" entry.
                var props = robot.Properties;
                if (props != null)
                {
                    state.Data[entry.Key + " Name"] = props.Name ?? "";
                    state.Data[entry.Key + " Model"] = props.Instance ?? "";
                }

                if (robot.State != null)
                {
                    if (robot.State.Data.TryGetValue("Driver", out var driverName))
                        state.Data[entry.Key + " Driver"] = driverName;
                    state.Data[entry.Key + " Status"] = robot.State.Status.ToString();
                }
            }

            // Keys keep the directory's enumeration order, and an empty directory yields an empty
            // string.
            state.Data["Machines"] = string.Join(",", names);

            // Feedback is pushed only when streaming is requested and a sink is set. The state is
            // returned either way.
            if (toStream && Feedback != null)
                await Feedback.ReturnRobotFeedback(state);

            return state;
        }
    }
}

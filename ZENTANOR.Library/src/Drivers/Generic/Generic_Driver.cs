/*
 * Serves as a robot driver that performs no simulation. Adding a task yields an already completed,
 * invalid result that carries an error message, updating the simulation yields a new default robot
 * state, and disposal frees nothing. The other properties hold whatever callers assign.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.Generic;

public class Generic_Driver : IRobotDriver
{
    public string Name { get; } = "Generic";
    public List<Task> CurrentTasks { get; set; }
    public List<SimulationDataContainer> SimulationData { get; set; }
    public SimulationResult SimulationResult { get; set; }
    public IRobotDriverSettings Settings { get; set; }
    public IDriverFeedback Feedback { get; set; }

    public bool RequiresLicense { get; } = false;

    /// <summary>
    /// Explicit implementation, so Robot can be read or set only through an IRobotDriver reference.
    /// </summary>
    Robot IRobotDriver.Robot { get; set; }

    public Task<SimulationResult> AddTask(Task task)
    {
        return System.Threading.Tasks.Task.FromResult(new SimulationResult
        {
            IsValid = false,
            Data = new MetaData("Error", "The Generic Driver does not support adding tasks")
        });
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The arguments are ignored, and every call returns a fresh default state.
    /// </summary>
    public Task<RobotState> UpdateSimulation(float normalizedState, bool toStream, bool includeVariables = true)
    {
        return System.Threading.Tasks.Task.FromResult(new RobotState());
    }

    /// <summary>
    /// Virtual so a subclass can supply its own offset; the default is created once for each driver
    /// instance.
    /// </summary>
    public virtual AxisOffset AxisOffset { get; } = new();
}

/*
 * Pairs a simulation run's task feedback with its result; the constructor stores both arguments,
 * as given, in public fields.
 */
namespace ZENTANOR.GRPC.Client
{
    public class SimulationFeedback
    {
        public ZENTANOR.Core.Classes.TaskFeedback ConnectionFeedback;
        public ZENTANOR.Core.Classes.SimulationResult Result;

        public SimulationFeedback(Core.Classes.TaskFeedback connectionFeedback, Core.Classes.SimulationResult result)
        {
            this.ConnectionFeedback = connectionFeedback;
            this.Result = result;
        }
    }
}

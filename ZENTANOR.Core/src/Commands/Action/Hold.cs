/*
 * Timed pause command whose Time is in seconds; BlendRule.StopsAfter counts a Hold between two
 * motion groups as a wait, so the motion sequence ends before it.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Action
{
    public class Hold : ICommand, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public Hold(float timeSec)
        {
            Time = timeSec;
        }

        public Hold()
        {
        }

        public float Time { get; set; }
        public CommandType Type => CommandType.Hold;
        public CommandCategory Category => CommandCategory.Action;
        public SimulationData HoldPosition { get; set; }
        public string ToString => "Hold for " + Time.ToString() + " seconds";
    }
}

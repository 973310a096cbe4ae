/*
 * Command that waits on a variable and the state held in the same Variable object;
 * BlendRule.StopsAfter treats it, like Hold, as a wait that ends a motion sequence.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Action
{
    public class WaitForVariable : ICommand
    {
        public WaitForVariable(Variable waitVariable)
        {
            WaitVariable = waitVariable;
        }
        public WaitForVariable()
        {
        }
        public Variable WaitVariable { get; set; }
        public CommandType Type => CommandType.WaitForVariable;
        public CommandCategory Category => CommandCategory.Action;
        public string ToString => "Wait for " + WaitVariable.Name + " to be " + WaitVariable.State;
    }
}

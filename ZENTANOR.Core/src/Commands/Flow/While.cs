/*
 * Flow command that repeats a body Task while the condition Variable matches the state it holds.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Flow
{
    public class While : ICommand, IFlow
    {
        public While(Variable equals, Task body)
        {
            Condition = equals;
            Body = body;
        }

        public While()
        {
        }

        public Variable Condition { get; set; }
        /// <summary>
        /// Unlike the IfElse branches, Body has no initializer, so it stays null after the
        /// parameterless constructor.
        /// </summary>
        public Task Body { get; set; }
        public CommandType Type => CommandType.While;
        public CommandCategory Category => CommandCategory.Flow;
        public string ToString => "While " + Condition.Name + " is " + Condition.State + " do " + Body.ToString();
    }
}

/*
 * Flow command that chooses between two Tasks by a Variable condition; after the parameterless
 * constructor both branches exist as empty Tasks, but Condition is null.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Flow
{
    public class IfElse : ICommand, IFlow
    {
        /// <summary>
        /// Arguments come as condition, true branch, false branch; the body assigns them in a
        /// different order, which has no effect.
        /// </summary>
        public IfElse(Variable condition, Task ifTrue, Task ifFalse)
        {
            Condition = condition;
            IfFalse = ifFalse;
            IfTrue = ifTrue;
        }

        public IfElse()
        {
        }

        public Variable Condition { get; set; }
        /// <summary>
        /// Starts as an empty Task, so branch commands can be added without creating one first.
        /// </summary>
        public Task IfFalse { get; set; } = new Task();
        public Task IfTrue { get; set; } = new Task();
        public CommandType Type => CommandType.IfElse;
        public CommandCategory Category => CommandCategory.Flow;
        public string ToString => "If " + Condition.Name + " is " + Condition.State + " then " + IfTrue.ToString() + " else " + IfFalse.ToString();
    }
}

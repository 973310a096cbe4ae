/*
 * Command that assigns a state to a variable; the Variable passed in carries both the name and the
 * state, which ToString reads back.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Action
{
    public class SetVariable : ICommand
    {
        public SetVariable(Variable variable)
        {
            VariableToSet = variable;
        }

        public SetVariable()
        {
        }

        /// <summary>
        /// Stays null after the parameterless constructor until it is set.
        /// </summary>
        public Variable VariableToSet { get; set; }
        public CommandType Type => CommandType.SetVariable;
        public CommandCategory Category => CommandCategory.Action;
        public string ToString => "Set " + VariableToSet.Name + " to " + VariableToSet.State;
    }
}

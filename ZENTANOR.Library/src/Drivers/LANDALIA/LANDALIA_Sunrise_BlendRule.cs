using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using Task = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    // What blends for Sunrise: a motion blends through only when its approximation value (PTP or Cartesian)
    // is above zero. A command that sets a Sunrise output ends the motion blend before it, and so does a
    // change of the tool variable between two motions.
    public sealed class LANDALIA_Sunrise_BlendRule : BlendRule
    {
        /// <summary>
        /// Tool key to tool. It may be null, in which case tool keys are compared directly.
        /// </summary>
        private readonly Dictionary<string, Tool> _tools;
        private readonly float _cartesianBlending;
        private readonly float _ptpBlending;

        /// <summary>
        /// The blending values are stored and only checked for being above zero. Their size does
        /// not matter here.
        /// </summary>
        public LANDALIA_Sunrise_BlendRule(Dictionary<string, Tool> tools, float cartesianBlending, float ptpBlending)
        {
            _tools = tools;
            _cartesianBlending = cartesianBlending;
            _ptpBlending = ptpBlending;
        }

        public override bool BlendsThrough(IMotionGroup group)
        {
            // PTP groups use the PTP value and every other group uses the Cartesian one. A value
            // of zero or below stops at the group's end even when the base rule allows blending.
            return base.BlendsThrough(group)
                && (group is PTPMotionGroup ? _ptpBlending : _cartesianBlending) > 0f;
        }

        public override bool StopsAfter(
            IMotionGroup group, IReadOnlyList<ICommand> between, IMotionGroup next)
        {
            // The base rule's stop conditions come first, and this rule only adds further reasons
            // to stop.
            if (base.StopsAfter(group, between, next))
                return true;

            // A single output anywhere between the two groups is enough to end the blend, whatever
            // its position in the list.
            foreach (ICommand command in between)
            {
                if (IsOutput(command))
                    return true;
            }

            // Compares robot variables, not tool keys, so two keys bound to the same variable
            // still blend. Unknown keys compare as themselves.
            return ToolVariable(next.ToolID) != ToolVariable(group.ToolID);
        }

        // A Task counts as an output when one of its commands is.
        private static bool IsOutput(ICommand command)
        {
            // A variable counts as an output only when SunriseXml maps it to an output element.
            // Other variable writes do not stop the blend.
            if (command is SetVariable set)
                return SunriseXml.OutputElement(set.VariableToSet) != null;

            // Recurses into nested tasks, so an output inside a task at any depth still counts.
            if (command is Task task)
            {
                foreach (ICommand inner in task.Commands)
                {
                    if (IsOutput(inner))
                        return true;
                }
            }

            return false;
        }

        // The robot variable a tool binds, or the tool key itself when the tool is unknown.
        private string ToolVariable(string toolKey)
        {
            // A null tool key is treated as the empty key, so two null keys compare equal.
            string key = toolKey ?? "";

            // This covers a missing dictionary, an unknown key and a null entry the same way,
            // falling back to the key itself.
            if (_tools == null || !_tools.TryGetValue(key, out Tool tool) || tool == null)
                return key;

            return tool.GetToolRobotVariable();
        }
    }
}

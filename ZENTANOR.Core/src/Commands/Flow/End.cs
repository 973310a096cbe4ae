/*
 * Flow command with no data of its own; it only reports the End type, the Flow category and its
 * text.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Flow
{
    public class End : ICommand, IFlow
    {
        public End()
        {
        }
        public CommandType Type => CommandType.End;
        public CommandCategory Category => CommandCategory.Flow;
        public string ToString => "End";
    }
}

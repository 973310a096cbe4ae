/*
 * Linear motion to one Cartesian target; the parameterless constructor leaves Target unset so it
 * can be assigned later, for example by an initializer.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Motion
{
    public class LIN : IMotion, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public LIN(CartesianTarget target)
        {
            Target = target;
        }

        public LIN() { }

        public CartesianTarget Target { get; set; }
        public CommandType Type => CommandType.LIN;
    }
}

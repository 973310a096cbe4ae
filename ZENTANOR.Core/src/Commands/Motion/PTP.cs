/*
 * Single point-to-point motion to a Cartesian target, built like LIN but reporting the PTP command
 * type; it is one kind of IMotion a motion group can hold.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Motion
{
    public class PTP : IMotion, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public PTP(CartesianTarget target)
        {
            Target = target;
        }

        public PTP() { }

        public CartesianTarget Target { get; set; }
        public CommandType Type => CommandType.PTP;
    }
}

/*
 * Motion to a joint-space target rather than a Cartesian one; AxisOffsetApplied is a flag other
 * code can set, false until it does.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Motion
{
    public class Axis : IMotion, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public Axis(JointTarget target)
        {
            Target = target;
        }

        public Axis()
        {
        }

        public JointTarget Target { get; set; }
        public CommandType Type => CommandType.Axis;
        public bool AxisOffsetApplied { get; set; }
    }
}

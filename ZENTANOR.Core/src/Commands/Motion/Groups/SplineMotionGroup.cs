/*
 * Spline counterpart of the other motion groups. Its motions live in a growable List filled
 * through AddMotion and AddMotions, unlike the fixed arrays in the CP and PTP groups.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Collections.Generic;

namespace ZENTANOR.Core.Commands.Motion.Groups
{
    public class SplineMotionGroup : ICommand, IGeneric, IMotionGroup
    {
        public CommandType Type => CommandType.SplineGroup;
        public CommandCategory Category => CommandCategory.Motion;
        public List<IMotion> SplineMotions = [];
        public SimulationData[] SimulationData { get; set; } = [];
        public bool ToolIDUndefined { get; set; }
        public string ToolID { get; set; } = string.Empty;
        public Base Base { get; set; }
        public bool BaseUndefined { get; set; }
        public MetaData Data { get; set; } = new();
        /// <summary>
        /// BlendRule.InterpolationOf reads this as it does for the other groups, and an empty token
        /// counts as an exact stop.
        /// </summary>
        public string Interpolation = "";
        public string ToString => "Spline motion group consisting of " + SplineMotions.Count.ToString() + " positions.";

        public void AddMotion(IMotion motion)
        {
            SplineMotions.Add(motion);
        }
        /// <summary>
        /// Appends the given motions in list order after any motions already present.
        /// </summary>
        public void AddMotions(List<IMotion> motions)
        {
            SplineMotions.AddRange(motions);
        }
        public SplineMotionGroup() { }
    }
}

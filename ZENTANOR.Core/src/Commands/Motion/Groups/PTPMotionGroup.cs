/*
 * Point-to-point counterpart of CPMotionGroup, with the same tool, base and simulation fields but
 * no posture or configuration; its Interpolation token feeds BlendRule the same way.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Motion.Groups
{
    public class PTPMotionGroup : ICommand, IGeneric, IMotionGroup
    {
        public MetaData Data { get; set; } = new();
        public CommandType Type => CommandType.PTPGroup;
        public CommandCategory Category => CommandCategory.Motion;
        public IMotion[] PTPMotions = [];
        public bool ToolIDUndefined { get; set; }
        public string ToolID { get; set; } = string.Empty;
        public Base Base { get; set; }
        public bool BaseUndefined { get; set; }
        public SimulationData[] SimulationData { get; set; } = [];
        /// <summary>
        /// BlendRule reads blank, or for example " fine ", as an exact stop; any other non-blank
        /// token lets the robot blend onward.
        /// </summary>
        public string Interpolation = "";
        public string ToString => "PTP motion group consisting of " + PTPMotions.Length.ToString() + " positions.";
        public PTPMotionGroup() { }
        public PTPMotionGroup(IMotion[] ptpMotions, string interpolation)
        {
            PTPMotions = ptpMotions;
            Interpolation = interpolation;
        }
    }
}

/*
 * Groups continuous-path motions under one tool, one base and one interpolation token, with
 * per-target simulation results and configuration. BlendRule reads Interpolation through
 * InterpolationOf, so the token decides whether the group blends into the next.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using System.Collections.Generic;

namespace ZENTANOR.Core.Commands.Motion.Groups
{
    public class CPMotionGroup : ICommand, IGeneric, IMotionGroup
    {
        public MetaData Data { get; set; } = new();
        public CommandType Type => CommandType.CPGroup;
        public CommandCategory Category => CommandCategory.Motion;
        public IMotion[] CPMotions = [];
        public bool ToolIDUndefined { get; set; }
        public string ToolID { get; set; } = string.Empty;
        public Base Base { get; set; }
        public bool BaseUndefined { get; set; }
        public SimulationData[] SimulationData { get; set; } = [];
        public string CalculatedPosture = "";
        /// <summary>
        /// Empty by default, which BlendRule.Blends treats as an exact stop; "FINE" does too, in
        /// any letter case and with surrounding spaces.
        /// </summary>
        public string Interpolation = "";
        public Dictionary<string, string> Configuration = [];
        public string ToString => "Continuous path motion group consisting of " + CPMotions.Length.ToString() + " positions.";
        public CPMotionGroup() { }
        public CPMotionGroup(IMotion[] cpMotions, string interpolation)
        {
            CPMotions = cpMotions;
            Interpolation = interpolation;
        }
    }
}

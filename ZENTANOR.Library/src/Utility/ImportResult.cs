using System.Collections.Generic;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Utility
{
    /// <summary>
    /// Shared result object for CAD file import operations.
    /// Holds motion segments and commands in order, consecutive motions of the same type are grouped when building commands.
    /// </summary>
    public class ImportResult
    {
        /// <summary>
        /// Blending value for toolpath motions; pass it as the interpolation so those motions group
        /// together.
        /// </summary>
        public const string ToolpathBlend = "C_DIS";

        private enum ItemKind { CP, PTP, Command }

        /// <summary>
        /// Items of every kind share one list so commands keep their place between motion runs when
        /// grouped.
        /// </summary>
        private readonly List<(ItemKind kind, object value, string interpolation)> _items
            = new List<(ItemKind, object, string)>();

        /// <summary>First coordinate system encountered during import.</summary>
        public CoordinateSystem? FirstCoordinateSystem { get; set; }

        public List<string> Warnings { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        /// <summary>
        /// Warnings do not count; only entries in Errors make this true.
        /// </summary>
        public bool HasErrors => Errors.Count > 0;

        /// <summary>Append a CP motion segment.</summary>
        public void AddCPMotion(IMotion motion, string interpolation = "")
            => _items.Add((ItemKind.CP, motion, interpolation ?? ""));

        /// <summary>Append a PTP motion segment.</summary>
        public void AddPTPMotion(IMotion motion, string interpolation = "")
            => _items.Add((ItemKind.PTP, motion, interpolation ?? ""));

        /// <summary>Append a non-motion command (geometry header, speed change, etc.). ToolID is NOT stamped.</summary>
        public void AddCommand(ICommand command)
            => _items.Add((ItemKind.Command, command, ""));

        public void AddWarning(string message) => Warnings.Add(message);

        public void AddError(string message) => Errors.Add(message);

        /// <summary>Total number of segments added so far.</summary>
        public int ItemCount => _items.Count;

        /// <summary>
        /// Builds the final list of ICommand objects.
        /// Consecutive CP items with the same interpolation → one CPMotionGroup.
        /// Consecutive PTP items with the same interpolation → one PTPMotionGroup.
        /// Other commands appear as-is (no ToolID stamping).
        /// </summary>
        public List<ICommand> BuildCommands(string? toolID = null)
        {
            var commands = new List<ICommand>();
            int i = 0;
            while (i < _items.Count)
            {
                // The loop never advances i here; each branch must consume at least one item,
                // which holds because the first item always matches its own kind and
                // interpolation.
                var (kind, value, interp) = _items[i];
                if (kind == ItemKind.CP)
                {
                    var group0 = new List<IMotion>();
                    // The run stops at the first item of another kind or a different
                    // interpolation, so only adjacent items merge; CP, CP, PTP, CP yields three
                    // groups, not two.
                    while (i < _items.Count && _items[i].kind == ItemKind.CP && _items[i].interpolation == interp)
                        group0.Add((IMotion)_items[i++].value);
                    var cp = new CPMotionGroup();
                    cp.CPMotions = group0.ToArray();
                    cp.Interpolation = interp;
                    // A null toolID leaves the group's own ToolID untouched; plain commands never
                    // receive it.
                    if (toolID != null) cp.ToolID = toolID;
                    commands.Add(cp);
                }
                else if (kind == ItemKind.PTP)
                {
                    var group1 = new List<IMotion>();
                    while (i < _items.Count && _items[i].kind == ItemKind.PTP && _items[i].interpolation == interp)
                        group1.Add((IMotion)_items[i++].value);
                    var ptp = new PTPMotionGroup();
                    ptp.PTPMotions = group1.ToArray();
                    ptp.Interpolation = interp;
                    if (toolID != null) ptp.ToolID = toolID;
                    commands.Add(ptp);
                }
                else
                {
                    commands.Add((ICommand)value);
                    i++;
                }
            }
            return commands;
        }
    }
}

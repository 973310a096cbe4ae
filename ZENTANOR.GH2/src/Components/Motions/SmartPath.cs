/*
 * Merges any number of data-tree inputs into one ordered command list, grouping runs of motions.
 * Process first classifies every item from the variable inputs into an Entry list. It then walks
 * that list, using a buffer and currentKind shared with the local Flush. Flush turns the buffered
 * run into a CP or PTP group, stamped with the Tool ID, the Interpolation value and the instance
 * ID. The variable-parameter overrides keep the first two inputs fixed and renumber the data
 * inputs by position.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.GH2.Components.Motions;

/// <summary>
/// Takes a variable number of ZENTANOR motion/command inputs (each of which can be a single
/// item, a list, or a datatree), flattens them in their inputted order, and then re-groups
/// consecutive Cartesian motions into <see cref="CPMotionGroup"/>s and consecutive
/// PTP/Axis motions into <see cref="PTPMotionGroup"/>s. Action commands and pre-built
/// motion groups are passed through in-place as group boundaries.
///
/// A pair of fixed inputs sits in front of the variable ones — a Tool ID text
/// field and an Interpolation bool checkbox — which apply to any new motion groups this
/// component constructs. Pre-built motion groups already carry their own ToolID and
/// Interpolation, so those fields are ignored for them.
/// </summary>
[IoId("7a1c4d28-9e5f-4a6b-b7e2-5f3d9c1a8b42")]
public sealed class SmartPath : MotionComponent
{
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(new[] { Bitmap.FromResource("ZENTANOR.GH2.Resources.smartpath.png", typeof(SmartPath)) });
    /// <summary>
    /// Indices 0 and 1 are Tool ID and Interpolation; data inputs start at index 2. This constant
    /// drives the read loop, the create and remove checks and the renaming.
    /// </summary>
    private const int FixedInputCount = 2;

    protected override IIcon IconInternal => _icon;

    public SmartPath() : base(new Nomen(" Smart Path", "Takes a variable number of ZENTANOR motion/command inputs, flattens them in input order, and groups consecutive Cartesian motions into CPMotionGroups and consecutive PTP/Axis motions into PTPMotionGroups. Action commands and pre-built motion groups flush the current group and pass through in order.", "ZENTANOR", "02 | Motion", 10)) { }

    public SmartPath(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        ((Parameter<string>)inputs.AddText("Tool ID", "TOOL ID", "ToolDictionary key to apply to new motion groups built from raw motions. Pass a numeric value (e.g. \"6\") for a legacy numeric tool, or a friendly name (e.g. \"gripper_open\") for a named entry. Leave empty to leave unset. Pre-built motion groups are preserved with their existing ToolID.")).Set(new[] { "" });
        ((Parameter<bool>)inputs.AddBoolean("Interpolation", "INT", "Interpolation mode for new motion groups built from raw motions. TRUE → \"C_PTP\" for PTP groups, \"C_DIS\" for CP groups. FALSE → \"\" for both. Pre-built motion groups are preserved with their existing Interpolation.")).Set(new[] { true });
        inputs.AddGeneric("Data 1", "D1", "Data stream 1", Access.Tree, Requirement.MayBeMissing);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("ZENTANOR Commands", "CMD", "Flattened and re-grouped command list.", Access.List);
    }

    /// <summary>
    /// None means no group is open. Flush resets to it, and the grouping switch never sees it in an
    /// entry.
    /// </summary>
    private enum EntryKind { None, CPMotion, PTPMotion, PassThrough }

    /// <summary>An input item classified for grouping: a CP motion, a PTP/PTPAxis motion, or a passthrough command/group.</summary>
    private readonly struct Entry
    {
        /// <summary>
        /// Only the member that matches Kind is set: Motion for CP and PTP entries, Command for
        /// pass-through.
        /// </summary>
        public readonly EntryKind Kind;
        public readonly IMotion? Motion;
        public readonly ICommand? Command;

        public Entry(EntryKind kind, IMotion? motion = null, ICommand? command = null)
        {
            Kind = kind;
            Motion = motion;
            Command = command;
        }
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out string toolIDInput);
        access.GetItem(1, out bool interpolationInput);

        // An empty Tool ID becomes null, so groups keep their own default ToolID rather than
        // getting an empty string.
        string? toolID = string.IsNullOrEmpty(toolIDInput) ? null : toolIDInput;
        // TRUE gives "C_DIS" for CP and "C_PTP" for PTP groups; FALSE gives "" for both.
        string cpInterpolation = interpolationInput ? "C_DIS" : "";
        string ptpInterpolation = interpolationInput ? "C_PTP" : "";

        // 1) Flatten: walk inputs 2..N in order, iterate the items of each tree and classify them.
        var entries = new List<Entry>();
        for (int i = FixedInputCount; i < Parameters.InputCount; i++)
        {
            // A missing or unreadable input is skipped without a warning.
            if (access.GetTree<object>(i, out var tree) is not true || tree is null) continue;

            foreach (var item in tree.NonNullItems)
            {
                if (item is null) continue;
                // Skipped items leave no entry, so they do not split a run: LIN, unknown, LIN
                // still forms one CP group.
                if (!Classify(item, entries))
                    access.AddWarning($"Input item of type '{item.GetType().Name}' was not recognized and was skipped.");
            }
        }

        // 2) Re-group in order.
        var output = new List<ICommand>();
        // Holds the open run of same-kind motions; currentKind records which kind it is.
        var buffer = new List<IMotion>();
        EntryKind currentKind = EntryKind.None;

        // Does nothing on an empty buffer, so repeated or leading calls add no empty groups. Each
        // group it emits gets the same Data.ID, ShortInstanceId. The buffer is copied with ToArray
        // before Clear, so the group keeps its motions.
        void Flush()
        {
            if (buffer.Count == 0) return;

            if (currentKind == EntryKind.CPMotion)
            {
                var group = new CPMotionGroup
                {
                    CPMotions = buffer.ToArray(),
                    Interpolation = cpInterpolation,
                };
                // A null toolID leaves the group's own ToolID untouched.
                if (toolID is not null) group.ToolID = toolID;
                group.Data.ID = ShortInstanceId;
                output.Add(group);
            }
            else if (currentKind == EntryKind.PTPMotion)
            {
                var group = new PTPMotionGroup
                {
                    PTPMotions = buffer.ToArray(),
                    Interpolation = ptpInterpolation,
                };
                if (toolID is not null) group.ToolID = toolID;
                group.Data.ID = ShortInstanceId;
                output.Add(group);
            }

            buffer.Clear();
            currentKind = EntryKind.None;
        }

        // Example: LIN, LIN, PTP, Action, Circular gives CP[LIN, LIN], PTP[PTP], Action,
        // CP[Circular].
        foreach (var e in entries)
        {
            switch (e.Kind)
            {
                case EntryKind.CPMotion:
                    // A change of motion kind closes the open group, while the same kind keeps
                    // appending; runs are never split by length.
                    if (currentKind == EntryKind.PTPMotion) Flush();
                    buffer.Add(e.Motion!);
                    currentKind = EntryKind.CPMotion;
                    break;

                case EntryKind.PTPMotion:
                    if (currentKind == EntryKind.CPMotion) Flush();
                    buffer.Add(e.Motion!);
                    currentKind = EntryKind.PTPMotion;
                    break;

                case EntryKind.PassThrough:
                    // A pass-through always closes the open group first, so it lands after the
                    // motions that preceded it.
                    Flush();
                    output.Add(e.Command!);
                    break;
            }
        }
        // Emits the trailing run, which has no following boundary to close it.
        Flush();

        // The whole result goes out as a single list on one branch.
        access.SetTwig(0, output.ToArray());
    }

    /// <summary>
    /// ICommand is tested before IMotion, so an object that is both is passed through. Every
    /// ICommand type, including pre-built groups, becomes pass-through. Only motions of other types
    /// and unrecognised objects return false.
    /// </summary>
    private static bool Classify(object item, List<Entry> entries)
    {
        switch (item)
        {
            // Pass-through commands and pre-built motion groups — boundaries.
            case ICommand cmd:
                switch (cmd.Type)
                {
                    case CommandType.SetVariable:
                    case CommandType.Action:
                    case CommandType.Hold:
                        entries.Add(new Entry(EntryKind.PassThrough, command: cmd));
                        return true;

                    default:
                        entries.Add(new Entry(EntryKind.PassThrough, command: cmd));
                        return true;
                }

            // Motions — group-buffer candidates.
            case IMotion motion:
                switch (motion.Type)
                {
                    case CommandType.LIN:
                    case CommandType.Circular:
                        entries.Add(new Entry(EntryKind.CPMotion, motion: motion));
                        return true;

                    case CommandType.PTP:
                    case CommandType.Axis:
                        entries.Add(new Entry(EntryKind.PTPMotion, motion: motion));
                        return true;

                    default:
                        return false;
                }

            default:
                return false;
        }
    }

    /// <summary>
    /// New parameters may only be added on the input side, at or after the data inputs.
    /// </summary>
    public override bool CanCreateParameter(Side side, int index) => side == Side.Input && index >= FixedInputCount;

    /// <summary>
    /// Removal needs more than three inputs, so at least one data input always remains.
    /// </summary>
    public override bool CanRemoveParameter(Side side, int index) =>
        side == Side.Input && index >= FixedInputCount && Parameters.InputCount > FixedInputCount + 1;

    public override void DoCreateParameter(Side side, int index, ActionList undo)
    {
        if (side != Side.Input) return;
        // A request to insert among the fixed inputs is moved to the end instead.
        if (index < FixedInputCount) index = Parameters.InputCount;

        // The numbering follows position: index 2 is Data 1, and index 4 is Data 3.
        int variableIndex = index - FixedInputCount + 1;
        var param = new GenericParameter(
            $"Data {variableIndex}",
            $"D{variableIndex}",
            $"Data stream {variableIndex}",
            Access.Tree)
        {
            Requirement = Requirement.MayBeMissing,
        };
        Parameters.AddInput(param, index, undo);
    }

    public override void VariableParameterMaintenance()
    {
        // Runs after inputs change and renames every data input by position, so the numbering
        // stays contiguous. For example, removing Data 2 of three turns the old Data 3 into Data
        // 2. It also resets each input to MayBeMissing.
        for (int i = FixedInputCount; i < Parameters.InputCount; i++)
        {
            int variableIndex = i - FixedInputCount + 1;
            var p = Parameters.Input(i);
            p.FallbackName = $"D{variableIndex}";
            p.ModifyNameAndInfo($"Data {variableIndex}", $"Data stream {variableIndex}");
            p.Requirement = Requirement.MayBeMissing;
        }
    }
}

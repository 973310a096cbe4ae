/*
 * Grasshopper component with a growing set of inputs that flattens every incoming item into one
 * ordered entry list and regroups runs of motions. Classify sorts each item into a CP motion, a
 * PTP motion or a pass-through Command. SolveInstance then buffers consecutive motions of one kind
 * and flushes them into a CPMotionGroup or PTPMotionGroup when the kind changes, a pass-through
 * arrives or the list ends. The first two inputs are fixed settings, and a new input is appended
 * whenever the last one gets a wire.
 */
using System.Collections;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;

namespace ZENTANOR.GH.Components.Motions;

public class SmartPath : GH_Component, IGH_VariableParameterComponent
{
    /// <summary>
    /// Inputs before this index are the Tool ID and Interpolation settings, and every index from
    /// here on is a variable data input.
    /// </summary>
    private const int FixedInputCount = 2;

    public SmartPath() : base(
        " Smart Path",
        "SMART PATH",
        "Takes a variable number of ZENTANOR motion/command inputs, flattens them in input order, and groups consecutive Cartesian motions into CPMotionGroups and consecutive PTP/Axis motions into PTPMotionGroups. Action commands and pre-built motion groups flush the current group and pass through in order.",
        "ZENTANOR Preview",
        "02 | Motion")
    {
        // The handler is attached once, at construction, so that wiring the last input can add the
        // next one.
        Params.ParameterSourcesChanged += ParamSourcesChanged;
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddTextParameter("Tool ID", "TOOL ID",
            "ToolDictionary key to apply to new motion groups built from raw motions. Pass a numeric value (e.g. \"6\") for a legacy numeric tool, or a friendly name (e.g. \"gripper_open\") for a named entry. Leave empty to leave unset. Pre-built motion groups are preserved with their existing ToolID.",
            GH_ParamAccess.item,
            "");

        pManager.AddBooleanParameter("Interpolation", "INT",
            "Interpolation mode for new motion groups built from raw motions. TRUE → \"C_PTP\" for PTP groups, \"C_DIS\" for CP groups. FALSE → \"\" for both. Pre-built motion groups are preserved with their existing Interpolation.",
            GH_ParamAccess.item,
            true);

        // This is the first variable input; VariableParameterMaintenance replaces its name and
        // nickname with the Motion numbering when it runs.
        pManager.AddGenericParameter("Data 1", "D1", "Data stream 1", GH_ParamAccess.tree);

        pManager[0].Optional = true;
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "ZENTANOR Commands", "CMD", "Flattened and re-grouped command list.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        string toolID = "";
        bool interpolationFlag = false;

        DA.GetData(0, ref toolID);
        DA.GetData(1, ref interpolationFlag);

        // An empty Tool ID becomes null, which leaves ToolID untouched on the groups built below.
        string? toolIDRef = string.IsNullOrEmpty(toolID) ? null : toolID;
        string cpInterpolation = interpolationFlag ? "C_DIS" : "";
        string ptpInterpolation = interpolationFlag ? "C_PTP" : "";

        var entries = new List<Entry>();

        // Entries are collected input by input, path by path and item by item, which fixes the
        // output order. An input whose tree cannot be read is skipped.
        for (int inputIndex = FixedInputCount; inputIndex < Params.Input.Count; inputIndex++)
        {
            GH_Structure<IGH_Goo>? tree = null;
            if (!DA.GetDataTree(inputIndex, out tree) || tree is null) continue;

            foreach (var path in tree.Paths)
            {
                var branchItems = tree.get_Branch(path) as IList;
                if (branchItems is null) continue;

                foreach (var item in branchItems)
                {
                    if (item is not IGH_Goo goo) continue;
                    // An unrecognized item only raises a warning and is dropped, and the solve
                    // carries on.
                    if (!Classify(goo, entries))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input item of type '{goo.TypeName}' was not recognized and was skipped.");
                    }
                }
            }
        }

        var output = new List<ICommand>();
        var buffer = new List<IMotion>();
        EntryKind currentKind = EntryKind.None;

        // Local function that shares buffer, currentKind and output with the loop below. It turns
        // the buffered run into one group, then resets both so the next motion starts a new run;
        // an empty buffer adds nothing.
        void FlushBuffer()
        {
            if (buffer.Count == 0) return;

            if (currentKind == EntryKind.CPMotion)
            {
                var group = new CPMotionGroup
                {
                    CPMotions = buffer.ToArray(),
                    Interpolation = cpInterpolation
                };
                if (toolIDRef is not null) group.ToolID = toolIDRef;
                // Every group built in one solve gets the same ID, derived from this component's
                // instance GUID.
                group.Data.ID = ZentanorId.Short(InstanceGuid);
                output.Add(group);
            }
            else if (currentKind == EntryKind.PTPMotion)
            {
                var group = new PTPMotionGroup
                {
                    PTPMotions = buffer.ToArray(),
                    Interpolation = ptpInterpolation
                };
                if (toolIDRef is not null) group.ToolID = toolIDRef;
                group.Data.ID = ZentanorId.Short(InstanceGuid);
                output.Add(group);
            }

            buffer.Clear();
            currentKind = EntryKind.None;
        }

        // Example: entries [CP, CP, PTP, Command, CP] yield a CPMotionGroup of two motions, a
        // PTPMotionGroup of one, the Command unchanged, and then a CPMotionGroup of one.
        foreach (var entry in entries)
        {
            switch (entry.Kind)
            {
                case EntryKind.CPMotion:
                    if (currentKind == EntryKind.PTPMotion) FlushBuffer();
                    buffer.Add(entry.Motion!);
                    currentKind = EntryKind.CPMotion;
                    break;
                case EntryKind.PTPMotion:
                    if (currentKind == EntryKind.CPMotion) FlushBuffer();
                    buffer.Add(entry.Motion!);
                    currentKind = EntryKind.PTPMotion;
                    break;
                case EntryKind.PassThrough:
                    // A pass-through always ends the current run, so it lands between groups at
                    // its original position.
                    FlushBuffer();
                    output.Add(entry.Command!);
                    break;
            }
        }

        // This flushes the last run, which no later entry would otherwise end.
        FlushBuffer();

        DA.SetDataList(0, output.ConvertAll(c => new Command(c)));
    }

    /// <summary>
    /// Checks for CP, then PTP, then Command, and adds at most one entry. A wrapper whose Value is
    /// null falls through and returns false.
    /// </summary>
    private static bool Classify(IGH_Goo goo, List<Entry> entries)
    {
        if (goo is CPMotion cpWrapper && cpWrapper.Value is not null)
        {
            entries.Add(new Entry(EntryKind.CPMotion, motion: cpWrapper.Value));
            return true;
        }

        if (goo is PTPMotion ptpWrapper && ptpWrapper.Value is not null)
        {
            entries.Add(new Entry(EntryKind.PTPMotion, motion: ptpWrapper.Value));
            return true;
        }

        if (goo is Command cmdWrapper && cmdWrapper.Value is not null)
        {
            var cmd = cmdWrapper.Value;

            entries.Add(new Entry(EntryKind.PassThrough, command: cmd));
            return true;
        }

        return false;
    }

    /// <summary>
    /// A new generic input is appended only when the wire change is on the last input, that input
    /// is a variable one, and it now has a source. This leaves an empty slot after the last wired
    /// input.
    /// </summary>
    private void ParamSourcesChanged(object? sender, GH_ParamServerEventArgs e)
    {
        if (e.ParameterSide != GH_ParameterSide.Input) return;

        int expectedLastIndex = Params.Input.Count - 1;
        if (e.ParameterIndex == expectedLastIndex && e.ParameterIndex >= FixedInputCount)
        {
            if (e.Parameter.SourceCount > 0)
            {
                var newParam = CreateParameter(GH_ParameterSide.Input, Params.Input.Count);
                Params.RegisterInputParam(newParam);
                VariableParameterMaintenance();
                Params.OnParametersChanged();
            }
        }
    }

    public bool CanInsertParameter(GH_ParameterSide side, int index)
        => side == GH_ParameterSide.Input && index >= FixedInputCount;

    /// <summary>
    /// Removal is refused when only one variable input is left, so at least three inputs remain.
    /// </summary>
    public bool CanRemoveParameter(GH_ParameterSide side, int index)
        => side == GH_ParameterSide.Input && index >= FixedInputCount && Params.Input.Count > FixedInputCount + 1;

    public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        => new Param_GenericObject();

    public bool DestroyParameter(GH_ParameterSide side, int index)
        => true;

    /// <summary>
    /// Numbers the variable inputs from one, so index 2 becomes "Motion 1"/"M1" and index 3 becomes
    /// "Motion 2"/"M2". It also sets each one to optional, tree access and a fixed nickname.
    /// </summary>
    public void VariableParameterMaintenance()
    {
        for (int i = FixedInputCount; i < Params.Input.Count; i++)
        {
            var one_based = i - FixedInputCount + 1;
            Params.Input[i].Name = string.Format("Motion {0}", one_based);
            Params.Input[i].NickName = string.Format("M{0}", one_based);
            Params.Input[i].Description = string.Format("ZENTANOR Motion {0}", one_based);
            Params.Input[i].Optional = true;
            Params.Input[i].MutableNickName = false;
            Params.Input[i].Access = GH_ParamAccess.tree;
        }
    }

    /// <summary>
    /// Holds one classified item: Motion is set for the two motion kinds, and Command only for
    /// PassThrough.
    /// </summary>
    private readonly struct Entry
    {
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

    private enum EntryKind
    {
        /// <summary>
        /// None marks an empty buffer, and Classify never produces it.
        /// </summary>
        None,
        CPMotion,
        PTPMotion,
        PassThrough
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Properties.Resources.smartpath;
    public override Guid ComponentGuid => new ("7a1c4d28-9e5f-4a6b-b7e2-5f3d9c1a8b42");
}

/*
 * Grasshopper component that builds a branching flow command. It reads a TRUE command list, a
 * FALSE command list and a condition variable, unwraps each Command into its core value, and
 * outputs one Command holding the core IfElse.
 */
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.GH.Params;
using ZENTANORIfElse = ZENTANOR.Core.Commands.Flow.IfElse;

namespace ZENTANOR.GH.Components.Flow;

public class IfElse : GH_Component
{
    public IfElse() : base(
        "If Else",
        "IFELSE",
        "Program structure may branch out. Provide a condition/variable based on which either the commands on true or false are run.",
        "ZENTANOR Preview",
        "03 | Flow & Action")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "Commands on TRUE", "CMDS TRUE", "TRUE: Commands to run.", GH_ParamAccess.list);
        pManager.AddParameter(new CommandParam(), "Commands on FALSE", "CMDS FALSE", "FALSE: Commands to run.", GH_ParamAccess.list);
        pManager.AddParameter(new VariableParam(), "Condition", "CONDITION", "Condition to check against.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "ZENTANOR Command", "CMD", "ZENTANOR Command.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var cmdsOnTrue = new List<Command>();
        var cmdsOnFalse = new List<Command>();
        Variable condition = new Variable();

        // All three inputs are required. A failed read on any of them ends the solve early with no
        // output set, so a partial IfElse is never emitted.
        if (!DA.GetDataList(0, cmdsOnTrue)) return;
        if (!DA.GetDataList(1, cmdsOnFalse)) return;
        if (!DA.GetData(2, ref condition)) return;

        var ifelse = new ZENTANORIfElse();
        // The Grasshopper wrappers are stripped here, and each core branch holds the wrapped
        // values in the same order as its input list.
        ifelse.IfTrue.Commands = cmdsOnTrue.Select(c => c.Value).ToList();
        ifelse.IfFalse.Commands = cmdsOnFalse.Select(c => c.Value).ToList();
        // Only the Variable's wrapped value is kept as the condition.
        ifelse.Condition = condition.Value;
        DA.SetData(0, new Command(ifelse));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Properties.Resources.ifElse;
    public override Guid ComponentGuid => new ("{8cf195f4-da05-48ca-8991-acd73912ddf4}");
}

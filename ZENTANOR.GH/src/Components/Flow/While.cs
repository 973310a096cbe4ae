/*
 * Grasshopper component that builds a loop flow command. The incoming command list becomes the
 * body of the core While, the condition variable is attached, and the result is output as one
 * Command.
 */
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Commands;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.GH.Params;
using ZENTANORWhile = ZENTANOR.Core.Commands.Flow.While;
using ZENTANORTask = ZENTANOR.Core.Commands.Task;

namespace ZENTANOR.GH.Components.Flow;

public class While : GH_Component
{
    public While() : base(
        "While Loop",
        "WHILE",
        "Program loops until a condition/variable is met.",
        "ZENTANOR Preview",
        "03 | Flow & Action")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "Commands to Loop", "LOOP", "Commands to loop.", GH_ParamAccess.list);
        pManager.AddParameter(new VariableParam(), "Condition", "CONDITION", "Condition.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "ZENTANOR Command", "CMD", "ZENTANOR Command.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var cmdsOnLoop = new List<Command>();
        Variable condition = new Variable();


        // Both inputs are required, and if either read fails the solve returns before anything is
        // output.
        if (!DA.GetDataList(0, cmdsOnLoop)) return;
        if (!DA.GetData(1, ref condition)) return;

        var @while = new ZENTANORWhile();
        // The loop body is wrapped in its own core Task named "While Loop", whose Commands are the
        // unwrapped input commands in input order.
        @while.Body = new ZENTANORTask
        {
            Name = "While Loop",
            Commands = cmdsOnLoop.Select(c => c.Value).ToList()
        };
        // Only the Variable's wrapped value is stored as the loop condition.
        @while.Condition = condition.Value;
        DA.SetData(0, new Command(@while));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Properties.Resources.whileLoop;
    public override Guid ComponentGuid => new ("{47ef8133-95a2-4324-89f2-b98cd8161c79}");
}

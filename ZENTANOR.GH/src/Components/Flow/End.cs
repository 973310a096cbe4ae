/*
 * Grasshopper component with no inputs that emits one flow command telling the program to stop.
 * Each solve wraps a fresh core End instance in a Command so downstream components can place it in
 * a command list.
 */
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.GH.Params;
using ZENTANOREnd = ZENTANOR.Core.Commands.Flow.End;

namespace ZENTANOR.GH.Components.Flow;

public class End : GH_Component
{
    public End() : base(
        "End",
        "END",
        "Stops program execution.",
        "ZENTANOR Preview",
        "03 | Flow & Action")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "ZENTANOR Command", "CMD", "ZENTANOR Command.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // A new instance is made on every solve, so separate outputs never share state.
        var end = new ZENTANOREnd();
        DA.SetData(0, new Command(end));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Properties.Resources.End;
    public override Guid ComponentGuid => new("{54c80de9-1480-4eaf-aed2-2b486916a3ff}");
}

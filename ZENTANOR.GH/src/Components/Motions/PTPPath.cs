/*
 * Grasshopper component that gathers point-to-point and axis motions into one PTPMotionGroup
 * command. It checks every item in order and stops with an error at the first null or other motion
 * type. It then fills the group with the motions, the interpolation text, the tool key and a DOF
 * value taken from the axis motions.
 */
using System.Drawing;
using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;

namespace ZENTANOR.GH.Components.Motions;

public class PTPPath : GH_Component
{
    public PTPPath() : base(
        "PTP Path",
        "PTP PATH",
        "A PTP path may only contain PTP and 6-Axis movements.",
        "ZENTANOR Preview",
        "02 | Motion")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new PTPMotionParam(), "PTP Motions", "PTP MOTIONS", "This input only accepts PTP motions, i.e. Axis or PTP motions.", GH_ParamAccess.list);
        pManager.AddTextParameter("Interpolation", "INT", "Interpolation.", GH_ParamAccess.item, "C_PTP");
        pManager.AddTextParameter("Tool ID", "TOOL ID", "ToolDictionary key referenced by this motion group. Pass a numeric value (e.g. \"6\") for a legacy numeric tool, or a friendly name (e.g. \"gripper_open\") for a named entry.", GH_ParamAccess.item, "");

        // When left unconnected, Interpolation defaults to "C_PTP" and Tool ID to an empty string.
        pManager[1].Optional = true;
        pManager[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new CommandParam(), "ZENTANOR Command", "CMD", "Command.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        var motions = new List<PTPMotion>();
        string interpolation = "";
        string toolID = "";


        // These read results are not checked here. An empty or failed motion read leaves the list
        // empty, and the count test below catches it.
        DA.GetDataList(0, motions);
        DA.GetData(1, ref interpolation);
        DA.GetData(2, ref toolID);

        if (motions.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No PTP motions were collected; no motion group is output.");
            return;
        }

        IMotion[] motionsArr = new IMotion[motions.Count];
        string dof = "";

        // Each array index matches its list index, so group order equals input order. For example,
        // motions [PTP, Axis, PTP] give a three-slot array in that same order.
        for (int i = 0; i < motions.Count; i++)
        {
            if (motions[i] != null && (motions[i].Value.Type == CommandType.Axis || motions[i].Value.Type == CommandType.PTP))
            {
                motionsArr[i] = motions[i].Value;

                // Each Axis motion overwrites dof, so the last Axis motion's "DOF" entry wins.
                // With no Axis motion, dof stays empty.
                if (motions[i].Value.Type == CommandType.Axis)
                    dof = motions[i].Value.Data.Data.GetValueOrDefault("DOF", "");
            }
            else if (motions[i] == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Null item found.");
                return;
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "PTP Path can only contain AXIS and PTP motions");
                return;
            }
        }

        var group = new PTPMotionGroup
        {
            PTPMotions = motionsArr,
            Interpolation = interpolation,
            ToolID = toolID
        };
        // The group ID is derived from this component's instance GUID, and the DOF entry is always
        // written, even when it is empty.
        group.Data.ID = ZentanorId.Short(InstanceGuid);
        group.Data.Data["DOF"] = dof;

        DA.SetData(0, new Command(group));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;
    protected override Bitmap Icon => Properties.Resources.ptpMotionGroup;
    public override Guid ComponentGuid => new ("{2f63e15a-742a-4418-9cc6-3acd680b6860}");
}

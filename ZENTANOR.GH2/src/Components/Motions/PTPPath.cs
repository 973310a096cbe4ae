using System;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;

namespace ZENTANOR.GH2.Components.Motions;
using Core = ZENTANOR.Core;

/// <summary>Groups PTP motions into a motion group.</summary>
[IoId("2f63e15a-742a-4418-9cc6-3acd680b6860")]
public sealed class PTPPath : MotionComponent
{
    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="PTPPath" /> class.</summary>
    public PTPPath() : base(new Nomen(
        "PTP Path",
        "A PTP path may only contain PTP and 6-Axis movements.",
        "ZENTANOR",
        "02 | Motion", 10,
        Rank.TangentCosh))
    {

    }

    /// <summary>Initializes a new instance of the <see cref="PTPPath" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public PTPPath(IReader reader) : base(reader)
    {

    }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("PTP Motions", "PTP MOTIONS",
            "This input only accepts PTP motions, i.e. Axis or PTP motions.", Access.List);
        inputs.AddText("Interpolation", "INT",
            "Interpolation mode.").Set("C_PTP");
        inputs.AddText("Tool ID", "TOOL ID",
            "ToolDictionary key referenced by this motion group. Pass a numeric value (e.g. \"6\") for a legacy numeric tool, " +
            "or a friendly name (e.g. \"gripper_open\") for a named entry.", Access.Item).Set("");
    }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("ZENTANOR Command", "CMD", "ZENTANOR Command output.");
    }

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        access.GetItemArray<Core.Interfaces.IMotion>(0, out var motions);
        access.GetItem(1, out string interpolation);
        access.GetItem(2, out string toolId);
        toolId ??= "";
        if (motions is not { Length: > 0 })
        {
            access.AddWarning("No PTP motions were collected; no motion group is output.");
            return;
        }
        var motions_ = new Core.Interfaces.IMotion[motions.Length];
        // dof stays "" when the path holds only PTP moves, and the group is still tagged "DOF"
        // with an empty value.
        var dof = "";
        // pull each element out of the array, make sure they are not null, and then check the Type of the object
        for (int i = 0; i < motions.Length; i++)
        {
            // Only MOT_PTP and MOT_AXIS pass. A null or any other type stops the group with an
            // error, and nothing is output.
            if (motions[i] is not null && (motions[i].Type == Core.Primitives.Enums.CommandType.PTP ||
                                            motions[i].Type == Core.Primitives.Enums.CommandType.Axis))
            {
                motions_[i] = motions[i];
                if (motions[i].Type == Core.Primitives.Enums.CommandType.Axis)
                {
                    // Each AXIS move overwrites dof, so the last AXIS move in the list decides the
                    // group's tag. A move without a "DOF" entry resets it to "".
                    dof = motions[i].Data.Data.GetValueOrDefault("DOF", "");
                }
            }
            else
            {
                // if the object is null, send an error out
                if (motions[i] is null)
                {
                    access.AddError("Null item found.");
                    return;
                }
                // otherwise, return an error that the wrong motion is inside the motion group
                access.AddError("PTP Path can only contain AXIS and PTP motions");
                return;
            }
        }

        var ptp = new Core.Commands.Motion.Groups.PTPMotionGroup()
        {
            PTPMotions = motions_,
            Interpolation = interpolation,
            ToolID = toolId

        };
        ptp.Data.ID = ShortInstanceId;
        // The DOF tag is written after the loop, so it reflects the final AXIS move, not the first
        // one.
        ptp.Data.Data["DOF"] = dof;
        access.SetItem(0, ptp);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ptpMotionGroup.png",typeof(PTPPath)));

}

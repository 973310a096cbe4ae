using System;
using System.Collections.Generic;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using Eto.Drawing;

namespace ZENTANOR.GH2.Components.Motions;
using Core = ZENTANOR.Core;

/// <summary>Groups cartesian motions into a motion group.</summary>
[IoId("8695CCC4-8C80-457C-828B-66D81F8D312A")]
public sealed class CartesianPath : MotionComponent
{
    /// <summary>Gets the icon for this component.</summary>
    protected override IIcon IconInternal => _icon;

    /// <summary>Initializes a new instance of the <see cref="CartesianPath" /> class.</summary>
    public CartesianPath() : base(new Nomen(
        "Cartesian Path",
        "A Cartesian path may only contain Cartesian movements, such as LIN or Circular.",
        "ZENTANOR",
        "02 | Motion",
        10,
        Rank.TangentCosh))
    {

    }



    /// <summary>Initializes a new instance of the <see cref="CartesianPath" /> class.</summary>
    /// <param name="reader">The reader.</param>
    public CartesianPath(IReader reader) : base(reader)
    {

    }


    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Cartesian Motions", "CP MOTIONS", "This input only accepts Cartesian motions, i.e. LINear and CIRcular motions.", Access.List);
        // The default interpolation "C_DIS" is passed through as plain text and is never checked
        // here.
        inputs.AddText("Interpolation", "INT", "Interpolation mode.").Set("C_DIS");
        // An empty Tool ID is allowed, and Process also turns a null value into "".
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
        // An empty list gives a warning and no output, rather than an error.
        if (motions is not { Length: > 0 })
        {
            access.AddWarning("No Cartesian motions were collected; no motion group is output.");
            return;
        }
        // The checked copy keeps the input order and length, so index i in the group matches index
        // i in the input list.
        var motions_ = new Core.Interfaces.IMotion[motions.Length];
        // pull each element out of the array, make sure they are not null, and then check the Type of the object
        for (int i = 0; i < motions.Length; i++)
        {
            // Only MOT_LIN and MOT_CIR pass. Any PTP or AXIS move fails the whole group instead of
            // being skipped.
            if (motions[i] is not null && (motions[i].Type == Core.Primitives.Enums.CommandType.LIN ||
                                            motions[i].Type == Core.Primitives.Enums.CommandType.Circular))
            {
                motions_[i] = motions[i];
        
            }
            else
            {
                // if the object is null, send an error out
                if (motions[i] is null)
                {
                    // One null entry aborts the whole group, and nothing is output for this run.
                    access.AddError("Null item found.");
                    return;
                }
                // otherwise, return an error that the wrong motion is inside the motion group
                access.AddError("Cartesian Path can only contain LIN and CIRC motions");
                return;
            }
        }

        // The group is built only after every entry has passed, so CPMotions never holds null or
        // non-Cartesian moves.
        var cp = new Core.Commands.Motion.Groups.CPMotionGroup()
        {
            CPMotions = motions_,
            Interpolation = interpolation,
            ToolID = toolId
            
        };
        cp.Data.ID = ShortInstanceId;
        access.SetItem(0, cp);
    }

    /// <summary>An icon for this component.</summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.linMotionGroup.png", typeof(CartesianPath)));

}

/*
 * Packs two command lists and a condition variable into a single flow IfElse command. Which branch
 * runs is left to that command; this component does not evaluate the condition.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Flow;
using System.Linq;

namespace ZENTANOR.GH2.Components.Flow;
using Core = ZENTANOR.Core;

[IoId("8cf195f4-da05-48ca-8991-acd73912ddf4")]
public sealed class IfElse : Component
{
    /// <summary>
    /// Loaded once when the class is first used and shared by all instances.
    /// </summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(new[] {
        Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.ifElse.png", typeof(IfElse))
    });

    protected override IIcon IconInternal => _icon;

    public IfElse() : base(new Nomen("If Else", "Program structure may branch out. Provide a condition/variable based on which either the commands on true or false are run.", "ZENTANOR", "03 | Flow & Action")) { }

    public IfElse(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Commands on TRUE", "CMDS TRUE", "TRUE: Commands to run.", Access.List, Requirement.MustExist);
        inputs.AddGeneric("Commands on FALSE", "CMDS FALSE", "FALSE: Commands to run.", Access.List, Requirement.MustExist);
        inputs.AddGeneric("Condition", "CONDITION", "Condition to check against.", Access.Item, Requirement.MustExist);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("ZENTANOR Command", "CMD", "ZENTANOR Command.", Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // All three inputs are declared MustExist. Both lists are read as ICommand and the
        // condition as a Variable.
        access.GetItemArray<Core.Interfaces.ICommand>(0, out var onTrueIn);
        access.GetItemArray<Core.Interfaces.ICommand>(1, out var onFalseIn);
        access.GetItem<Variable>(2, out var conditionIn);

        var ifElse = new Core.Commands.Flow.IfElse();
        // ToList puts each branch's commands into a new list in input order, so the branch keeps
        // the order in which the commands were wired.
        ifElse.IfTrue.Commands = onTrueIn.ToList();
        ifElse.IfFalse.Commands = onFalseIn.ToList();
        // The Variable is stored as is; no check of its value happens here.
        ifElse.Condition = conditionIn;

        access.SetItem(0, ifElse);
    }
}

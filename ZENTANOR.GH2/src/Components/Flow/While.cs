/*
 * Wraps a list of commands and a condition variable in a single flow While command. The loop body
 * is a Task that holds the commands.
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

[IoId("47ef8133-95a2-4324-89f2-b98cd8161c79")]
public sealed class While : Component
{
    /// <summary>
    /// Loaded once when the class is first used and shared by all instances.
    /// </summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(new[] {
        Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.whileLoop.png", typeof(While))
    });

    protected override IIcon IconInternal => _icon;

    public While() : base(new Nomen("While Loop", "Program loops until a condition/variable is met.", "ZENTANOR", "03 | Flow & Action")) { }

    public While(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Commands to Loop", "LOOP", "Commands to loop.", Access.List, Requirement.MustExist);
        inputs.AddGeneric("Condition", "CONDITION", "Condition.", Access.Item, Requirement.MustExist);
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("ZENTANOR Command", "CMD", "ZENTANOR Command.", Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItemArray<Core.Interfaces.ICommand>(0, out var commandsIn);
        access.GetItem<Variable>(1, out var conditionIn);

        var whileLoop = new Core.Commands.Flow.While();
        // The body must be created before Name and Commands are set on it, since the command
        // exposes only the Body slot.
        whileLoop.Body = new Core.Commands.Task();
        whileLoop.Body.Name = "While Loop";
        // The commands keep their input order inside the body.
        whileLoop.Body.Commands = commandsIn.ToList();
        // The condition is stored unevaluated, so when the loop stops is up to the While command.
        whileLoop.Condition = conditionIn;

        access.SetItem(0, whileLoop);
    }
}

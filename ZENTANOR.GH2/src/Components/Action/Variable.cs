/*
 * Turns a variable name and a number, integer or Boolean value into a ZENTANOR set-variable
 * command and a matching variable object for condition comparison, both carrying the same name and
 * value. Doubles are narrowed to single precision, integers and Booleans are passed through
 * unchanged, and any other value type stops the component with an error and no outputs.
 */
using System;
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Classes;

namespace ZENTANOR.GH2.Components.Action;
using Core = ZENTANOR.Core;

/// <summary>
/// SetVariable Command.
/// </summary>
[IoId("af3eff53-093a-48b3-bffe-867712e28bd6")]
public sealed class Variable : Component
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Variable"/> class.
    /// </summary>
    public Variable() : base(new ("Set Variable", "Set Variable.", "ZENTANOR", "03 | Flow & Action", 0, (Rank)21))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Variable"/> class.
    /// </summary>
    public Variable(IReader reader) : base(reader)
    {
    }

    /// <inheritdoc/>
    protected override void AddInputs(InputAdder inputs)
    {
        // Input order matters because Process reads the name from index 0 and the value from index
        // 1.
        inputs.AddText(name: "Variable Name", nickname: "NAME", description: "Variable name.");
        inputs.AddGeneric(name: "Variable Value", nickname: "VALUE", description: "Variable value. Provide either a number, an integer, or a Boolean value.");
    }

    /// <inheritdoc/>
    protected override void AddOutputs(OutputAdder outputs)
    {
        // Output 0 receives the command and output 1 receives the condition, matching the SetItem
        // indices at the end of Process.
        outputs.AddGeneric(name: "Set Variable Command", nickname: "VAR CMD", description: "ZENTANOR Command to set the value of a variable.");
        outputs.AddGeneric(name: "Condition", nickname: "CONDITION", description: "Condition to compare with.");
    }

    private static readonly IIcon _icon = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.variable.png", typeof(Variable)));
    /// <inheritdoc/>
    protected override IIcon IconInternal => _icon;

    /// <inheritdoc/>
    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out string name);
        access.GetItem(1, out object value);

        var output = new SetVariable();
        // This default instance is replaced in every branch that reaches the outputs, so it is
        // never emitted.
        var outputCond = new Core.Classes.Variable();

        // Determine the type
        if (value is double doubleValue)
        {
            // Convert.ToSingle narrows the double to float, so for example 0.1 is stored as the
            // nearest float rather than exactly.
            output.VariableToSet = new Core.Classes.Variable(name, Convert.ToSingle(doubleValue));
            outputCond = new Core.Classes.Variable(name, Convert.ToSingle(doubleValue));
        }
        else if (value is int intValue)
        {
            output.VariableToSet = new Core.Classes.Variable(name, intValue);
            outputCond = new Core.Classes.Variable(name, intValue);
        }
        else if (value is bool boolValue)
        {
            output.VariableToSet = new Core.Classes.Variable(name, boolValue);
            outputCond = new Core.Classes.Variable(name, boolValue);
        }
        else
        {
            // Text, null or any other type lands here, and returning early leaves both outputs
            // unset.
            access.AddError("Variable value must be a number, an integer, or a Boolean value.");
            return;
        }

        access.SetItem(0, output);
        access.SetItem(1, outputCond);
    }
}

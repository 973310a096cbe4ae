/*
 * Grasshopper 2 component with no inputs that places a newly created ZENTANOR End flow command on
 * its single generic output every time it solves.
 */
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using ZENTANOR.Core.Commands.Flow;

namespace ZENTANOR.GH2.Components.Flow;

[IoId("54c80de9-1480-4eaf-aed2-2b486916a3ff")]
public sealed class End : Component
{
    /// <summary>
    /// Loaded once from an embedded resource and shared by every instance of the component.
    /// </summary>
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(new[] {
        Eto.Drawing.Bitmap.FromResource("ZENTANOR.GH2.Resources.End.png", typeof(End))
    });

    protected override IIcon IconInternal => _icon;

    public End() : base(new Nomen("End", "Stops program execution.", "ZENTANOR", "03 | Flow & Action")) { }

    public End(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs)
    {
    }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("ZENTANOR Command", "CMD", "ZENTANOR Command.", Access.Item);
    }

    /// <summary>
    /// The component has no inputs, so every solve emits a fresh End command.
    /// </summary>
    protected override void Process(IDataAccess access)
    {
        // Fully qualified because inside this class the name End refers to the component itself,
        // not the Core command.
        var endCommand = new ZENTANOR.Core.Commands.Flow.End();
        // Index 0 is the only output, the one added in AddOutputs.
        access.SetItem(0, endCommand);
    }
}

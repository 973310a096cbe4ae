/*
 * Grasshopper component that has no inputs and outputs one ABB IRB 6620 robot definition. Process
 * creates the library robot on first use, caches it and reuses that same object afterwards.
 */
using Eto.Drawing;

using Grasshopper2.Components;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using GrasshopperIO;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
/// Robot definition of ABB IRB 6620.
/// </summary>
[IoId("6ea57002-852f-428b-bb72-857c77cd5123")]
public sealed class ABB_IRB6620 : Component
{
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_IRB6620_24px.png", typeof(ABB_IRB6620)));
    /// <summary>
    /// Lazily filled cache, null until the first Process call.
    /// </summary>
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_IRB6620()
        : base(new Nomen(Library.Robots.ABB.ABB_IRB6620.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_IRB6620.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_IRB6620(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_IRB6620.StaticName, Library.Robots.ABB.ABB_IRB6620.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_IRB6620.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // A fresh robot is built when there is no cached one or its Geometry is null or empty;
        // evaluation order avoids reading Length on a null.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            // Namespace-qualified because this component shares its simple name with the library
            // robot class.
            robot = new Library.Robots.ABB.ABB_IRB6620();
        }
        // Output index 0 matches the single generic output declared in AddOutputs.
        access.SetItem(0, robot);
    }
}

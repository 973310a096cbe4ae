/*
 * Grasshopper component with no inputs and a single generic output supplying an ABB IRB 140 robot
 * definition. The robot object is built lazily in Process and the cached instance is sent on every
 * later solution.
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
/// Robot definition of ABB IRB 140.
/// </summary>
[IoId("74be5429-cf9b-46c1-9505-0699b2da23a2")]
public sealed class ABB_IRB140 : Component
{
    /// <summary>
    /// Embedded resource bitmap, loaded once and shared by all instances of the component.
    /// </summary>
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_IRB140_24px.png", typeof(ABB_IRB140)));
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_IRB140()
        : base(new Nomen(Library.Robots.ABB.ABB_IRB140.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_IRB140.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_IRB140(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_IRB140.StaticName, Library.Robots.ABB.ABB_IRB140.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_IRB140.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // The robot is recreated only when it is absent or its Geometry is null or has zero
        // length.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            // The namespace prefix separates the library robot class from this component class of
            // the same name.
            robot = new Library.Robots.ABB.ABB_IRB140();
        }
        access.SetItem(0, robot);
    }
}

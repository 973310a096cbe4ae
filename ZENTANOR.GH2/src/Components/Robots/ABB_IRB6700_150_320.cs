/*
 * Grasshopper component with no inputs and one generic output that supplies an ABB IRB
 * 6700-150/3.20 robot definition. Process builds the robot object once, caches it in a field and
 * hands the same instance out on later solutions.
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
/// Robot definition of ABB IRB 6700-150/3.20.
/// </summary>
[IoId("a2b5c8d9-1e3f-4a7b-9c6d-5e8f2a3b7c1d")]
public sealed class ABB_IRB6700_150_320 : Component
{
    /// <summary>
    /// Loaded once per type from this assembly's embedded resources.
    /// </summary>
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_IRB6700_150_320_24px.png", typeof(ABB_IRB6700_150_320)));
    /// <summary>
    /// Null until Process first builds the robot, since neither constructor sets it.
    /// </summary>
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_IRB6700_150_320()
        : base(new Nomen(Library.Robots.ABB.ABB_IRB6700_150_320.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_IRB6700_150_320.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_IRB6700_150_320(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_IRB6700_150_320.StaticName, Library.Robots.ABB.ABB_IRB6700_150_320.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_IRB6700_150_320.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Rebuild when the cache is null or its Geometry is null or empty; short-circuiting guards
        // the Length read.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            // Fully qualified because the component class here has the same simple name as the
            // library robot class.
            robot = new ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320();
        }
        access.SetItem(0, robot);
    }
}

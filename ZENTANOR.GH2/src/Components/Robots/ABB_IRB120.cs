/*
 * Grasshopper component with no inputs and one generic output that provides an ABB IRB 120 robot
 * definition. Process builds the robot once, keeps it in a field and reuses that instance on later
 * solutions.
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
/// Robot definition of ABB IRB 120.
/// </summary>
[IoId("67237e90-b0a2-4cdf-adab-85315b0729d5")]
public sealed class ABB_IRB120 : Component
{
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_IRB120_24px.png", typeof(ABB_IRB120)));
    /// <summary>
    /// Starts null after construction and is filled lazily by Process.
    /// </summary>
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_IRB120()
        : base(new Nomen(Library.Robots.ABB.ABB_IRB120.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_IRB120.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_IRB120(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_IRB120.StaticName, Library.Robots.ABB.ABB_IRB120.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_IRB120.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Rebuilds the robot if it is missing or its Geometry is null or empty; short-circuiting
        // protects the Length read.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            // Qualified with its namespace because the component class shares the simple name of
            // the library robot class.
            robot = new Library.Robots.ABB.ABB_IRB120();
        }
        access.SetItem(0, robot);
    }
}

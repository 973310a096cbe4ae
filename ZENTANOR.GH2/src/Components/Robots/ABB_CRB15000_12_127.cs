/*
 * Grasshopper component with no inputs and a single generic output supplying an ABB CRB
 * 15000-12/127 robot definition. Process builds the robot object on demand, caches it in a field
 * and reuses it across solutions.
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
/// Robot definition of ABB CRB 15000-12/127.
/// </summary>
[IoId("d4e952e7-4707-4740-b541-8c9c82d77d43")]
public sealed class ABB_CRB15000_12_127 : Component
{
    /// <summary>
    /// Shared by all instances; the bitmap is read from this assembly's embedded resources when the
    /// type is initialised.
    /// </summary>
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_CRB15000_12_127_24px.png", typeof(ABB_CRB15000_12_127)));
    /// <summary>
    /// Cached robot; neither constructor sets it, so it starts null and the first Process call
    /// fills it.
    /// </summary>
    private IRobotProperties     robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_CRB15000_12_127()
        : base(new Nomen(Library.Robots.ABB.ABB_CRB15000_12_127.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_12_127.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_CRB15000_12_127(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_CRB15000_12_127.StaticName, Library.Robots.ABB.ABB_CRB15000_12_127.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_12_127.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // A new robot is created when the cache is null, has null Geometry or has empty Geometry;
        // the evaluation order prevents a null dereference.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            robot = new Library.Robots.ABB.ABB_CRB15000_12_127();
        }
        access.SetItem(0, robot);
    }
}

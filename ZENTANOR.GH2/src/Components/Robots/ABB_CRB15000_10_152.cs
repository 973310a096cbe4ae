/*
 * Grasshopper component with no inputs and one generic output that supplies an ABB CRB
 * 15000-10/152 robot definition. Process builds the library robot object once, caches it in a
 * field and sends the same instance on each later solution.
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
/// Robot definition of ABB CRB 15000-10/152.
/// </summary>
[IoId("f383c403-9bdb-4fac-9766-0c4f59dd5a92")]
public sealed class ABB_CRB15000_10_152 : Component
{
    /// <summary>
    /// Loaded once per type from an embedded resource of this type's assembly.
    /// </summary>
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_CRB15000_10_152_24px.png", typeof(ABB_CRB15000_10_152)));
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_CRB15000_10_152()
        : base(new Nomen(Library.Robots.ABB.ABB_CRB15000_10_152.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_10_152.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_CRB15000_10_152(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_CRB15000_10_152.StaticName, Library.Robots.ABB.ABB_CRB15000_10_152.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_10_152.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Rebuild when the cache is null, its Geometry is null or its Geometry is empty;
        // short-circuit evaluation keeps Length from being read on a null.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            robot = new Library.Robots.ABB.ABB_CRB15000_10_152();
        }
        // Index 0 is the only output declared in AddOutputs.
        access.SetItem(0, robot);
    }
}

/*
 * Grasshopper component without inputs whose one generic output carries an ABB CRB 15000-5/0.95
 * robot definition. Process creates the library robot the first time it runs and hands out that
 * cached instance afterwards.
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
/// Robot definition of ABB CRB 15000-5/0.95.
/// </summary>
[IoId("68771103-edfe-49df-adfb-6ef965cdb208")]
public sealed class ABB_CRB15000_5_095 : Component
{
    /// <summary>
    /// Static, so the embedded bitmap is loaded once for the type rather than once per component.
    /// </summary>
    private static readonly IIcon _icon  = AbstractIcon.FromBitmap(Bitmap.FromResource("ZENTANOR.GH2.Resources.ABB_CRB15000_5_095_24px.png", typeof(ABB_CRB15000_5_095)));
    private IRobotProperties robot;

    /// <inheritdoc />
    protected override IIcon IconInternal => _icon;

    /// <summary />
    public ABB_CRB15000_5_095()
        : base(new Nomen(Library.Robots.ABB.ABB_CRB15000_5_095.StaticName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_5_095.StaticName}", "ZENTANOR", "04 | Other Robots", 1, Rank.Secondary)) { }
    /// <inheritdoc />
    public ABB_CRB15000_5_095(IReader reader) : base(reader) { }

    /// <inheritdoc />
    protected override void AddInputs(InputAdder inputs) { }

    /// <inheritdoc />
    protected override void AddOutputs(OutputAdder outputs) =>
        outputs.AddGeneric(Library.Robots.ABB.ABB_CRB15000_5_095.StaticName, Library.Robots.ABB.ABB_CRB15000_5_095.StaticShortName, $"Robot definition of {Library.Robots.ABB.ABB_CRB15000_5_095.StaticName}");

    /// <inheritdoc />
    protected override void Process(IDataAccess access)
    {
        // Covers three cases: no cached robot, a robot with null Geometry, or a robot whose
        // Geometry has length 0.
        if (!(robot != null
          && robot.Geometry != null)
         || robot.Geometry.Length == 0)
        {
            // The namespace-qualified name is needed because this component class has the same
            // simple name as the library robot class.
            robot = new Library.Robots.ABB.ABB_CRB15000_5_095();
        }
        // Written to output 0, the single output added in AddOutputs.
        access.SetItem(0, robot);
    }
}

/*
 * Outputs a fixed FANUC M-2000iA/2300 robot definition from a component with no inputs. Process
 * creates the definition from the library class and keeps it in a field. Every later run returns
 * that same cached instance.
 */
using Eto.Drawing;
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using GrasshopperIO;
using RobotDefinition = ZENTANOR.Library.Robots.FANUC.FANUC_M2000iA_2300;

namespace ZENTANOR.GH2.Components.Robots;

/// <summary>
/// Robot definition of the FANUC M-2000iA/2300 industrial robot.
/// </summary>
[IoId("e5eb5f5c-af6f-4d07-9644-287e8d7c1f6d")]
public sealed class FANUC_M2000iA_2300 : Component
{
    private ZENTANOR.Core.Interfaces.IRobotProperties? robot;
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(
        Bitmap.FromResource("ZENTANOR.GH2.Resources.M2000iA_2300_24px.png", typeof(FANUC_M2000iA_2300)));

    protected override IIcon? IconInternal => _icon;

    public FANUC_M2000iA_2300()
        : base(new Nomen(
            RobotDefinition.StaticName,
            "Robot definition of " + RobotDefinition.StaticName,
            "ZENTANOR", "04 | Other Robots", 2, Rank.Exotic))
    {
    }

    public FANUC_M2000iA_2300(IReader reader) : base(reader) { }

    protected override void AddInputs(InputAdder inputs) { }

    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric(RobotDefinition.StaticName,
            RobotDefinition.StaticShortName,
            "Robot definition of " + RobotDefinition.StaticName, Access.Item);
    }

    protected override void Process(IDataAccess access)
    {
        // The definition is built again only when nothing is cached or the cached robot has no
        // geometry. Otherwise the same object goes to the output, so downstream components receive
        // one shared instance.
        if (this.robot is null || this.robot.Geometry is null || this.robot.Geometry.Length == 0)
        {
            this.robot = new RobotDefinition();
        }

        access.SetItem(0, this.robot);
    }
}

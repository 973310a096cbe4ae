/*
 * Provides a Grasshopper component with no inputs that outputs the FANUC LR Mate 200iD robot
 * definition. The constructor renames the component and its single output from the library class's
 * static names. SolveInstance creates the robot on first use and wraps it in a new Robot goo on
 * each solution.
 */
using System;
using Grasshopper.Kernel;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using FANUC_LRMate200iD_Robot = ZENTANOR.Library.Robots.FANUC.FANUC_LRMate200iD;

namespace ZENTANOR.GH.Components.Robots;

public class FANUC_LRMate200iD : GH_Component
{
    #region Fields

    private IRobotProperties robot;

    #endregion

    public FANUC_LRMate200iD() : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview",
        "04 | Other Robots")
    {
        if (robot is not null) return;

        Name = FANUC_LRMate200iD_Robot.StaticName;
        NickName = FANUC_LRMate200iD_Robot.StaticShortName;
        Description = "Robot definition of " + FANUC_LRMate200iD_Robot.StaticName;

        // The output was registered with the base constructor's names, so it is renamed here to
        // match the robot.
        Params.Output[0].Name = FANUC_LRMate200iD_Robot.StaticName;
        Params.Output[0].NickName = FANUC_LRMate200iD_Robot.StaticShortName;
        Params.Output[0].Description = "Robot definition of " + FANUC_LRMate200iD_Robot.StaticName;
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // The robot is created when it is missing or has no geometry; otherwise the same instance
        // is reused across solutions.
        if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
        {
            robot = new FANUC_LRMate200iD_Robot();
        }

        DA.SetData(0, new Robot(robot));
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override System.Drawing.Bitmap Icon => Resources.LRMate200iD_24px;

    public override Guid ComponentGuid =>
        new Guid("{843c0173-fad9-4796-b5a3-912b013c6852}");
}

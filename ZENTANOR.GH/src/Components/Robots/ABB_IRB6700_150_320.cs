namespace ZENTANOR.GH.Components.Robots
{
  using System;
  using System.Drawing;
  using Grasshopper.Kernel;
  using ZENTANOR.Core.Interfaces;
  using ZENTANOR.GH.Properties;
  using ZENTANOR.GH.Params;
  using ZENTANOR.Library.Robots.ABB;

  /// <summary>
  /// Component with no inputs that outputs the ABB_IRB6700_150_320 robot definition.
  /// </summary>
  public class ABB_IRB6700_150_320 : GH_Component
  {
    private IRobotProperties robot;

    public ABB_IRB6700_150_320()
      : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
    {
      // The field is always null here, so this block always runs. The base constructor has already
      // registered the output with the generic "Robot" name, so it is renamed here to match.
      if (robot == null)
      {
        Name = ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticName;
        NickName = ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticShortName;
        Description = $"Robot definition of {ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticName}";

        Params.Output[0].Name = ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticName;
        Params.Output[0].NickName = ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticShortName;
        Params.Output[0].Description = $"Robot definition of {ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320.StaticName}";
      }
    }

    /// <summary>
    /// Registers all the input parameters for this component.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    /// <summary>
    /// Registers all the output parameters for this component.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      // Name is still the base constructor's generic value during registration. The constructor
      // overwrites it afterwards.
      pManager.AddParameter(new RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    /// <param name="DA">The DA object can be used to retrieve data from input parameters and to store data in output parameters.</param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // The definition is created lazily and reused across solves. It is rebuilt only when its
      // geometry is null or empty.
      if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
      {
        robot = new ZENTANOR.Library.Robots.ABB.ABB_IRB6700_150_320();
      }

      DA.SetData(0, new Robot(robot));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Provides an Icon for every component that will be visible in the User Interface.
    /// Icons need to be 24x24 pixels.
    /// </summary>
    protected override Bitmap Icon => Resources.ABB_IRB6700_150_320_24px;

    /// <summary>
    /// Saved files locate the component by this GUID, so it must stay unchanged.
    /// </summary>
    public override Guid ComponentGuid => new Guid("{13e16dad-a5dc-48d6-a905-b9a20d8277f3}");
  }
}

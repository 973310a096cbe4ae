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
  /// Component with no inputs that outputs the ABB_CRB15000_5_095 robot definition.
  /// </summary>
  public class ABB_CRB15000_5_095 : GH_Component
  {
    private IRobotProperties robot;

    public ABB_CRB15000_5_095()
      : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | Other Robots")
    {
      // The field is always null here, so this block always runs. The base constructor already
      // registered the output with the generic "Robot" name, so it is renamed here too.
      if (robot == null)
      {
        Name = ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticName;
        NickName = ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticShortName;
        Description = $"Robot definition of {ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticName}";

        Params.Output[0].Name = ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticName;
        Params.Output[0].NickName = ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticShortName;
        Params.Output[0].Description = $"Robot definition of {ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095.StaticName}";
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
      // Name is still the generic base value during registration. The constructor overwrites it
      // later.
      pManager.AddParameter(new RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
    }

    /// <summary>
    /// This is the method that actually does the work.
    /// </summary>
    /// <param name="DA">The DA object can be used to retrieve data from input parameters and to store data in output parameters.</param>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
      // The definition is created lazily and then reused. It is rebuilt only when its geometry is
      // null or empty.
      if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
      {
        robot = new ZENTANOR.Library.Robots.ABB.ABB_CRB15000_5_095();
      }

      DA.SetData(0, new Robot(robot));
    }

    public override GH_Exposure Exposure => GH_Exposure.primary;

    /// <summary>
    /// Provides an Icon for every component that will be visible in the User Interface.
    /// Icons need to be 24x24 pixels.
    /// </summary>
    protected override Bitmap Icon => Resources.ABB_CRB15000_5_095_24px;

    /// <summary>
    /// Saved files refer to the component by this GUID, so it must not change.
    /// </summary>
    public override Guid ComponentGuid => new Guid("{68771103-edfe-49df-adfb-6ef965cdb208}");
  }
}

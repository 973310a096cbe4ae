/*
 * Grasshopper component that supplies one robot definition, built from the library robot type with
 * the same name, and takes no inputs. Its constructor replaces the generic labels on the component
 * and its output with that type's static names. SolveInstance lazily creates the robot and reuses
 * it across solutions.
 */
using Grasshopper.Kernel;

namespace ZENTANOR.GH.Components.Robots;

public class LANDALIA_KR150240L110180 : GH_Component
{
    /// <summary>
    /// Cached robot kept between solve calls.
    /// </summary>
    private ZENTANOR.Core.Interfaces.IRobotProperties robot;

    public LANDALIA_KR150240L110180()
        : base("Robot", "ROBOT", "Robot definition.", "ZENTANOR Preview", "04 | LANDALIA Robots")
    {
        if (robot == null)
        {
            Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticName;
            NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticShortName;
            Description = $"Robot definition of {ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticName}";
            // The output already exists from the base constructor's call to RegisterOutputParams,
            // so only its labels are set here.
            Params.Output[0].Name = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticName;
            Params.Output[0].NickName = ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticShortName;
            Params.Output[0].Description = $"Robot definition of {ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180.StaticName}";
        }
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new ZENTANOR.GH.Params.RobotParam(), Name, NickName, Description, GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // The robot is rebuilt if it is absent or its Geometry array is null or empty.
        if (robot == null || robot.Geometry == null || robot.Geometry.Length == 0)
        {
            robot = new ZENTANOR.Library.Robots.LANDALIA.LANDALIA_KR150240L110180();
        }
        // Each solve sets output 0 to a new Params.Robot around the cached robot.
        DA.SetData(0, new Params.Robot(robot));
    }

    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    protected override System.Drawing.Bitmap Icon => ZENTANOR.GH.Properties.Resources.LANDALIA_KR150240L110180;

    /// <summary>
    /// Fixed GUID that saved definitions use to find this component.
    /// </summary>
    public override System.Guid ComponentGuid => new System.Guid("{aa43b469-d7ff-4a53-9fc6-a31376fd4037}");
}

/*
 * Mounts a LANDALIA robot on a KL4000 linear rail from the LANDALIA library. SolveInstance checks
 * the license and falls back to a default frame when none is given. It clones the robot for
 * modification and stops for non-LANDALIA robots. After that it carries over the robot's data,
 * collision geometry and tool dictionary, copies its external axes and appends the rail as the
 * last axis.
 */
using Grasshopper.Kernel;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Properties;
using ZENTANOR.GH.Static;
using ZENTANOR.Library.ExternalAxes.LANDALIA;
using System;
using System.Linq;
using Robot = ZENTANOR.GH.Params.Robot;

namespace ZENTANOR.GH.ExternalAxes.Tools;

public class LANDALIA_KL4000 : GH_Component
{
    public LANDALIA_KL4000() : base("LANDALIA KL4000", "KL4000", "Definition of a 3400mm KL4000 linear axis. Requires license.", "ZENTANOR Preview", "04 | LANDALIA Robots"){}
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), "Robot", "ROBOT", "Robot to be mounted on LANDALIA KL4000 rail.", GH_ParamAccess.item);
        pManager.AddParameter(new FrameParam(), "Frame", "FRAME", "Robot position on rail.", GH_ParamAccess.item);

        //Make the optional parameters optional
        pManager[1].Optional = true;
    }
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new RobotParam(), "Robot on KL4000", "KL4000", "Robot with LANDALIA KL4000 rail.", GH_ParamAccess.item);
    }
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        if (!Configuration.HasFullLicense())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license."); return;
        }

        // The frame is read first; an unconnected Frame becomes a new Frame holding a default
        // CartesianPosition.
        Frame frame = null!; DA.GetData(1, ref frame);
        if (frame == null) { frame = new Frame(); frame.Value = new CartesianPosition(); }

        Robot robot = null!; DA.GetData(0, ref robot);
        Robot newRobot = new Robot();
        // The clone is made before the family test, so a rejected robot still costs one clone.
        newRobot.Value = CustomRobotProperties.CloneForModification(robot.Value);
        if (!CustomKinematics.IsFamily(robot.Value, "LANDALIA")) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"The robot is not a LANDALIA robot."); return; }

        // These members are assigned from the source robot onto the clone, so both robots refer to
        // the same objects after this.
        newRobot.Value.Data = robot.Value.Data;
        newRobot.Value.CollisionGeometry = robot.Value.CollisionGeometry;
        newRobot.Value.ToolDictionary = robot.Value.ToolDictionary;

        // Each existing axis is cloned so the new robot's axes are separate objects from the
        // input's. A null array becomes empty so the rail can still be appended.
        if (robot.Value.ExternalAxes != null)
            newRobot.Value.ExternalAxes = robot.Value.ExternalAxes.Select(axis => axis.Clone()).ToArray();
        else
            newRobot.Value.ExternalAxes = new ExternalAxis[] { };

        // The rail is added after any existing axes, making it the last external axis.
        var axisList = newRobot.Value.ExternalAxes.ToList();
        axisList.Add(new ZENTANOR.Library.ExternalAxes.LANDALIA.LANDALIA_KL4000(frame.Value));
        newRobot.Value.ExternalAxes = axisList.ToArray();

        // The result is wrapped in a fresh Robot rather than returning newRobot itself.
        DA.SetData(0, new Robot(newRobot.Value));
    }
    /// <summary>Badge-overlaid button icon, created on first unlicensed display.</summary>
    private System.Drawing.Bitmap? _cachedIcon;
    /// <summary>
    /// The locked icon is built once from the rail image on the first unlicensed read.
    /// </summary>
    protected override System.Drawing.Bitmap Icon => Configuration.HasFullLicense()
        ? Resources.kl1500
        : _cachedIcon ??= BitmapOperations.OverlayLockBadge(Resources.kl1500, Resources.member_watermark);
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    /// <summary>
    /// Saved definitions find this component by this GUID.
    /// </summary>
    public override Guid ComponentGuid => new Guid("7dd7124e-9708-4fc6-ba11-ba970ab28266");
}

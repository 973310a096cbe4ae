/*
 * A Grasshopper component that takes one motion and a time in seconds, and outputs a clone of that
 * motion with the time written as text under the "TimeStamp" key of the clone's data. The solve
 * checks the license first and then reads both inputs. It rejects negative times, then branches on
 * the runtime type name of the motion: PTPMotion carrying a PTP or Axis command, or CPMotion
 * carrying a LIN command. The icon is drawn once and cached, and a separately cached lock-badged
 * copy is shown when the license check fails.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using Grasshopper.Kernel;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Geometry.Collision;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GH.Components.Abstract;
using ZENTANOR.GH.Converters;
using ZENTANOR.GH.Methods;
using ZENTANOR.GH.Params;
using ZENTANOR.GH.Static;
using Rhino.Geometry;

namespace ZENTANOR.GH.Components.Utilities;

/// <summary>
/// Sets the time stamp of a motion, for motion systems with time-dependent control behaviour.
/// At least the first and the last motion of a toolpath need one - motions without it are
/// interpolated evenly in between.
/// </summary>
public class ToolpathSetTimeStamp : GH_Component
{
    public ToolpathSetTimeStamp() : base(
        "Toolpath: Set Time Stamp",
        "TIME STAMP",
        "Sets the time stamp of a motion in seconds, for drivers with time-based control (e.g. LANDALIA KSS-IOB Path-Table). At least the first and last motion of a toolpath need a time stamp; motions without one are interpolated evenly in between. Requires license.",
        "ZENTANOR Preview", "06 | Utilities"
    ) { }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        // Generic access lets both PTPMotion and CPMotion wrappers arrive on this one input, and
        // SolveInstance tells them apart afterwards.
        pManager.AddGenericParameter("Motion", "MOTION", "Motion to set the time stamp.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Time", "TIME", "Time stamp in seconds, relative to the program start.", GH_ParamAccess.item);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Motion", "MOTION", "Motion with time stamp.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // The license is checked before any input is read, so without it the output stays unset
        // and only this error is shown.
        if(!Configuration.HasFullLicense())
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component requires a full ZENTANOR license.");
            return;
        }

        object motionInput = null;
        double timeStamp = 0.0;

        // A missing input ends the solve silently, with no runtime message and no output.
        if(!DA.GetData(0, ref motionInput)) return;
        if(!DA.GetData(1, ref timeStamp)) return;

        // Zero passes this check, so the first motion can carry time 0. Accepted values become
        // invariant text below, so 2.5 gives "2.5" even where the locale writes "2,5".
        if(timeStamp < 0.0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The time stamp must not be negative.");
            return;
        }

        // Invariant culture, so the decimal separator does not depend on the system locale.
        string timeText = ((float)timeStamp).ToString(CultureInfo.InvariantCulture);

        // The branches compare the full type name as a string, so a subclass of either wrapper
        // falls through to the unsupported-type error.
        System.Type type = motionInput.GetType();
        object result = null;

        // Work on clones, as the source motions might be shared elsewhere in the definition.
        if(type.FullName == "ZENTANOR.GH.Params.PTPMotion")
        {
            PTPMotion ptp = (PTPMotion)motionInput;
            // Only PTP and Axis commands are handled under this wrapper, and for any other command
            // type no branch runs and result stays null.
            if(ptp.Value.Type == CommandType.PTP)
            {
                // The cast through object converts what MotionClone.Clone returns into the
                // concrete command class before the key is written on the clone.
                PTP clone = (PTP)(object)MotionClone.Clone(ptp.Value);
                clone.Data.Data["TimeStamp"] = timeText;
                result = new PTPMotion(clone);
            }
            else if(ptp.Value.Type == CommandType.Axis)
            {
                Axis clone = (Axis)(object)MotionClone.Clone(ptp.Value);
                // Axis motions go back out in a PTPMotion wrapper, the same as PTP.
                clone.Data.Data["TimeStamp"] = timeText;
                result = new PTPMotion(clone);
            }
        }
        else if(type.FullName == "ZENTANOR.GH.Params.CPMotion")
        {
            CPMotion cp = (CPMotion)motionInput;
            if(cp.Value.Type == CommandType.LIN)
            {
                LIN clone = (LIN)(object)MotionClone.Clone(cp.Value);
                clone.Data.Data["TimeStamp"] = timeText;
                result = new CPMotion(clone);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Motion type not supported. Time stamps can be set on PTP, LIN and Axis motions.");
                return;
            }
        }
        else
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Motion type not supported.");
            return;
        }

        DA.SetData(0, result);
    }

    /// <summary>
    /// senary places the component in the sixth exposure group of its panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.senary;

    /// <summary>
    /// Both bitmaps are created lazily on the first icon request and then kept for the lifetime of
    /// the component.
    /// </summary>
    private System.Drawing.Bitmap _cachedIcon;
    private System.Drawing.Bitmap _cachedLockedIcon;

    protected override Bitmap Icon
    {
        get
        {
            Bitmap unlockedIcon = _cachedIcon ??= CreateIconBitmap();
            // The license is checked again on every icon request, so the icon follows the license
            // state without rebuilding either bitmap.
            if(Configuration.HasFullLicense()) return unlockedIcon;
            // The badged icon is built from the cached unlocked icon rather than redrawing it.
            return _cachedLockedIcon ??= BitmapOperations.OverlayLockBadge(unlockedIcon, Properties.Resources.member_watermark);
        }
    }

    /// <summary>
    /// This draws into a 24x24 bitmap, and the using declarations dispose the Graphics and this
    /// source bitmap when the method returns.
    /// </summary>
    private static System.Drawing.Bitmap CreateIconBitmap()
    {
        // Icon: a robot motion (arrow) passing a time marker (clock face).
        using var bitmap = new System.Drawing.Bitmap(24, 24);
        using Graphics g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Trajectory of the robot motion.
        using(var trajBrush = new SolidBrush(Color.FromArgb(70, 70, 76)))
            g.FillRectangle(trajBrush, 3, 18, 18, 3);
        using(var trajPen = new Pen(Color.FromArgb(40, 40, 44)))
            g.DrawRectangle(trajPen, 3, 18, 18, 3);

        // Robot tool.
        using(var toolBrush = new SolidBrush(Color.White))
        using(var toolPen = new Pen(Color.FromArgb(60, 60, 66)))
        {
            // The 6x6 tool circle at (9, 16.5) is centred at (12, 19.5), the vertical middle of
            // the trajectory bar that spans y 18 to 21.
            g.FillEllipse(toolBrush, 9, 16.5f, 6, 6);
            g.DrawEllipse(toolPen, 9, 16.5f, 6, 6);
        }

        // Clock face.
        using(var bgBrush = new SolidBrush(Color.White))
        using(var fgPen = new Pen(Color.FromArgb(60, 60, 66), 1.5f))
        {
            // The 14x14 face at (5, 1) is centred at (12, 8), the point both hands start from.
            g.FillEllipse(bgBrush, 5, 1, 14, 14);
            g.DrawEllipse(fgPen, 5, 1, 14, 14);
        }

        // Clock hands pointing towards 15 minutes.
        using(var handPen = new Pen(Color.FromArgb(255, 170, 40), 2f))
        {
            g.DrawLine(handPen, 12, 8, 12, 3.5f);
            g.DrawLine(handPen, 12, 8, 15.5f, 8);
        }
        // The 2.5-pixel hub at (10.75, 6.75) is centred at 10.75 + 1.25 = 12 and 6.75 + 1.25 = 8,
        // covering the joint of the hands.
        using(var centerBrush = new SolidBrush(Color.FromArgb(255, 170, 40)))
            g.FillEllipse(centerBrush, 10.75f, 6.75f, 2.5f, 2.5f);

        return BitmapOperations.AddDropShadow(bitmap);
    }

    /// <summary>
    /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
    /// breaks existing files.
    /// </summary>
    public override Guid ComponentGuid => new("8cbe7408-3bb8-4d7f-993c-076063dadccf");
}

/*
 * Adds one extra LIN motion before the start and one after the end of Cartesian toolpaths. Each
 * extra motion is a copy of the path's end target, moved to the closest point on a given plane
 * while keeping its orientation. Process reads the twig of paths, edits only the first path for
 * the start and only the last path for the end, then writes the twig back. Each edit round-trips
 * the group through the gRPC converters and rebuilds the single end motion the same way before
 * moving it. A path that is not a CPGroup, or whose end motion is not a LIN, stops the solve with
 * an error and no output.
 */
using System;

using Eto.Drawing;

using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using GrasshopperIO;

using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GRPC;
using CartesianTarget = ZENTANOR.Core.Primitives.CartesianTarget;
using ZENTANOR.GRPC.Converters;
using Grpc.Core.Interceptors;

namespace ZENTANOR.GH2.Components.Utilities
{
    using Core = ZENTANOR.Core;

    /// <summary>
    /// Moves the first and last motion of Cartesian toolpaths to the closest point on a safe plane.
    /// </summary>
    [IoId("8fc5b555-8dd7-4aae-a09d-5e6d45fb886a")]
    public sealed class ToolpathSafePlane : Component
    {
        /// <summary>
        /// The icon bitmap is read from the embedded resource once and shared by every instance.
        /// </summary>
        private static readonly IIcon _icon = AbstractIcon.FromBitmap([
            Bitmap.FromResource($"{nameof(ZENTANOR)}.{nameof(GH2)}.Resources.tosafetypln.png", typeof(ToolpathSafePlane))
            ]);

        /// <inheritdoc />
        protected override IIcon IconInternal => _icon;

        /// <summary>
        /// Creates a new instance of the component.
        /// </summary>
        public ToolpathSafePlane()
            : base(new("Toolpath: Safe Plane", "Takes a Cartesian toolpath and moves the first and last movement to the closest point on a defined safe plane. If multiple Cartesian toolpaths are provided, the first motion is added to the first toolpath and the last motion to the last toolpath.", "ZENTANOR", "06 | Utilities", 1))
        { }

        /// <inheritdoc/>
        public ToolpathSafePlane(IReader reader)
                : base(reader)
        { }

        /// <inheritdoc />
        protected override void AddInputs(InputAdder inputs)
        {
            // Twig access lets Process tell the first and last path apart; MustExist keeps the
            // solve from running with nothing connected.
            inputs.AddGeneric("Cartesian Path", "CP PATH", "List of Cartesian paths.", Access.Twig, Requirement.MustExist);
            // A single plane is read and used for both the start and the end move.
            inputs.AddPlane("Safe Plane", "SAFE PLANE", "Plane to move the first and last motion to.");
            // These are on/off switches: the distance moved comes from where the plane lies, not
            // from an input value.
            inputs.AddBoolean("Offset Start", "OFFSET START", "Offset at the start of the path. Set to false to skip the start offset.").Set(true);
            inputs.AddBoolean("Offset End", "OFFSET END", "Offset at the end of the path. Set to false to skip the end offset.").Set(true);
        }

        /// <inheritdoc />
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Offset ZENTANOR Commands", "OFFSET ZENTANOR CMDS", "List of offsetted Cartesian paths.", Access.Twig);
        }

        /// <inheritdoc />
        protected override void Process(IDataAccess access)
        {
            access.GetItemArray(0, out ICommand[]? paths);
            access.GetItem(1, out Rhino.Geometry.Plane plane);
            access.GetItem(2, out bool safePlaneStart);
            access.GetItem(3, out bool safePlaneEnd);
            List<ICommand> pathList = paths.ToList();


            //Check for offset factor
            if (safePlaneStart && pathList.Count > 0)
            {
                // The twig is not empty here, so index 0 exists.
                ICommand path = pathList[0];
                // Only the type tag is checked before the cast below, so this test is what keeps
                // that cast from throwing.
                if (path.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    //Convert path (back and forth) to overwrite any user modifications in the toolpath
                    Core.Commands.Motion.Groups.CPMotionGroup pathCP = (Core.Commands.Motion.Groups.CPMotionGroup)path;
                    // The group built by the converter is edited and then replaces the first entry
                    // in pathList.
                    Core.Interfaces.ICommand pathGRPC = FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC(pathCP));
                    Core.Commands.Motion.Groups.CPMotionGroup motions = (Core.Commands.Motion.Groups.CPMotionGroup)pathGRPC;
                    // An empty group falls through to the LIN error, the same as a non-LIN first
                    // motion.
                    if (motions.CPMotions.Length != 0 && motions.CPMotions[0].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        //Get LIN motion and its origin
                        Core.Commands.Motion.LIN motion = (Core.Commands.Motion.LIN)motions.CPMotions[0];
                        LINMotion motionGRPC = ToGRPCConverter.ToGRPC(motion);
                        // This converted motion becomes the new first motion; the original first
                        // motion stays in the list behind it.
                        var transform = FromGRPCConverter.FromGRPC(motionGRPC);
                        CartesianTarget target = transform.Target;
                        // This is built only to read the target's origin components; the
                        // orientation is carried over separately below.
                        var origin = new Core.Geometry.CoordinateSystem(target.Position.Matrix);
                        var point = new Rhino.Geometry.Point3d(origin.OriginX, origin.OriginY, origin.OriginZ);
                        // Rhino's Plane.ClosestPoint drops the point straight onto the plane.
                        // Example: for the world XY plane raised to z = 200, a target at (10, 20,
                        // 50) maps to (10, 20, 200).
                        var closestPoint = plane.ClosestPoint(point);

                        //Create new Cartesian pose at the closest point on the safe plane
                        Core.Geometry.CoordinateSystem newPose = new Core.Geometry.CoordinateSystem(target.Position.Matrix);
                        // Only the origin is replaced, so the new pose keeps the target's axes;
                        // the double coordinates are narrowed to float.
                        newPose.Origin = new System.Numerics.Vector3 (Convert.ToSingle (closestPoint.X), Convert.ToSingle (closestPoint.Y), Convert.ToSingle (closestPoint.Z));

                        transform.Target.Position = new Core.Primitives.CartesianPosition(newPose);

                        //Convert back into new path
                        List<Core.Interfaces.IMotion> newMotions = [transform, .. motions.CPMotions];
                        motions.CPMotions = newMotions.ToArray();
                        // With a single path in the twig, the end block below reads this updated
                        // group.
                        pathList[0] = motions;
                    }
                    else
                    {
                        access.AddError("This component is currently only compatible with LIN movements.");
                        return;
                    }
                }
                else
                {
                    access.AddError("This component only accepts Cartesian paths.");
                    return;
                }
            }

            // This block runs regardless of the start block; an error here returns after the start
            // edit, so neither edit reaches the output.
            if (safePlaneEnd && pathList.Count > 0)
            {
                //Check last motions in last path
                ICommand path = pathList[pathList.Count - 1];
                if (path.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    //Convert path (back and forth) to overwrite any user modifications in the toolpath
                    Core.Commands.Motion.Groups.CPMotionGroup pathCP = (Core.Commands.Motion.Groups.CPMotionGroup)path;
                    Core.Interfaces.ICommand pathGRPC = FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC(pathCP));
                    Core.Commands.Motion.Groups.CPMotionGroup motions = (Core.Commands.Motion.Groups.CPMotionGroup)pathGRPC;
                    // An empty group or a non-LIN last motion is rejected the same way as at the
                    // start.
                    if (motions.CPMotions.Length != 0 && motions.CPMotions[motions.CPMotions.Length - 1].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        //Get LIN motion and its origin
                        Core.Commands.Motion.LIN motion = (Core.Commands.Motion.LIN)motions.CPMotions[motions.CPMotions.Length - 1];
                        LINMotion motionGRPC = ToGRPCConverter.ToGRPC(motion);
                        var transform = FromGRPCConverter.FromGRPC(motionGRPC);
                        CartesianTarget target = transform.Target;
                        var origin = new Core.Geometry.CoordinateSystem(target.Position.Matrix);
                        var point = new Rhino.Geometry.Point3d(origin.OriginX, origin.OriginY, origin.OriginZ);
                        // A last target already on the plane yields a new motion at the same
                        // position, with only the motion itself added.
                        var closestPoint = plane.ClosestPoint(point);

                        //Create new Cartesian pose at the closest point on the safe plane
                        Core.Geometry.CoordinateSystem newPose = new Core.Geometry.CoordinateSystem(target.Position.Matrix);
                        // As at the start, the orientation is kept and only the origin moves onto
                        // the plane.
                        newPose.Origin = new System.Numerics.Vector3(Convert.ToSingle(closestPoint.X), Convert.ToSingle(closestPoint.Y), Convert.ToSingle(closestPoint.Z));

                        transform.Target.Position = new Core.Primitives.CartesianPosition(newPose);

                        //Convert back into new path
                        List<Core.Interfaces.IMotion> newMotions = [.. motions.CPMotions, transform];
                        motions.CPMotions = newMotions.ToArray();
                        pathList[pathList.Count - 1] = motions;
                    }
                    else
                    {
                        access.AddError("This component is currently only compatible with LIN movements.");
                        return;
                    }
                }
                else
                {
                    access.AddError("This component only accepts Cartesian paths.");
                    return;
                }
            }

            // An empty twig skips both blocks and sets no output.
            if(pathList.Count > 0)
                access.SetTwig(0, pathList.ToArray());
        }
    }
}

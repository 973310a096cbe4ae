/*
 * Adds one extra LIN motion before the start and one after the end of Cartesian toolpaths. Each
 * extra motion is a copy of the path's end target, pushed along that target's own
 * coordinate-system normal by a set distance. Process reads the whole twig of paths, edits only
 * the first path for the start and only the last path for the end, then writes the twig back. Each
 * edit round-trips the group through the gRPC converters and rebuilds the single end motion the
 * same way before shifting it. A path that is not a CPGroup, or whose end motion is not a LIN,
 * stops the solve with an error and no output.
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
    /// Offsets the first and last motion of Cartesian toolpaths along the normal of the coordinate system.
    /// </summary>
    [IoId("f6588f74-2f66-4317-b4fb-a3ee8f434af1")]
    public sealed class ToolpathOffsetNormal : Component
    {
        /// <summary>
        /// The icon bitmap is read from the embedded resource once, when the type is first used,
        /// and is shared by every instance.
        /// </summary>
        private static readonly IIcon _icon = AbstractIcon.FromBitmap([
            Bitmap.FromResource($"{nameof(ZENTANOR)}.{nameof(GH2)}.Resources.approach_toolaxis.png", typeof(ToolpathOffsetNormal))
            ]);

        /// <inheritdoc />
        protected override IIcon IconInternal => _icon;

        /// <summary>
        /// Creates a new instance of the component.
        /// </summary>
        public ToolpathOffsetNormal()
            : base(new("Toolpath: Offset Normal", "Takes a Cartesian toolpath and offsets the first and last movement along the normal of the coordinate system. If multiple Cartesian toolpaths are provided, the first motion is added to the first toolpath and the last motion to the last toolpath.", "ZENTANOR", "06 | Utilities", 1))
        { }

        /// <inheritdoc/>
        public ToolpathOffsetNormal(IReader reader)
                : base(reader)
        { }

        /// <inheritdoc />
        protected override void AddInputs(InputAdder inputs)
        {
            // Twig access hands Process the whole list in one call, so the first and last path can
            // be told apart; MustExist keeps the solve from running with nothing connected.
            inputs.AddGeneric("Cartesian Path", "CP PATH", "List of Cartesian paths.", Access.Twig, Requirement.MustExist);
            // The value only scales a unit vector, so a negative number puts the extra target
            // against the normal instead of along it.
            inputs.AddNumber("Offset Start", "OFFSET START", "Offset at the start of the path. Set to 0 to skip the start offset.", Access.Item).Set(25);
            inputs.AddNumber("Offset End", "OFFSET END", "Offset at the end of the path. Set to 0 to skip the end offset.", Access.Item).Set(25);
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
            access.GetItem(1, out double offsetStart);
            access.GetItem(2, out double offsetEnd);
            List<ICommand> pathList = paths.ToList();


            //Check for offset factor
            if (offsetStart != 0 && pathList.Count > 0)
            {
                // The twig is not empty here, so index 0 exists.
                ICommand path = pathList[0];
                // Only the type tag is checked before the cast below, so this test is what keeps
                // that cast from throwing.
                if (path.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    //Convert path (back and forth) to overwrite any user modifications in the toolpath
                    Core.Commands.Motion.Groups.CPMotionGroup pathCP = (Core.Commands.Motion.Groups.CPMotionGroup)path;
                    // The group built by the converter is the one edited below, and it then
                    // replaces the entry in pathList rather than the incoming path being changed.
                    Core.Interfaces.ICommand pathGRPC = FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC(pathCP));
                    Core.Commands.Motion.Groups.CPMotionGroup motions = (Core.Commands.Motion.Groups.CPMotionGroup)pathGRPC;
                    // An empty group fails this test and falls through to the LIN error, just like
                    // a group whose first motion is not a LIN.
                    if (motions.CPMotions.Length != 0 && motions.CPMotions[0].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        //Get LIN motion and check normal of coordinate system
                        Core.Commands.Motion.LIN motion = (Core.Commands.Motion.LIN)motions.CPMotions[0];
                        // The LIN converted to gRPC and back becomes the new first motion; its
                        // target is moved while the original first motion stays in the list.
                        LINMotion motionGRPC = ToGRPCConverter.ToGRPC(motion);
                        var transform = FromGRPCConverter.FromGRPC(motionGRPC);
                        CartesianTarget target = transform.Target;
                        // The normal comes from the target's own pose matrix, so each path is
                        // offset along its local axis, not along a fixed world direction.
                        System.Numerics.Vector3 normal = new Core.Geometry.CoordinateSystem(target.Position.Matrix).Normal;
                        normal = System.Numerics.Vector3.Normalize(normal); //Normalize in mm to have correct length
                        // Example: a normal of (0, 0, 2) normalizes to (0, 0, 1) and with
                        // offsetStart 25 becomes (0, 0, 25), so a target at z = 100 gets a copy at
                        // z = 125.
                        normal *= Convert.ToSingle(offsetStart); //Apply offset

                        //Create new Cartesian pose at an offset in the direction of the normal
                        Core.Geometry.CoordinateSystem newPose = new(target.Position.Matrix);
                        // Only a translation is applied, so the new pose keeps the orientation of
                        // the original target.
                        newPose.Transform(Core.Geometry.Transform.Translation(normal));
                        
                       transform.Target.Position = new Core.Primitives.CartesianPosition(newPose);

                        //Convert back into new path
                        List<Core.Interfaces.IMotion> newMotions = [transform, .. motions.CPMotions];
                        motions.CPMotions = newMotions.ToArray();
                        // With a single path in the twig, the end block below reads this updated
                        // group, whose last motion is still the original last target.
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
            if (offsetEnd != 0 && pathList.Count > 0)
            {
                //Check last motions in last path
                ICommand path = pathList[pathList.Count - 1];
                if (path.Type == Core.Primitives.Enums.CommandType.CPGroup)
                {
                    //Convert path (back and forth) to overwrite any user modifications in the toolpath
                    Core.Commands.Motion.Groups.CPMotionGroup pathCP = (Core.Commands.Motion.Groups.CPMotionGroup)path;
                    // The round trip repeats here on the current entry, so any start motion added
                    // above is carried through it.
                    Core.Interfaces.ICommand pathGRPC = FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC(pathCP));
                    Core.Commands.Motion.Groups.CPMotionGroup motions = (Core.Commands.Motion.Groups.CPMotionGroup)pathGRPC;
                    // An empty group or a non-LIN last motion is rejected the same way as at the
                    // start.
                    if (motions.CPMotions.Length != 0 && motions.CPMotions[motions.CPMotions.Length - 1].Type == Core.Primitives.Enums.CommandType.LIN)
                    {
                        //Get LIN motion and check normal of coordinate system
                        Core.Commands.Motion.LIN motion = (Core.Commands.Motion.LIN)motions.CPMotions[motions.CPMotions.Length - 1];
                        LINMotion motionGRPC = ToGRPCConverter.ToGRPC(motion);
                        var transform = FromGRPCConverter.FromGRPC(motionGRPC);
                        CartesianTarget target = transform.Target;
                        // As at the start, the offset follows the last target's own normal.
                        System.Numerics.Vector3 normal = new Core.Geometry.CoordinateSystem(target.Position.Matrix).Normal;
                        normal = System.Numerics.Vector3.Normalize(normal); //Normalize in mm to have correct length
                        // Example: with offsetEnd 25, a last target at z = 40 with normal (0, 0,
                        // 1) gets a copy at z = 65.
                        normal *= Convert.ToSingle(offsetEnd); //Apply offset

                        //Create new Cartesian pose at an offset in the direction of the normal
                        Core.Geometry.CoordinateSystem newPose = new(target.Position.Matrix);
                        newPose.Transform(Core.Geometry.Transform.Translation(normal));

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

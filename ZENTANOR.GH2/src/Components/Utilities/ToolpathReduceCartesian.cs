/*
 * Thins out a Cartesian toolpath made only of LIN motions. A motion is kept when the position
 * reduction marks it, or when its Euler angles have drifted past an angle tolerance. Process
 * round-trips the group through the gRPC converters and gathers each LIN target and its origin. It
 * then asks ReduceSegments for keep flags over the positions, walks the targets to add angle-based
 * keeps, and writes the kept motions into the converted group, which is output.
 */
using Eto.Drawing;
using Eto.Forms;

using Google.Protobuf;

using Grasshopper2.Components;
using Grasshopper2.Data;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;

using GrasshopperIO;

using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Geometry.Extensions;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Static;
using ZENTANOR.Core.Primitives.Enums;
using ZENTANOR.GRPC.Converters;
using Grpc.Core.Interceptors;
using ZENTANOR.GH2.Methods;
using System.Linq;
using System.Numerics;
using System;

namespace ZENTANOR.GH2.Components.Utilities
{
    using Core = ZENTANOR.Core;

    /// <summary>
    /// Reduces a Cartesian toolpath according to position and angle tolerances.
    /// </summary>
    [IoId("f6a709e1-3d1d-47dd-bfbe-930b75241571")]
    public sealed class ToolpathReduceCartesian : Component
    {
        private static readonly IIcon _icon = AbstractIcon.FromBitmap([
            Bitmap.FromResource($"{nameof(ZENTANOR)}.{nameof(GH2)}.Resources.reducetp.png", typeof(ToolpathReduceCartesian))
            ]);

        /// <inheritdoc />
        protected override IIcon IconInternal => _icon;

        /// <summary>
        /// Creates a new instance of the component.
        /// </summary>
        public ToolpathReduceCartesian()
            : base(new("Toolpath: Reduce", "Takes a Cartesian toolpath and reduces it according to tolerance values.", "ZENTANOR", "06 | Utilities", 1))
        { }

        /// <inheritdoc/>
        public ToolpathReduceCartesian(IReader reader)
                : base(reader)
        { }

        /// <inheritdoc />
        protected override void AddInputs(InputAdder inputs)
        {
            inputs.AddGeneric("Cartesian Path", "CP PATH", "Cartesian path.", Access.Item);
            // The default of 0 is passed as it stands to ReduceSegments as the position tolerance.
            inputs.AddNumber("Tolerance: Points in Cartesian Space", "REDUCE PT", "Tolerance similar to Reduce Polyline.", Access.Item).Set(0.0);
            // Compared with each of A, B and C separately; 0 or less turns the angle check off.
            inputs.AddNumber("Tolerance: Angle Values", "REDUCE ANG", "Change in ABC angle values.", Access.Item).Set(0.0);
        }

        /// <inheritdoc />
        protected override void AddOutputs(OutputAdder outputs)
        {
            outputs.AddGeneric("Reduced Cartesian Path", "PATH", "Reduced Cartesian path.", Access.Item);
        }

        /// <inheritdoc />
        protected override void Process(IDataAccess access)
        {
            if (!access.GetItem(0, out ICommand? segment))
            {
                access.AddError("This component only accepts Cartesian paths.");
                return;
            }
            access.GetItem(1, out double reducePt);
            access.GetItem(2, out double reduceAng);


            if (segment.Type == CommandType.CPGroup)
            {
                //Convert path (back and forth) to overwrite any user modifications in the toolpath
                Core.Commands.Motion.Groups.CPMotionGroup pathCP = (Core.Commands.Motion.Groups.CPMotionGroup)segment;
                Core.Interfaces.ICommand pathGRPC = FromGRPCConverter.MotionGroupFromGRPC(ToGRPCConverter.ToGRPC(pathCP));
                Core.Commands.Motion.Groups.CPMotionGroup motions = (Core.Commands.Motion.Groups.CPMotionGroup)pathGRPC;
                // targets and positions are filled in CPMotions order, so index i in each refers
                // to the same motion, as does keepPoint[i] below.
                List<bool> keepPoint = [];
                List<CartesianTarget> targets = [];
                List<System.Numerics.Vector3> positions = [];

                foreach (var motion in motions.CPMotions)
                {
                    if (motion.Type == CommandType.LIN)
                    {
                        targets.Add(((LIN)motion).Target);
                        positions.Add(((LIN)motion).Target.Position.Matrix.GetOrigin());
                    }
                    else
                    {
                        // A single non-LIN motion rejects the whole path, with no output.
                        access.AddError("This component only accepts LIN motions.");
                        return;
                    }
                }

                // The result replaces the empty list above and is indexed per target below, so it
                // is read as one flag per position in order.
                keepPoint = positions.ReduceSegments(Convert.ToSingle(reducePt));

                // The reference angles start at the first target; later targets are measured
                // against it until one is kept for angle change.
                var firstEuler = new ZENTANOR.Core.Primitives.Euler(targets[0].Position.Matrix);
                float ePriorA = firstEuler.A;
                float ePriorB = firstEuler.B;
                float ePriorC = firstEuler.C;

                List <Core.Interfaces.IMotion> newMotions = [];
                for (int i = 0; i < targets.Count; i++)
                {
                    if (reduceAng > 0.0)
                    {
                        var euler = new ZENTANOR.Core.Primitives.Euler(targets[i].Position.Matrix);
                        // Example: with reduceAng 5 and reference A = 0, a target at A = 3 adds no
                        // keep, while one at A = 7 is kept and becomes the new reference.
                        if (Math.Abs(euler.A - ePriorA) > reduceAng || Math.Abs(euler.B - ePriorB) > reduceAng || Math.Abs(euler.C - ePriorC) > reduceAng)
                        {
                            //Angle change exceeds tolerance; keep target.
                            keepPoint[i] = true;
                            // The reference moves only on an angle-based keep; a target kept only
                            // by its position flag does not reset it.
                            ePriorA = euler.A;
                            ePriorB = euler.B;
                            ePriorC = euler.C;
                        }
                    }


                    // Kept motions are taken from the converted group in their original order;
                    // with reduceAng 0 only the position flags decide.
                    if (keepPoint[i])
                    {
                        newMotions.Add(motions.CPMotions[i]);
                    }
                }

                motions.CPMotions = newMotions.ToArray();

                // The edited group built by the converters is output; nothing is written back to
                // the incoming segment here.
                access.SetItem(0, motions);
            }
            else
            {
                access.AddError("This component only accepts Cartesian paths.");
                return;
            }
        }
    }
}

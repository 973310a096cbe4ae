/*
 * Copies an IMotion by rebuilding its metadata and its targets, choosing the copy by the concrete
 * types LIN, PTP, Axis and Circular. Any other type comes back as the same instance, so changes to
 * it still reach the caller's object.
 */
using System;
using System.Linq;
using Axis = ZENTANOR.Core.Commands.Motion.Axis;
using Circular = ZENTANOR.Core.Commands.Motion.Circular;
using LIN = ZENTANOR.Core.Commands.Motion.LIN;
using MetaData = ZENTANOR.Core.Classes.MetaData;
using PTP = ZENTANOR.Core.Commands.Motion.PTP;
using IMotion = ZENTANOR.Core.Interfaces.IMotion;
using CartesianTarget = ZENTANOR.Core.Primitives.CartesianTarget;
using JointTarget = ZENTANOR.Core.Primitives.JointTarget;

namespace ZENTANOR.GH.Methods
{
    /// <summary>
    /// Deep copies of <see cref="IMotion"/>, so a motion can be changed without
    /// mutating the one passed in.
    /// </summary>
    internal static class MotionClone
    {
        public static IMotion Clone(IMotion motion)
        {
            // A missing ID is replaced with a fresh GUID. The string dictionary is copied into a
            // new instance, so adding or removing keys on the clone leaves the original untouched.
            // motion must not be null.
            MetaData data = new MetaData
            {
                ID = motion.Data?.ID ?? Guid.NewGuid().ToString(),
                Data = motion.Data?.Data != null
                    ? new System.Collections.Generic.Dictionary<string, string>(motion.Data.Data)
                    : new System.Collections.Generic.Dictionary<string, string>()
            };

            switch (motion)
            {
                case LIN lin:
                    return new LIN { Target = new CartesianTarget(lin.Target), Data = data };
                case PTP ptp:
                    return new PTP { Target = new CartesianTarget(ptp.Target), Data = data };
                case Axis axis:
                    return new Axis { Target = new JointTarget(axis.Target), Data = data };
                case Circular circ:
                    // Each circular target is copied through the CartesianTarget constructor into
                    // a new array.
                    return new Circular
                    {
                        Targets = circ.Targets.Select(t => new CartesianTarget(t)).ToArray(),
                        Data = data
                    };
                default:
                    return motion;
            }
        }
    }
}

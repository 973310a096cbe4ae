/*
 * Copies a motion with fresh metadata and new target objects; motion kinds it does not recognise
 * come back unchanged.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZENTANOR.GH2.Methods
{
    /// <summary>
    /// Builds an independent copy of a motion so a downstream mutation can never leak back into
    /// the authored value.
    /// </summary>
    internal static class MotionClone
    {
        public static IMotion Clone(IMotion motion)
        {
            // Keeps the ID, or makes a new GUID when there is none, and copies the pairs into a
            // new dictionary so edits to the copy's pairs stay local.
            var data = new MetaData
            {
                ID = motion.Data?.ID ?? Guid.NewGuid().ToString(),
                Data = motion.Data?.Data != null
                    ? new Dictionary<string, string>(motion.Data.Data)
                    : new Dictionary<string, string>()
            };
            // Any other motion type returns the same instance, and the metadata built above goes
            // unused.
            return motion switch
            {
                LIN lin => new LIN { Target = new CartesianTarget(lin.Target), Data = data },
                PTP ptp => new PTP { Target = new CartesianTarget(ptp.Target), Data = data },
                Axis axis => new Axis { Target = new JointTarget(axis.Target), Data = data },
                Circular circ => new Circular
                {
                    Targets = circ.Targets.Select(t => new CartesianTarget(t)).ToArray(),
                    Data = data
                },
                _ => motion
            };
        }
    }
}

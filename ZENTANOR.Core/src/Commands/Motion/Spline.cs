/*
 * Spline motion through a sequence of Cartesian targets.
 */
using System;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Commands.Motion
{
    public class Spline : IMotion, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public Spline(CartesianTarget[] cartesianTargets)
        {
            // Null, or fewer than two targets, throws ArgumentOutOfRangeException; two or more are
            // stored as the caller's array, not a copy, and no parameterless constructor exists.
            if (cartesianTargets is null || cartesianTargets.Length < 2)
                throw new ArgumentOutOfRangeException(
                    nameof(cartesianTargets),
                    "A Spline movements needs at least two Targets.");

            Targets = cartesianTargets;
        }

        public CartesianTarget[] Targets { get; set; }
        public CommandType Type => CommandType.Spline;
    }
}

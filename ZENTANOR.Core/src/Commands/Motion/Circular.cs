/*
 * Circular motion defined by exactly three Cartesian targets.
 */
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;
using System;

namespace ZENTANOR.Core.Commands.Motion
{
    public class Circular : IMotion, IGeneric
    {
        public MetaData Data { get; set; } = new();
        public Circular(CartesianTarget[] cartesianTargets)
        {
            // Null, or any count other than three such as two or four, throws
            // ArgumentOutOfRangeException; a valid array is stored as given, not copied.
            if (cartesianTargets == null || cartesianTargets.Length != 3)
                throw new ArgumentOutOfRangeException(
                    nameof(cartesianTargets),
                    "Provide exactly three Cartesian Targets for a Circular Movement.");
            Targets = cartesianTargets;
        }
        public Circular() { }
        /// <summary>
        /// The parameterless constructor leaves this three-slot array of default entries in place.
        /// </summary>
        public CartesianTarget[] Targets = new CartesianTarget[3];
        public CommandType Type => CommandType.Circular;
    }
}

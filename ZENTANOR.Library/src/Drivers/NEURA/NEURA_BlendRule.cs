using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Core.Interfaces;

namespace ZENTANOR.Library.Drivers.NEURA
{
    /// <summary>
    /// NEURA's blending model: blending is only allowed when the "Blend Continuous Path"
    /// setting is on, every motion group ends in a stop, PTP runs stop where the speed
    /// changes and continuous paths are split into chunks per 'CP Targets per Call'.
    /// </summary>
    public sealed class NEURA_BlendRule : BlendRule
    {
        private readonly bool _blendingEnabled;
        private readonly float _targetsPerCall;

        /// <param name="blendingEnabled">Value of 'Blend Continuous Path' this project is compiled with.</param>
        /// <param name="targetsPerCall">Value of NEURA's 'CP Targets per Call' this project is compiled with (0 = unlimited).</param>
        public NEURA_BlendRule(bool blendingEnabled, float targetsPerCall)
        {
            _blendingEnabled = blendingEnabled;
            _targetsPerCall = targetsPerCall;
        }

        public override bool BlendsThrough(IMotionGroup group)
        {
            // Even when blending is off, the base rule is not consulted, so no group blends.
            return _blendingEnabled && base.BlendsThrough(group);
        }

        // every motion group ends in a stop
        public override bool StopsAfter(IMotionGroup group, IReadOnlyList<ICommand> between, IMotionGroup next)
        {
            // NEURA never blends across group boundaries, whatever lies between or follows.
            return true;
        }

        // PTP groups stop where the speed changes, continuous paths where a chunk is full
        public override bool[] StopsWithin(IMotionGroup group)
        {
            if (group is PTPMotionGroup ptpGroup)
                return RunSeams(ptpGroup.PTPMotions);

            if (group is CPMotionGroup cpGroup)
                return ChunkSeams(cpGroup.CPMotions, _targetsPerCall);

            // Null means no stops inside a group of any other kind.
            return null;
        }

        /// <summary>
        /// PTP runs: a stop after every motion whose speed differs from the next one's.
        /// </summary>
        public static bool[] RunSeams(IMotion[] motions)
        {
            // Stays null when all speeds match, so a uniform run costs no allocation; callers must
            // treat null as "no seams".
            bool[] seams = null;
            for (var i = 0; i + 1 < motions.Length; i++)
            {
                // Compares NaN for non-PTP/axis motions, and NaN never equals NaN, so such a
                // motion always marks a seam on both sides.
                if (JointSpeed(motions[i]) == JointSpeed(motions[i + 1])) continue;

                seams ??= new bool[motions.Length];
                seams[i] = true;
            }
            return seams;
        }

        /// <summary>
        /// Continuous path: splits the path into chunks of at most 'CP Targets per Call'
        /// poses (never fewer than four). A run of LINs sharing one speed counts one extra
        /// pose, a CIRC counts three and starts a fresh chunk when it does not fit into the
        /// current one.
        /// </summary>
        public static bool[] ChunkSeams(IMotion[] motions, float targetsPerCall)
        {
            // Any value below one, including fractions, means no limit and no seams.
            if (targetsPerCall < 1)
                return null; // 0 = 'make no limitations'

            // a chunk always holds at least four poses

            var limit = System.Math.Max(4, (int)targetsPerCall);

            var seams = (bool[])null;
            var posesInChunk = 0;
            var linearOpen = false; // a run of LINs sharing one speed composes into a single segment
            var runSpeed = float.NaN;

            // Marks a stop after the motion at index and starts a new, empty chunk with no open
            // LIN run.
            void Seam(int index)
            {
                seams ??= new bool[motions.Length];
                seams[index] = true;
                posesInChunk = 0;
                linearOpen = false;
            }

            for (var i = 0; i < motions.Length; i++)
            {
                // The first LIN of a run counts two poses, later LINs of the same speed one each;
                // with limit 4 a same-speed run seams after its third LIN.
                if (motions[i] is LIN lin)
                {
                    var speed = First(lin.Target.Speed);
                    // NaN speeds never match, so LINs without a speed each open a new run.
                    if (linearOpen && speed != runSpeed)
                        linearOpen = false;

                    if (!linearOpen)
                    {
                        // close the current chunk BEFORE the LIN when a new run would not fit into it
                        if (posesInChunk > 0 && posesInChunk + 2 > limit)
                            Seam(i - 1);

                        linearOpen = true;
                        runSpeed = speed;
                        posesInChunk++;
                    }
                    posesInChunk++;

                    if (posesInChunk >= limit)
                        Seam(i);
                }
                else if (motions[i] is Circular)
                {
                    // close the current chunk BEFORE the CIRC when the CIRC would not fit into it
                    if (posesInChunk > 0 && posesInChunk + 3 > limit)
                        Seam(i - 1);

                    // a CIRC counts three poses
                    linearOpen = false;
                    // Because the limit is at least four, a CIRC alone never fills a fresh chunk;
                    // 3 + 3 reaches 6 and seams after the second CIRC.
                    posesInChunk += 3;
                    if (posesInChunk >= limit)
                        Seam(i);
                }
            }

            return seams;
        }

        /// <summary>
        /// Speed of the first target of a PTP or axis motion, NaN for any other motion.
        /// </summary>
        static float JointSpeed(IMotion motion)
        {
            if (motion is PTP ptp)
                return First(ptp.Target.Speed);

            if (motion is Axis axis)
                return First(axis.Target.Speed);

            return float.NaN;
        }

        static float First(float[] values)
        {
            // Null or empty speed arrays yield NaN, which the callers treat as a speed matching
            // nothing.
            return values is { Length: > 0 } ? values[0] : float.NaN;
        }
    }
}

/*
 * Turns program commands into datagram strings by handing each motion, tool, wait and output
 * command to SunriseUdpProtocol. Most commands yield one string, splines yield one per target, and
 * a non-output variable yields none. Loops and branches are flattened, so no condition is
 * evaluated when generating. The stored base goes to every pose-bearing encoder.
 */
using System.Collections.Generic;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Commands.Action;
using ZENTANOR.Core.Commands.Flow;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using Variable = ZENTANOR.Core.Classes.Variable;

namespace ZENTANOR.Library.Drivers.LANDALIA
{
    /// <summary>
    /// Generates LANDALIA LBR iiwa datagrams (see <see cref="SunriseUdpProtocol"/>) for "Send Commands";
    /// loop and branch bodies are emitted in sequence.
    /// </summary>
    public sealed class SunriseDatagramCodeGeneration : CodeGeneration
    {
        /// <summary>
        /// May be null; it is passed unchanged to the protocol, which uses it to express targets in
        /// base coordinates.
        /// </summary>
        private readonly Base? _programBase;

        public SunriseDatagramCodeGeneration(Base? programBase) => _programBase = programBase;

        public override List<string> axisToString(Axis axis, PTPMotionGroup motionGroup)
        {
            return new List<string> {SunriseUdpProtocol.AxisDatagram(axis, motionGroup)};
        }

        public override List<string> ptpToString(PTP ptp, PTPMotionGroup motionGroup, int motionGroupIndex)
        {
            return new List<string>
                {SunriseUdpProtocol.PtpDatagram(ptp, motionGroup, motionGroupIndex, _programBase)};
        }

        public override List<string> linToString(LIN lin, CPMotionGroup motionGroup)
        {
            return new List<string> {SunriseUdpProtocol.LinDatagram(lin, motionGroup, _programBase)};
        }

        public override List<string> circularToString(Circular cir, CPMotionGroup motionGroup)
        {
            return new List<string> {SunriseUdpProtocol.CircDatagram(cir, motionGroup, _programBase)};
        }

        public override List<string> splineToString(Spline spline, SplineMotionGroup motionGroup)
        {
            // Yields one LIN datagram per spline target, all sharing the group's blend flag and
            // sent without compliance.
            return SunriseUdpProtocol.SplineDatagrams(spline, motionGroup, _programBase);
        }

        public override List<string> toolToString(string toolID)
        {
            // If Tools is unset, lacks toolID or maps it to null, the default Euler value is sent
            // as the TCP.
            var tcp = default(ZENTANOR.Core.Primitives.Euler);
            if (Tools != null && Tools.TryGetValue(toolID, out var tool) && tool != null)
                tcp = tool.TCP.GetEuler();
            return new List<string> {SunriseUdpProtocol.ChangeToolDatagram(tcp)};
        }

        public override List<string> holdToString(Hold hold)
        {
            return new List<string> {SunriseUdpProtocol.WaitDatagram(hold)};
        }

        public override List<string> setVariableToString(SetVariable setVariable)
        {
            var datagram = SunriseUdpProtocol.OutputDatagram(setVariable.VariableToSet);
            // OutputDatagram returns null when the variable is not an output, and then nothing is
            // emitted.
            return datagram != null ? new List<string> {datagram} : new List<string>();
        }

        public override List<string> whileToString(While whileCommand, List<string> body)
        {
            // The body is emitted exactly once, so repeats and the loop condition are lost.
            return body;
        }

        public override List<string> ifElseToString(IfElse ifElse, List<string> ifTrue, List<string> ifFalse)
        {
            // The true branch comes first, then the false branch, so both run in order.
            var result = new List<string>(ifTrue);
            result.AddRange(ifFalse);
            return result;
        }
    }
}

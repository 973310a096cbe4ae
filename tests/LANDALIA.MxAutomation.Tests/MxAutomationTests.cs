/*
 * Unit tests that drive the MxA blocks through a Link, which plays the controller: it fills the
 * 256-byte input frame at fixed byte offsets, runs one read, blocks, write cycle, and lets the
 * test inspect the output frame at fixed offsets. The motion and output tests first bring their
 * group online with Start, send a command, acknowledge it with Answer and then step the order
 * state. The error tests call OnCycle on lone blocks with no Link and check the error ids.
 */
using MxA;

namespace LANDALIA.MxAutomation.Tests;

/// <summary>
/// Runs the blocks as the KSS_MXA driver does each cycle: read the input frame, run the blocks,
/// write the output frame. The test plays the controller's side of the frames. Every test takes
/// its own axis group, since the groups' state is static.
/// </summary>
public class MxAutomationTests
{
    /// <summary>
    /// Pairs one reader and one writer block on the same group with the two frames. The test writes
    /// controller data into Input between cycles and reads what the blocks sent from Output after
    /// them.
    /// </summary>
    sealed class Link
    {
        public readonly byte[] Input = new byte[256], Output = new byte[256];
        readonly KRC_READAXISGROUP read = new();
        readonly KRC_WRITEAXISGROUP write = new();
        /// <summary>
        /// Cycle advances this as heartbeat % 250 + 1, so from 0 it runs 1, 2, … 250 and then wraps
        /// to 1; it is never 0 and never the same in two consecutive cycles.
        /// </summary>
        byte heartbeat;

        public Link(short group)
        {
            read.AXISGROUPIDX = write.AXISGROUPIDX = group;
            read.KRC4_INPUT = Input;
            write.KRC4_OUTPUT = Output;
        }

        /// <summary>
        /// The order matters: the reader takes in the frame before the blocks run, and the writer
        /// packs what they set. A command set in a cycle is therefore already in Output when Cycle
        /// returns, as the tests assert right after it.
        /// </summary>
        public void Cycle(Action blocks)
        {
            // Both controller heartbeats (bytes 4 and 59) change every cycle.
            Input[4] = Input[59] = heartbeat = (byte)(heartbeat % 250 + 1);
            read.OnCycle();
            blocks();
            write.OnCycle();
        }

        /// <summary>
        /// Answers the order in the output frame (order id at 64, command id at 68) with twelve
        /// return values and their checksum.
        /// </summary>
        public void Answer(params float[] data)
        {
            int order = BitConverter.ToInt32(Output, 64), command = Output[68];
            // The checksum XORs the order id, the command id and each of the twelve values rounded
            // to an int, with unsent values as 0. For example, Answer(0, 6, 0) for order 3 and
            // command 1 gives 3 ^ 1 ^ 6 = 4. The values land at Input 194, 198, … 238.
            int sum = order ^ command;
            for (int i = 0; i < 12; i++)
            {
                float value = i < data.Length ? data[i] : 0;
                BitConverter.GetBytes(value).CopyTo(Input, 194 + 4 * i);
                sum ^= (int)Math.Round(value);
            }
            // The order id, command id and checksum go in as four-byte ints at 178, 182 and 186,
            // just ahead of the values at 194.
            BitConverter.GetBytes(order).CopyTo(Input, 178);
            BitConverter.GetBytes(command).CopyTo(Input, 182);
            BitConverter.GetBytes(sum).CopyTo(Input, 186);
        }

        /// <summary>
        /// Brings the group online (the reader waits 100 cycles after start) and runs the
        /// start-up handshake, which the controller answers with interface version 6.0.
        /// </summary>
        public void Start(short group)
        {
            for (int i = 0; i < 102; i++) Cycle(() => { });
            var init = new KRC_INITIALIZE { AXISGROUPIDX = group };
            // The handshake takes two cycles: the first sends the initialize order, Answer replies
            // using the order and command ids it put in Output, and the second reads that reply.
            // After that, DONE must be set without ERROR.
            Cycle(init.OnCycle);
            Answer(0, 6, 0);
            Cycle(init.OnCycle);
            Assert.True(init.DONE);
            Assert.False(init.ERROR);
        }

        /// <summary>
        /// Reports a state for an order: the id goes in as a four-byte int at Input 8 and the state
        /// byte at 48. In the move test, state 5 makes the block ACTIVE and state 6 makes it DONE.
        /// </summary>
        public void OrderState(int order, byte state)
        {
            BitConverter.GetBytes(order).CopyTo(Input, 8);
            Input[48] = state;
        }
    }

    [Fact]
    public void AxisMoveWritesItsCommandAndFollowsTheOrderState()
    {
        var link = new Link(1);
        link.Start(1);
        var move = new KRC_MOVEAXISABSOLUTE
        {
            AXISGROUPIDX = 1, EXECUTECMD = true, VELOCITY = 50, ACCELERATION = 40,
            BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED,
            AXISPOSITION = new E6AXIS { A1 = 10, A6 = -90, E1 = 250 },
        };

        link.Cycle(move.OnCycle);
        // Command id 1 is at byte 68, and the axis values follow as four-byte floats from 136. So
        // A6, the sixth, is at 136 + 5 × 4 = 156, and E1 is right after it at 160.
        Assert.Equal(1, link.Output[68]);
        Assert.Equal(2, link.Output[69]);
        Assert.Equal(0x3FFF, BitConverter.ToUInt16(link.Output, 74));
        Assert.Equal(0, BitConverter.ToInt32(link.Output, 96));
        Assert.Equal(50, BitConverter.ToInt32(link.Output, 100));
        Assert.Equal(40, BitConverter.ToInt32(link.Output, 104));
        Assert.Equal(10f, BitConverter.ToSingle(link.Output, 136));
        Assert.Equal(-90f, BitConverter.ToSingle(link.Output, 156));
        Assert.Equal(250f, BitConverter.ToSingle(link.Output, 160));
        Assert.True(move.BUSY);

        // An answer with no values acknowledges the order; the block stays BUSY and only turns
        // ACTIVE once the order state says so.
        link.Answer();
        link.Cycle(move.OnCycle);
        Assert.True(move.BUSY);
        Assert.False(move.ACTIVE);

        link.OrderState(move.ORDERID, 5);
        link.Cycle(move.OnCycle);
        Assert.True(move.ACTIVE);

        link.OrderState(move.ORDERID, 6);
        link.Cycle(move.OnCycle);
        Assert.True(move.DONE);
        Assert.False(move.BUSY);
        Assert.False(move.ERROR);
    }

    [Fact]
    public void JogIsNoLongerBusyOnceReleasedAndStopped()
    {
        var link = new Link(4);
        link.Start(4);
        var jog = new KRC_JOG { AXISGROUPIDX = 4, VELOCITY = 10, ACCELERATION = 10, A1_X_P = true };
        link.Cycle(jog.OnCycle);
        Assert.True(jog.BUSY);

        jog.A1_X_P = false;
        link.Cycle(jog.OnCycle);
        // Byte 2 of the input frame is set only after the jog button has been released for one
        // cycle. BUSY is checked after the cycle that reads it.
        link.Input[2] = 1; // ROB_STOPPED
        link.Cycle(jog.OnCycle);
        Assert.False(jog.BUSY);
    }

    [Fact]
    public void DigitalOutputWritesNumberAndValue()
    {
        var link = new Link(3);
        link.Start(3);
        var output = new KRC_WRITEDIGITALOUTPUT
        {
            AXISGROUPIDX = 3, EXECUTECMD = true, NUMBER = 12, VALUE = true,
            BUFFERMODE = (short)MXA_BUFFERMODE.MXA_BUFFERED,
        };

        link.Cycle(output.OnCycle);
        // Command id 10 is at byte 68, and the output number is a four-byte int at 76.
        Assert.Equal(10, link.Output[68]);
        Assert.Equal(0b10, BitConverter.ToUInt16(link.Output, 74));
        Assert.Equal(12, BitConverter.ToInt32(link.Output, 76));

        link.Answer();
        link.Cycle(output.OnCycle);
        link.OrderState(output.ORDERID, 6);
        link.Cycle(output.OnCycle);
        Assert.True(output.DONE);
    }

    [Fact]
    public void ActualAxisPositionIsDecodedFromTheFrame()
    {
        var link = new Link(2);
        // This test runs no Start and no handshake. The input floats are laid out like the move
        // command's output, starting at 93, with A6 at 93 + 20 = 113 and E1 at 117.
        BitConverter.GetBytes(12.5f).CopyTo(link.Input, 93);
        BitConverter.GetBytes(-45f).CopyTo(link.Input, 113);
        BitConverter.GetBytes(300f).CopyTo(link.Input, 117);
        var position = new KRC_READACTUALAXISPOSITION { AXISGROUPIDX = 2 };

        link.Cycle(position.OnCycle);
        Assert.Equal(12.5f, position.A1);
        Assert.Equal(-45f, position.A6);
        Assert.Equal(300f, position.E1);
    }

    [Fact]
    public void MoveErrorsReportTheirIds()
    {
        // These blocks run without a Link, so no frame is read or written; each ERRORID is checked
        // after a single OnCycle.
        var outside = new KRC_MOVEAXISABSOLUTE { AXISGROUPIDX = 6, EXECUTECMD = true };
        outside.OnCycle();
        Assert.True(outside.ERROR);
        Assert.Equal(506, outside.ERRORID);

        var inner = new KRC_MOVE { AXISGROUPIDX = 0, EXECUTECMD = true };
        inner.OnCycle();
        Assert.Equal(506, inner.ERRORID);

        var bothVelocities = new KRC_MOVE { AXISGROUPIDX = 4, EXECUTECMD = true, VELOCITY = 10, ABSOLUTEVELOCITY = 100 };
        bothVelocities.OnCycle();
        Assert.True(bothVelocities.ERROR);
        Assert.Equal(520, bothVelocities.ERRORID);

        var command = new MC_EXECUTECOMMAND { AXISGROUPIDX = 6, EXECUTE = true };
        command.OnCycle();
        Assert.Equal(506, command.ERRORID);
        var handshake = new MXA_EXECUTECOMMAND { AXISGROUPIDX = 6, EXECUTE = true };
        handshake.OnCycle();
        Assert.Equal(506, handshake.ERRORID);
    }

    [Fact]
    public void LoadDataBlocksReportHandshakeErrors()
    {
        // Group 5 is never read, so the handshake fails with 508 (init data missing).
        var config = new KRC_LDDCONFIG { AXISGROUPIDX = 5, EXECUTECMD = true };
        config.OnCycle();
        Assert.True(config.ERROR);
        Assert.Equal(508, config.ERRORID);
        var check = new KRCLDD_CHECKPOS { AXISGROUPIDX = 5, EXECUTECMD = true };
        check.Oncycle();
        Assert.True(check.ERROR);
        Assert.Equal(508, check.ERRORID);
    }
}

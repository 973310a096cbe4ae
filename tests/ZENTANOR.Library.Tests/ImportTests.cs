/*
 * Feeds short program texts to the Imports parsers and checks the motion groups that BuildCommands
 * makes from them. The checks cover joint and linear moves, carried-over coordinates and speeds,
 * the G-code feed conversion and a drill cycle.
 */
using System.Numerics;
using ZENTANOR.Core.Commands.Motion;
using ZENTANOR.Core.Commands.Motion.Groups;
using ZENTANOR.Library.Utility;

namespace ZENTANOR.Library.Tests;

/// <summary>Imports of robot and NC programs into motions; a speed of -1 keeps the speed before it.</summary>
public class ImportTests
{
    [Fact]
    public void AKrlProgramGivesItsJointAndLinearMoves()
    {
        // BAS sets the PTP speed to 50, and $VEL.CP sets 0.5 for the LIN after it. The second LIN
        // gives only Y.
        var result = Imports.ImportKRL("DEF test()\nBAS(#VEL_PTP, 50)\nPTP {A1 0, A2 -90, A3 90, A4 0, A5 45, A6 0}\n" +
            "LIN {X 500, Y 0, Z 600, A 0, B 90, C 0} C_DIS\n$VEL.CP = 0.5\nLIN {Y 100}\nEND\n");
        var commands = result.BuildCommands("0");

        Assert.False(result.HasErrors);
        // Commands[0] is the PTP group, holding a single joint move with the six angles.
        var axis = Assert.IsType<Axis>(Assert.Single(Assert.IsType<PTPMotionGroup>(commands[0]).PTPMotions));
        Assert.Equal([0f, -90f, 90f, 0f, 45f, 0f], axis.Target.AxisValues);
        Assert.Equal(50f, axis.Target.Speed[0]);
        // The approximated LIN forms its own group; the next one keeps X and Z and takes the new speed.
        var lin = Assert.IsType<LIN>(Assert.Single(Assert.IsType<CPMotionGroup>(commands[2]).CPMotions));
        Assert.Equal(new Vector3(500f, 100f, 600f), lin.Target.Position.Matrix.Translation);
        Assert.Equal(0.5f, lin.Target.Speed[0]);
        // A blank program is reported as an error rather than as an empty result.
        Assert.True(Imports.ImportKRL(" ").HasErrors);
    }

    [Fact]
    public void GCodeGivesItsMovesWithTheFeedOnlyWhereItChanges()
    {
        // The vector argument does not shift the points; they come out as written.
        var result = Imports.ImportGenericNC("G0 X0 Y0 Z10\nG1 X100 Y0 Z0 F600\nG1 X100 Y100\n", new Vector3(0f, 0f, 1000f));
        // One CP group holds all three moves, the G0 rapid as a LIN at 50000 mm/min, about 0.833
        // m/s. The third line has no F, so it gets -1.
        var moves = Assert.IsType<CPMotionGroup>(Assert.Single(result.BuildCommands("0"))).CPMotions.Cast<LIN>().ToArray();

        // The third move has no Z and keeps 0 from the line before.
        Assert.Equal([new Vector3(0f, 0f, 10f), new Vector3(100f, 0f, 0f), new Vector3(100f, 100f, 0f)], moves.Select(m => m.Target.Position.Matrix.Translation));
        // mm/min to m/s: 600 mm/min is 0.01 m/s.
        Assert.Equal([50000f / 60000f, 0.01f, -1f], moves.Select(m => m.Target.Speed[0]));
    }

    [Fact]
    public void AFusionDrillGoesDownToItsDepthAndBack()
    {
        // The rapid goes to (0, 0, 20), and the drill starts above its hole at that height.
        var result = Imports.ImportFusionNC("<program postVersion=\"2.0\"><rapid5d to=\"0 0 20\" normal=\"0 0 1\"/><drill to=\"10 10 -5\" normal=\"0 0 1\"/></program>", new Vector3(0f, 0f, 1000f));
        var moves = result.BuildCommands("0").OfType<CPMotionGroup>().SelectMany(g => g.CPMotions).Cast<LIN>();

        // Four points: the rapid, then over the hole at z 20, down to -5 and back up to 20.
        Assert.Equal([new Vector3(0f, 0f, 20f), new Vector3(10f, 10f, 20f), new Vector3(10f, 10f, -5f), new Vector3(10f, 10f, 20f)], moves.Select(m => m.Target.Position.Matrix.Translation));
    }
}

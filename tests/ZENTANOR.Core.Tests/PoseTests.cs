using System.Numerics;
using ZENTANOR.Core.Geometry;
using ZENTANOR.Core.Primitives;
using Quaternion = ZENTANOR.Core.Primitives.Quaternion;

namespace ZENTANOR.Core.Tests;

public class PoseTests
{
    internal static void Near(Matrix4x4 expected, Matrix4x4 actual, float tolerance = 1e-3f)
    {
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                Assert.True(MathF.Abs(expected[r, c] - actual[r, c]) <= tolerance, $"M{r + 1}{c + 1}: expected {expected[r, c]}, got {actual[r, c]}");
    }

    [Fact]
    public void OnePoseInEveryFormatGivesTheSameFrameAndConvertsBack()
    {
        // A turns about Z, B about Y, C about X; RPY keeps the same turns with A and C swapped.
        var euler = new Euler(100, 200, 300, 30, 20, 10);
        Matrix4x4 frame = new CoordinateSystem(euler);

        Near(frame, new CartesianPosition(100, 200, 300, 30, 20, 10).Matrix);
        Near(frame, new RPY(100, 200, 300, 10, 20, 30).ToMatrix());
        Near(frame, new Quaternion(frame).ToMatrix());
        Near(frame, new AxisAngle(frame).ToMatrix());

        Euler back = new CartesianPosition(frame).GetEuler();
        Assert.Equal(new[] { 100f, 200f, 300f, 30f, 20f, 10f }, new[] { back.X, back.Y, back.Z, back.A, back.B, back.C }, new Tolerance(1e-3f));
        RPY rpy = new RPY(frame);
        Assert.Equal(new[] { 10f, 20f, 30f }, new[] { rpy.A, rpy.B, rpy.C }, new Tolerance(1e-3f));
    }

    [Fact]
    public void EulerSnapsHalfTurnsAndPinsYawWhenXAxisIsVertical()
    {
        // A half turn of yaw reads -180, a half turn of roll reads +180.
        Euler yaw = new Euler(Matrix4x4.CreateRotationZ(MathF.PI));
        Euler roll = new Euler(Matrix4x4.CreateRotationX(MathF.PI));
        Assert.Equal((-180f, 0f, 0f), (yaw.A, yaw.B, yaw.C));
        Assert.Equal((0f, 0f, 180f), (roll.A, roll.B, roll.C));

        // With B = -90 yaw and roll turn about one line: A is 0 and the frame is kept through C.
        Matrix4x4 vertical = new CoordinateSystem(new Euler(0, 0, 0, 30, -90, 0));
        Euler pinned = new Euler(vertical);
        Assert.Equal(0f, pinned.A);
        Assert.Equal(-90f, pinned.B, 1e-3f);
        Near(vertical, pinned.ToMatrix());
    }

    [Fact]
    public void AxisAngleAndQuaternionHandleSmallAndZeroRotations()
    {
        // Under about 1.15 degrees the small-angle branch is taken.
        var small = new AxisAngle(Matrix4x4.CreateRotationZ(0.5f * MathF.PI / 180f));
        Assert.Equal(0.5f, small.RZ, 1e-4f);
        Assert.Equal(0f, small.RX);

        Near(Matrix4x4.CreateTranslation(1, 2, 3), new AxisAngle(1, 2, 3, 0, 0, 0).ToMatrix(), 0f);
        Near(Matrix4x4.CreateTranslation(1, 2, 3), new Quaternion(1, 2, 3, 0, 0, 0, 0).ToMatrix(), 0f);
    }

    private sealed class Tolerance(float tolerance) : IEqualityComparer<float>
    {
        public bool Equals(float x, float y) => MathF.Abs(x - y) <= tolerance;
        public int GetHashCode(float obj) => 0;
    }
}

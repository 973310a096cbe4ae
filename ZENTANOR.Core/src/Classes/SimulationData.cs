/*
 * Holds one sample of simulation output, including joint and Cartesian targets, time, per-element
 * issue flags and block position. The file also holds comparers that order samples or containers
 * by Time. The copy constructor builds new JointData and CartesianData through their own copy
 * constructors, but shares the flag arrays, Motion and InterpolatedData with the source.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using System.Numerics;

namespace ZENTANOR.Core.Classes;

public class SimulationData
{
    public JointTarget JointData;
    public CartesianTarget CartesianData;
    public float Time;
    public bool[]? IsColliding;
    public bool[]? IsSingularity;
    public bool[]? IsOutOfReach;
    public bool[]? ExternalAxisOutOfReach;
    public string ToolID = string.Empty;
    public int BlockLength;
    public int BlockIndex;

    public IMotion? Motion;
    public SimulationData[]? InterpolatedData;
    /// <summary>
    /// OffsetMatrix starts as identity, so a sample with no offset applied leaves transforms
    /// unchanged.
    /// </summary>
    public Matrix4x4 OffsetMatrix = Matrix4x4.Identity;
    public bool HasOffset;
    public float StartSpeedFactor;
    public float EndSpeedFactor;
    /// <summary>
    /// AverageSpeedFactor starts as NaN, while the start and end factors start at 0.
    /// </summary>
    public float AverageSpeedFactor = float.NaN;

    public SimulationData()
    {
    }

    public SimulationData(SimulationData data)
    {
        JointData = new (data.JointData);
        CartesianData = new(data.CartesianData);
        Time = data.Time;
        IsColliding = data.IsColliding;
        IsSingularity = data.IsSingularity;
        IsOutOfReach = data.IsOutOfReach;
        Motion = data.Motion;
        InterpolatedData = data.InterpolatedData;
        ExternalAxisOutOfReach = data.ExternalAxisOutOfReach;
        ToolID = data.ToolID;
        BlockLength = data.BlockLength;
        BlockIndex = data.BlockIndex;
        OffsetMatrix = data.OffsetMatrix;
        HasOffset = data.HasOffset;
        StartSpeedFactor = data.StartSpeedFactor;
        EndSpeedFactor = data.EndSpeedFactor;
        AverageSpeedFactor = data.AverageSpeedFactor;
    }
}

public class SimulationDataTimeComparer : Comparer<SimulationData>
{
    public override int Compare(SimulationData? x, SimulationData? y)
    {
        // Orders by Time in ascending order; float.CompareTo places NaN before every number.
        return x!.Time.CompareTo(y!.Time);
    }
}

public class SimulationDataContainerTimeComparer : Comparer<SimulationDataContainer>
{
    public override int Compare(SimulationDataContainer? x, SimulationDataContainer? y)
    {
        return x!.Time.CompareTo(y!.Time);
    }
}

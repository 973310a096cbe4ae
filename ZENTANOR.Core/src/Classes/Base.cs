/*
 * Holds a base frame with its Cartesian pose, an id that starts empty, a frame type that starts as
 * Fixed, and metadata.
 */
using ZENTANOR.Core.Interfaces;
using ZENTANOR.Core.Primitives;
using ZENTANOR.Core.Primitives.Enums;

namespace ZENTANOR.Core.Classes;
public class Base : IGeneric
{
    public MetaData Data { get; set; } = new();
    public CartesianPosition BaseFrame;
    public string BaseId;
    public FrameType BaseType;
    public Base()
    {
        BaseFrame = new();
        BaseId = "";
        BaseType = FrameType.Fixed;
    }
}

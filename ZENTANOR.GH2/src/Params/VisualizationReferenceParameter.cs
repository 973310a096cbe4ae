using System.Collections.Generic;
using Grasshopper2.Parameters;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using ZENTANOR.Core.Interfaces;
using ZENTANOR.GRPC.Client;
using Rhino.Geometry;
using Grasshopper2.UI;

namespace ZENTANOR.GH2.Params;

/// <summary>
/// A data structure used to pass references to the client, robot mesh buffer, and tool dictionary.
/// </summary>
/// <param name="clientReference">A reference to the GRPC client.</param>
/// <param name="robotMeshBufferReference">A reference to the robot mesh buffer.</param>
/// <param name="toolDictionaryReference">A reference to the tool dictionary.</param>
/// <param name="externalAxesReference">A reference to the list of the objects that are shared by all instances of the robot.</param>
public class VisualizationReferenceData(Client clientReference, List<List<List<Mesh>>> robotMeshBufferReference, Dictionary<string, List<Mesh>> toolDictionaryReference, ExternalAxis[] externalAxesReference)
{
    /// <summary>
    /// A reference to the client data type.
    /// </summary>
    public Client ClientReference { get; } = clientReference;

    /// <summary>
    /// A reference to the robot mesh buffer.
    /// </summary>
    public List<List<List<Mesh>>> RobotMeshBufferReference { get; } = robotMeshBufferReference;

    /// <summary>
    /// A reference to the tool dictionary.
    /// </summary>
    public Dictionary<string, List<Mesh>> ToolDictionaryReference { get; } = toolDictionaryReference;

    /// <summary>
    /// A reference to the list of the objects that are shared by all instances of the robot.
    /// </summary>
    public ExternalAxis[] ExternalAxesReference { get; } = externalAxesReference;
}

/// <summary>
/// Contains a reference to the robot mesh buffer. Allows for subscribing to live robot state updates.
/// </summary>
[GrasshopperIO.IoId("10b5b130-960c-4a25-abbb-de606eff94e6")]
public sealed class VisualizationReferenceParameter : Parameter<VisualizationReferenceData>
{
    /// <summary>
    /// Create a new empty instance of <see cref="VisualizationReferenceParameter"/>.
    /// </summary>
    public VisualizationReferenceParameter() : base(new(
        "ZENTANOR Visualization Link", "Subscribe to robot updates for visualization", "Params", "ZENTANOR"),
        Access.Item) { }

    /// <summary>
    /// Create a new instance of <see cref="VisualizationReferenceParameter"/> using the specified IO reader.
    /// </summary>
    /// <param name="reader">The IO reader to deserialize the object from.</param>
    public VisualizationReferenceParameter(IReader reader) : base(reader) { }
}

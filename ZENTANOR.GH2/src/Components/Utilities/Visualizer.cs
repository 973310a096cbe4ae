/*
 * Shows live robot state as coloured Rhino meshes by listening to a client's state-update event
 * and rebuilding its display lists on each update. Process takes a visualization reference,
 * switches the subscription to that client, copies its mesh buffer, tool dictionary and
 * external-axis list into fields, and outputs whatever display lists are current at that moment.
 * UpdateVisualization turns the incoming matrices into transforms, copies and places the tool, arm
 * and external-axis meshes, and paints any alarmed part red. When the rebuild comes from the
 * event, it expires the component so Process runs again and outputs the new lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Drawing;
using ZENTANOR.Core.Primitives;
using ZENTANOR.GH2.Converters;
using ZENTANOR.GH2.Methods;
using ZENTANOR.GH2.Params;
using ZENTANOR.GRPC.Client;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;
using ZENTANOR.Core.Classes;
using Rhino.Geometry;

using Transform = Rhino.Geometry.Transform;
using Color = System.Drawing.Color;
using Bitmap = Eto.Drawing.Bitmap;

namespace ZENTANOR.GH2.Components.Utilities;

/// <summary>
/// Represents a visualization component that renders the robot's current state in Rhino geometry.
/// </summary>
[IoId("871aec6c-fbc1-4c49-9fbd-908276f1b96e")]
public sealed class Visualizer : Component, IRemovalAware
{
    protected override IIcon IconInternal => _icon;
    private static readonly IIcon _icon = AbstractIcon.FromBitmap(
        Bitmap.FromResource("ZENTANOR.GH2.Resources.visualizer.png", typeof(Visualizer))
    );

    /// <summary>
    /// Kept so the handler can be removed before a new client is attached and when the component is
    /// deleted.
    /// </summary>
    private Client? clientReference = null;
    /// <summary>
    /// Indexed as [chain][link] to a list of meshes. Chain 0 is matched to robot matrices and
    /// AxisAlarm, and chain k from 1 up is matched to externalAxes[k-1].
    /// </summary>
    private List<List<List<Mesh>>> meshBuffer = new();
    // Optional external-axis reference from Robot Definition. Empty when the
    // component is wired only to Create Client, in which case alarm tinting
    // just doesn't include external-piece flags.
    private ExternalAxis[] externalAxes = Array.Empty<ExternalAxis>();
    /// <summary>
    /// The "0" entry is the fallback tool used when the controller's tool id has no entry.
    /// </summary>
    private Dictionary<string, List<Mesh>> nativeToolDictionary = new() { { "0", new List<Mesh>() } };
    /// <summary>
    /// Replaced by new lists on each rebuild instead of being cleared, so Process only ever reads a
    /// finished set of meshes.
    /// </summary>
    private List<Mesh> displayMeshes = new();
    private List<Color> displayMaterials = new();

    public Visualizer() : base(new Nomen("Robot Visualizer", "Outputs the current robot state in Rhino geometry.",
        "ZENTANOR", "06 | Utilities", 3, Rank.Secondary))
    {
    }

    public Visualizer(IReader reader) : base(reader)
    {
    }

    public void PrepareForRemoval(ActionList actions)
    {
        // Unsubscribe from events to prevent memory leaks
        if (clientReference != null) clientReference.RobotStateUpdatedEventHandler -= RobotStateUpdated;
    }
    
    protected override void AddInputs(InputAdder inputs)
    {
        inputs.AddGeneric("Visualization Reference", "VIZ", "Visualization reference.", Access.Item,
            Requirement.Required);
    }
    
    protected override void AddOutputs(OutputAdder outputs)
    {
        outputs.AddGeneric("Meshes", "MESH", "Meshes representing the robot state.", Access.List);
        outputs.AddGeneric("Materials", "MAT", "Material colors for the meshes.", Access.List);
        outputs.AddGeneric("Additional Data", "DATA", "Additional data from robot state.", Access.List);
    }

    protected override void Process(IDataAccess access)
    {
        VisualizationReferenceData? vi = null;

        // Get the visualization reference data from input parameter
        try
        {
            // A failed read is ignored, leaving vi null; Process then outputs the last meshes it
            // built, using the client it already holds.
            access.GetItem(0, out vi);
        }
        catch
        {
        }

        if (vi is not null && vi.ClientReference is not null)
        {
            // Removing the handler first means that running Process again with the same client
            // still leaves only one subscription.
            if (clientReference != null) clientReference.RobotStateUpdatedEventHandler -= RobotStateUpdated;
            clientReference = vi.ClientReference;
            meshBuffer = vi.RobotMeshBufferReference;
            // Robot Definition supplies the external-axis reference; allow null/empty so
            // the visualiser still works when wired only to Create Client.
            externalAxes = vi.ExternalAxesReference ?? Array.Empty<ExternalAxis>();
            nativeToolDictionary = vi.ToolDictionaryReference;
            clientReference.RobotStateUpdatedEventHandler += RobotStateUpdated;

            // Rebuild the meshes right away when a robot state is already available
            if (clientReference.robotState is not null)
                UpdateVisualization(clientReference.robotState);
        }

        // Empty lists leave the outputs unset.
        if (displayMeshes != null && displayMeshes.Count > 0) access.SetTwig(0, displayMeshes.ToArray());
        if (displayMaterials != null && displayMaterials.Count > 0) access.SetTwig(1, displayMaterials.ToArray());

        if (clientReference?.robotState is not null)
        {
            // Expand Data dictionary into a flat list of strings
            var dataList = new List<string>();
            // Each entry is written as "key: value", for example "Speed: 100".
            foreach (var kvp in clientReference.robotState.Data)
                dataList.Add($"{kvp.Key}: {kvp.Value}");
            access.SetTwig(2, dataList.ToArray());
        }
    }

    private void RobotStateUpdated(object? sender, Client.RobotStateUpdatedEventArgs e)
    {
        // Only this event path asks for an expire; Process calls UpdateVisualization without
        // manualRefresh, so a rebuild never starts another one in a loop.
        UpdateVisualization(e.RobotState, manualRefresh: true);
    }

    private void UpdateVisualization(RobotState robotState, bool manualRefresh = false)
    {
        // With no matrices the previous display lists are kept.
        if (robotState is null || robotState.RobotTransformations.Length == 0)
            return;

        displayMaterials = new List<Color>();
        displayMeshes = new List<Mesh>();

        var matrices = new List<List<Transform>>();

        for (int i = 0; i < robotState.RobotTransformations.Length; i++)
        {
            matrices.Add(new List<Transform>());
            for (int j = 0; j < robotState.RobotTransformations[i].Length; j++)
                matrices[i].Add(robotState.RobotTransformations[i][j].ToTransform());
        }

        // The last matrix of chain 0 is treated as the flange; with 7 matrices it is index 6.
        int toolFlangeIndex = matrices[0].Count - 1;

        // The tool is selected by the controller, so resolve its mesh by id. A stale or empty
        // controller tool id falls back to the default tool "0".
        if (!nativeToolDictionary.TryGetValue(robotState.ToolID, out var toolMeshes))
            nativeToolDictionary.TryGetValue("0", out toolMeshes);
        toolMeshes ??= new List<Mesh>();

        // Matrix i pairs with AxisAlarm[i-1], so the base matrix 0 never alarms; a flange at index
        // 6 checks AxisAlarm[5].
        bool toolAlarm = toolFlangeIndex > 0 && (toolFlangeIndex - 1) < robotState.AxisAlarm.Length
            && robotState.AxisAlarm[toolFlangeIndex - 1];

        for (int k = 0; k < toolMeshes.Count; k++)
        {
            var mesh = toolMeshes[k].DuplicateMesh();
            // Each incoming matrix is transposed before Rhino applies it.
            mesh.Transform(matrices[0][toolFlangeIndex].Transpose());
            // The first vertex colour becomes the material, or gray if there is none. Vertex
            // colours are then cleared so that only the MAT list decides the colour.
            var orig = mesh.VertexColors.Count > 0 ? mesh.VertexColors.FirstOrDefault() : Color.Gray;
            mesh.VertexColors.Clear();
            displayMaterials.Add(toolAlarm ? Color.Red : orig);
            displayMeshes.Add(mesh);
        }

        // Link i uses matrices[0][i] and the same alarm offset as the tool: link 0 is never red.
        for (int i = 0; i < meshBuffer[0].Count; i++)
        {
            bool axisAlarm = false;
            if (i > 0 && (i - 1) < robotState.AxisAlarm.Length) axisAlarm = robotState.AxisAlarm[i - 1];

            foreach (var mesh in meshBuffer[0][i]) {
                var mCopy = mesh.DuplicateMesh();
                mCopy.Transform(matrices[0][i].Transpose());
                var orig = mCopy.VertexColors.Count > 0 ? mCopy.VertexColors.FirstOrDefault() : Color.Gray;
                mCopy.VertexColors.Clear();
                displayMaterials.Add(axisAlarm ? Color.Red : orig);
                displayMeshes.Add(mCopy);
            }
        }
        
        if (meshBuffer.Count > 1)
        {
            for (int k = 1; k < meshBuffer.Count; k++)
            {
                for (int l = 0; l < meshBuffer[k].Count; l++)
                {
                    // A piece is red when any alarm flag linked to piece l of external axis k-1 is
                    // set in ExternalAxisAlarm.
                    bool axisAlarm = ZENTANOR.GH2.Methods.ExternalAxisAlarms
                        .OfPiece(externalAxes, k - 1, l).AnyIn(robotState.ExternalAxisAlarm);

                    foreach (var mesh in meshBuffer[k][l])
                    {
                        // Check matrix availability to prevent crash if server sends fewer matrices than meshes
                        if (matrices.Count > k && matrices[k].Count > l)
                        {
                            var mCopy = mesh.DuplicateMesh();
                            mCopy.Transform(matrices[k][l].Transpose());
                            var orig = mCopy.VertexColors.Count > 0 ? mCopy.VertexColors.FirstOrDefault() : Color.Gray;
                            mCopy.VertexColors.Clear();
                            displayMaterials.Add(axisAlarm ? Color.Red : orig);
                            displayMeshes.Add(mCopy);
                        }
                    }
                }
            }
        }

        // DelayedExpire schedules a new solution instead of running one now, because this can be
        // called from the client's event.
        if (manualRefresh && Document is not null)
            Document.Solution.DelayedExpire(this);
    }
}

// The definition file that both example runners read (JSON): components by class name, each with literal values for
// its inputs, and wires from an output into an input, each end written "componentId.parameter". A literal is a
// number, true or false, text, null, {"point": [x, y, z]}, {"vector": [x, y, z]} or
// {"plane": {"origin": [x, y, z], "x": [x, y, z], "y": [x, y, z]}}. It knows no host: each runner builds what it
// reads in its own Grasshopper's document.
using System.Text.Json;
using Rhino.Geometry;

namespace ZENTANOR.Examples;

internal sealed class DefinitionFile
{
    /// <summary>A component: its id in the file, its class name and the literal values of its inputs, by input name.</summary>
    internal sealed record Component(string Id, string Type, List<(string Input, object?[] Values)> Inputs);

    /// <summary>One end of a wire: a component's id and the name of one of its parameters.</summary>
    internal sealed record End(string Id, string Parameter);

    internal List<Component> Components { get; } = new();
    internal List<(End From, End To)> Wires { get; } = new();

    internal static DefinitionFile Parse(string json)
    {
        using var definition = JsonDocument.Parse(json);
        var file = new DefinitionFile();
        foreach (var entry in definition.RootElement.GetProperty("components").EnumerateArray())
        {
            var inputs = new List<(string, object?[])>();
            if (entry.TryGetProperty("inputs", out var values))
                foreach (var input in values.EnumerateObject())
                    inputs.Add((input.Name, input.Value.ValueKind == JsonValueKind.Array ? input.Value.EnumerateArray().Select(Literal).ToArray() : [Literal(input.Value)]));
            file.Components.Add(new Component(entry.GetProperty("id").GetString()!, entry.GetProperty("type").GetString()!, inputs));
        }
        if (definition.RootElement.TryGetProperty("wires", out var wires))
            foreach (var wire in wires.EnumerateArray())
                file.Wires.Add((EndOf(wire.GetProperty("from").GetString()!), EndOf(wire.GetProperty("to").GetString()!)));
        return file;
    }

    private static End EndOf(string end)
    {
        int dot = end.IndexOf('.');
        return new End(end[..dot], end[(dot + 1)..]);
    }

    /// <summary>A JSON literal as a value: number, bool, string, null, point, vector or plane.</summary>
    private static object? Literal(JsonElement value)
    {
        static Point3d Xyz(JsonElement e) => new(e[0].GetDouble(), e[1].GetDouble(), e[2].GetDouble());
        switch (value.ValueKind)
        {
            case JsonValueKind.Number: return value.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return value.GetString();
            case JsonValueKind.Null: return null;
        }
        if (value.TryGetProperty("point", out var point)) return Xyz(point);
        if (value.TryGetProperty("vector", out var vector)) return new Vector3d(Xyz(vector));
        if (value.TryGetProperty("plane", out var plane))
            return new Plane(Xyz(plane.GetProperty("origin")), new Vector3d(Xyz(plane.GetProperty("x"))), new Vector3d(Xyz(plane.GetProperty("y"))));
        throw new ArgumentException("unknown literal " + value);
    }
}

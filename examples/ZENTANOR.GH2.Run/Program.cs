// Does Grasshopper 2's part for the ZENTANOR.GH2 plug-in: creates its add-on class as Grasshopper 2 does
// on load, reads a definition file (components by class name, literal inputs, wires), solves it in the
// Grasshopper 2 stand-in's document and prints each component's outputs and messages.
// Usage: dotnet run --project examples/ZENTANOR.GH2.Run -- <definition.json>
using System.Text.Json;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Rhino.Geometry;
using ZENTANOR.GH2;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ZENTANOR.GH2.Run <definition.json>");
    return 2;
}

var document = Definition.Load(File.ReadAllText(args[0]), out var components);
// Core components hear from the server on background threads: wait for a quiet second after each round.
document.Solve(1000);
foreach (var (id, component) in components)
    Console.Write(Definition.Report(id, component));
document.Close();
return 0;

/// <summary>A definition file built in a stand-in document, and the report of what it solved to.</summary>
public static class Definition
{
    /// <summary>Loads the plug-in, then adds, sets and wires the definition's components.</summary>
    public static Document Load(string json, out List<(string Id, Component Component)> components)
    {
        // Grasshopper 2 makes the assembly's Plugin first.
        _ = new ZENTANOR_GH2PluginInfo();
        var types = typeof(ZENTANOR_GH2PluginInfo).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Component)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .ToList();

        using var definition = JsonDocument.Parse(json);
        var document = new Document();
        var byId = new Dictionary<string, Component>();
        components = new();
        foreach (var entry in definition.RootElement.GetProperty("components").EnumerateArray())
        {
            string id = entry.GetProperty("id").GetString()!, type = entry.GetProperty("type").GetString()!;
            var matches = types.Where(t => t.FullName == type || t.Name == type).ToList();
            if (matches.Count != 1)
                throw new ArgumentException($"{id}: {(matches.Count == 0 ? "no" : "more than one")} component type named {type}");
            var component = document.Add((Component)Activator.CreateInstance(matches[0])!);
            if (entry.TryGetProperty("inputs", out var inputs))
                foreach (var input in inputs.EnumerateObject())
                    document.SetValue(component, Index(component, Side.Input, input.Name),
                        input.Value.ValueKind == JsonValueKind.Array ? input.Value.EnumerateArray().Select(Literal).ToArray() : [Literal(input.Value)]);
            byId[id] = component;
            components.Add((id, component));
        }
        if (definition.RootElement.TryGetProperty("wires", out var wires))
            foreach (var wire in wires.EnumerateArray())
            {
                var (source, output) = End(byId, wire.GetProperty("from").GetString()!, Side.Output);
                var (target, input) = End(byId, wire.GetProperty("to").GetString()!, Side.Input);
                document.Wire(source, output, target, input);
            }
        return document;
    }

    /// <summary>The component's id, each output's name and items (with tree paths where there is more than one branch), and its messages.</summary>
    public static string Report(string id, Component component)
    {
        var text = new System.Text.StringBuilder(id + " (" + component.GetType().Name + ")\n");
        for (int o = 0; o < component.Parameters.OutputCount; o++)
        {
            var output = component.Parameters.Output(o);
            text.Append("  " + output.Nomen.Name + ":\n");
            for (int t = 0; t < output.Data.PathCount; t++)
                foreach (var item in output.Data.Twig(t))
                    text.Append("    " + (output.Data.PathCount > 1 ? output.Data.Paths[t] + " " : "") + (item?.ToString() ?? "<null>") + "\n");
        }
        foreach (var message in component.Messages)
            text.Append("  " + message.Level + ": " + message.Text + "\n");
        return text.ToString();
    }

    private static (Component, int) End(Dictionary<string, Component> byId, string end, Side side)
    {
        int dot = end.IndexOf('.');
        var component = byId[end[..dot]];
        return (component, Index(component, side, end[(dot + 1)..]));
    }

    /// <summary>An input's or output's index by its Name or NickName.</summary>
    private static int Index(Component component, Side side, string name)
    {
        var parameters = component.Parameters;
        int count = side == Side.Input ? parameters.InputCount : parameters.OutputCount;
        for (int i = 0; i < count; i++)
        {
            var parameter = side == Side.Input ? parameters.Input(i) : parameters.Output(i);
            if (parameter.Nomen.Name == name || parameter.FallbackName == name)
                return i;
        }
        throw new ArgumentException($"{component.GetType().Name} has no {side.ToString().ToLowerInvariant()} named {name}");
    }

    /// <summary>A JSON literal as a value: number, bool, string, point, vector or plane.</summary>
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

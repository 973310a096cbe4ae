// Does Grasshopper 2's part for the ZENTANOR.GH2 plug-in: creates its add-on class as Grasshopper 2 does
// on load, reads a definition file (components by class name, literal inputs, wires), solves it in the
// Grasshopper 2 stand-in's document and prints each component's outputs and messages.
// Usage: dotnet run --project examples/ZENTANOR.GH2.Run -- <definition.json>
using Grasshopper2.Components;
using Grasshopper2.Doc;
using ZENTANOR.Examples;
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

        var definition = DefinitionFile.Parse(json);
        var document = new Document();
        var byId = new Dictionary<string, Component>();
        components = new();
        foreach (var entry in definition.Components)
        {
            var matches = types.Where(t => t.FullName == entry.Type || t.Name == entry.Type).ToList();
            if (matches.Count != 1)
                throw new ArgumentException($"{entry.Id}: {(matches.Count == 0 ? "no" : "more than one")} component type named {entry.Type}");
            var component = document.Add((Component)Activator.CreateInstance(matches[0])!);
            foreach (var (input, values) in entry.Inputs)
                document.SetValue(component, Index(component, Side.Input, input), values);
            byId[entry.Id] = component;
            components.Add((entry.Id, component));
        }
        foreach (var wire in definition.Wires)
        {
            var (source, output) = End(byId, wire.From, Side.Output);
            var (target, input) = End(byId, wire.To, Side.Input);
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
                {
                    text.Append("    " + (output.Data.PathCount > 1 ? output.Data.Paths[t] + " " : "") + (item?.ToString() ?? "<null>") + "\n");
                    // A simulation result's program is what a Core component is for: print it under its result.
                    if (item is ZENTANOR.Core.Classes.SimulationResult { Code.Length: > 0 } result)
                        foreach (var line in result.Code.Split('\n'))
                            text.Append("      | " + line.TrimEnd('\r') + "\n");
                }
        }
        foreach (var message in component.Messages)
            text.Append("  " + message.Level + ": " + message.Text + "\n");
        return text.ToString();
    }

    private static (Component, int) End(Dictionary<string, Component> byId, DefinitionFile.End end, Side side)
    {
        var component = byId[end.Id];
        return (component, Index(component, side, end.Parameter));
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
}

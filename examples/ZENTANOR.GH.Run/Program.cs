// Does Grasshopper's part for the ZENTANOR.GH plug-in: loads the plug-in as Grasshopper does (its GH_AssemblyInfo
// first), builds the definition file given (definition format: components by class name, literal input values,
// wires) in a GH_Document, solves it and prints each component's outputs (a simulation result with its program)
// and runtime messages.
//   dotnet run --project examples/ZENTANOR.GH.Run -- <definition.json>
using System.Globalization;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using ZENTANOR.Examples;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/ZENTANOR.GH.Run -- <definition.json>");
    return 2;
}
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

Assembly plugin = Assembly.Load("ZENTANOR.GH");
Type[] types;
try { types = plugin.GetTypes(); }
catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
foreach (Type info in types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract))
{
    Activator.CreateInstance(info);
}
// Grasshopper loads the framework checker beside it: its GH_AssemblyInfo, then its one component, whose constructor
// checks Rhino and .NET.
_ = new ZENTANOR.FrameworkChecker.ZENTANOR_FrameworkCheckerInfo();
_ = new ZENTANOR.FrameworkChecker.FrameworkCheckerComponent();
var componentTypes = types.Where(t => typeof(GH_Component).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();

DefinitionFile definition = DefinitionFile.Parse(File.ReadAllText(args[0]));
var document = new GH_Document { FilePath = Path.ChangeExtension(Path.GetFullPath(args[0]), ".gh") };
var components = new List<(string Id, GH_Component Component)>();

foreach (DefinitionFile.Component entry in definition.Components)
{
    var matches = componentTypes.Where(t => t.FullName == entry.Type || t.Name == entry.Type).ToList();
    if (matches.Count != 1)
    {
        Console.Error.WriteLine($"{entry.Id}: {(matches.Count == 0 ? "no" : "more than one")} component named {entry.Type}");
        return 1;
    }
    var component = (GH_Component)Activator.CreateInstance(matches[0])!;
    document.AddObject(component, false);
    components.Add((entry.Id, component));
    foreach (var (input, values) in entry.Inputs)
    {
        ((IGH_PersistentParam)Find(component.Params.Input, input, entry.Id)).SetPersistentData(values);
    }
}

foreach (var wire in definition.Wires)
{
    IGH_Param from = End(wire.From, output: true);
    IGH_Param to = End(wire.To, output: false);
    to.AddSource(from);
}

bool settled = document.Solve();

foreach (var (id, component) in components)
{
    Console.WriteLine($"== {id} ({component.GetType().Name})");
    foreach (IGH_Param output in component.Params.Output)
    {
        IGH_Structure data = output.VolatileData;
        Console.WriteLine($"  {output.Name}:");
        for (int b = 0; b < data.PathCount; b++)
        {
            if (data.PathCount > 1) Console.WriteLine($"    {data.Paths[b]}");
            foreach (object? item in data.get_Branch(b))
            {
                Console.WriteLine($"    {item?.ToString() ?? "<null>"}");
                // A simulation result also shows the robot program it carries.
                if (item is ZENTANOR.GH.Params.SimulationResult { Value.Code.Length: > 0 } result)
                {
                    foreach (string line in result.Value.Code.Split('\n')) Console.WriteLine($"      | {line.TrimEnd('\r')}");
                }
            }
        }
    }
    foreach (GH_RuntimeMessageLevel level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
    {
        foreach (string message in component.RuntimeMessages(level)) Console.WriteLine($"  [{level}] {message}");
    }
}
if (!settled) Console.WriteLine("(the document did not settle)");
return 0;

// A wire's end -> that component's output (or input).
IGH_Param End(DefinitionFile.End end, bool output)
{
    var component = components.Single(c => c.Id == end.Id).Component;
    return Find(output ? component.Params.Output : component.Params.Input, end.Parameter, end.Id);
}

static IGH_Param Find(IEnumerable<IGH_Param> parameters, string name, string id) =>
    parameters.FirstOrDefault(p => p.Name == name) ?? parameters.FirstOrDefault(p => p.NickName == name)
    ?? throw new ArgumentException($"{id} has no parameter {name}");

using Grasshopper.Kernel;
using Rhino.Geometry;

// Rhino's UI thread, which every document's solution runs on, is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZENTANOR.GH.Tests;

/// <summary>A GH_Document built and solved the way examples/ZENTANOR.GH.Run does it.</summary>
internal sealed class Canvas : IDisposable
{
    private readonly GH_Document document = new();

    /// <summary>Adds a component with literal values on the named inputs (Name or NickName).</summary>
    public T Add<T>(params (string Input, object Value)[] inputs) where T : GH_Component, new()
    {
        var component = new T();
        document.AddObject(component, false);
        foreach (var (input, value) in inputs)
        {
            var param = (IGH_PersistentParam)Find(component.Params.Input, input);
            param.SetPersistentData(value is object[] list ? list : new[] { value });
        }
        return component;
    }

    public static void Wire(GH_Component from, string output, GH_Component to, string input) =>
        Find(to.Params.Input, input).AddSource(Find(from.Params.Output, output));

    public void Solve() => Assert.True(document.Solve());

    /// <summary>The values of an output, unwrapped from their goo.</summary>
    public static List<object> Out(GH_Component component, string output) =>
        Find(component.Params.Output, output).VolatileData.AllData(true).Select(goo => goo.ScriptVariable()).ToList();

    public static Plane Pose(double x, double y, double z, Vector3d xAxis, Vector3d yAxis) => new(new Point3d(x, y, z), xAxis, yAxis);

    private static IGH_Param Find(IEnumerable<IGH_Param> parameters, string name) =>
        parameters.First(p => p.Name == name || p.NickName == name);

    /// <summary>Takes the components off the document (the Core components disconnect) and closes it.</summary>
    public void Dispose()
    {
        foreach (var obj in document.Objects.ToList()) document.RemoveObject(obj, false);
        document.Dispose();
    }
}

// Stand-in for Grasshopper 2's input panel (namespace Grasshopper2.UI.InputPanel): the panel of a
// component's settings, made of categories holding bars of buttons and toggles. The stand-in shows
// no panel; it keeps the bars, so a host program or test can find a button and press it.
using Grasshopper2.UI.Toolbar;

namespace Grasshopper2.UI.InputPanel;

public sealed class InputPanel
{
    private readonly List<(string Category, BarItem[] Items)> bars = new();
    private string category = "";

    /// <summary>Each bar with the category it was added in.</summary>
    public IReadOnlyList<(string Category, BarItem[] Items)> Bars => bars;

    /// <summary>Starts a category; the bars added until it is disposed belong to it.</summary>
    public IDisposable BeginCategory(string name)
    {
        var outer = category;
        category = name;
        return new CategoryEnd(() => category = outer);
    }

    public void AddBar(bool stretch, params BarItem[] items) => bars.Add((category, items));

    private sealed class CategoryEnd(Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

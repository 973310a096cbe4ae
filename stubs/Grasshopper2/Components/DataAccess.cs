// Stand-in for Grasshopper 2's IDataAccess: what one call of a component's Process reads from its
// inputs and writes to its outputs, and the messages it leaves. DataAccess.Match is the host's data
// matching: it splits a solve into iterations, and DataAccess.Gather joins their outputs.
using Grasshopper2.Data;
using Path = Grasshopper2.Data.Path;
using Grasshopper2.Parameters;

namespace Grasshopper2.Components;

public interface IDataAccess
{
    /// <summary>The input's item in this iteration; false (and the default) when it holds none or a null.</summary>
    bool GetItem<T>(int index, out T value);
    /// <summary>All of the input's items in this iteration; false (and null) when it holds none.</summary>
    bool GetItemArray<T>(int index, out T[] values);
    /// <summary>The input's data in this iteration as a tree; false (and null) when it holds none.</summary>
    bool GetTree<T>(int index, out Tree<T> tree);

    void SetItem<T>(int index, T value);
    void SetTwig<T>(int index, IEnumerable<T> values);
    void SetTree<T>(int index, Tree<T> tree);

    void AddError(string text, string details = "");
    void AddWarning(string text, string details = "");
    void AddRemark(string text, string details = "");
}

public static class DataAccessExtensions
{
    /// <summary>GetTree that leaves the given tree as it is when the input holds no data.</summary>
    public static bool GetTree<T>(this IDataAccess access, int index, ref Tree<T>? tree)
    {
        if (!access.GetTree(index, out Tree<T> found))
            return false;
        tree = found;
        return true;
    }
}

internal sealed class DataAccess : IDataAccess
{
    private readonly Component component;
    private readonly Tree<object?>[] inputs;
    // What Process set on each output: an item, a twig (an array) or a tree.
    private readonly (Access Kind, object? Value)?[] results;

    private DataAccess(Component component, Tree<object?>[] inputs, Path path, int index, int count)
    {
        this.component = component;
        this.inputs = inputs;
        results = new (Access, object?)?[component.Parameters.OutputCount];
        Path = path;
        Index = index;
        Count = count;
    }

    /// <summary>The path of the twig this iteration belongs to.</summary>
    internal Path Path { get; }
    /// <summary>The iteration's place among the iterations of its twig, and their number.</summary>
    internal int Index { get; }
    internal int Count { get; }

    public bool GetItem<T>(int index, out T value)
    {
        var item = inputs[index].AllItems.FirstOrDefault();
        value = Casting.To<T>(item);
        return item is not null;
    }

    public bool GetItemArray<T>(int index, out T[] values)
    {
        values = inputs[index].IsEmpty ? null! : inputs[index].AllItems.Select(Casting.To<T>).ToArray();
        return values is not null;
    }

    public bool GetTree<T>(int index, out Tree<T> tree)
    {
        var input = inputs[index];
        tree = null!;
        if (input.IsEmpty)
            return false;
        tree = new Tree<T>();
        for (int i = 0; i < input.PathCount; i++)
            tree.Add(input.Paths[i], input.Twig(i).Select(Casting.To<T>));
        return true;
    }

    public void SetItem<T>(int index, T value) => results[index] = (Access.Item, value);
    public void SetTwig<T>(int index, IEnumerable<T> values) => results[index] = (Access.Twig, values.Cast<object?>().ToArray());
    public void SetTree<T>(int index, Tree<T> tree) => results[index] = (Access.Tree, ToObjects(tree));

    public void AddError(string text, string details = "") => component.AddMessage(MessageLevel.Error, text, details);
    public void AddWarning(string text, string details = "") => component.AddMessage(MessageLevel.Warning, text, details);
    public void AddRemark(string text, string details = "") => component.AddMessage(MessageLevel.Remark, text, details);

    /// <summary>
    /// Grasshopper's data matching. Tree inputs are handed whole to every iteration. The twigs of
    /// the other inputs are matched by index, an input with fewer twigs repeating its last one; in
    /// each twig, item inputs are matched by index too (longest list: a shorter list repeats its
    /// last item), one iteration per item, while twig inputs hand the whole twig to each of them.
    /// </summary>
    internal static DataAccess[] Match(Component component, IReadOnlyList<AbstractParameter> parameters)
    {
        var iterations = new List<DataAccess>();
        var matched = parameters.Where(p => p.Access != Access.Tree).ToList();
        var master = matched.OrderByDescending(p => p.Data.PathCount).FirstOrDefault();
        int twigCount = Math.Max(1, master?.Data.PathCount ?? 0);
        for (int t = 0; t < twigCount; t++)
        {
            var path = master is not null && master.Data.PathCount > t ? master.Data.Paths[t] : new Path(t);
            IReadOnlyList<object?> TwigOf(AbstractParameter p) =>
                p.Data.PathCount == 0 ? [] : p.Data.Twig(Math.Min(t, p.Data.PathCount - 1));
            int count = Math.Max(1, matched.Where(p => p.Access == Access.Item).Select(p => TwigOf(p).Count).DefaultIfEmpty(1).Max());
            for (int i = 0; i < count; i++)
            {
                var data = parameters.Select(p =>
                {
                    if (p.Access == Access.Tree)
                        return p.Data;
                    var twig = TwigOf(p);
                    var single = new Tree<object?>();
                    if (twig.Count > 0)
                        single.Add(path, p.Access == Access.Item ? [twig[Math.Min(i, twig.Count - 1)]] : twig);
                    return single;
                }).ToArray();
                iterations.Add(new DataAccess(component, data, path, i, count));
            }
        }
        return iterations.ToArray();
    }

    /// <summary>
    /// Joins the iterations' outputs into each output's tree: items into the twig of their
    /// iteration, a twig under its iteration's path (with the iteration's index added when its twig
    /// had several), and a set tree under its own paths (led by the iteration's number when there
    /// were several iterations). Items are cast to the output's type.
    /// </summary>
    internal static void Gather(Component component, DataAccess[] iterations, IReadOnlyList<AbstractParameter> outputs)
    {
        for (int o = 0; o < outputs.Count; o++)
        {
            var output = outputs[o];
            var tree = new Tree<object?>();
            for (int n = 0; n < iterations.Length; n++)
            {
                var access = iterations[n];
                if (access.results[o] is not { } result)
                    continue;
                IEnumerable<object?> Cast(IEnumerable<object?> items) => items.Select(item =>
                {
                    try { return output.Cast(item); }
                    catch (InvalidCastException e) { component.AddMessage(MessageLevel.Error, output.Nomen.Name + ": " + e.Message, ""); return null; }
                });
                switch (result.Kind)
                {
                    case Access.Item:
                        tree.Add(access.Path, Cast([result.Value]));
                        break;
                    case Access.Twig:
                        tree.Add(access.Count > 1 ? access.Path.Append(access.Index) : access.Path, Cast((object?[])result.Value!));
                        break;
                    default:
                        var items = (Tree<object?>)result.Value!;
                        for (int i = 0; i < items.PathCount; i++)
                            tree.Add(iterations.Length > 1 ? items.Paths[i].Prepend(n) : items.Paths[i], Cast(items.Twig(i)));
                        break;
                }
            }
            output.Data = tree;
        }
    }

    private static Tree<object?> ToObjects<T>(Tree<T> tree)
    {
        var items = new Tree<object?>();
        for (int i = 0; i < tree.PathCount; i++)
            items.Add(tree.Paths[i], tree.Twig(i).Cast<object?>());
        return items;
    }
}

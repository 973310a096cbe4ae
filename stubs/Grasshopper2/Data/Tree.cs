// Stand-in for Grasshopper 2's data trees (namespace Grasshopper2.Data): a tree is an ordered list
// of twigs, each twig a list of items under a path such as {0;2}. Garden builds trees.
namespace Grasshopper2.Data;

public sealed class Path : IEquatable<Path>
{
    private readonly int[] indices;

    public Path(params int[] indices) => this.indices = (int[])indices.Clone();

    public int[] ToArray() => (int[])indices.Clone();

    /// <summary>This path with one more index at its end.</summary>
    public Path Append(int index) => new([.. indices, index]);

    /// <summary>This path with one more index at its start.</summary>
    public Path Prepend(int index) => new([index, .. indices]);

    public bool Equals(Path? other) => other is not null && indices.AsSpan().SequenceEqual(other.indices);
    public override bool Equals(object? obj) => Equals(obj as Path);
    public override int GetHashCode() => indices.Aggregate(17, (hash, i) => hash * 31 + i);
    public override string ToString() => "{" + string.Join(";", indices) + "}";
}

public sealed class Tree<T>
{
    private readonly List<Path> paths = new();
    private readonly List<List<T>> twigs = new();

    public IReadOnlyList<Path> Paths => paths;
    public int PathCount => paths.Count;
    public IReadOnlyList<T> Twig(int index) => twigs[index];

    /// <summary>All items, twig after twig.</summary>
    public IEnumerable<T> AllItems => twigs.SelectMany(twig => twig);
    public IEnumerable<T> NonNullItems => AllItems.Where(item => item is not null);
    public int ItemCount => twigs.Sum(twig => twig.Count);
    public int NullCount => AllItems.Count(item => item is null);
    public bool IsEmpty => ItemCount == 0;

    /// <summary>Appends items to the twig at a path, adding the twig after the others if it isn't there.</summary>
    public void Add(Path path, IEnumerable<T> items)
    {
        int index = paths.IndexOf(path);
        if (index < 0)
        {
            paths.Add(path);
            twigs.Add(new List<T>());
            index = paths.Count - 1;
        }
        twigs[index].AddRange(items);
    }

    public void ToArrays(out T[][] arrays) => arrays = twigs.Select(twig => twig.ToArray()).ToArray();

    public override string ToString() => $"Tree ({PathCount} twigs, {ItemCount} items)";
}

public static class Garden
{
    /// <summary>
    /// A tree with one twig per array. The twigs get the given paths, or {0}, {1}, ... in order;
    /// a trunk path goes in front of every path.
    /// </summary>
    public static Tree<T> TreeFromArrays<T>(T[][] arrays, IReadOnlyList<Path>? paths = null, Path? trunk = null)
    {
        var tree = new Tree<T>();
        for (int i = 0; i < arrays.Length; i++)
        {
            var path = paths?[i] ?? new Path(i);
            if (trunk is not null)
                path = new Path([.. trunk.ToArray(), .. path.ToArray()]);
            tree.Add(path, arrays[i] ?? []);
        }
        return tree;
    }
}

// Stand-in for Grasshopper 1's data trees (Grasshopper.Kernel.Data, Grasshopper.DataTree): branches of items, each
// under a path such as {0;2}, kept in path order.
using System.Collections;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices) { Indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }

        public int[] Indices { get; }
        public int Length => Indices.Length;

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
            {
                int c = Indices[i].CompareTo(other.Indices[i]);
                if (c != 0) return c;
            }
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is not null && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>A tree seen without its item type: what a parameter holds.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        IList get_Branch(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
    }

    /// <summary>Branches in path order; what GH_Structure and DataTree keep their items in.</summary>
    internal sealed class PathBranches<T>
    {
        internal readonly List<GH_Path> Paths = new();
        internal readonly List<List<T>> Branches = new();

        internal List<T> Ensure(GH_Path path)
        {
            int at = Paths.BinarySearch(path);
            if (at >= 0) return Branches[at];
            at = ~at;
            Paths.Insert(at, path);
            Branches.Insert(at, new List<T>());
            return Branches[at];
        }

        internal List<T> Find(GH_Path path)
        {
            int at = Paths.BinarySearch(path);
            return at >= 0 ? Branches[at] : null;
        }

        internal int DataCount => Branches.Sum(b => b.Count);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly PathBranches<T> store = new();

        public IList<GH_Path> Paths => store.Paths.AsReadOnly();
        public IList<List<T>> Branches => store.Branches.AsReadOnly();
        public int PathCount => store.Paths.Count;
        public int DataCount => store.DataCount;

        public List<T> get_Branch(GH_Path path) => store.Find(path);
        IList IGH_Structure.get_Branch(int index) => store.Branches[index];

        /// <summary>The branch at path, made empty first if the tree lacks it.</summary>
        public List<T> EnsurePath(GH_Path path) => store.Ensure(path);

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => store.Ensure(path).Add(data);
        public void AppendRange(IEnumerable<T> data, GH_Path path) => store.Ensure(path).AddRange(data);

        public void Clear()
        {
            store.Paths.Clear();
            store.Branches.Clear();
        }

        public IEnumerable<T> AllData(bool skipNulls) => store.Branches.SelectMany(b => b).Where(x => !skipNulls || x != null);
        IEnumerable<IGH_Goo> IGH_Structure.AllData(bool skipNulls) => AllData(skipNulls).Cast<IGH_Goo>();

        /// <summary>All items of all branches in path order, nulls included.</summary>
        public List<T> FlattenData() => AllData(false).ToList();

        public override string ToString() => $"Tree ({PathCount} branches, {DataCount} items)";
    }
}

namespace Grasshopper
{
    /// <summary>A tree of any items, as components build their outputs.</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }
        IList Branch(GH_Path path);
    }

    public class DataTree<T> : IGH_DataTree
    {
        private readonly PathBranches<T> store = new();

        public IList<GH_Path> Paths => store.Paths.AsReadOnly();
        public int BranchCount => store.Paths.Count;

        public List<T> Branch(GH_Path path) => store.Find(path);
        IList IGH_DataTree.Branch(GH_Path path) => store.Find(path);
        public void Add(T data, GH_Path path) => store.Ensure(path).Add(data);
    }
}

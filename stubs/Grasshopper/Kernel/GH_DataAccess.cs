// Stand-in for Grasshopper 1's data access (Grasshopper.Kernel.IGH_DataAccess): what SolveInstance reads its inputs
// and writes its outputs through, for one iteration of the component's data matching.
using System.Collections;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// This stub offers only index-based reads and writes; Grasshopper's IGH_DataAccess also reads
    /// by parameter name and has members such as DisableGapLogic and AbortComponentSolution.
    /// </summary>
    public interface IGH_DataAccess
    {
        /// <summary>The number of this run of SolveInstance in the solution, from 0.</summary>
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataTree(int index, IGH_Structure tree);
        bool SetDataTree(int index, IGH_DataTree tree);
    }

    internal sealed class GH_ComponentDataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;
        private readonly GH_Path path;
        private readonly object[] items;
        private readonly IList[] branches;

        internal GH_ComponentDataAccess(GH_Component component, int iteration, GH_Path path, object[] items, IList[] branches)
        {
            this.component = component;
            Iteration = iteration;
            this.path = path;
            this.items = items;
            this.branches = branches;
        }

        public int Iteration { get; }

        private IGH_Param Input(int index) => component.Params.Input[index];
        private IGH_Param Output(int index) => component.Params.Output[index];

        /// <summary>An item as a T: the item itself, what it casts to, or a T goo cast from it.</summary>
        private bool Convert<T>(int index, object item, out T value)
        {
            if (item is T same)
            {
                value = same;
                return true;
            }
            if (item is IGH_Goo goo)
            {
                if (goo.CastTo(out value)) return true;
                if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface
                    && Activator.CreateInstance(typeof(T)) is T target && ((IGH_Goo)target).CastFrom(goo))
                {
                    value = target;
                    return true;
                }
            }
            value = default;
            if (item != null)
            {
                component.AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Input parameter {Input(index).NickName}: invalid cast {(item as IGH_Goo)?.TypeName ?? item.GetType().Name} » {typeof(T).Name}");
            }
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            object item = Input(index).Access == GH_ParamAccess.item ? items[index] : branches[index].Count > 0 ? branches[index][0] : null;
            if (item == null || !Convert(index, item, out T value)) return false;
            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            IList branch = branches[index];
            if (branch.Count == 0) return false;
            foreach (object item in branch)
            {
                if (item == null) list.Add(default);
                else if (Convert(index, item, out T value)) list.Add(value);
            }
            return true;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            IGH_Structure data = Input(index).VolatileData;
            for (int b = 0; b < data.PathCount; b++)
            {
                var branch = tree.EnsurePath(data.Paths[b]);
                foreach (object item in data.get_Branch(b))
                {
                    if (item == null) branch.Add(default);
                    else if (Convert(index, item, out T value)) branch.Add(value);
                }
            }
            return true;
        }

        public bool SetData(int index, object data) => Output(index).AddVolatileData(path, -1, data);

        public bool SetDataList(int index, IEnumerable data)
        {
            Output(index).AddVolatileDataList(path, data);
            return true;
        }

        public bool SetDataTree(int index, IGH_Structure tree)
        {
            for (int b = 0; b < tree.PathCount; b++) Output(index).AddVolatileDataList(tree.Paths[b], tree.get_Branch(b));
            return true;
        }

        public bool SetDataTree(int index, IGH_DataTree tree)
        {
            foreach (GH_Path branchPath in tree.Paths) Output(index).AddVolatileDataList(branchPath, tree.Branch(branchPath));
            return true;
        }
    }
}

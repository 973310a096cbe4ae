// Stand-in for Grasshopper 1's parameters (Grasshopper.Kernel): the inputs and outputs of components (or free
// parameters on a document). A parameter is wired to its sources (AddSource), collects their data, or its own
// persistent data when it has no source, and casts every item into its type.
using System.Collections;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamKind { floating, input, output }

    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool MutableNickName { get; set; }
        GH_ParamKind Kind { get; }
        string TypeName { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        bool AddVolatileData(GH_Path path, int index, object data);
        void AddVolatileDataList(GH_Path path, IEnumerable list);
    }

    /// <summary>A parameter whose value can be set on it, used while it has no source.</summary>
    public interface IGH_PersistentParam : IGH_Param
    {
        /// <summary>Replaces the persistent data with these values, each cast into the parameter's type, in branch {0}.</summary>
        void SetPersistentData(params object[] values);
    }

    internal interface IRecipientHost
    {
        void AddRecipient(IGH_Param recipient);
        void RemoveRecipient(IGH_Param recipient);
    }

    internal interface IOwnedParam
    {
        GH_Component Owner { get; set; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IRecipientHost, IOwnedParam where T : class, IGH_Goo
    {
        protected GH_Structure<T> m_data = new();
        private readonly List<IGH_Param> sources = new();
        private readonly List<IGH_Param> recipients = new();
        private GH_Component owner;

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool MutableNickName { get; set; } = true;
        public GH_ParamKind Kind => owner == null ? GH_ParamKind.floating : owner.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output;
        public virtual string TypeName => typeof(T).Name;

        GH_Component IOwnedParam.Owner { get => owner; set => owner = value; }

        public IList<IGH_Param> Sources => sources.AsReadOnly();
        public IList<IGH_Param> Recipients => recipients.AsReadOnly();
        public int SourceCount => sources.Count;

        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;

        public override void CreateAttributes() => m_attributes = new GH_FloatingParamAttributes(this);

        /// <summary>Wires source's data into this parameter, after its other sources.</summary>
        public void AddSource(IGH_Param source)
        {
            if (source == null || sources.Contains(source)) return;
            sources.Add(source);
            (source as IRecipientHost)?.AddRecipient(this);
            SourcesChanged();
        }

        public void RemoveSource(IGH_Param source)
        {
            if (!sources.Remove(source)) return;
            (source as IRecipientHost)?.RemoveRecipient(this);
            SourcesChanged();
        }

        public void RemoveAllSources()
        {
            foreach (var source in sources.ToList()) RemoveSource(source);
        }

        void IRecipientHost.AddRecipient(IGH_Param recipient) { if (!recipients.Contains(recipient)) recipients.Add(recipient); }
        void IRecipientHost.RemoveRecipient(IGH_Param recipient) => recipients.Remove(recipient);

        private void SourcesChanged()
        {
            OnObjectChanged(GH_ObjectEventType.Sources);
            owner?.Params.OnSourcesChanged(this);
            ExpireSolution(false);
        }

        /// <summary>A parameter of a component expires with it.</summary>
        public override void ExpireSolution(bool recompute)
        {
            if (owner != null) owner.ExpireSolution(recompute);
            else base.ExpireSolution(recompute);
        }

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        protected override void ExpireDownStreamObjects()
        {
            foreach (var recipient in recipients.ToList())
            {
                recipient.ExpireSolution(false);
            }
        }

        /// <summary>Makes a T of data: the item itself if it is one, else a new T cast from it.</summary>
        protected virtual bool CastData(object data, out T goo)
        {
            goo = data as T;
            if (goo != null || data == null) return true;
            goo = InstantiateT();
            if (goo.CastFrom(data)) return true;
            goo = null;
            return false;
        }

        protected virtual T InstantiateT() => Activator.CreateInstance<T>();

        public bool AddVolatileData(GH_Path path, int index, object data)
        {
            if (!CastData(data, out T goo))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {TypeName}");
            }
            var branch = m_data.EnsurePath(path);
            if (index < 0 || index >= branch.Count) branch.Add(goo); else branch[index] = goo;
            return goo != null || data == null;
        }

        public void AddVolatileDataList(GH_Path path, IEnumerable list)
        {
            m_data.EnsurePath(path);
            if (list == null) return;
            foreach (object item in list) AddVolatileData(path, -1, item);
        }

        /// <summary>Fills this parameter from its sources, branch by branch; without sources from its own data.</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (Kind == GH_ParamKind.output) return;
            if (sources.Count == 0)
            {
                CollectOwnData();
                return;
            }
            foreach (var source in sources)
            {
                IGH_Structure tree = source.VolatileData;
                for (int b = 0; b < tree.PathCount; b++)
                {
                    AddVolatileDataList(tree.Paths[b], tree.get_Branch(b));
                }
            }
        }

        protected virtual void CollectOwnData() { }

        /// <summary>A parameter on its own in a document is solved by collecting its data.</summary>
        public override void ComputeData()
        {
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Collecting;
            CollectData();
            Phase = GH_SolutionPhase.Computed;
        }

        public override string ToString() => $"{Name} ({NickName}): {m_data}";
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData { get; } = new();

        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            var path = new GH_Path(0);
            foreach (object value in values)
            {
                if (!CastData(value, out T goo)) throw new InvalidCastException($"{value} can't be cast to {TypeName}.");
                PersistentData.Append(goo, path);
            }
            ExpireSolution(false);
        }

        protected override void CollectOwnData()
        {
            for (int b = 0; b < PersistentData.PathCount; b++)
            {
                // Only the persistent data is copied in; no flatten, graft, reverse or simplify is
                // applied to what a parameter collects here, unlike Grasshopper, where the
                // parameter's data mapping acts on the collected tree.
                m_data.AppendRange(PersistentData.Branches[b].Select(goo => (T)goo?.Duplicate()), PersistentData.Paths[b]);
            }
        }

        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);

        /// <summary>
        /// The item added here has no click handler, so choosing it does nothing; in Grasshopper it
        /// copies the volatile data into the persistent data and disconnects the sources.
        /// </summary>
        protected virtual void Menu_AppendInternaliseData(ToolStripDropDown menu) => Menu_AppendItem(menu, "Internalise data", null);
    }
}

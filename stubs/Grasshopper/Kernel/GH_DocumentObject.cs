// Stand-in for Grasshopper 1 (Grasshopper.Kernel): the base of every object on a document, and of the active ones
// that take part in a solution (components and parameters): expiry, solution phase and runtime messages.
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public delegate void GH_ObjectChangedEventHandler(IGH_DocumentObject sender, GH_ObjectChangedEventArgs e);

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        Guid InstanceGuid { get; }
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        IGH_Attributes Attributes { get; set; }
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        event GH_ObjectChangedEventHandler ObjectChanged;
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        GH_SolutionPhase Phase { get; set; }
        void ExpireSolution(bool recompute);
        void ClearData();
        void CollectData();
        void ComputeData();
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearRuntimeMessages();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        internal GH_Document document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set => m_attributes = value;
        }

        public abstract void CreateAttributes();

        public event GH_ObjectChangedEventHandler ObjectChanged;

        protected void OnObjectChanged(GH_ObjectEventType type) => ObjectChanged?.Invoke(this, new GH_ObjectChangedEventArgs(this, type));

        /// <summary>The document that holds this object, or the one that holds the object this one is part of.</summary>
        public virtual GH_Document OnPingDocument() => document ?? (Attributes?.GetTopLevel?.DocObject is GH_DocumentObject top && top != this ? top.OnPingDocument() : null);

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }

        /// <summary>Records an undo step; the stand-in keeps no undo history, so there is no id.</summary>
        public Guid RecordUndoEvent(string name) => Guid.Empty;

        /// <summary>Asks the canvas to redraw this object; there is no canvas to draw here.</summary>
        public void OnDisplayExpired(bool redraw) { }

        /// <summary>
        /// Writes and reads nothing here and reports success, so an object's name, nickname,
        /// description and instance id are not stored; in Grasshopper the base class writes and
        /// reads them.
        /// </summary>
        public virtual bool Write(GH_IWriter writer) => true;
        public virtual bool Read(GH_IReader reader) => true;

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

        public static void Menu_AppendSeparator(ToolStripDropDown menu) => menu.Items.Add(new ToolStripSeparator());
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text) => Menu_AppendItem(menu, text, null, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click) => Menu_AppendItem(menu, text, click, null, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, null, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked) => Menu_AppendItem(menu, text, click, null, enabled, @checked);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, Image icon) => Menu_AppendItem(menu, text, click, icon, true, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, Image icon, bool enabled) => Menu_AppendItem(menu, text, click, icon, enabled, false);

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text, icon, click) { Enabled = enabled, Checked = @checked };
            menu.Items.Add(item);
            return item;
        }

        public override string ToString() => $"{Name} ({NickName})";
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<GH_RuntimeMessage> messages = new();
        private bool locked;

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>A locked (disabled) object is not solved and hands on no data.</summary>
        public bool Locked
        {
            get => locked;
            set
            {
                if (locked == value) return;
                locked = value;
                OnObjectChanged(GH_ObjectEventType.Enabled);
                ExpireSolution(false);
            }
        }

        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;

        /// <summary>
        /// Throws this object's results away, and those of everything downstream; with recompute the document then
        /// solves anew.
        /// </summary>
        public virtual void ExpireSolution(bool recompute)
        {
            if (Phase != GH_SolutionPhase.Blank)
            {
                ClearData();
                ExpireDownStreamObjects();
            }
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        protected virtual void ExpireDownStreamObjects() { }

        public virtual void ClearData()
        {
            Phase = GH_SolutionPhase.Blank;
            ClearRuntimeMessages();
        }

        public abstract void CollectData();
        public abstract void ComputeData();

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (messages) messages.Add(new GH_RuntimeMessage(text, level));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (messages) return messages.Where(m => m.Type == level).Select(m => m.Message).ToList();
        }

        /// <summary>Every runtime message of the last solution, in the order they were added.</summary>
        public IList<GH_RuntimeMessage> AllRuntimeMessages
        {
            get { lock (messages) return messages.ToList(); }
        }

        public void ClearRuntimeMessages()
        {
            lock (messages) messages.Clear();
        }
    }
}

// Stand-in for Grasshopper 1's component (Grasshopper.Kernel.GH_Component) and what comes with it: its parameter
// server and managers, the plug-in's assembly description and variable-parameter components. ComputeData is the
// host's part of solving one component: collect the inputs, match their data, call SolveInstance once per
// iteration (Grasshopper's matching: item access walks the items, longest list; list access hands each branch whole;
// tree access hands the whole tree) and gather what it sets on the outputs.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;

namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component : GH_ActiveObject
    {
        private bool hidden;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>The text shown under the component.</summary>
        public string Message { get; set; }

        /// <summary>How many times SolveInstance ran in the last solution.</summary>
        public int RunCount { get; private set; }

        /// <summary>True when the component's preview is switched off.</summary>
        public bool Hidden
        {
            get => hidden;
            set
            {
                if (hidden == value) return;
                hidden = value;
                OnObjectChanged(GH_ObjectEventType.Preview);
            }
        }

        /// <summary>
        /// Preview and bake support are fixed at false here, whatever the outputs hold, and
        /// BakeGeometry adds nothing to the document. Grasshopper's component works both flags out
        /// from its parameters and bakes their geometry.
        /// </summary>
        public virtual bool IsPreviewCapable => false;
        public virtual bool IsBakeCapable => false;
        public virtual void BakeGeometry(RhinoDoc doc, ObjectAttributes att, List<Guid> obj_ids) { }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);

        public override void ClearData()
        {
            base.ClearData();
            foreach (var param in Params.Input.Concat(Params.Output)) param.ClearData();
        }

        /// <summary>Expires what the outputs feed.</summary>
        protected override void ExpireDownStreamObjects()
        {
            foreach (var recipient in Params.Output.SelectMany(p => p.Recipients).ToList())
            {
                recipient.ExpireSolution(false);
            }
        }

        public override void CollectData()
        {
            foreach (var input in Params.Input) input.CollectData();
        }

        public override void ComputeData()
        {
            RunCount = 0;
            Phase = GH_SolutionPhase.Collecting;
            CollectData();
            foreach (var output in Params.Output) output.ClearData();
            Phase = GH_SolutionPhase.Computing;
            if (Locked)
            {
                Phase = GH_SolutionPhase.Computed;
                return;
            }
            try
            {
                BeforeSolveInstance();
                bool collected = true;
                foreach (var input in Params.Input.Where(p => !p.Optional && p.VolatileDataCount == 0))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.NickName} failed to collect data");
                    collected = false;
                }
                if (collected) SolveIterations();
                AfterSolveInstance();
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception e)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + e.Message);
                Phase = GH_SolutionPhase.Failed;
            }
        }

        /// <summary>
        /// One run of SolveInstance per matched set of inputs: branches are matched by index (the last branch of a
        /// shorter input repeats), and so are the items within them for item access inputs (longest list).
        /// </summary>
        private void SolveIterations()
        {
            var inputs = Params.Input;
            var matched = inputs.Where(p => p.Access != GH_ParamAccess.tree).ToList();
            int branches = matched.Count == 0 ? 1 : Math.Max(1, matched.Max(p => p.VolatileData.PathCount));
            IGH_Param master = matched.FirstOrDefault(p => p.VolatileData.PathCount == branches);
            for (int b = 0; b < branches; b++)
            {
                var branchOf = new System.Collections.IList[inputs.Count];
                for (int i = 0; i < inputs.Count; i++)
                {
                    var tree = inputs[i].VolatileData;
                    branchOf[i] = tree.PathCount == 0 ? Array.Empty<object>() : tree.get_Branch(Math.Min(b, tree.PathCount - 1));
                }
                GH_Path path = master == null ? new GH_Path(0) : master.VolatileData.Paths[b];
                var itemInputs = Enumerable.Range(0, inputs.Count).Where(i => inputs[i].Access == GH_ParamAccess.item).ToList();
                int items = itemInputs.Count == 0 ? 1 : Math.Max(1, itemInputs.Max(i => branchOf[i].Count));
                for (int k = 0; k < items; k++)
                {
                    var item = new object[inputs.Count];
                    foreach (int i in itemInputs)
                    {
                        if (branchOf[i].Count > 0) item[i] = branchOf[i][Math.Min(k, branchOf[i].Count - 1)];
                    }
                    SolveInstance(new GH_ComponentDataAccess(this, RunCount, path, item, branchOf));
                    RunCount++;
                }
            }
        }
    }

    public class GH_ComponentParamServer
    {
        private readonly GH_Component owner;

        internal GH_ComponentParamServer(GH_Component owner) { this.owner = owner; }

        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();

        /// <summary>Raised when a wire is added to or removed from one of the parameters.</summary>
        public event EventHandler<GH_ParamServerEventArgs> ParameterSourcesChanged;

        public bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, Input.Count);
        public bool RegisterInputParam(IGH_Param new_param, int index) => Register(Input, new_param, index);
        public bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, Output.Count);
        public bool RegisterOutputParam(IGH_Param new_param, int index) => Register(Output, new_param, index);

        private bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param is not IOwnedParam owned || list.Contains(param)) return false;
            owned.Owner = owner;
            param.Attributes = new GH_LinkedParamAttributes(param, owner);
            list.Insert(Math.Min(index, list.Count), param);
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(Input, param, isolate);
        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(Output, param, isolate);

        private bool Unregister(List<IGH_Param> list, IGH_Param param, bool isolate)
        {
            if (!list.Remove(param)) return false;
            if (isolate)
            {
                param.RemoveAllSources();
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
            }
            ((IOwnedParam)param).Owner = null;
            return true;
        }

        /// <summary>Tells the canvas the parameters changed, so it lays the component out again: there is no canvas here.</summary>
        public void OnParametersChanged() { }

        internal void OnSourcesChanged(IGH_Param param)
        {
            bool input = Input.Contains(param);
            ParameterSourcesChanged?.Invoke(this, new GH_ParamServerEventArgs(param,
                input ? GH_ParameterSide.Input : GH_ParameterSide.Output, input ? Input.IndexOf(param) : Output.IndexOf(param)));
        }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    /// <summary>Describes a plug-in assembly; Grasshopper creates it before any of the assembly's components.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version?.ToString() ?? string.Empty;
    }
}

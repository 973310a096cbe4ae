// Stand-in for Grasshopper 1's document (Grasshopper.Kernel.GH_Document), doing the host's part of a solution.
//
// The host's API (what a program that plays Grasshopper calls):
//   var doc = new GH_Document();
//   doc.AddObject(component, false);                    // the component joins; its AddedToDocument runs
//   b.Params.Input[0].AddSource(a.Params.Output[0]);    // a wire: b's first input reads a's first output
//   ((IGH_PersistentParam)b.Params.Input[1]).SetPersistentData(250.0);   // literal values of an unwired input
//   bool settled = doc.Solve();                         // solves, runs the UI-thread queue, re-solves until settled
//   b.Params.Output[0].VolatileData                     // an output's data tree: Paths, get_Branch(i), AllData(true)
//   b.AllRuntimeMessages, b.RuntimeMessages(level)      // the runtime messages of b's last solution
//   doc.RemoveObject(component, false); doc.Dispose();  // RemovedFromDocument; the document closes
//   doc.FilePath = "cell.gh";                           // optional: the file the document stands for
//
// Solve plays Grasshopper's UI thread and shows the document on Instances.ActiveCanvas. While it runs, Rhino's UI
// synchronization context is current, so an await that starts in SolveInstance resumes through RhinoApp's queue,
// and RhinoApp.InvokeOnUiThread calls run between solutions. It solves every expired object in dependency order,
// then runs queued calls and due scheduled solutions and solves what they expired, until nothing is queued,
// scheduled or awaited for QuietMilliseconds; it returns false if MaxRounds or SettleTimeout came first.
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Rhino;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_DocumentProperties
    {
        private readonly GH_Document document;
        internal GH_DocumentProperties(GH_Document document) { this.document = document; }

        /// <summary>The name of the document's file, empty while it has none.</summary>
        public string ProjectFileName => Path.GetFileName(document.FilePath ?? string.Empty);
    }

    public class GH_Document : IDisposable
    {
        private readonly List<IGH_DocumentObject> objects = new();
        private readonly List<GH_ScheduleDelegate> scheduled = new();
        private DateTime? scheduledAt;
        private bool solving;
        private bool solveAgain;

        /// <summary>The colour of the preview of selected objects.</summary>
        public static Color DefaultSelectedPreviewColour { get; } = Color.FromArgb(150, 30, 200, 30);

        public GH_PreviewFilter PreviewFilter { get; set; } = GH_PreviewFilter.None;
        public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();

        /// <summary>The file the document was loaded from or saved to; null while it has none.</summary>
        public string FilePath { get; set; }
        public GH_DocumentProperties Properties => new GH_DocumentProperties(this);

        /// <summary>Solutions run so far.</summary>
        public int SolutionCount { get; private set; }
        /// <summary>Solve gives up after this many rounds of work (queued calls run, solutions scheduled or expired).</summary>
        public int MaxRounds { get; set; } = 500;
        /// <summary>Solve gives up when the document has not settled in this time.</summary>
        public TimeSpan SettleTimeout { get; set; } = TimeSpan.FromMinutes(2);
        /// <summary>How long nothing may happen before Solve takes the document as settled.</summary>
        public int QuietMilliseconds { get; set; } = 500;

        public event EventHandler<GH_DocContextEventArgs> ContextChanged;

        public bool AddObject(IGH_DocumentObject obj, bool update)
        {
            if (obj is not GH_DocumentObject docObject || objects.Contains(obj)) return false;
            objects.Add(obj);
            docObject.document = this;
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Takes the object off the document, with its wires.</summary>
        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!objects.Remove(obj)) return false;
            var parameters = obj is GH_Component component ? component.Params.Input.Concat(component.Params.Output) : new[] { obj as IGH_Param };
            foreach (var param in parameters.Where(p => p != null).ToList())
            {
                foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
                param.RemoveAllSources();
            }
            obj.RemovedFromDocument(this);
            ((GH_DocumentObject)obj).document = null;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Solves every expired object; with expireAllObjects everything is expired first.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (expireAllObjects)
            {
                foreach (var obj in objects.OfType<IGH_ActiveObject>()) obj.ExpireSolution(false);
            }
            if (solving)
            {
                solveAgain = true;
                return;
            }
            solving = true;
            try
            {
                for (int round = 0; round == 0 || (solveAgain && round < MaxRounds); round++)
                {
                    solveAgain = false;
                    SolutionCount++;
                    var done = new HashSet<IGH_ActiveObject>();
                    foreach (var obj in objects.OfType<IGH_ActiveObject>().ToList()) SolveObject(obj, done);
                }
            }
            finally
            {
                solving = false;
            }
        }

        /// <summary>Solves what feeds obj first, then obj itself if it is expired.</summary>
        private void SolveObject(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> done)
        {
            if (!done.Add(obj) || !objects.Contains(obj)) return;
            var inputs = obj is GH_Component component ? component.Params.Input : new List<IGH_Param> { (IGH_Param)obj };
            foreach (var source in inputs.SelectMany(p => p.Sources))
            {
                if (source.Attributes?.GetTopLevel?.DocObject is IGH_ActiveObject upstream) SolveObject(upstream, done);
            }
            if (obj.Phase == GH_SolutionPhase.Blank) obj.ComputeData();
        }

        /// <summary>Runs a solution after delay milliseconds, calling callback at its start.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (scheduled)
            {
                var at = DateTime.UtcNow.AddMilliseconds(Math.Max(0, delay));
                if (scheduledAt == null || at < scheduledAt) scheduledAt = at;
                if (callback != null) scheduled.Add(callback);
            }
        }

        private bool RunDueSchedule()
        {
            GH_ScheduleDelegate[] callbacks;
            lock (scheduled)
            {
                if (scheduledAt == null || scheduledAt > DateTime.UtcNow) return false;
                callbacks = scheduled.ToArray();
                scheduled.Clear();
                scheduledAt = null;
            }
            foreach (var callback in callbacks) callback(this);
            NewSolution(false);
            return true;
        }

        /// <summary>Solves the document and whatever follows from it until it settles (see the top of this file).</summary>
        public bool Solve()
        {
            Instances.ActiveCanvas.Document = this;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(RhinoApp.UiContext);
            try
            {
                DateTime deadline = DateTime.UtcNow + SettleTimeout;
                NewSolution(false);
                for (int round = 0; round < MaxRounds; round++)
                {
                    bool worked = RhinoApp.RunUiQueue();
                    worked |= RunDueSchedule();
                    if (objects.OfType<IGH_ActiveObject>().Any(o => o.Phase == GH_SolutionPhase.Blank))
                    {
                        NewSolution(false);
                        worked = true;
                    }
                    if (worked) continue;
                    round--;
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return false;
                    DateTime? due;
                    lock (scheduled) due = scheduledAt;
                    if (due != null)
                    {
                        RhinoApp.WaitForUiWork((int)Math.Clamp((due.Value - DateTime.UtcNow).TotalMilliseconds, 0, left.TotalMilliseconds));
                    }
                    else if (RhinoApp.UiContext.PendingOperations > 0)
                    {
                        RhinoApp.WaitForUiWork((int)left.TotalMilliseconds);
                    }
                    else if (!RhinoApp.WaitForUiWork(QuietMilliseconds))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Closes the document: its objects are told through ContextChanged.</summary>
        public void Dispose()
        {
            ContextChanged?.Invoke(this, new GH_DocContextEventArgs(this, GH_DocumentContext.Close));
            if (Instances.ActiveCanvas.Document == this) Instances.ActiveCanvas.Document = null;
        }
    }
}

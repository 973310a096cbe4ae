// Stand-in for Grasshopper 2's Solution: one document's solving. A round solves every expired
// component, upstream before downstream, then runs the UI thread's queue (RhinoApp), where delayed
// expires and other calls queued during the round run; rounds go on until nothing is expired.
using Grasshopper2.Components;
using Grasshopper2.Parameters;
using Rhino;

namespace Grasshopper2.Doc;

public sealed class Solution
{
    /// <summary>The most rounds one Solve runs: a component that expires itself on every solve never settles.</summary>
    public const int MaxRounds = 100;

    private readonly Document document;

    internal Solution(Document document) => this.document = document;

    /// <summary>Expires an object once the current solution is over, so that it is solved again.</summary>
    public void DelayedExpire(IDocumentObject obj) =>
        RhinoApp.InvokeOnUiThread(new Action(() => ((obj as Component) ?? (obj as IParameter)?.Owner)?.ExpireSolution()));

    internal bool Run(int quietMilliseconds)
    {
        for (int round = 0; round < MaxRounds; round++)
        {
            var expired = document.Components.Where(c => c.Expired).ToList();
            foreach (var component in UpstreamFirst(expired))
                component.Solve(this);
            RhinoApp.RunUiQueue();
            if (document.Components.Any(c => c.Expired))
                continue;
            if (quietMilliseconds <= 0 || !RhinoApp.WaitForUiWork(quietMilliseconds))
                return true;
            RhinoApp.RunUiQueue();
        }
        return false;
    }

    private static List<Component> UpstreamFirst(List<Component> expired)
    {
        var order = new List<Component>();
        var seen = new HashSet<Component>();
        void Visit(Component component)
        {
            if (!seen.Add(component))
                return;
            foreach (var input in component.Parameters.Inputs)
                foreach (var source in input.Sources)
                    if (source.Owner is { } upstream && expired.Contains(upstream))
                        Visit(upstream);
            order.Add(component);
        }
        expired.ForEach(Visit);
        return order;
    }
}

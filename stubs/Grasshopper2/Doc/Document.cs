// Stand-in for a Grasshopper 2 document (namespace Grasshopper2.Doc). Grasshopper 2 and Rhino can't
// run here, so this document does the host's part of a solution itself: it holds the components and
// their wires, solves them in dependency order with Grasshopper's data matching, keeps each
// component's errors, warnings and remarks, runs the calls queued through RhinoApp.InvokeOnUiThread
// (this document's caller is the UI thread) and solves expired components again until it settles.
using Grasshopper2.Components;
using Grasshopper2.Display;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.Undo;

namespace Grasshopper2.Doc;

/// <summary>Anything a document holds: components and their parameters.</summary>
public interface IDocumentObject
{
    Nomen Nomen { get; }
    Guid InstanceId { get; }
    Document? Document { get; }
}

/// <summary>An object that cleans up before its document removes it.</summary>
public interface IRemovalAware
{
    void PrepareForRemoval(ActionList actions);
}

/// <summary>
/// A document's state. LooseObject: open and live, the state a document is in from its start;
/// Unloading and Closing: it is being put away, the last state a document tells of.
/// </summary>
public enum DocumentState
{
    LooseObject,
    Unloading,
    Closing,
}

public sealed class DocumentStateEventArgs(DocumentState oldState, DocumentState newState) : EventArgs
{
    public DocumentState OldState { get; } = oldState;
    public DocumentState NewState { get; } = newState;
}

/// <summary>Whether a component runs when solved: a hot one does.</summary>
public enum ObjectActivity
{
    Hot,
}

/// <summary>How a component's preview is drawn: as meshes.</summary>
public enum ObjectDisplay
{
    Mesh,
}

/// <summary>The file a document was opened from or saved to.</summary>
public sealed class DocumentFile(string path)
{
    public string Path { get; } = path;
    /// <summary>The file's name without its folder and extension.</summary>
    public string DisplayText => System.IO.Path.GetFileNameWithoutExtension(Path);
}

/// <summary>The objects of a document, in the order they were added.</summary>
public sealed class ObjectList
{
    internal readonly List<Component> Components = new();

    public IEnumerable<IDocumentObject> Forwards => Components.ToArray();
}

/// <summary>
/// A document that does the host's part of a solution.
/// <code>
/// var doc = new Document();                    // or new Document("cell.ghz") for a named file
/// var lin = doc.Add(new LIN());                // add a component: its inputs and outputs are made
/// doc.Wire(robot, 0, core, 3);                 // output 0 of robot into input 3 of core
/// doc.SetValue(lin, 1, 250.0);                 // literal items of an input that has no wire
/// bool settled = doc.Solve();                  // solve until nothing is expired or queued
/// Tree&lt;object?&gt; data = doc.Output(core, 0);    // what an output holds: twigs of items
/// IReadOnlyList&lt;Message&gt; m = core.Messages;  // errors, warnings and remarks of the last solve
/// doc.Close();                                 // tells the components the document closes
/// </code>
/// Inputs and outputs are counted from 0 in the order the component adds them. Adding, wiring or
/// setting values expires the component and everything downstream of it; Solve solves what is
/// expired, upstream first, and then runs the UI thread's queue (which may expire more, through
/// Solution.DelayedExpire) until the document settles; Solve(ms) also waits that long for work
/// that background threads queue. CreateParameter and RemoveParameter do what the canvas's
/// zoomable + and - do on components with variable inputs.
/// </summary>
public sealed class Document
{
    public Document(string? path = null)
    {
        Solution = new Solution(this);
        File = path is null ? null : new DocumentFile(path);
    }

    public Solution Solution { get; }
    public ObjectList Objects { get; } = new();
    public DocumentFile? File { get; }
    public DocumentDisplay Display { get; } = new();
    public DocumentState State { get; private set; } = DocumentState.LooseObject;
    public event EventHandler<DocumentStateEventArgs>? StateChanged;

    internal IReadOnlyList<Component> Components => Objects.Components;

    public T Add<T>(T component) where T : Component
    {
        component.Document = this;
        Objects.Components.Add(component);
        component.ExpireSolution();
        return component;
    }

    /// <summary>Removes a component and every wire into or out of it, letting it clean up first.</summary>
    public void Remove(Component component)
    {
        (component as IRemovalAware)?.PrepareForRemoval(new ActionList());
        foreach (var downstream in Downstream(component).ToList())
        {
            foreach (var input in downstream.Parameters.Inputs)
                foreach (var output in component.Parameters.Outputs)
                    while (input.RemoveSource(output)) { }
            downstream.ExpireSolution();
        }
        Objects.Components.Remove(component);
        component.Document = null;
    }

    /// <summary>Wires an output of one component into an input of another.</summary>
    public void Wire(Component source, int output, Component target, int input)
    {
        target.Parameters.Inputs[input].AddSource(source.Parameters.Output(output));
        target.ExpireSolution();
    }

    /// <summary>Sets the literal items of an input, which it holds while nothing is wired into it.</summary>
    public void SetValue(Component target, int input, params object?[] values) =>
        target.Parameters.Inputs[input].SetLiteral(values);

    /// <summary>What an output holds after the last solve.</summary>
    public Data.Tree<object?> Output(Component component, int output) => component.Parameters.Output(output).Data;

    /// <summary>Solves until the document settles; false if it still hadn't after Solution.MaxRounds rounds.</summary>
    public bool Solve(int quietMilliseconds = 0) => Solution.Run(quietMilliseconds);

    /// <summary>Adds a variable input or output where the component allows one.</summary>
    public bool CreateParameter(Component component, Side side, int index)
    {
        if (!component.CanCreateParameter(side, index))
            return false;
        component.DoCreateParameter(side, index, new ActionList());
        component.VariableParameterMaintenance();
        component.ExpireSolution();
        return true;
    }

    /// <summary>Removes a variable input where the component allows it.</summary>
    public bool RemoveParameter(Component component, Side side, int index)
    {
        if (side != Side.Input || !component.CanRemoveParameter(side, index))
            return false;
        component.Parameters.RemoveInput(index);
        component.VariableParameterMaintenance();
        return true;
    }

    /// <summary>Closes the document: its components hear that it is closing.</summary>
    public void Close()
    {
        var old = State;
        State = DocumentState.Closing;
        StateChanged?.Invoke(this, new DocumentStateEventArgs(old, State));
    }

    /// <summary>The components with an input wired from one of this component's outputs.</summary>
    internal IEnumerable<Component> Downstream(Component component) =>
        Components.Where(other => other.Parameters.Inputs.Any(input =>
            input.Sources.Any(source => source.Owner == component))).ToList();
}

// Stand-in for Grasshopper 2's Component: the base class of every component. It makes its inputs
// and outputs (AddInputs, AddOutputs), and when its document solves it, it collects its inputs,
// matches their data into iterations, calls Process once per iteration, gathers the outputs and
// keeps the errors, warnings and remarks of that solve.
using Grasshopper2.Data;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using Grasshopper2.UI.Icon;
using Grasshopper2.Undo;
using GrasshopperIO;

namespace Grasshopper2.Components;

public enum Side
{
    Input,
    Output,
}

public enum MessageLevel
{
    Remark,
    Warning,
    Error,
}

/// <summary>An error, warning or remark that a solve left on a component.</summary>
public sealed record Message(MessageLevel Level, string Text, string Details);

public abstract class Component : IDocumentObject
{
    private readonly List<Message> messages = new();

    protected Component(Nomen nomen)
    {
        Nomen = nomen;
        Parameters = new ComponentParameters(this);
        AddInputs(new InputAdder(Parameters));
        AddOutputs(new OutputAdder(Parameters));
    }

    /// <summary>
    /// Reads a component back from what <see cref="Store"/> wrote. The reader is an in parameter
    /// so that a base(new(...)) call, which could make either argument, picks the Nomen constructor.
    /// </summary>
    protected Component(in IReader reader)
        : this(new Nomen(reader.String("Name"), reader.String("Description"), reader.String("Category"), reader.String("Subcategory")))
    {
        InstanceId = Guid.Parse(reader.String("InstanceId"));
        Label = reader.String("Label");
    }

    public Nomen Nomen { get; }
    public Guid InstanceId { get; } = Guid.NewGuid();
    /// <summary>The text the canvas shows on the component.</summary>
    public string Label { get; set; } = "";
    public Document? Document { get; internal set; }
    public bool Selected { get; set; }
    public ObjectActivity Activity { get; set; } = ObjectActivity.Hot;
    public ObjectDisplay Display { get; set; } = ObjectDisplay.Mesh;
    public ComponentParameters Parameters { get; }
    /// <summary>Whether the component waits to be solved.</summary>
    public bool Expired { get; private set; } = true;
    /// <summary>The errors, warnings and remarks of the last solve.</summary>
    public IReadOnlyList<Message> Messages
    {
        get { lock (messages) return messages.ToArray(); }
    }

    protected virtual IIcon? IconInternal => null;

    protected abstract void AddInputs(InputAdder inputs);
    protected abstract void AddOutputs(OutputAdder outputs);
    protected abstract void Process(IDataAccess access);

    /// <summary>Runs every iteration of a solve; an exception in one becomes an error of the component.</summary>
    protected virtual void Process(IDataAccess[] iterations, CancellationToken token)
    {
        foreach (var access in iterations)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                Process(access);
            }
            catch (Exception e)
            {
                access.AddError(e.GetBaseException().Message);
            }
        }
    }

    /// <summary>Called once per solve, before the iterations.</summary>
    protected virtual void BeforeProcess(Solution solution) { }

    public virtual void Store(IWriter writer)
    {
        writer.String("InstanceId", InstanceId.ToString());
        writer.String("Name", Nomen.Name);
        writer.String("Description", Nomen.Description);
        writer.String("Category", Nomen.Category ?? "");
        writer.String("Subcategory", Nomen.Subcategory ?? "");
        writer.String("Label", Label);
    }

    /// <summary>Adds the component's own settings to its input panel.</summary>
    public virtual void AppendToInputPanel(UI.InputPanel.InputPanel panel) { }

    // The variable-parameter hooks: the document's CreateParameter and RemoveParameter ask and call these.
    public virtual bool CanCreateParameter(Side side, int index) => false;
    public virtual bool CanRemoveParameter(Side side, int index) => false;
    public virtual void DoCreateParameter(Side side, int index, ActionList undo) { }
    public virtual void VariableParameterMaintenance() { }

    internal void AddMessage(MessageLevel level, string text, string details)
    {
        lock (messages)
            if (!messages.Any(m => m.Level == level && m.Text == text && m.Details == details))
                messages.Add(new Message(level, text, details));
    }

    /// <summary>Marks the component, and every component downstream of it, to be solved again.</summary>
    internal void ExpireSolution()
    {
        if (Expired)
            return;
        Expired = true;
        foreach (var downstream in Document?.Downstream(this) ?? [])
            downstream.ExpireSolution();
    }

    internal void Solve(Solution solution)
    {
        // Cleared first, so an expire that the solve itself causes (an input it adds) makes the
        // document solve the component again.
        Expired = false;
        lock (messages)
            messages.Clear();
        foreach (var output in Parameters.Outputs)
            output.Data = new Tree<object?>();
        var inputs = Parameters.Inputs;
        foreach (var input in inputs)
            foreach (var failure in input.Collect())
                AddMessage(MessageLevel.Error, input.Nomen.Name + ": " + failure, "");

        var missing = inputs.Where(input => input.Requirement == Requirement.MustExist && input.Data.IsEmpty).ToList();
        if (missing.Count > 0)
        {
            foreach (var input in missing)
                AddMessage(MessageLevel.Warning, "Input '" + input.Nomen.Name + "' failed to collect data.", "");
        }
        else
        {
            // An exception that escapes the component's own code becomes its error, as a host shows it.
            try
            {
                BeforeProcess(solution);
                var iterations = DataAccess.Match(this, inputs);
                Process(iterations, CancellationToken.None);
                DataAccess.Gather(this, iterations, Parameters.Outputs);
            }
            catch (Exception e)
            {
                AddMessage(MessageLevel.Error, e.GetBaseException().Message, "");
            }
        }
    }
}

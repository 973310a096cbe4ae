// Stand-in for Grasshopper 2's parameter list of a component, and for the InputAdder and
// OutputAdder that a component's AddInputs and AddOutputs fill it through.
using Grasshopper2.Parameters;
using Grasshopper2.Parameters.Standard;
using Grasshopper2.Types.Colour;
using Grasshopper2.UI;
using Grasshopper2.Undo;
using Rhino.Geometry;

namespace Grasshopper2.Components;

public sealed class ComponentParameters
{
    private readonly Component owner;
    private readonly List<AbstractParameter> inputs = new();
    private readonly List<AbstractParameter> outputs = new();

    internal ComponentParameters(Component owner) => this.owner = owner;

    public int InputCount => inputs.Count;
    public int OutputCount => outputs.Count;
    public IParameter Input(int index) => inputs[index];
    public IParameter Output(int index) => outputs[index];

    internal IReadOnlyList<AbstractParameter> Inputs => inputs;
    internal IReadOnlyList<AbstractParameter> Outputs => outputs;

    /// <summary>Inserts an input at an index; the component is solved again.</summary>
    public void AddInput(IParameter parameter, int index, ActionList? undo = null)
    {
        var added = (AbstractParameter)parameter;
        added.Owner = owner;
        inputs.Insert(index, added);
        owner.ExpireSolution();
    }

    /// <summary>Removes an input and the wires into it; the component is solved again.</summary>
    public void RemoveInput(int index, ActionList? undo = null)
    {
        inputs.RemoveAt(index);
        owner.ExpireSolution();
    }

    internal void AddOutput(AbstractParameter parameter)
    {
        parameter.Owner = owner;
        outputs.Add(parameter);
    }
}

/// <summary>Adds inputs, in order, to a component being made.</summary>
public sealed class InputAdder
{
    private readonly ComponentParameters parameters;

    internal InputAdder(ComponentParameters parameters) => this.parameters = parameters;

    public int Count => parameters.InputCount;

    private T Add<T>(T parameter, string nickname, Requirement requirement) where T : AbstractParameter
    {
        parameter.FallbackName = nickname;
        parameter.Requirement = requirement;
        parameters.AddInput(parameter, parameters.InputCount);
        return parameter;
    }

    private Parameter<T> Add<T>(string name, string nickname, string description, Access access, Requirement requirement) =>
        Add(new Parameter<T>(new Nomen(name, description), access), nickname, requirement);

    public GenericParameter AddGeneric(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add(new GenericParameter(name, nickname, description, access), nickname, requirement);
    public TextParameter AddText(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add(new TextParameter(name, nickname, description, access), nickname, requirement);
    public Parameter<double> AddNumber(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<double>(name, nickname, description, access, requirement);
    public IntegerParameter AddInteger(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add(new IntegerParameter(name, nickname, description, access), nickname, requirement);
    public Parameter<bool> AddBoolean(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<bool>(name, nickname, description, access, requirement);
    public Parameter<Plane> AddPlane(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Plane>(name, nickname, description, access, requirement);
    public Parameter<Point3d> AddPoint(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Point3d>(name, nickname, description, access, requirement);
    public Parameter<Vector3d> AddVector(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Vector3d>(name, nickname, description, access, requirement);
    public Parameter<Interval> AddInterval(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Interval>(name, nickname, description, access, requirement);
    public Parameter<Mesh> AddMesh(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Mesh>(name, nickname, description, access, requirement);
    public Parameter<Colour> AddColour(string name, string nickname, string description, Access access = Access.Item, Requirement requirement = Requirement.MayBeMissing) =>
        Add<Colour>(name, nickname, description, access, requirement);
}

/// <summary>Adds outputs, in order, to a component being made.</summary>
public sealed class OutputAdder
{
    private readonly ComponentParameters parameters;

    internal OutputAdder(ComponentParameters parameters) => this.parameters = parameters;

    private T Add<T>(T parameter, string nickname) where T : AbstractParameter
    {
        parameter.FallbackName = nickname;
        parameters.AddOutput(parameter);
        return parameter;
    }

    public GenericParameter AddGeneric(string name, string nickname, string description, Access access = Access.Item) =>
        Add(new GenericParameter(name, nickname, description, access), nickname);
    public TextParameter AddText(string name, string nickname, string description, Access access = Access.Item) =>
        Add(new TextParameter(name, nickname, description, access), nickname);
    public Parameter<bool> AddBoolean(string name, string nickname, string description, Access access = Access.Item) =>
        Add(new Parameter<bool>(new Nomen(name, description), access), nickname);
    public Parameter<Plane> AddPlane(string name, string nickname, string description, Access access = Access.Item) =>
        Add(new Parameter<Plane>(new Nomen(name, description), access), nickname);
}

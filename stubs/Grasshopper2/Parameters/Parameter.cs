// Stand-in for Grasshopper 2's parameters: the inputs and outputs of a component. An input takes its
// data from the outputs wired into it, or else from the literal values set on it; an output holds
// what its component produced in the last solution.
using System.Globalization;
using Grasshopper2.Components;
using Grasshopper2.Data;
using Path = Grasshopper2.Data.Path;
using Grasshopper2.Doc;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Parameters;

public interface IParameter : IDocumentObject
{
    Access Access { get; }
    Requirement Requirement { get; set; }
    /// <summary>The short name (nickname) shown when there is no room for the full name.</summary>
    string FallbackName { get; set; }
    Component? Owner { get; }
    /// <summary>The outputs wired into this input, in wiring order.</summary>
    IReadOnlyList<IParameter> Sources { get; }
    /// <summary>An input: the data it collected for the last solve; an output: what its component produced.</summary>
    Tree<object?> Data { get; }
    void ModifyNameAndInfo(string name, string info);
}

public abstract class AbstractParameter : IParameter
{
    private readonly List<IParameter> sources = new();
    private object?[]? literal;

    protected AbstractParameter(Nomen nomen, Access access)
    {
        Nomen = nomen;
        Access = access;
        FallbackName = nomen.Name;
    }

    protected AbstractParameter(IReader reader)
        : this(new Nomen(reader.String("Name"), reader.String("Description")), (Access)reader.Integer32("Access"))
    {
        InstanceId = Guid.Parse(reader.String("InstanceId"));
        FallbackName = reader.String("FallbackName");
        Requirement = (Requirement)reader.Integer32("Requirement");
    }

    public Nomen Nomen { get; private set; }
    public Guid InstanceId { get; } = Guid.NewGuid();
    public Access Access { get; }
    public Requirement Requirement { get; set; }
    public string FallbackName { get; set; }
    public Component? Owner { get; internal set; }
    public Document? Document => Owner?.Document;
    public IReadOnlyList<IParameter> Sources => sources;
    public Tree<object?> Data { get; internal set; } = new();

    public void ModifyNameAndInfo(string name, string info) =>
        Nomen = new Nomen(name, info, Nomen.Category, Nomen.Subcategory, Nomen.Order, Nomen.Rank, Nomen.Keywords);

    public virtual void Store(IWriter writer)
    {
        writer.String("InstanceId", InstanceId.ToString());
        writer.String("Name", Nomen.Name);
        writer.String("Description", Nomen.Description);
        writer.String("FallbackName", FallbackName);
        writer.Integer32("Access", (int)Access);
        writer.Integer32("Requirement", (int)Requirement);
    }

    /// <summary>This parameter's type of item made from any item; throws when there is no conversion.</summary>
    internal abstract object? Cast(object? value);

    internal void AddSource(IParameter source) => sources.Add(source);
    internal bool RemoveSource(IParameter source) => sources.Remove(source);

    /// <summary>Sets the literal items that the input holds while nothing is wired into it.</summary>
    internal void SetLiteral(IEnumerable<object?> values)
    {
        literal = values.Select(Cast).ToArray();
        Owner?.ExpireSolution();
    }

    /// <summary>
    /// Gathers an input's data: the twigs of every wired output merged by path (items of equal
    /// paths in wiring order), each item cast to this parameter's type; else the literal items in
    /// twig {0}. Items that can't be cast become null, and the failures are returned.
    /// </summary>
    internal List<string> Collect()
    {
        var failures = new List<string>();
        object? CastOrNull(object? item)
        {
            try { return Cast(item); }
            catch (InvalidCastException e) { failures.Add(e.Message); return null; }
        }

        var tree = new Tree<object?>();
        if (sources.Count > 0)
        {
            foreach (var source in sources)
                for (int i = 0; i < source.Data.PathCount; i++)
                    tree.Add(source.Data.Paths[i], source.Data.Twig(i).Select(CastOrNull));
        }
        else if (literal is not null)
        {
            tree.Add(new Path(0), literal);
        }
        Data = tree;
        return failures;
    }
}

public class Parameter<T> : AbstractParameter
{
    public Parameter(Nomen nomen, Access access) : base(nomen, access) { }

    public Parameter(IReader reader) : base(reader) { }

    /// <summary>Sets one literal item.</summary>
    public void Set(T value) => SetLiteral([value]);

    /// <summary>Sets a list of literal items.</summary>
    public void Set(T[] values) => SetLiteral(values.Cast<object?>());

    internal override object? Cast(object? value) => Casting.To<T>(value);
}

/// <summary>
/// The conversions between item types that the stand-in makes when data flows into an input or is
/// read from one: an item of the asked type is passed as it is, numbers, text and booleans convert
/// into each other (invariant culture), anything converts to text, and null stays null.
/// </summary>
public static class Casting
{
    public static T To<T>(object? value) => To(value, typeof(T)) is T cast ? cast : default!;

    public static object? To(object? value, Type type)
    {
        if (value is null || type.IsInstanceOfType(value))
            return value;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target == typeof(string))
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target) && !target.IsEnum)
        {
            try { return Convert.ChangeType(value, target, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException or OverflowException) { }
        }
        throw new InvalidCastException($"Data conversion failed from {value.GetType().Name} to {target.Name}.");
    }
}

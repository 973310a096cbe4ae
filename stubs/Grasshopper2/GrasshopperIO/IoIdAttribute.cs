// Stand-in for GrasshopperIO's IoId attribute: the fixed id under which Grasshopper 2 saves and
// finds a component or parameter type in a file.
namespace GrasshopperIO;

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class IoIdAttribute : Attribute
{
    public IoIdAttribute(string id) => Id = Guid.Parse(id);

    public Guid Id { get; }
}

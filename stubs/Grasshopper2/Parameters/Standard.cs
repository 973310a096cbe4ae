// Stand-in for Grasshopper 2's standard parameters (namespace Grasshopper2.Parameters.Standard):
// the ones 007 creates by name. The other standard types are plain Parameter<T>s made by the
// InputAdder and OutputAdder.
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Parameters.Standard;

/// <summary>Holds items of any type, unchanged.</summary>
public class GenericParameter : Parameter<object>
{
    public GenericParameter(string name, string nickname, string description, Access access)
        : base(new Nomen(name, description), access) => FallbackName = nickname;

    public GenericParameter(IReader reader) : base(reader) { }
}

/// <summary>Holds text; other items are converted to text.</summary>
public class TextParameter : Parameter<string>
{
    public TextParameter(string name, string nickname, string description, Access access)
        : base(new Nomen(name, description), access) => FallbackName = nickname;

    public TextParameter(IReader reader) : base(reader) { }
}

/// <summary>Holds whole numbers; numbers and text convert to them.</summary>
public class IntegerParameter : Parameter<int>
{
    public IntegerParameter(string name, string nickname, string description, Access access)
        : base(new Nomen(name, description), access) => FallbackName = nickname;

    public IntegerParameter(IReader reader) : base(reader) { }
}

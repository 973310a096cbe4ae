// Stand-in for Grasshopper 2's add-on base class: an assembly's one Plugin subclass tells Grasshopper
// 2 the add-on's name, icon and maker; Grasshopper 2 makes it first when it loads the assembly.
using Grasshopper2.UI.Icon;

namespace Grasshopper2.Framework;

public abstract class Plugin
{
    public abstract string Name { get; }
    public abstract string Info { get; }
    public virtual string Author => "";
    public virtual IIcon? Icon => null;
    public virtual string Copyright => "";
    public virtual string Website => "";
    public virtual string Contact => "";
}

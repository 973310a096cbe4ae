// Stand-in for Grasshopper 2's toolbar items (namespace Grasshopper2.UI.Toolbar): the buttons and
// toggles of input panel bars. Press and Toggle do what a click does.
using Grasshopper2.UI.Icon;

namespace Grasshopper2.UI.Toolbar;

public abstract class BarItem(IIcon? icon, Nomen nomen)
{
    public IIcon? Icon { get; } = icon;
    public Nomen Nomen { get; } = nomen;
}

public sealed class PushButton(IIcon? icon, Nomen nomen, Action pressed) : BarItem(icon, nomen)
{
    public void Press() => pressed();
}

public sealed class RadioToggle(IIcon? icon, Nomen nomen, bool value, Action<bool> changed) : BarItem(icon, nomen)
{
    public bool Value { get; private set; } = value;

    public void Toggle()
    {
        Value = !Value;
        changed(Value);
    }
}

// Stand-in for Rhino's plug-in base class (Rhino.PlugIns.PlugIn): Rhino creates one instance of each plug-in it loads.
namespace Rhino.PlugIns
{
    public abstract class PlugIn
    {
    }
}

// Stand-in for Grasshopper 2's undo records (namespace Grasshopper2.Undo): the list of undoable
// actions that an edit adds to. The stand-in has no undo, so the list is only handed on.
namespace Grasshopper2.Undo;

public sealed class ActionList
{
}

// Stand-in for Grasshopper 2's parameter access and requirement.
namespace Grasshopper2.Parameters;

/// <summary>
/// How much of an input's data one call of Process sees: one item, one twig (a list: the items of
/// one branch) or the whole tree. 007's files call a twig a List too.
/// </summary>
public enum Access
{
    Item,
    Twig,
    Tree,
    List = Twig,
}

/// <summary>
/// Whether a component is solved while an input holds no data. MustExist holds the solve back
/// (the component gets a warning naming the input, and its outputs stay empty); MayBeMissing
/// solves it and the input's reads come back empty. 007's components read their Required,
/// Mandatory and RequiredTree inputs as optional (the Core components go on without tools or
/// collision geometry, Custom Tool falls back to the frame id when its name is empty), so those
/// names mean MayBeMissing here, as do Optional and CanBeEmpty; MustExist alone (If Else: "all
/// three inputs must exist") holds a solve back.
/// </summary>
public enum Requirement
{
    MayBeMissing,
    MustExist,
    Optional = MayBeMissing,
    CanBeEmpty = MayBeMissing,
    Required = MayBeMissing,
    Mandatory = MayBeMissing,
    RequiredTree = MayBeMissing,
}

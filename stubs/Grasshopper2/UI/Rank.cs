// Stand-in for Grasshopper 2's ranks: how prominently the ribbon shows a component within its
// subcategory (Rank) and where a subcategory stands (SubCategoryRank). The stand-in has no ribbon,
// so the ranks are only kept on the Nomen. 007's files name the same ranks in several ways; each
// name below is one that they use.
namespace Grasshopper2.UI;

public enum Rank
{
    Normal,
    Primary,
    Secondary,
    Tertiary,
    Minor,
    Exotic,
    Preview,
    Sub,
    Axioms,
    MainParams,
    Senary,
    Sinus,
    TangentCosh,
    ExposureDefaultPrimary,
}

public enum SubCategoryRank
{
    NotSet,
}

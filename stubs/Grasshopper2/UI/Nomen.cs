// Stand-in for Grasshopper 2's Nomen: the name, description and ribbon place (category, subcategory,
// order and rank) of a component, a parameter or a button.
namespace Grasshopper2.UI;

public sealed class Nomen
{
    public Nomen(string name, string description, string? category = null, string? subcategory = null,
        int order = 0, Rank rank = Rank.Normal, string? keywords = null)
    {
        Name = name;
        Description = description;
        Category = category;
        Subcategory = subcategory;
        Order = order;
        Rank = rank;
        Keywords = keywords;
    }

    public Nomen(string name, string description, string? category, string? subcategory,
        int order, SubCategoryRank subCategoryRank)
        : this(name, description, category, subcategory, order)
    {
        SubCategoryRank = subCategoryRank;
    }

    public string Name { get; }
    public string Description { get; }
    public string? Category { get; }
    public string? Subcategory { get; }
    public int Order { get; }
    public Rank Rank { get; }
    public SubCategoryRank SubCategoryRank { get; }
    public string? Keywords { get; }

    public override string ToString() => Name;
}

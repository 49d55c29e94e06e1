using System.Collections.Generic;
using System.Linq;

/// <summary>Finds the item card that an "id | name" choice names.</summary>
static class ItemSelection
{
    public static ItemCard SelectedByCode(this IEnumerable<ItemCard> items, string choice)
    {
        string id = (choice ?? "").Split('|')[0].Trim();
        return items.Single(x => x.Id == id);
    }
}

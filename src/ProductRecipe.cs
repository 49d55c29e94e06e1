using System.Collections.Generic;

/// <summary>
/// A bill of materials: Lines consume the stated Qty (plus WastePercent) for BaseQty of Product.
/// Each save makes a new draft Version; only a Published version is used by jobs and outside orders.
/// </summary>
public class ProductRecipe
{
    public string Id, Name, Product, Parent;
    public int Version = 1;
    public decimal BaseQty = 1;
    public bool Published;
    public List<RecipeLine> Lines = new List<RecipeLine>();
}
/// <summary>One material of a recipe: consumption for the recipe's base quantity, its waste share and the unit cost recorded with it.</summary>
public class RecipeLine
{
    public string Item;
    public decimal Qty, WastePercent, UnitCost;
}

using System;
using System.Collections.Generic;

/// <summary>A depot of one branch.</summary>
public class WarehouseCard { public string Id, Name, Branch; }
/// <summary>One item's movement out of From and into To (either empty when stock enters or leaves the business), read from an entry.</summary>
public class StockMove { public string Entry, Item, From, To, Note; public DateTime Date; public decimal Qty; }
/// <summary>One line of the stock list of a depot.</summary>
public class InventorySummaryRow { public string Id, Name, Unit; public decimal Quantity; }
/// <summary>One line of the price list: the item's current price, its state and the price of each state.</summary>
public class StockCard
{
    public string ItemCode, ItemName, State; public decimal Sale, TaxRate, New, UsedA, Refurb, Defective; public bool TaxIncluded;
    public string PriceLabel() { return TaxIncluded ? "KDV dahil" : "KDV hariç"; }
}
/// <summary>The units that an item card offers, first the default.</summary>
public static class ProductUnitCatalog
{
    public sealed class Unit { public string Code, Name; public int Places; }
    public static List<Unit> ProductUnits() { var r = new List<Unit>(); foreach (var c in new[] { "Adet", "Kg", "Metre", "Litre", "Paket", "Kutu" }) r.Add(new Unit { Code = c, Name = c, Places = QuantityRules.Places(c) }); return r; }
}

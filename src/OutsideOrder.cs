using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

/// <summary>
/// An outside (fason) production contract: the supplier makes Qty of a published recipe's product from materials that are
/// shipped from SourceDepot to the supplier's WorkDepot. Finished goods come back into WorkDepot as receipts (production jobs
/// with OutsideOrder set) that consume the materials there; the supplier's labour is booked to ExpenseAccount as OutsideCosts.
/// Materials lists the shipments.
/// </summary>
public class OutsideOrder
{
    public string Id, Number, Supplier, Recipe, SourceDepot, WorkDepot, ExpenseAccount, CostCenter, SalesOrder, Note;
    public decimal Qty, AgreedFee;
    public DateTime Date;
    public bool Cancelled;
    public List<OutsideMaterial> Materials = new List<OutsideMaterial>();
    /// <summary>Contract terms of the older contract form (0 when not agreed).</summary>
    public decimal WastePercent, ToleranceLimitPercent;
    /// <summary>Running totals, brought up to date by every outside operation: material shipped and returned, material cost of the receipts, labour, and the value of the scrap.</summary>
    public decimal Sent, Returned, Received, MaterialCost, ConversionCost, ScrapValue;
    [JsonIgnore, ScriptIgnore] public decimal Quantity { get { return Qty; } }
    [JsonIgnore, ScriptIgnore] public string State { get { return Cancelled ? "İptal" : Received >= Qty ? "Mamul tamamlandı" : "Açık"; } }
    [JsonIgnore, ScriptIgnore] public string PartyId { get { return Supplier; } }
    [JsonIgnore, ScriptIgnore] public string RecipeId { get { return Recipe; } }
}
/// <summary>A quantity of one item moved for an outside order (a shipment, or a material line of a receipt).</summary>
public class OutsideMaterial
{
    public string Item, Entry, Direction = "Sevk";
    public decimal Qty;
    public DateTime Date;
    [JsonIgnore, ScriptIgnore] public decimal Quantity { get { return Qty; } }
}
/// <summary>The supplier's labour fee of one receipt.</summary>
public class OutsideCost
{
    public string Id, Number, Order, Job, Reference;
    public decimal Amount;
    public DateTime Date;
    public bool Cancelled;
}
/// <summary>
/// The record of one finished-goods receipt of an outside order: the job it made, how materials were costed and the materials
/// that the supplier used (Materials) and lost as scrap (Scrap).
/// </summary>
public class OutsideProtocol
{
    public string Id, Number, Order, Job, CostMode = "Reçete";
    public decimal Qty;
    public DateTime Date;
    public bool Cancelled;
    public List<OutsideMaterial> Materials = new List<OutsideMaterial>();
    public List<OutsideMaterial> Scrap = new List<OutsideMaterial>();
}
/// <summary>Where one material of an outside order stands: planned need, shipped, returned, used in receipts, still at the supplier, and suggested extra shipment.</summary>
public class OutsideMaterialStatus { public string Item; public decimal Planned, Sent, Returned, Used, AtVendor, Suggested; }
/// <summary>A record linked to an outside order, listed before the order is cancelled with its chain.</summary>
public class OutsideLink { public string Kind, Id, Number; }

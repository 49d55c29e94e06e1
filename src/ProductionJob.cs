using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>
/// A production work order on a published recipe. Materials leave From and the product enters To only when it is completed;
/// Group then names the stock entries of the completion. An outside (fason) receipt is a job with OutsideOrder set.
/// </summary>
public class ProductionJob
{
    public string Id, Recipe, Product, From, To, Center, Order, Group, OutsideOrder, Reference;
    public DateTime Due, Date;
    public decimal Qty, MaterialCost, LaborCost, OverheadCost, Minutes, WasteQuantity;
    public bool Cancelled;
    public Dictionary<string, TraceSelection> TraceChoices = new Dictionary<string, TraceSelection>();
    [JsonIgnore, ScriptIgnore] public string OutsideOrderId { get { return OutsideOrder; } }
    [JsonIgnore, ScriptIgnore] public decimal Quantity { get { return Qty; } }
    [JsonIgnore, ScriptIgnore] public decimal CostPool { get { return MaterialCost + LaborCost + OverheadCost; } }
    [JsonIgnore, ScriptIgnore] public string State { get { return Cancelled ? "İptal" : string.IsNullOrEmpty(Group) ? "Planlandı" : "Tamamlandı"; } }
}
/// <summary>One material line of a job's need: normal use, waste, what the depot holds and what other open jobs reserve.</summary>
public class MaterialRequirement
{
    public string Item;
    public decimal Normal, Waste, Required, OnHand, OtherReserved, Available, Shortage;
}

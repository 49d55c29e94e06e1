using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>
/// A request, quote or order (Talep / Teklif / Sipariş) of a sale or a purchase. Status is read from
/// Approved and Cancelled, so the two names can never disagree.
/// </summary>
public class TradePlan
{
    public string Id, Number, Kind, Stage, Party, Parent, Note;
    public DateTime Date, CreatedUtc = BusinessData.UtcNow(), LastUtc = BusinessData.UtcNow();
    public bool Approved, Cancelled;
    public List<TradePlanLine> Lines = new List<TradePlanLine>();
    [JsonIgnore, ScriptIgnore] public string Status { get { return Cancelled ? "İptal" : Approved ? "Onaylandı" : "Taslak"; } set { Cancelled = value == "İptal"; Approved = value == "Onaylandı"; } }
    [JsonIgnore, ScriptIgnore] public decimal Total { get { return Lines.Sum(x => x.Document().Total); } }
}

/// <summary>
/// One line of a plan. Discount is a rate in percent; DiscountRate, Included and PriceIncludesVat are
/// the other names that the screens use for Discount and TaxIncluded. Delivered is the quantity that
/// fulfilled deliveries took from the line.
/// </summary>
public class TradePlanLine
{
    public string Id, Item, Unit, SourceLine;
    public decimal Qty, Price, Discount, VatRate, Delivered;
    public bool TaxIncluded;
    [JsonIgnore, ScriptIgnore] public decimal DiscountRate { get { return Discount; } set { Discount = value; } }
    [JsonIgnore, ScriptIgnore] public bool Included { get { return TaxIncluded; } set { TaxIncluded = value; } }
    [JsonIgnore, ScriptIgnore] public bool PriceIncludesVat { get { return TaxIncluded; } set { TaxIncluded = value; } }
    /// <summary>The line as a document line of the given quantity (the whole line when none is given).</summary>
    public DocumentLine Document(decimal? qty = null) { return new DocumentLine { Item = Item, Qty = qty ?? Qty, Price = Price, Discount = Discount, VatRate = VatRate, TaxIncluded = TaxIncluded }; }
}

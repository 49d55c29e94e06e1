using System;

/// <summary>
/// Plain mutable record with no checks: string and object members stay null, decimals zero and
/// flags false until set, so every reader must handle unset fields.
/// </summary>
public class Entry
{
  public string AdvanceOf { get; set; }
  public string SettlementDocument { get; set; }
  public string Group { get; set; }
  public string Id { get; set; }
  /// <summary>
  /// Left unset, this holds DateTime.MinValue rather than a missing value.
  /// </summary>
  public DateTime Date { get; set; }
  public string Type { get; set; }
  public string Party { get; set; }
  public string Item { get; set; }
  public string Material { get; set; }
  public decimal MaterialQty { get; set; }
  public string From { get; set; }
  public string To { get; set; }
  public decimal Qty { get; set; }
  public decimal Price { get; set; }
  public decimal Discount { get; set; }
  public decimal Amount { get; set; }
  public string Note { get; set; }
  public string Debit { get; set; }
  public string Credit { get; set; }
  public bool Cancelled { get; set; }
  public string CashShift { get; set; }
  public string FinanceAccount { get; set; }
  public string CashAccount { get; set; }
  public string BankAccount { get; set; }
  public string DocumentNo { get; set; }
  public decimal JournalDelta { get; set; }
  public string OutsideOrder { get; set; }
  public string OutsideKind { get; set; }
  public string ProductionJob { get; set; }
  public string ReturnOf { get; set; }
  public SaleCostSnapshot SaleCost { get; set; }
  public string ServiceId { get; set; }
  public string ServiceQuoteId { get; set; }
  /// <summary>
  /// Nullable, so an entry with no count keeps null here, unlike a counted quantity of zero.
  /// </summary>
  public decimal? StockCountBefore { get; set; }
  public decimal? StockCountAfter { get; set; }
  public string StockCountActor { get; set; }
  public TraceSelection Tracking { get; set; }
  public TraceSelection MaterialTracking { get; set; }
  public decimal VatRate { get; set; }
  public bool TaxIncluded { get; set; }
  public decimal NetAmount { get; set; }
  public decimal VatAmount { get; set; }
  public string OrderId { get; set; }
  public string OrderLineId { get; set; }
  /// <summary>The other names that some pages read: Person is the party, Unit the unit price, Vat the VAT rate.</summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Person { get { return Party; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal Unit { get { return Price; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal Vat { get { return VatRate; } }
  /// <summary>The other names that the advance, return, service and plan pages read: PartyId is the party, ItemId the item, ServiceCaseId the service, Plan the order.</summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string PartyId { get { return Party; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string ItemId { get { return Item; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string ServiceCaseId { get { return ServiceId; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Plan { get { return OrderId; } }
  /// <summary>Read by the daily trade list: Wave is the goods quantity of the line, Loc "Sales" for a sale or a sales return.</summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal Wave { get { return string.IsNullOrEmpty(Item) ? 0m : Qty; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Loc { get { return Type == "Satış" || Type == "Satış iadesi" ? "Sales" : null; } }
  /// <summary>How a use of an advance (AdvanceOf set) was made: "Money" when money moved, "Document" when it was set against a document.</summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string AdvanceType { get { return string.IsNullOrEmpty(AdvanceOf) ? null : string.IsNullOrEmpty(SettlementDocument) ? "Money" : "Document"; } }
  /// <summary>The payment state that a page shows for the entry; null (shown as registered) until set.</summary>
  public string PaymentStatus { get; set; }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Web.Script.Serialization;

/// <summary>A cash or credit basket captured while the server could not be reached, kept in the encrypted local queue until it is sent.</summary>
public class OfflineSale
{
    public string Id, Party, Shift;
    public DateTime CapturedUtc;
    /// <summary>Discount is a percent over every line, as in a retail sale.</summary>
    public decimal Discount, Cash, Tender;
    public bool AllowCredit;
    public List<CartLine> Lines = new List<CartLine>();
    [JsonIgnore, ScriptIgnore] public decimal Total { get { return (Lines ?? new List<CartLine>()).Sum(l => TaxMath.Calculate(l.Qty * l.Price, Discount, l.VatRate, l.TaxIncluded).Gross); } }
}
/// <summary>The preview of a queued sale: its effects reckoned on a copy of the data as a retail sale, checked again before it is queued.</summary>
public sealed class OfflineSaleReview
{
    public OfflineSale Sale;
    public TradeReview Effects;
    public string Role;
    public static OfflineSaleReview Prepare(BusinessData data, string role, OfflineSale sale)
    {
        if (data == null || sale == null) throw new ArgumentException("Kuyruk için satış ve işletme verisi gerekli.");
        if (sale.Lines == null || sale.Lines.Count == 0) throw new ArgumentException("Sepet boş.");
        if (sale.Cash < 0 || sale.Tender < 0) throw new ArgumentException("Ödeme tutarları negatif olamaz.");
        var copy = WireJson.Clone(sale);
        return new OfflineSaleReview { Sale = copy, Role = role, Effects = TradeReview.Sale(data, role, copy.Id, copy.Party, copy.Lines, copy.Discount, copy.Cash, 0, copy.Tender, copy.AllowCredit) };
    }
    public bool Matches(BusinessData data, string role) { return role == Role && Effects != null && Effects.Matches(data); }
}
/// <summary>The counts of one synchronisation of the offline queue.</summary>
public class OfflineSyncSummary
{
    public int Applied, VerifiedApplied, VerifiedAbsent, Indeterminate, Remaining;
    /// <summary>True when the server's data changed, so the local copy must be replaced.</summary>
    public bool Changed;
}

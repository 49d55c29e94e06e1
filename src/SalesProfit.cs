using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>One sale or sales return of the gross profit report; Cost and Profit are null where the cost is not known.</summary>
public class SalesProfitRow { public DateTime Date; public string Product, Kind; public decimal Quantity, NetSales; public decimal? Cost, Profit; }
public class SalesProfitReport { public List<SalesProfitRow> Rows = new List<SalesProfitRow>(); public decimal NetSales, KnownCost, KnownProfit; public int UnknownCount; }

/// <summary>
/// Gross profit of the sales between two days. Each sale costs the moving average of its item just
/// before it left, as MovingAverageAnalysis keeps it, never today's purchase price; a sales return
/// takes back the cost recorded for the sale it returns.
/// </summary>
public static class SalesProfit
{
    public static SalesProfitReport Build(BusinessData d, DateTime start, DateTime end, string role)
    {
        if (role != "Yönetici") throw new UnauthorizedAccessException("Satış kârlılığı yalnız yöneticiye açıktır.");
        if (end.Date < start.Date) throw new ArgumentException("Bitiş tarihi başlangıçtan önce olamaz.");
        var unitCost = SaleUnitCosts(d);
        var report = new SalesProfitReport();
        foreach (var e in d.Entries.Where(x => !x.Cancelled && (x.Type == "Satış" || x.Type == "Satış iadesi") && BusinessData.BusinessDay(x.Date) >= start.Date && BusinessData.BusinessDay(x.Date) <= end.Date).OrderBy(x => x.Date))
        {
            bool back = e.Type == "Satış iadesi"; decimal sign = back ? -1m : 1m;
            decimal? unit; unitCost.TryGetValue(back ? e.ReturnOf ?? "" : e.Id, out unit);
            var item = d.Items.FirstOrDefault(x => x.Id == e.Item);
            var row = new SalesProfitRow { Date = e.Date, Product = item == null ? e.Item : item.Name, Kind = back ? "İade" : "Satış", Quantity = sign * e.Qty, NetSales = sign * e.NetAmount };
            if (unit.HasValue) { row.Cost = Math.Round(sign * unit.Value * e.Qty, 2, MidpointRounding.AwayFromZero); row.Profit = row.NetSales - row.Cost; report.KnownCost += row.Cost.Value; report.KnownProfit += row.Profit.Value; }
            else report.UnknownCount++;
            report.NetSales += row.NetSales; report.Rows.Add(row);
        }
        return report;
    }

    /// <summary>The unit cost of each sale at the moment it left: the exact moving average before it, or null when that is not known.</summary>
    static Dictionary<string, decimal?> SaleUnitCosts(BusinessData d)
    {
        var costs = new Dictionary<string, decimal?>();
        var order = d.Entries.Select((e, i) => new { e.Id, Index = i }).ToDictionary(x => x.Id, x => x.Index);
        var live = d.Entries.Where(e => !e.Cancelled).ToList();
        foreach (var id in live.Select(e => e.Item ?? "").Distinct())
        {
            var card = d.Items.FirstOrDefault(x => x.Id == id);
            decimal quantity = card == null ? 0 : card.Opening, value = 0; bool exact = quantity == 0;
            // Material that production takes from this item leaves at an unknown cost.
            foreach (var e in live.Where(e => (e.Item ?? "") == id || e.Type == "Üretim" && e.Material == id).OrderBy(e => e.Date).ThenBy(e => order[e.Id]))
            {
                if ((e.Item ?? "") != id) { quantity -= e.MaterialQty; exact = false; }
                else if (e.Type == "Alış") { if (quantity == 0) { exact = true; value = 0; } quantity += e.Qty; if (exact) value += e.NetAmount; }
                else if (e.Type == "Satış" || e.Type == "Alış iadesi" || e.Type == "Stok sayım çıkışı")
                {
                    decimal? average = quantity > 0 && exact ? value / quantity : (decimal?)null;
                    if (e.Type == "Satış") costs[e.Id] = average;
                    if (e.Type == "Alış iadesi") { var purchase = d.Entries.FirstOrDefault(x => x.Id == e.ReturnOf); average = purchase != null && purchase.Qty > 0 ? purchase.NetAmount / purchase.Qty : (decimal?)null; }
                    quantity -= e.Qty;
                    if (exact && average.HasValue) { value -= average.Value * e.Qty; if (value < -0.005m) exact = false; } else exact = false;
                    if (quantity == 0) { value = 0; exact = true; }
                }
                else if (e.Type == "Satış iadesi")
                {
                    decimal? source; bool found = costs.TryGetValue(e.ReturnOf ?? "", out source);
                    if (quantity == 0 && found && source.HasValue) { exact = true; value = 0; }
                    quantity += e.Qty;
                    if (exact && found && source.HasValue) value += source.Value * e.Qty; else exact = false;
                }
                else if (e.Type == "Stok sayım girişi" || e.Type == "Üretim" || BusinessData.ProductionTypes.Contains(e.Type))
                {
                    if (e.Type == "Stok sayım girişi" || e.Type == "Üretim" || e.Type == "Üretim girişi") quantity += e.Qty; else quantity -= e.Qty;
                    exact = false;
                }
            }
        }
        return costs;
    }
}

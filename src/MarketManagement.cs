/*
 * Builds and applies previewed bulk changes to item prices and campaigns, and provides price,
 * reorder and basket checks. Each plan's Create validates its inputs, computes the rows and stores
 * a hash of the whole encoded BusinessData. Apply then needs the manager role, recomputes that
 * hash to prove nothing changed since the preview, and rechecks the rows before writing.
 * MarketManagement.EffectivePrice decides per business day whether a campaign price replaces the
 * normal price, and CheckCampaignBasket uses it for today.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// From and Through are compared as business days, and both ends are inclusive in EffectivePrice.
/// </summary>
public sealed class ProductCampaign
{
    public DateTime From;
    public DateTime Through;
    public decimal Price;
}

public sealed class ProductPriceEvent
{
    public string Id;
    public string Item;
    public string Name;
    public string Actor;
    public string Before;
    public string After;
    public DateTime Utc;
}

public sealed class BulkPriceRow
{
    public string Item;
    public string Name;
    public decimal Before;
    public decimal After;
}

/// <summary>Previewed percentage price change; applied only if the data is unchanged since preview.</summary>
public sealed class BulkPricePlan
{
    /// <summary>
    /// Hash of WireJson's encoding of the entire data at preview time; any later change to the data
    /// makes Apply refuse.
    /// </summary>
    public string SourceHash;
    public List<BulkPriceRow> Rows = new List<BulkPriceRow>();
    /// <summary>
    /// Totals cover only the rows whose price changes.
    /// </summary>
    public decimal OldTotal { get { return Rows.Sum(x => x.Before); } }
    public decimal NewTotal { get { return Rows.Sum(x => x.After); } }

    public static BulkPricePlan Create(BusinessData data, IEnumerable<string> ids, decimal percent)
    {
        // The percent must be above -100, at most 10000, and have at most two decimals, so 12.345
        // is rejected.
        if (percent <= -100m || percent > 10000m || percent != Math.Round(percent, 2)) throw new ArgumentException("Değişim oranı -100'den büyük ve en çok %10.000 olmalı.");
        HashSet<string> keys = new HashSet<string>(ids);
        // Duplicate ids collapse, and every remaining id must match an item.
        if (keys.Count == 0 || keys.Count > 10000 || keys.Any(id => !data.Items.Any(x => x.Id == id))) throw new ArgumentException("1–10.000 geçerli ürün seçin.");
        BulkPricePlan plan = new BulkPricePlan { SourceHash = WireJson.Hash(WireJson.Encode(data)) };
        foreach (ItemCard item in data.Items.Where(x => keys.Contains(x.Id)))
        {
            // For example, a price of 19.99 at +10 gives 21.989, which rounds to 21.99.
            decimal next = Math.Round(item.Price * (percent / 100m + 1m), 2, MidpointRounding.AwayFromZero);
            if (next < 0m || next > 100000000m) throw new ArgumentException(item.Name + ": yeni fiyat sınırı aşıyor.");
            // Unchanged prices, such as zero prices, produce no row; if every price is unchanged,
            // Create throws.
            if (next != item.Price) plan.Rows.Add(new BulkPriceRow { Item = item.Id, Name = item.Name, Before = item.Price, After = next });
        }
        if (plan.Rows.Count == 0) throw new ArgumentException("Fiyatı değişecek ürün yok. Sıfır fiyat yüzdeyle artırılamaz; ürün kartından tutar girin.");
        return plan;
    }

    public void Apply(BusinessData data, string role)
    {
        if (role != "Yönetici") throw new UnauthorizedAccessException("Toplu fiyat için yönetici gerekli.");
        if (SourceHash != WireJson.Hash(WireJson.Encode(data))) throw new ArgumentException("Önizlemeden sonra kayıt değişti. Yeniden önizleyin.");
        // Each row must still match an existing item at its Before price, with a two-decimal After
        // inside the allowed range.
        if (Rows.Any(r => r.After < 0m || r.After > 100000000m || r.After != Math.Round(r.After, 2) || !data.Items.Any(p => p.Id == r.Item && p.Price == r.Before))) throw new ArgumentException("Fiyat listesi geçersiz.");
        foreach (BulkPriceRow row in Rows)
        {
            // Single throws if the data holds two items with this id.
            ItemCard item = data.Items.Single(x => x.Id == row.Item);
            item.Price = row.After;
            // The condition-specific price field matching the item's condition is kept equal to
            // Price; an unrecognised condition updates only Price.
            if (string.IsNullOrEmpty(item.Condition) || item.Condition == "Sıfır") item.NewPrice = row.After;
            else if (item.Condition == "İkinci el") item.UsedPrice = row.After;
            else if (item.Condition == "Yenilenmiş") item.RenewedPrice = row.After;
            else if (item.Condition == "Arızalı") item.FaultyPrice = row.After;
        }
    }
}

public sealed class BulkCampaignRow
{
    public string Item;
    public string Name;
    public string PreviousCampaign;
    public decimal NormalPrice;
    public decimal CampaignPrice;
}

/// <summary>Previewed percentage campaign for a date range; applied only if the data is unchanged since preview.</summary>
public sealed class BulkCampaignPlan
{
    public string SourceHash;
    public DateTime From;
    public DateTime Through;
    public decimal DiscountPercent;
    public List<BulkCampaignRow> Rows = new List<BulkCampaignRow>();

    public static BulkCampaignPlan Create(BusinessData data, IEnumerable<string> ids, DateTime from, DateTime through, decimal discountPercent)
    {
        if (data == null || ids == null) throw new ArgumentException("Ürün ve tarih bilgilerini kontrol edin.");
        DateTime start = BusinessData.BusinessDay(from);
        DateTime end = BusinessData.BusinessDay(through);
        // The same day for start and end is allowed, but a default BusinessDay result is rejected.
        if (start == default(DateTime) || end == default(DateTime) || start > end) throw new ArgumentException("Kampanya bitiş günü başlangıç gününden önce olamaz.");
        if (discountPercent <= 0m || discountPercent >= 100m || discountPercent != Math.Round(discountPercent, 2)) throw new ArgumentException("İndirim oranı %0,01 ile %99,99 arasında olmalı.");
        HashSet<string> keys = new HashSet<string>(ids, StringComparer.Ordinal);
        if (keys.Count == 0 || keys.Count > 5000 || keys.Any(id => !data.Items.Any(x => x.Id == id))) throw new ArgumentException("1–5.000 geçerli ürün seçin.");
        BulkCampaignPlan plan = new BulkCampaignPlan { SourceHash = WireJson.Hash(WireJson.Encode(data)), From = start, Through = end, DiscountPercent = discountPercent };
        foreach (ItemCard item in data.Items.Where(x => keys.Contains(x.Id)))
        {
            if (item.Price <= 0m) throw new ArgumentException(item.Name + ": normal satış fiyatı 0 olduğu için kampanya hesaplanamadı. Önce ürün fiyatını girin.");
            // 100.00 at 15% gives 85.00. 0.01 at 50% gives 0.005, which rounds away to 0.01,
            // equals the normal price, and is rejected below.
            decimal price = Math.Round(item.Price * (1m - discountPercent / 100m), 2, MidpointRounding.AwayFromZero);
            if (price <= 0m || price >= item.Price) throw new ArgumentException(item.Name + ": hesaplanan kampanya fiyatı geçersiz. Oranı kontrol edin.");
            // Text for the preview only: the existing campaign's range and price, or a fixed
            // placeholder when there is none.
            string previous = item.Campaign != null
                ? BusinessData.BusinessDay(item.Campaign.From).ToString("dd.MM.yyyy") + " – " + BusinessData.BusinessDay(item.Campaign.Through).ToString("dd.MM.yyyy") + " · " + item.Campaign.Price.ToString("N2") + " ₺"
                : "Yok";
            plan.Rows.Add(new BulkCampaignRow { Item = item.Id, Name = item.Name, NormalPrice = item.Price, CampaignPrice = price, PreviousCampaign = previous });
        }
        if (plan.Rows.Count == 0) throw new ArgumentException("Kampanya uygulanacak ürün seçin.");
        return plan;
    }

    public void Apply(BusinessData data, string role)
    {
        if (role != "Yönetici") throw new UnauthorizedAccessException("Toplu kampanya için yönetici gerekli.");
        if (data == null || SourceHash != WireJson.Hash(WireJson.Encode(data))) throw new ArgumentException("Önizlemeden sonra işletme verisi değişti. Yeniden önizleyin.");
        DateTime start = BusinessData.BusinessDay(From);
        DateTime end = BusinessData.BusinessDay(Through);
        // The plan's fields are public, so Apply rechecks dates, discount and row count instead of
        // relying on Create.
        if (start == default(DateTime) || end == default(DateTime) || start > end || DiscountPercent <= 0m || DiscountPercent >= 100m || DiscountPercent != Math.Round(DiscountPercent, 2) || Rows == null || Rows.Count == 0 || Rows.Count > 5000) throw new ArgumentException("Toplu kampanya planı geçersiz.");
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (BulkCampaignRow row in Rows)
        {
            ItemCard item = data.Items.FirstOrDefault(x => row != null && x.Id == row.Item);
            // A null row, an unknown or duplicate item, a changed normal price, or a campaign
            // price that differs from the recomputed one rejects the whole plan.
            if (item == null || !seen.Add(row.Item) || item.Price != row.NormalPrice || row.CampaignPrice <= 0m || row.CampaignPrice >= item.Price || row.CampaignPrice != Math.Round(item.Price * (1m - DiscountPercent / 100m), 2, MidpointRounding.AwayFromZero)) throw new ArgumentException("Kampanya önizlemesi geçersiz veya ürün fiyatı değişmiş. Yeniden önizleyin.");
        }
        // All rows are validated in the loop above before any item is touched; each selected
        // item's existing campaign is then replaced.
        foreach (BulkCampaignRow row in Rows)
            data.Items.Single(x => x.Id == row.Item).Campaign = new ProductCampaign { From = start, Through = end, Price = row.CampaignPrice };
        data.ValidateMarketManagement();
    }
}

public sealed class ReorderSuggestion
{
    public string Item;
    public string Name;
    public string Unit;
    public decimal Stock;
    public decimal Minimum;
    public decimal Suggested;
}

public static class MarketManagement
{
    /// <summary>
    /// With a campaign from the 1st to the 5th, the 5th returns the campaign price and the 6th
    /// returns Price.
    /// </summary>
    public static decimal EffectivePrice(ItemCard p, DateTime day)
    {
        ProductCampaign c = p.Campaign;
        bool active = c != null && BusinessData.BusinessDay(day) >= BusinessData.BusinessDay(c.From) && BusinessData.BusinessDay(day) <= BusinessData.BusinessDay(c.Through);
        return active ? c.Price : p.Price;
    }

    /// <summary>
    /// Lists non-service items with a positive minimum whose stock in this warehouse is below it.
    /// Minimum 10 and stock 3 suggest 7, and a stock of -2 suggests 12.
    /// </summary>
    public static List<ReorderSuggestion> Reorder(BusinessData d, string warehouse)
    {
        if (!d.Warehouses.Any(x => x.Id == warehouse)) throw new ArgumentException("Depo seçin.");
        return d.Items
            .Where(x => !x.ServiceOnly && x.MinimumStock > 0m)
            .Select(p => new ReorderSuggestion { Item = p.Id, Name = p.Name, Unit = p.Unit ?? "Adet", Stock = d.Stock(p.Id, warehouse), Minimum = p.MinimumStock })
            .Where(r => r.Stock < r.Minimum)
            .Select(r => { r.Suggested = r.Minimum - r.Stock; return r; })
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only campaign items are checked, and each line price must equal today's effective price. A
    /// basket discount is refused only while the campaign price actually differs from the normal
    /// price. Single throws if a line's item is missing.
    /// </summary>
    public static void CheckCampaignBasket(BusinessData d, IEnumerable<CartLine> lines, decimal discount)
    {
        foreach (CartLine line in lines)
        {
            ItemCard item = d.Items.Single(x => x.Id == line.Item);
            if (item.Campaign == null) continue;
            decimal price = EffectivePrice(item, DateTime.Today);
            if (line.Price != price) throw new ArgumentException("Kampanya veya ürün fiyatı değişti. Tutar sessizce değiştirilmedi; sepeti güncel ürünle yeniden oluşturun.");
            if (price != item.Price && discount != 0m) throw new ArgumentException("Kampanyalı ürün ile sepet indirimi birlikte uygulanmaz. Sepet indirimini sıfırlayın.");
        }
    }

    /// <summary>After a reviewed trade change: the campaigns and prices must still hold together.</summary>
    public static void Apply(BusinessData d, string user, string note) { d.ValidateMarketManagement(); }

    /// <summary>After a reviewed trade change. No supplier or customer score is kept in the data, so there is nothing to record.</summary>
    public static void RecordScoreIfRelevant(BusinessData d, string user, string note) { }
}

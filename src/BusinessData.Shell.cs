using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using SysaNix;

/// <summary>A branch of the business; each depot belongs to one.</summary>
public class BranchCard { public string Id, Name; public override string ToString() { return Id + " | " + Name; } }
/// <summary>One recorded change of a card value: Op "sales" is a sale price change of an item.</summary>
public class ChangeAudit { public string Op, ItemId = "", ItemName = "", User = "", Old, New, Note, Evidence, Branch; public DateTime Date; }
/// <summary>One line of the commercial history report.</summary>
public class HistoryRow { public DateTime Date; public string Type, Note; public decimal Quantity, Amount; }
/// <summary>The moving average cost of each item on a day; IncompleteItems counts items whose stock ran out of known cost.</summary>
public class AverageCostReport { public List<AverageCostRow> Rows = new List<AverageCostRow>(); public int IncompleteItems; }
public class AverageCostRow { public string ItemId, ItemName, Unit, Note; public decimal OnHand, Cost, Value; }

/// <summary>
/// The shell's part of the business: business identity and defaults, branches, the change
/// histories (prices, VAT, audits) that every commit stamps and checks, and the lists and reports
/// that the shell's pages read.
/// </summary>
public partial class BusinessData
{
    public string TaxOffice = "", TaxNumber = "", DefaultCash = "", DefaultBank = "", DefaultPos = "";
    public List<BranchCard> Branches = new List<BranchCard>();
    public List<VatCategoryDefault> VatCategoryDefaults = new List<VatCategoryDefault>();
    public List<VatChangeEvent> VatChanges = new List<VatChangeEvent>();
    public List<ProductPriceEvent> PriceChanges = new List<ProductPriceEvent>();
    public List<ChangeAudit> Audits = new List<ChangeAudit>();
    public List<StockMove> StockMoves = new List<StockMove>();
    public List<OtherFinanceTransaction> OtherFinanceTransactions = new List<OtherFinanceTransaction>();
    /// <summary>The basket held between sessions, and its discount.</summary>
    public List<CartLine> Cart = new List<CartLine>();
    public decimal CartDiscount;

    /// <summary>Accounts a manual voucher may name besides the cash and bank cards.</summary>
    public static readonly string[] ManualAccounts = { "Sermaye", "Ortaklar cari", "Diğer gelirler", "Diğer giderler", "Vergi ve SGK" };
    [JsonIgnore, ScriptIgnore] public string[] FinanceKinds { get { return new[] { "Kasa", "Banka", "POS" }; } }
    /// <summary>The period locks still standing: a closed month takes no new plan.</summary>
    [JsonIgnore, ScriptIgnore] public List<PeriodLockEvent> Exports { get { var through = LockedThrough(); return PeriodLocks.Where(x => x.Action == "Kilitlendi" && through.HasValue && x.Through.Date <= through.Value).ToList(); } }

    // ---- definitions: branches, depots and finance cards ----
    static string DefinitionText(string value, string what, int max)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0 || value.Length > max || value.Contains("|")) throw new ArgumentException(what + " boş olamaz, en çok " + max + " karakter olur ve | içeremez.");
        return value;
    }
    public void AddBranch(string id, string name)
    {
        id = DefinitionText(id, "Şube kodu", 40); name = DefinitionText(name, "Şube adı", 120);
        if (Branches.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu şube kodu zaten var: " + id);
        Branches.Add(new BranchCard { Id = id, Name = name });
    }
    public void AddWarehouse(string id, string name, string branch)
    {
        id = DefinitionText(id, "Depo kodu", 40); name = DefinitionText(name, "Depo adı", 120);
        if (Warehouses.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu depo kodu zaten var: " + id);
        if (!Branches.Any(x => x.Id == branch)) throw new ArgumentException("Depo için şube seçin.");
        Warehouses.Add(new WarehouseCard { Id = id, Name = name, Branch = branch });
    }
    public void AddFinance(string id, string name, string kind, string detail)
    {
        id = DefinitionText(id, "Hesap kodu", 40); name = DefinitionText(name, "Hesap adı", 120);
        if (!FinanceKinds.Contains(kind)) throw new ArgumentException("Hesap türü Kasa, Banka veya POS olmalı.");
        if (FinanceCards.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) || Chart.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu hesap kodu zaten var: " + id);
        FinanceCards.Add(new FinanceCard { Id = id, Name = name, Kind = kind, Detail = (detail ?? "").Trim() });
    }

    // ---- names and codes ----
    public string ItemName(string id) { var x = Items.FirstOrDefault(i => i.Id == id); return x == null ? (id ?? "") : x.Name; }
    public string PartyName(string id) { var x = Parties.FirstOrDefault(p => p.Id == id); return x == null ? (id ?? "") : x.Name; }
    public decimal PartyBalance(string id) { return Balance(id); }
    public decimal PartyBalance(PartyCard party) { return Balance(party.Id); }
    public string ItemFingerprint() { return WireJson.Hash(WireJson.Encode(Items)); }
    static int NextSuffix(IEnumerable<string> ids, string prefix)
    {
        int max = 0;
        foreach (var id in ids) if (id != null && id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && int.TryParse(id.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > max) max = n;
        return max + 1;
    }
    public string NextWarehouseId() { return "depo-" + NextSuffix(Warehouses.Select(x => x.Id), "depo-"); }
    public string NextFinanceCode(string kind)
    {
        string prefix = (kind == "Banka" ? "BANKA" : kind == "POS" ? "POS" : "KASA") + "-";
        return prefix + NextSuffix(FinanceCards.Select(x => x.Id), prefix).ToString("000");
    }
    /// <summary>Series, year and a nine-digit sequence, e.g. SAT2026000000001.</summary>
    public string NextNumber(string type, string series)
    {
        string prefix = ((series ?? "").Trim().Length == 0 ? "BLG" : series.Trim().ToUpperInvariant()) + DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        return prefix + NextSuffix(Entries.Select(x => x.DocumentNo), prefix).ToString("000000000");
    }
    /// <summary>A reference of one operation: its kind, minute and a random part.</summary>
    public static string Reference(string kind, DateTime when) { return kind + "-" + when.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); }
    /// <summary>The reference with the serial and lot codes that it carries, so a retry of the same sale keeps one reference.</summary>
    public static string RetryReference(string reference, IEnumerable<string> codes)
    {
        var list = (codes ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).OrderBy(x => x, StringComparer.Ordinal).ToList();
        return list.Count == 0 ? reference : reference + "-" + WireJson.Hash(string.Join("\n", list)).Substring(0, 12);
    }

    // ---- lists and reports ----
    /// <summary>The price list: the price in force today (a running campaign's), the VAT and each condition's price.</summary>
    public IEnumerable<StockCard> ItemCards(string search, string state)
    {
        search = (search ?? "").Trim().ToLowerInvariant();
        foreach (var i in Items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            string condition = string.IsNullOrWhiteSpace(i.Condition) ? "Sıfır" : i.Condition;
            if (state != "Tüm" && condition != state) continue;
            if (search.Length > 0 && !((i.Id ?? "") + " " + (i.Name ?? "") + " " + (i.Barcode ?? "")).ToLowerInvariant().Contains(search)) continue;
            yield return new StockCard { ItemCode = i.Id, ItemName = i.Name, State = condition, Sale = MarketManagement.EffectivePrice(i, DateTime.Today), TaxRate = i.VatRate, TaxIncluded = i.TaxIncluded, New = i.NewPrice, UsedA = i.UsedPrice, Refurb = i.RenewedPrice, Defective = i.FaultyPrice };
        }
    }
    public List<InventorySummaryRow> InventorySummaryRows(string depot)
    {
        return Items.Where(i => !i.ServiceOnly).OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).Select(i => new InventorySummaryRow { Id = i.Id, Name = i.Name, Unit = i.Unit ?? "Adet", Quantity = Stock(i.Id, depot) }).ToList();
    }
    public List<ReorderSuggestion> ReorderSuggestions(string warehouse) { return MarketManagement.Reorder(this, warehouse); }
    public IEnumerable<HistoryRow> HistoryRows()
    {
        return Entries.Where(e => !e.Cancelled).Select(e => new HistoryRow { Date = e.Date, Type = e.Type, Quantity = e.Qty, Amount = e.Amount, Note = e.Note });
    }
    public string ReportCsv()
    {
        return CSV.Write(new[] { "Tarih", "Tür", "Miktar", "Tutar", "Not" }, HistoryRows().OrderBy(x => x.Date).Select(x => new[] { x.Date.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), x.Type, x.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR")), x.Amount.ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")), x.Note }));
    }
    public string ServiceCsv()
    {
        return CSV.Write(new[] { "Kayıt", "Tarih", "Müşteri", "Cihaz", "Seri / IMEI", "Arıza", "Durum" }, Services.OrderBy(x => x.Date).Select(s => new[] { s.Id, s.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture), PartyName(s.Party), s.Device, s.Serial, s.Fault, s.Status }));
    }
    /// <summary>Whether the entry exists and has a document history to open.</summary>
    public bool ExportDetail(string entryId) { return !string.IsNullOrEmpty(entryId) && Entries.Any(e => e.Id == entryId); }

    /// <summary>
    /// The ledger rows: each live entry that names a debit and a credit account gives two rows, each
    /// live voucher line one row in TRY (native amounts kept).
    /// </summary>
    public IEnumerable<BookRow> BookRows()
    {
        foreach (var e in Entries.Where(x => !x.Cancelled && x.Amount != 0))
        {
            if (!string.IsNullOrEmpty(e.Debit)) yield return new BookRow { Source = e.Type, Number = e.DocumentNo ?? e.Id, Account = e.Debit, Party = e.Party, Currency = "TRY", Note = e.Note, Date = e.Date, Debit = e.Amount, NativeDebit = e.Amount, Rate = 1m };
            if (!string.IsNullOrEmpty(e.Credit)) yield return new BookRow { Source = e.Type, Number = e.DocumentNo ?? e.Id, Account = e.Credit, Party = e.Party, Currency = "TRY", Note = e.Note, Date = e.Date, Credit = e.Amount, NativeCredit = e.Amount, Rate = 1m };
        }
        foreach (var v in Journals.Where(x => !x.Cancelled))
            foreach (var l in v.Lines)
                yield return new BookRow { Source = "Fiş", Number = v.Number, Account = l.Account, Party = l.Party, Center = l.Center, Currency = l.Currency, Note = v.Note, Date = v.Date, Debit = l.TryDebit, Credit = l.TryCredit, NativeDebit = l.Debit, NativeCredit = l.Credit, Rate = l.Rate };
    }
    /// <summary>The card's opening balance plus its ledger debits less its credits.</summary>
    public decimal CardBalance(string id)
    {
        var card = FinanceCards.FirstOrDefault(x => x.Id == id);
        return (card == null ? 0m : card.Balance) + BookRows().Where(x => x.Account == id).Sum(x => x.Debit - x.Credit);
    }

    /// <summary>
    /// Moving average net cost of each item up to the end of the day: purchases and entries into
    /// stock at a price raise the average, every outflow takes stock at the average. With
    /// assumeOpening the opening stock is valued at the card's purchase price today.
    /// </summary>
    public AverageCostReport AverageCostAnalysis(DateTime day, bool assumeOpening)
    {
        var report = new AverageCostReport(); DateTime end = BusinessDay(day).AddDays(1);
        foreach (var item in Items.Where(i => !i.ServiceOnly).OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            decimal qty = item.Opening, value = assumeOpening ? item.Opening * item.PurchasePrice : 0m; bool unknown = item.Opening > 0 && !assumeOpening;
            foreach (var e in Entries.Where(x => !x.Cancelled && x.Item == item.Id && x.Date < end).OrderBy(x => x.Date))
            {
                bool inflow = e.Type == "Alış" || e.Type == "Satış iadesi" || e.Type == "Stok sayım girişi" || e.Type == "Üretim" || e.Type == "Üretim girişi";
                bool outflow = e.Type == "Satış" || e.Type == "Alış iadesi" || e.Type == "Stok sayım çıkışı";
                if (inflow)
                {
                    decimal unit = e.Type == "Alış" ? (e.NetAmount != 0 && e.Qty != 0 ? e.NetAmount / e.Qty : e.Price) : (qty > 0 ? value / qty : item.PurchasePrice);
                    qty += e.Qty; value += e.Qty * unit;
                }
                else if (outflow)
                {
                    decimal average = qty > 0 ? value / qty : 0m;
                    qty -= e.Qty; value = qty > 0 ? value - e.Qty * average : 0m;
                    if (qty < 0) unknown = true;
                }
            }
            if (qty <= 0) { if (qty < 0 || unknown) report.IncompleteItems++; continue; }
            decimal cost = Math.Round(value / qty, 4, MidpointRounding.AwayFromZero);
            report.Rows.Add(new AverageCostRow { ItemId = item.Id, ItemName = item.Name, Unit = item.Unit ?? "Adet", OnHand = qty, Cost = cost, Value = Math.Round(value, 2, MidpointRounding.AwayFromZero), Note = unknown ? "Açılış stoğu maliyetsiz" : "" });
            if (unknown) report.IncompleteItems++;
        }
        return report;
    }

    // ---- change histories ----
    /// <summary>
    /// The form in which two copies of a history are compared: times in UTC to the second, so a copy
    /// that went through another serializer (local times, milliseconds) still reads the same.
    /// </summary>
    static string Canon(object value) { return JsonConvert.SerializeObject(value, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateFormatString = "yyyy-MM-dd'T'HH:mm:ss'Z'" }); }
    /// <summary>Records a card change with why it was made, what proves it and the branch it concerns.</summary>
    public void RecordChange(string op, string name, string old, string now, DateTime when, string user, string note, string evidence, string branch)
    {
        Audits.Add(new ChangeAudit { Op = op, ItemName = name ?? "", Old = old, New = now, Date = when, User = user ?? "", Note = note, Evidence = evidence, Branch = branch });
    }
    /// <summary>The price and audit histories only grow: a commit may add to them, never change or drop what was there.</summary>
    public static void ValidatePriceHistory(BusinessData before, BusinessData after)
    {
        if (after.PriceChanges.Count < before.PriceChanges.Count || after.Audits.Count < before.Audits.Count
            || Canon(before.PriceChanges) != Canon(after.PriceChanges.Take(before.PriceChanges.Count).ToList())
            || Canon(before.Audits) != Canon(after.Audits.Take(before.Audits.Count).ToList()))
            throw new InvalidOperationException("Fiyat değişiklik geçmişi değiştirilemez veya silinemez.");
    }
    /// <summary>Adds one price event and one "sales" audit for each item whose sale price changed.</summary>
    public static void StampPriceChanges(BusinessData before, BusinessData after, string actor)
    {
        DateTime utc = DateTime.UtcNow;
        foreach (var item in after.Items)
        {
            var old = before.Items.FirstOrDefault(x => x.Id == item.Id);
            if (old == null || old.Price == item.Price) continue;
            string a = old.Price.ToString("0.00", CultureInfo.InvariantCulture), b = item.Price.ToString("0.00", CultureInfo.InvariantCulture);
            after.PriceChanges.Add(new ProductPriceEvent { Id = Guid.NewGuid().ToString("N"), Item = item.Id, Name = item.Name, Actor = actor, Before = a, After = b, Utc = utc });
            after.Audits.Add(new ChangeAudit { Op = "sales", ItemId = item.Id, ItemName = item.Name ?? "", User = actor ?? "", Old = a, New = b, Date = utc.ToLocalTime() });
        }
    }
    /// <summary>VAT rates of items and category defaults change only by a manager; the VAT history only grows.</summary>
    public static void ValidateVatChanges(BusinessData before, BusinessData after, string role)
    {
        if (after.VatChanges.Count < before.VatChanges.Count || Canon(before.VatChanges) != Canon(after.VatChanges.Take(before.VatChanges.Count).ToList()))
            throw new InvalidOperationException("KDV değişiklik geçmişi değiştirilemez veya silinemez.");
        bool changed = after.Items.Any(i => before.Items.Any(o => o.Id == i.Id && o.VatRate != i.VatRate))
            || Canon(before.VatCategoryDefaults.OrderBy(x => x.Category).ToList()) != Canon(after.VatCategoryDefaults.OrderBy(x => x.Category).ToList());
        if (changed && role != "Yönetici") throw new InvalidOperationException("KDV oranlarını yalnız yönetici değiştirebilir.");
        foreach (var d in after.VatCategoryDefaults)
            if (string.IsNullOrWhiteSpace(d.Category) || d.Rate < 0 || d.Rate > 100) throw new ArgumentException("Kategori adı boş olamaz; KDV oranı 0 ile 100 arasında olmalı.");
    }
    /// <summary>Adds a VAT event for each item rate and category default that was added, changed or removed.</summary>
    public static void StampVatChanges(BusinessData before, BusinessData after, string actor)
    {
        DateTime utc = DateTime.UtcNow; var c = CultureInfo.InvariantCulture;
        Action<string, string, string, string> add = (kind, target, a, b) => after.VatChanges.Add(new VatChangeEvent { Id = Guid.NewGuid().ToString("N"), Utc = utc, Actor = actor, Kind = kind, Target = target, Before = a, After = b });
        foreach (var item in after.Items)
        {
            var old = before.Items.FirstOrDefault(x => x.Id == item.Id);
            if (old != null && old.VatRate != item.VatRate) add("Ürün KDV", item.Id + " " + item.Name, old.VatRate.ToString("0.##", c), item.VatRate.ToString("0.##", c));
        }
        foreach (var d in after.VatCategoryDefaults)
        {
            var old = before.VatCategoryDefaults.FirstOrDefault(x => x.Category == d.Category);
            if (old == null) add("Kategori KDV", d.Category, "", d.Rate.ToString("0.##", c));
            else if (old.Rate != d.Rate) add("Kategori KDV", d.Category, old.Rate.ToString("0.##", c), d.Rate.ToString("0.##", c));
        }
        foreach (var old in before.VatCategoryDefaults.Where(o => !after.VatCategoryDefaults.Any(x => x.Category == o.Category)))
            add("Kategori KDV", old.Category, old.Rate.ToString("0.##", c), "");
    }

    // ---- barcodes, campaigns, register sales, material requests ----
    /// <summary>The item and quantity of a scanned code (an unknown code throws).</summary>
    public void FindItemByBarcode(string code, out ScannedItem decoded) { decoded = DecodeBarcode(code); }

    /// <summary>Sets or (price null) removes the dated campaign of one item; the campaign rules of the market pages apply.</summary>
    public void SetItemCampaign(string id, DateTime from, DateTime through, decimal? price)
    {
        var item = Items.FirstOrDefault(x => x.Id == id);
        if (item == null) throw new ArgumentException("Ürün kartı bulunamadı: " + id);
        var old = item.Campaign;
        item.Campaign = price.HasValue ? new ProductCampaign { From = BusinessDay(from), Through = BusinessDay(through), Price = price.Value } : null;
        try { ValidateMarketManagement(); } catch { item.Campaign = old; throw; }
    }

    [JsonIgnore, ScriptIgnore] MultiCampaignDraft pendingCampaigns;
    [JsonIgnore, ScriptIgnore] decimal pendingCampaignRatio;
    [JsonIgnore, ScriptIgnore] DateTime pendingCampaignFrom, pendingCampaignThrough;
    /// <summary>
    /// Previews one campaign for each chosen item: its price times the ratio, in kuruş. An item whose
    /// campaign price would not be below its normal price is left out (Capped); Praised counts prices
    /// that rounding raised; CombinedCancellations the items whose current campaign it replaces.
    /// </summary>
    public MultiCampaignDraft BulkCampaignDraft(IEnumerable<string> ids, decimal ratio, DateTime from, DateTime through)
    {
        if (ratio <= 0 || ratio >= 1) throw new ArgumentException("İndirim yüzdesi 0 ile 100 arasında olmalı.");
        if (BusinessDay(from) > BusinessDay(through)) throw new ArgumentException("Kampanya bitişi başlangıçtan önce olamaz.");
        var campaigns = new List<ItemCampaign>(); int capped = 0, replaced = 0, raised = 0;
        foreach (var id in ids.Distinct())
        {
            var item = Items.FirstOrDefault(x => x.Id == id);
            if (item == null) throw new ArgumentException("Ürün kartı bulunamadı: " + id);
            decimal exact = item.Price * ratio, price = Math.Round(exact, 2, MidpointRounding.AwayFromZero);
            if (price <= 0 || price >= item.Price) { capped++; continue; }
            if (price > exact) raised++;
            if (item.Campaign != null) replaced++;
            campaigns.Add(new ItemCampaign { Item = item.Id, From = BusinessDay(from), Through = BusinessDay(through), Price = price });
        }
        var draft = new MultiCampaignDraft(campaigns, capped, replaced, ItemFingerprint()) { Praised = raised };
        pendingCampaigns = draft; pendingCampaignRatio = ratio; pendingCampaignFrom = BusinessDay(from); pendingCampaignThrough = BusinessDay(through);
        return draft;
    }
    /// <summary>What a bulk campaign changed: each item's price in force before (its old campaign price, else its price) and its new campaign price.</summary>
    public sealed class BulkCampaignResult { public Dictionary<string, CampaignChange> ItemChanges = new Dictionary<string, CampaignChange>(); public int Praised, Capped, CombinedCancellations; }
    public sealed class CampaignChange { public decimal OldPrice, NewPrice; }
    /// <summary>Saves the previewed campaigns, only for the same discount and days and while the items are as previewed.</summary>
    public BulkCampaignResult BulkItemCampaigns(decimal discountPercent, DateTime from, DateTime through)
    {
        var draft = pendingCampaigns;
        decimal ratio = decimal.Round(Math.Max(0, 100 - discountPercent) / 100m, 4, MidpointRounding.AwayFromZero);
        if (draft == null || ratio != pendingCampaignRatio || BusinessDay(from) != pendingCampaignFrom || BusinessDay(through) != pendingCampaignThrough)
            throw new InvalidOperationException("Önizleme ile kaydedilecek kampanya aynı değil. Kampanyaları yeniden önizleyin.");
        if (draft.Fingerprint != ItemFingerprint()) throw new InvalidOperationException("Önizlemeden sonra ürünler değişti. Kampanyaları yeniden önizleyin.");
        var before = Items.ToDictionary(x => x.Id, x => x.Campaign);
        try
        {
            foreach (var c in draft.Campaigns) Items.Single(x => x.Id == c.Item).Campaign = new ProductCampaign { From = c.From, Through = c.Through, Price = c.Price };
            ValidateMarketManagement();
        }
        catch { foreach (var i in Items) if (before.ContainsKey(i.Id)) i.Campaign = before[i.Id]; throw; }
        pendingCampaigns = null;
        var result = new BulkCampaignResult { Praised = draft.Praised, Capped = draft.Capped, CombinedCancellations = draft.CombinedCancellations };
        foreach (var c in draft.Campaigns) result.ItemChanges[c.Item] = new CampaignChange { OldPrice = before[c.Item] != null ? before[c.Item].Price : Items.Single(x => x.Id == c.Item).Price, NewPrice = c.Price };
        return result;
    }

    /// <summary>
    /// A sale of a register (machine) with its reference: one sale entry a line, then the cash taken
    /// into the default cash box. The same reference is never recorded twice.
    /// </summary>
    public void AddSaleFromMachine(string reference, string machine, DateTime date, string customer, string payment, decimal paid, decimal qty, SaleLine[] lines)
    {
        if (string.IsNullOrWhiteSpace(reference)) throw new ArgumentException("Satış referansı gerekli.");
        if (Entries.Any(e => e.Group == reference)) throw new InvalidOperationException("Bu satış zaten kaydedildi.");
        if (lines == null || lines.Length == 0) throw new ArgumentException("Sepet boş.");
        if (lines.Sum(l => l.Quantity) != qty) throw new ArgumentException("Satır miktarları satış toplamıyla uyuşmuyor.");
        string party = customer == "NAKIT" || string.IsNullOrWhiteSpace(customer) ? RetailParty : customer;
        string snapshot = WireJson.Encode(Entries);
        try
        {
            foreach (var l in lines)
            {
                var item = Items.FirstOrDefault(i => i.Id == l.ItemId);
                if (item == null) throw new ArgumentException("Ürün kartı bulunamadı: " + l.ItemId);
                Post(new Entry { Group = reference, DocumentNo = reference, Date = date, Type = "Satış", Party = party, Item = item.Id, Qty = l.Quantity, Price = l.Price, VatRate = item.VatRate, TaxIncluded = item.TaxIncluded, From = l.Warehouse, Tracking = l.Trace, Note = "Kasa: " + machine + " · " + payment });
            }
            if (paid > 0)
            {
                var box = FinanceCards.FirstOrDefault(f => f.Id == DefaultCash && f.Kind == "Kasa") ?? FinanceCards.FirstOrDefault(f => f.Kind == "Kasa");
                if (box == null) throw new InvalidOperationException("Nakit için kasa hesabı tanımlayın.");
                Post(new Entry { Group = reference, Date = date, Type = "Tahsilat", Party = party, Amount = paid, FinanceAccount = box.Id, Note = "Kasa: " + machine + " · " + payment });
            }
        }
        catch { Entries = WireJson.Decode<List<Entry>>(snapshot); throw; }
    }

    /// <summary>A draft purchase request (Alış / Talep) of what the job's multi-level plan says to buy; the plan must be the one shown.</summary>
    public TradePlan CreateMaterialPurchaseRequest(string job, string supplier, string number, string fingerprint)
    {
        var plan = MultiLevelPlan(job);
        if (plan.Fingerprint != fingerprint) throw new InvalidOperationException("İhtiyaç planı değişmiş. Planı yeniden açıp kontrol edin.");
        if (string.IsNullOrWhiteSpace(supplier) || !Parties.Any(p => p.Id == supplier)) throw new ArgumentException("Tedarikçi seçin.");
        number = (number ?? "").Trim();
        if (number.Length == 0) throw new ArgumentException("Talep numarası gerekli.");
        if (Plans.Any(p => p.Number == number)) throw new ArgumentException("Bu talep numarası zaten kullanılıyor: " + number);
        var lines = plan.Rows.Where(r => r.Purchase > 0).GroupBy(r => r.Item).Select(g =>
        {
            var item = Items.FirstOrDefault(i => i.Id == g.Key);
            return new TradePlanLine { Id = Guid.NewGuid().ToString("N"), Item = g.Key, Unit = g.First().Unit ?? (item == null ? "Adet" : item.Unit), Qty = g.Sum(x => x.Purchase), Price = item == null ? 0 : item.PurchasePrice, VatRate = item == null ? 0 : item.PurchaseVatRate, TaxIncluded = item != null && item.PurchaseTaxIncluded };
        }).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Satın alınacak eksik malzeme yok.");
        var now = UtcNow();
        var request = new TradePlan { Id = Guid.NewGuid().ToString("N"), Number = number, Kind = "Alış", Stage = "Talep", Party = supplier, Date = DateTime.Today, CreatedUtc = now, LastUtc = now, Note = "Üretim " + job + " ihtiyaç planı", Lines = lines };
        Plans.Add(request);
        return request;
    }

    // ---- e-documents: who may change them, and what a commit stamps ----
    /// <summary>
    /// E-documents are the manager's and accounting's: their history only grows, no document goes
    /// away, a withdrawn one stays as it is and a ready one keeps its content.
    /// </summary>
    public static void ValidateEDocumentChange(BusinessData before, BusinessData after, string role)
    {
        bool changed = Canon(before.EDocuments) != Canon(after.EDocuments) || Canon(before.EDocumentHistory) != Canon(after.EDocumentHistory) || Canon(before.EDocumentSettings) != Canon(after.EDocumentSettings);
        if (!changed) return;
        if (role != "Yönetici" && role != "Muhasebe") throw new UnauthorizedAccessException("E-belge kayıtlarını yalnız yönetici veya muhasebe değiştirebilir.");
        if (after.EDocumentHistory.Count < before.EDocumentHistory.Count || Canon(before.EDocumentHistory) != Canon(after.EDocumentHistory.Take(before.EDocumentHistory.Count).ToList()))
            throw new InvalidOperationException("E-belge geçmişi değiştirilemez veya silinemez.");
        foreach (var old in before.EDocuments)
        {
            var now = after.EDocuments.FirstOrDefault(x => x.Id == old.Id);
            if (now == null) throw new InvalidOperationException("E-belge kaydı silinemez: " + old.Id);
            if (old.State == "Vazgeçildi" && Canon(old) != Canon(now)) throw new InvalidOperationException("Vazgeçilen e-belge değiştirilemez: " + old.Id);
            if (old.State == "Hazır" && now.State == "Hazır" && (old.Snapshot != now.Snapshot || old.Kind != now.Kind || old.Source != now.Source)) throw new InvalidOperationException("Hazır e-belgenin içeriği değiştirilemez: " + old.Id);
        }
    }
    /// <summary>Stamps the time a document became ready and records each state change with who made it.</summary>
    public static void StampEDocuments(BusinessData before, BusinessData after, string actor)
    {
        foreach (var doc in after.EDocuments)
        {
            var old = before.EDocuments.FirstOrDefault(x => x.Id == doc.Id);
            if (old == null || old.State == doc.State) continue;
            if (doc.State == "Hazır") doc.ReadyUtc = UtcNow();
            after.EDocumentHistory.Add(new EDocumentEvent { Id = Guid.NewGuid().ToString("N"), Document = doc.Id, Action = "Durum: " + old.State + " → " + doc.State, Actor = actor, Utc = UtcNow() });
        }
    }
}

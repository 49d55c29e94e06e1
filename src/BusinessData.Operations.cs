using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;

/// <summary>
/// Operations: recipes and production jobs, capacity and material plans, outside (fason) production,
/// serial/lot tracking with quality quarantine, technical service, and the small shared members that the
/// operations pages call.
/// </summary>
public partial class BusinessData
{
    public List<ProductRecipe> Recipes = new List<ProductRecipe>();
    public List<TradePlan> Plans = new List<TradePlan>();
    public List<OutsideOrder> OutsideOrders = new List<OutsideOrder>();
    public List<OutsideProtocol> OutsideDeliveries = new List<OutsideProtocol>();
    public List<OutsideCost> OutsideCosts = new List<OutsideCost>();
    /// <summary>Administrative trail of operations (what was done, by whom, when).</summary>
    public List<AdminEvent> AdminEvents = new List<AdminEvent>();
    /// <summary>Counts every change that goes through AcceptRemote or Admin; the server's revision when signed in.</summary>
    public long Version;

    public static readonly string[] TrackingModes = { "Yok", "Lot", "Seri" };
    public static readonly string[] ServiceStates = { "Kabul edildi", "İnceleniyor", "Teklif bekliyor", "Onay bekliyor", "Parça bekliyor", "Onarımda", "Hazır", "Teslim edildi", "İade / onarılmadı" };

    static decimal Qty2(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
    static string Clean(string s) { return (s ?? "").Trim(); }

    // ---- shared small members ----
    public void Admin(string action, string detail) { AdminEvents.Add(new AdminEvent { Utc = UtcNow(), Action = Clean(action), Detail = Clean(detail), Actor = Environment.UserName }); Version++; }
    /// <summary>Takes over the data that the server answered: every list of this business is replaced by the server's copy.</summary>
    public void AcceptRemote(BusinessData remote)
    {
        if (remote == null) throw new ArgumentException("Sunucu verisi boş.");
        JsonConvert.PopulateObject(WireJson.Encode(remote), this, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind });
    }
    /// <summary>A hash of the whole business as it is saved: two copies with equal digests hold the same data.</summary>
    public string Digest() { return WireJson.Hash(WireJson.Encode(this)); }
    public void LockPeriod(DateTime through, string reason) { AddPeriodLock(through, reason); }
    public void ReopenPeriod(string reason) { var locked = LockedThrough(); if (!locked.HasValue) throw new ArgumentException("Kilitli dönem yok."); AddPeriodLock(locked.Value, reason, true); }
    /// <summary>Adds an alternate barcode of a package unit to a card, or updates the one with the same code.</summary>
    public void SetProductBarcode(string item, string code, string unit, decimal factor)
    {
        var card = Item(item); code = Clean(code); unit = Clean(unit);
        if (code.Length == 0 || code.Length > 80) throw new ArgumentException("Ek barkod boş olamaz (en çok 80 karakter).");
        if (unit.Length == 0 || unit.Length > 40) throw new ArgumentException("Ambalaj adı boş olamaz (en çok 40 karakter).");
        if (factor <= 0) throw new ArgumentException("Çarpan sıfırdan büyük olmalı.");
        if (Items.Any(x => x.Barcode == code && x.Id != item) || Items.Any(x => x.Id != item && x.AlternateBarcodes != null && x.AlternateBarcodes.Any(b => b.Code == code))) throw new ArgumentException("Bu barkod başka bir ürün kartında kullanılıyor.");
        if (card.AlternateBarcodes == null) card.AlternateBarcodes = new List<ProductBarcode>();
        var b0 = card.AlternateBarcodes.FirstOrDefault(x => x.Code == code);
        if (b0 == null) card.AlternateBarcodes.Add(new ProductBarcode { Code = code, Unit = unit, Factor = factor }); else { b0.Unit = unit; b0.Factor = factor; }
    }
    /// <summary>
    /// Asks for a text in a small dialog over owner; answers null when cancelled. A reason shorter than five characters is asked again.
    /// </summary>
    public static string PromptText(string text, string caption, int maxLength, IWin32Window owner, string label)
    {
        using (var d = new Form { Text = caption, Width = 560, Height = 260, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
        {
            var info = new Label { Text = text, Left = 14, Top = 12, Width = 510, Height = 40 };
            var name = new Label { Text = label, Left = 14, Top = 56, Width = 510, Height = 20 };
            var box = new TextBox { Left = 14, Top = 78, Width = 510, Height = 70, Multiline = true, MaxLength = maxLength };
            var ok = new Button { Text = "Kaydet", Left = 318, Top = 164, Width = 100, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Vazgeç", Left = 424, Top = 164, Width = 100, DialogResult = DialogResult.Cancel };
            d.Controls.AddRange(new Control[] { info, name, box, ok, cancel }); d.AcceptButton = ok; d.CancelButton = cancel;
            while (true)
            {
                if ((owner == null ? d.ShowDialog() : d.ShowDialog(owner)) != DialogResult.OK) return null;
                if (box.Text.Trim().Length >= 5) return box.Text.Trim();
                MessageBox.Show(d, "Gerekçe en az beş karakter olmalıdır.", caption);
            }
        }
    }
    /// <summary>
    /// Delivers or receives an approved order's lines (each with its chosen serial/lot) as one document from/into the main depot;
    /// a quarantined serial/lot is not delivered.
    /// </summary>
    public DocumentRecord FromPlan(string planId, List<Line> lines, Dictionary<string, TraceSelection> selections)
    {
        var plan = Plans.FirstOrDefault(x => x.Id == planId); if (plan == null) throw new ArgumentException("Plan bulunamadı.");
        if (lines == null || lines.Count == 0) throw new ArgumentException("Teslim edilecek satır yok.");
        var q = new Dictionary<string, decimal>();
        foreach (var l in lines)
        {
            decimal had; q.TryGetValue(l.Id, out had); q[l.Id] = had + l.Qty;
            TraceSelection t = null; if (selections != null) selections.TryGetValue(l.Id, out t);
            RequireTrace(l.Item, t, plan.Kind != "Satış");
        }
        string depot = Warehouses.Count == 0 || Warehouses.Any(w => w.Id == MainDepot) ? MainDepot : Warehouses[0].Id;
        return FulfillOrder(planId, plan.Number + "-" + (Entries.Where(x => x.OrderId == planId).Select(x => x.Group).Distinct().Count() + 1), DateTime.Now, depot, q, selections);
    }
    /// <summary>A draft purchase request (Alış / Talep) to the supplier of the quantities asked for, priced at the cards' purchase terms.</summary>
    public TradePlan CreatePurchaseRequest(string number, DateTime date, string supplier, string note, IEnumerable<LinkedPurchaseRequest> requests)
    {
        var lines = (requests ?? new List<LinkedPurchaseRequest>()).Where(x => x.Qty > 0).GroupBy(x => x.Item).Select(g =>
        {
            var item = Item(g.Key);
            return new TradePlanLine { Id = Guid.NewGuid().ToString("N"), Item = g.Key, Unit = item.Unit ?? "Adet", Qty = g.Sum(x => x.Qty), Price = item.PurchasePrice, VatRate = item.PurchaseVatRate, TaxIncluded = item.PurchaseTaxIncluded };
        }).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("Satın alınacak eksik malzeme yok.");
        if (Plans.Any(p => p.Number == Clean(number))) throw new ArgumentException("Bu talep numarası zaten kullanılıyor: " + Clean(number));
        return CreatePlan(number, "Alış", "Talep", supplier, date.Date, note, lines);
    }

    // ---- serial / lot tracking and quality ----
    /// <summary>The tracking mode of each card by its id; setting one writes the card's mode.</summary>
    [JsonIgnore, ScriptIgnore] public ItemTrackingMap ItemTrackings { get { return new ItemTrackingMap(this); } }
    public List<TraceStockRow> TraceStocks() { return TraceStock(); }
    [JsonIgnore, ScriptIgnore] public List<StockQualityEvent> QualityEvents { get { return StockQualityEvents; } }
    /// <summary>True while the latest quality decision on this serial/lot blocks it.</summary>
    public bool StockQuarantine(string item, string key) { return QualityBlocked(item, key); }
    /// <summary>Turns the quality state of a serial/lot over (blocked ⇄ released) with the actor and reason; no stock moves.</summary>
    public void SetStockQuality(string item, string key, string actor, string reason)
    {
        bool blocked = StockQuarantine(item, key);
        SetQuality(item, key, !blocked, reason);
        var last = StockQualityEvents.LastOrDefault(x => x.Item == item && x.Key == key);
        if (last != null && !string.IsNullOrWhiteSpace(actor)) last.Actor = actor.Trim();
    }
    /// <summary>The serial or lot keys that a selection names.</summary>
    static IEnumerable<string> TraceKeys(TraceSelection t)
    {
        if (t == null) yield break;
        if (!string.IsNullOrWhiteSpace(t.Lot)) yield return t.Lot.Trim();
        if (t.Serials != null) foreach (var s in t.Serials) if (!string.IsNullOrWhiteSpace(s)) yield return s.Trim();
        if (t.Lines != null) foreach (var l in t.Lines) { if (!string.IsNullOrWhiteSpace(l.SerialNo)) yield return l.SerialNo.Trim(); if (!string.IsNullOrWhiteSpace(l.LotNo)) yield return l.LotNo.Trim(); }
    }
    /// <summary>
    /// Refuses a move of a tracked item without its serial/lot, and a use (outgoing move) of a serial/lot held in quarantine.
    /// </summary>
    void RequireTrace(string item, TraceSelection t, bool incoming)
    {
        var mode = TrackingMode(item); if (mode == "Yok") return;
        if (!TraceKeys(t).Any()) throw new InvalidOperationException(Name(Items, item) + ": " + mode + " takipli ürün için seri / lot seçin.");
        if (!incoming) foreach (var k in TraceKeys(t)) if (StockQuarantine(item, k)) throw new InvalidOperationException(Name(Items, item) + " / " + k + " kalite karantinasında; blokesi kaldırılmadan kullanılamaz.");
    }

    // ---- recipes ----
    ProductRecipe Recipe(string id) { var r = Recipes.FirstOrDefault(x => x.Id == id); if (r == null) throw new ArgumentException("Reçete bulunamadı: " + id); return r; }
    /// <summary>Saves a first draft recipe (version 1).</summary>
    public ProductRecipe CreateRecipe(string name, string product, decimal baseQty, List<RecipeLine> lines) { return SaveRecipe("", name, product, baseQty, lines); }
    /// <summary>
    /// Saves a draft: with no previous id a new recipe at version 1, otherwise the next version of the previous one's family.
    /// Materials must be goods cards other than the product, each once, with quantity above zero, waste 0–99 % and no negative cost.
    /// </summary>
    public ProductRecipe SaveRecipe(string previous, string name, string product, decimal baseQty, List<RecipeLine> lines)
    {
        name = Clean(name); if (name.Length == 0 || name.Length > 120) throw new ArgumentException("Reçete adı boş olamaz (en çok 120 karakter).");
        var p = Item(product); if (p.ServiceOnly) throw new ArgumentException("Hizmet kartı üretilemez.");
        if (baseQty <= 0) throw new ArgumentException("Baz mamul miktarı sıfırdan büyük olmalı.");
        if (lines == null || lines.Count == 0) throw new ArgumentException("Reçeteye en az bir bileşen ekleyin.");
        foreach (var l in lines)
        {
            var m = Item(l.Item);
            if (m.ServiceOnly) throw new ArgumentException(m.Name + ": hizmet kartı bileşen olamaz.");
            if (l.Item == product) throw new ArgumentException("Mamul kendi bileşeni olamaz.");
            if (l.Qty <= 0 || l.WastePercent < 0 || l.WastePercent >= 100 || l.UnitCost < 0) throw new ArgumentException(m.Name + ": miktar sıfırdan büyük, fire %0–99, maliyet negatif olmayan olmalıdır.");
        }
        if (lines.GroupBy(x => x.Item).Any(g => g.Count() > 1)) throw new ArgumentException("Aynı bileşen reçetede bir kez yer alabilir.");
        var r = new ProductRecipe { Id = "RCP-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(), Name = name, Product = product, BaseQty = baseQty, Lines = lines.Select(x => new RecipeLine { Item = x.Item, Qty = x.Qty, WastePercent = x.WastePercent, UnitCost = x.UnitCost }).ToList() };
        if (!string.IsNullOrEmpty(previous))
        {
            var old = Recipe(previous); r.Parent = old.Parent ?? old.Id;
            r.Version = Recipes.Where(x => x.Id == r.Parent || x.Parent == r.Parent).Max(x => x.Version) + 1;
        }
        Recipes.Add(r); return r;
    }
    /// <summary>Publishes a draft version; the other versions of its family stop being offered for new jobs.</summary>
    public void PublishRecipe(string id)
    {
        var r = Recipe(id); if (r.Published) throw new InvalidOperationException("Bu reçete sürümü zaten yayınlanmış.");
        string family = r.Parent ?? r.Id;
        foreach (var x in Recipes.Where(x => x.Id == family || x.Parent == family)) x.Published = false;
        r.Published = true;
    }

    // ---- production jobs ----
    ProductionJob Job(string id) { var j = ProductionJobs.FirstOrDefault(x => x.Id == id); if (j == null) throw new ArgumentException("İş emri bulunamadı: " + id); return j; }
    public ProductionJob PlanProduction(string recipe, decimal qty, string from, string to, DateTime due, string center, string order) { return PlanProduction(Recipe(recipe).Product, recipe, qty, from, to, due, center, order); }
    /// <summary>
    /// Plans a job on a published recipe of the product. No stock moves until it is completed. An order, when given,
    /// must be an approved sales order that stands.
    /// </summary>
    public ProductionJob PlanProduction(string product, string recipe, decimal qty, string from, string to, DateTime due, string center, string order)
    {
        var r = Recipe(recipe);
        if (!r.Published) throw new InvalidOperationException("Yalnız yayınlanmış reçeteyle iş emri açılabilir.");
        if (r.Product != product) throw new ArgumentException("Reçete bu mamule ait değil.");
        Quantity(Item(product), qty);
        foreach (var d in new[] { from, to }) if (string.IsNullOrWhiteSpace(d) || (Warehouses.Count > 0 && !Warehouses.Any(w => w.Id == d)) && d != MainDepot) throw new ArgumentException("Hammadde ve mamul deposunu seçin.");
        if (!string.IsNullOrEmpty(order) && !Plans.Any(x => x.Id == order && x.Kind == "Satış" && x.Stage == "Sipariş" && x.Approved && !x.Cancelled)) throw new ArgumentException("Bağlanacak satış siparişi onaylı ve etkin olmalıdır.");
        var j = new ProductionJob { Id = "JOB-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(), Recipe = r.Id, Product = product, Qty = qty, From = from, To = to, Due = due, Center = Clean(center), Order = string.IsNullOrEmpty(order) ? null : order };
        ProductionJobs.Add(j); return j;
    }
    /// <summary>The normal use and waste of each material of a recipe for qty of product, rounded to two places.</summary>
    IEnumerable<Tuple<RecipeLine, decimal, decimal>> Needs(ProductRecipe r, decimal qty)
    {
        foreach (var l in r.Lines) { var normal = Qty2(l.Qty * qty / r.BaseQty); yield return Tuple.Create(l, normal, Qty2(normal * l.WastePercent / 100m)); }
    }
    bool Open(ProductionJob j) { return !j.Cancelled && string.IsNullOrEmpty(j.Group) && string.IsNullOrEmpty(j.OutsideOrder); }
    /// <summary>
    /// What a job needs of each material, against the stock of its material depot less what the other open jobs on that depot need.
    /// </summary>
    public List<MaterialRequirement> MaterialPlan(string id)
    {
        var j = Job(id); var r = Recipe(j.Recipe); var list = new List<MaterialRequirement>();
        foreach (var n in Needs(r, j.Qty))
        {
            decimal other = ProductionJobs.Where(x => x.Id != j.Id && Open(x) && x.From == j.From).Sum(x => Needs(Recipe(x.Recipe), x.Qty).Where(y => y.Item1.Item == n.Item1.Item).Sum(y => y.Item2 + y.Item3));
            var m = new MaterialRequirement { Item = n.Item1.Item, Normal = n.Item2, Waste = n.Item3, Required = n.Item2 + n.Item3, OnHand = Stock(n.Item1.Item, j.From), OtherReserved = other };
            m.Available = m.OnHand - m.OtherReserved; m.Shortage = Math.Max(0, m.Required - Math.Max(0, m.Available)); list.Add(m);
        }
        return list;
    }
    /// <summary>Normal use plus waste of each material of a recipe for qty of product.</summary>
    public Dictionary<string, decimal> ProductionRecipeMaterialTotals(string recipe, decimal qty)
    {
        return Needs(Recipe(recipe), qty).Where(x => x.Item2 + x.Item3 > 0).ToDictionary(x => x.Item1.Item, x => x.Item2 + x.Item3);
    }
    /// <summary>True when a material of the recipe that is used for qty is serial or lot tracked.</summary>
    public bool NeedsMaterialTrace(string recipe, decimal qty) { return ProductionRecipeMaterialTotals(recipe, qty).Keys.Any(x => TrackingMode(x) != "Yok"); }
    public decimal ProductionUnitCost(ProductionJob j) { return j == null || j.Qty <= 0 ? 0 : Math.Round((j.MaterialCost + j.LaborCost + j.OverheadCost) / j.Qty, 4, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Posts the consumption of a recipe for qty from one depot and the product's receipt into another as one group,
    /// each movement with the serial/lot chosen under "Üretim sarfı|item", "Üretim firesi|item" and "Üretim girişi|product".
    /// Refused, with nothing posted, when a tracked item has no choice, a chosen lot/serial is quarantined, stock is short or the period is locked.
    /// Answers the group (the product entry's id) and the material cost.
    /// </summary>
    Tuple<string, decimal> PostProduction(ProductRecipe r, decimal qty, string from, string to, DateTime date, Dictionary<string, TraceSelection> traces, string job, string outside, string reference)
    {
        RequireOpenPeriod(date);
        traces = traces ?? new Dictionary<string, TraceSelection>();
        Func<string, TraceSelection> pick = k => { TraceSelection t; return traces.TryGetValue(k, out t) ? t : null; };
        string group = Guid.NewGuid().ToString("N"); decimal cost = 0; var posted = new List<Entry>();
        try
        {
            foreach (var n in Needs(r, qty))
                foreach (var kind in new[] { "Üretim sarfı", "Üretim firesi" })
                {
                    decimal q = kind == "Üretim sarfı" ? n.Item2 : n.Item3; if (q <= 0) continue;
                    var t = pick(kind + "|" + n.Item1.Item); RequireTrace(n.Item1.Item, t, false);
                    decimal amount = Qty2(q * n.Item1.UnitCost); cost += amount;
                    posted.Add(Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Type = kind, Date = date, Item = n.Item1.Item, From = from, Qty = q, Amount = amount, Tracking = t, ProductionJob = job, OutsideOrder = outside, DocumentNo = reference }));
                }
            var pt = pick("Üretim girişi|" + r.Product); RequireTrace(r.Product, pt, true);
            posted.Add(Post(new Entry { Id = group, Group = group, Type = "Üretim girişi", Date = date, Item = r.Product, To = to, Qty = qty, Amount = cost, Tracking = pt, ProductionJob = job, OutsideOrder = outside, DocumentNo = reference }));
        }
        catch { foreach (var e in posted) Entries.Remove(e); throw; }
        return Tuple.Create(group, cost);
    }
    /// <summary>Completes a planned job with the trace choices stored on it: materials leave, the product enters, costs are kept on the job.</summary>
    public void CompleteProduction(string id, DateTime date, decimal labor, decimal overhead, decimal minutes)
    {
        var j = Job(id);
        if (j.Cancelled) throw new InvalidOperationException("İptal edilmiş iş emri tamamlanamaz.");
        if (!string.IsNullOrEmpty(j.Group)) throw new InvalidOperationException("Bu iş emri zaten tamamlanmış.");
        if (!string.IsNullOrEmpty(j.OutsideOrder)) throw new InvalidOperationException("Fason üretimini Fason ve dış işçilik ekranından bedeliyle birlikte yönetin.");
        if (labor < 0 || overhead < 0 || minutes < 0) throw new ArgumentException("Maliyet ve süre negatif olamaz.");
        var done = PostProduction(Recipe(j.Recipe), j.Qty, j.From, j.To, date, j.TraceChoices, j.Id, null, null);
        j.Group = done.Item1; j.MaterialCost = done.Item2; j.LaborCost = labor; j.OverheadCost = overhead; j.Minutes = minutes; j.Date = date;
    }
    public void CompleteLegacyProduction(string id, decimal labor, decimal overhead, decimal minutes) { CompleteProduction(id, DateTime.Now, labor, overhead, minutes); }
    public void CompleteProductionWithTraceableComponents(string id, Dictionary<string, TraceSelection> traces, decimal labor, decimal overhead, decimal minutes)
    {
        var j = Job(id); var keep = j.TraceChoices; j.TraceChoices = traces ?? new Dictionary<string, TraceSelection>();
        try { CompleteProduction(id, DateTime.Now, labor, overhead, minutes); } catch { j.TraceChoices = keep; throw; }
    }
    /// <summary>
    /// Cancels a job. A completed one takes its movements back (refused when the product has since left the depot or the period is locked);
    /// an outside receipt also cancels its labour cost.
    /// </summary>
    public void CancelProduction(string id)
    {
        var j = Job(id); if (j.Cancelled) throw new InvalidOperationException("İş emri zaten iptal edilmiş.");
        if (!string.IsNullOrEmpty(j.Group))
        {
            var first = Entries.FirstOrDefault(x => x.Group == j.Group && !x.Cancelled);
            if (first != null) { RequireOpenPeriod(first.Date); Cancel(first.Id); }
            foreach (var c in OutsideCosts.Where(x => x.Job == j.Id)) c.Cancelled = true;
            foreach (var p in OutsideDeliveries.Where(x => x.Job == j.Id)) p.Cancelled = true;
        }
        j.Cancelled = true;
        OutsideTotals(j.OutsideOrder);
    }
    public void CancelProductionJob(string id) { CancelProduction(id); }
    public string ProductionCsv()
    {
        var sb = new StringBuilder("İş emri;Reçete;Sürüm;Mamul;Miktar;Hedef;İş merkezi;Durum;Malzeme;İşçilik;Genel gider;Birim maliyet;Fason\r\n");
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        foreach (var j in ProductionJobs)
        {
            var r = Recipes.FirstOrDefault(x => x.Id == j.Recipe);
            sb.Append(string.Join(";", new[] { j.Id, r == null ? j.Recipe : r.Name, r == null ? "" : r.Version.ToString(), Name(Items, r == null ? j.Product : r.Product), j.Qty.ToString(tr), BusinessDay(j.Due).ToString("dd.MM.yyyy"), j.Center ?? "", j.State, j.MaterialCost.ToString("0.00", tr), j.LaborCost.ToString("0.00", tr), j.OverheadCost.ToString("0.00", tr), ProductionUnitCost(j).ToString("0.00##", tr), j.OutsideOrder ?? "" }.Select(x => (x ?? "").Replace(";", ","))));
            sb.Append("\r\n");
        }
        return sb.ToString();
    }

    // ---- capacity ----
    /// <summary>
    /// Places the selected open jobs, earliest due date first (then id), on the free minutes of their work centre from the first day on;
    /// weekends count only when worked, and an override sets a centre's (or every centre's) minutes for its day.
    /// At most 100 jobs, 93 days and 8000 result rows.
    /// </summary>
    public CapacityPlan PlanCapacity(CapacityRequest q)
    {
        if (q == null) throw new ArgumentException("Kapasite isteği boş.");
        if (q.End < q.Start) throw new ArgumentException("Kapasite dönemi başlangıçtan önce bitemez.");
        if (q.End - q.Start + 1 > 93) throw new ArgumentException("Bir senaryo en çok 93 takvim günü kapsar.");
        if (q.DailyMinutes <= 0 || q.DailyMinutes > 1440) throw new ArgumentException("Günlük dakika 0–1440 arasında olmalıdır.");
        var minutes = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var e in q.Estimates ?? new List<CapacityEstimate>()) { if (minutes.ContainsKey(e.Job)) throw new ArgumentException("Aynı iş emri iki kez seçilmiş: " + e.Job); minutes[e.Job] = e.Minutes; }
        foreach (var e in q.JobMinutes ?? new Dictionary<string, decimal>()) { if (minutes.ContainsKey(e.Key)) throw new ArgumentException("Aynı iş emri iki kez seçilmiş: " + e.Key); minutes[e.Key] = e.Value; }
        if (minutes.Count > 100) throw new ArgumentException("Bir senaryoda en çok 100 iş emri kullanılabilir.");
        var jobs = new List<ProductionJob>();
        foreach (var m in minutes)
        {
            var j = ProductionJobs.FirstOrDefault(x => x.Id == m.Key);
            if (j == null || !Open(j)) throw new ArgumentException(m.Key + " açık bir iş emri değil.");
            if (m.Value < 0 || m.Value > 1000000) throw new ArgumentException(m.Key + ": tahmini dakika 0–1.000.000 arasında olmalıdır.");
            jobs.Add(j);
        }
        Func<ProductionJob, string> centre = j => string.IsNullOrWhiteSpace(j.Center) ? "Atanmamış" : j.Center.Trim();
        var overrides = q.Overrides ?? new List<CapacityOverride>();
        var plan = new CapacityPlan { StartDay = q.Start, EndDay = q.End, DailyMinutes = q.DailyMinutes, SelectedJobs = jobs.Count, OpenJobs = ProductionJobs.Count(Open), Revision = Version, CalculatedUtc = DateTime.UtcNow };
        var free = new Dictionary<string, decimal>();
        foreach (var c in jobs.Select(centre).Distinct().OrderBy(x => x, StringComparer.Ordinal))
            for (int d = q.Start; d <= q.End; d++)
            {
                var dow = CapacityCalendar.Date(d).DayOfWeek;
                decimal cap = (dow == DayOfWeek.Saturday && !q.SaturdayAvailable) || (dow == DayOfWeek.Sunday && !q.SundayAvailable) ? 0 : q.DailyMinutes;
                var o = overrides.LastOrDefault(x => x.Day == d && string.Equals(Clean(x.Center), c, StringComparison.CurrentCultureIgnoreCase)) ?? overrides.LastOrDefault(x => x.Day == d && string.IsNullOrWhiteSpace(x.Center));
                if (o != null) cap = o.Minutes;
                plan.Days.Add(new CapacityPlanDay { Day = d, Center = c, Capacity = cap }); free[c + "|" + d] = cap;
            }
        foreach (var j in jobs.OrderBy(x => BusinessDay(x.Due)).ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            var c = centre(j); decimal left = minutes[j.Id];
            var row = new CapacityPlanJob { Job = j.Id, Product = Name(Items, Recipe(j.Recipe).Product), Center = c, DueDay = CapacityCalendar.Day(BusinessDay(j.Due)), FirstDay = -1, LastDay = -1, Estimated = left };
            for (int d = q.Start; d <= q.End && left > 0; d++)
            {
                decimal f = free[c + "|" + d]; if (f <= 0) continue;
                decimal take = Math.Min(f, left); free[c + "|" + d] = f - take; left -= take;
                plan.Slices.Add(new CapacityPlanSlice { Day = d, Center = c, Job = j.Id, Minutes = take });
                if (row.FirstDay < 0) row.FirstDay = d; row.LastDay = d;
            }
            row.Scheduled = row.Estimated - left; row.Remaining = left; row.Late = left > 0 || row.LastDay > row.DueDay;
            plan.Jobs.Add(row);
        }
        foreach (var d in plan.Days) { d.Free = free[d.Center + "|" + d.Day]; d.Used = d.Capacity - d.Free; }
        if (plan.Jobs.Count + plan.Days.Count + plan.Slices.Count > 8000) throw new ArgumentException("Senaryo 8000 sonuç satırını aşıyor; dönemi veya emir sayısını azaltın.");
        plan.Fingerprint = WireJson.Hash(WireJson.Encode(q) + "|" + WireJson.Encode(jobs)).Substring(0, 16);
        return plan;
    }

    // ---- outside (fason) production ----
    OutsideOrder Outside(string id) { var o = OutsideOrders.FirstOrDefault(x => x.Id == id); if (o == null) throw new ArgumentException("Fason sözleşmesi bulunamadı: " + id); return o; }
    OutsideOrder ActiveOutside(string id) { var o = Outside(id); if (o.Cancelled) throw new InvalidOperationException("Fason sözleşmesi iptal edilmiş."); return o; }
    bool IsDepot(string d) { return !string.IsNullOrWhiteSpace(d) && (Warehouses.Any(w => w.Id == d) || (Warehouses.Count == 0 && d == MainDepot)); }
    /// <summary>
    /// Records an outside production contract. The supplier must be a supplier card, the recipe published, the two depots different
    /// and the supplier's work depot not in use by another contract that stands.
    /// </summary>
    public OutsideOrder RecordOutsideContract(string number, string supplier, string recipe, decimal qty, string from, string work, string expense, string center, string order, decimal agreedFee, string note)
    {
        number = Clean(number); if (number.Length == 0 || number.Length > 60) throw new ArgumentException("Fason numarası boş olamaz (en çok 60 karakter).");
        if (OutsideOrders.Any(x => x.Number == number)) throw new ArgumentException("Bu fason numarası zaten kullanılmış.");
        var p = Party(supplier); if (p.Type != "Tedarikçi" && p.Type != "Müşteri ve tedarikçi") throw new ArgumentException("Fason için tedarikçi cari kartı seçin.");
        var r = Recipe(recipe); if (!r.Published) throw new InvalidOperationException("Yalnız yayınlanmış reçeteyle fason sözleşmesi açılabilir.");
        Quantity(Item(r.Product), qty);
        if (!IsDepot(from) || !IsDepot(work)) throw new ArgumentException("Sevk ve fason depolarını seçin.");
        if (from == work) throw new ArgumentException("Sevk deposu ile fason deposu aynı olamaz.");
        if (OutsideOrders.Any(x => !x.Cancelled && (x.WorkDepot == work || x.WorkDepot == from))) throw new ArgumentException("Seçilen depo başka bir fason sözleşmesinin fason deposudur.");
        expense = Clean(expense); if (expense.Length == 0 || !LedgerAccountIds().Contains(expense)) throw new ArgumentException("Dış işçilik gider hesabını seçin.");
        center = Clean(center); if (center.Length > 0 && !CostCenters.Contains(center)) throw new ArgumentException("Masraf merkezi bulunamadı.");
        if (!string.IsNullOrEmpty(order) && !Plans.Any(x => x.Id == order && x.Kind == "Satış" && x.Stage == "Sipariş" && x.Approved && !x.Cancelled)) throw new ArgumentException("Bağlanacak satış siparişi onaylı ve etkin olmalıdır.");
        if (agreedFee < 0) throw new ArgumentException("Bedel sınırı negatif olamaz.");
        var o = new OutsideOrder { Id = "FSN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant(), Number = number, Supplier = supplier, Recipe = recipe, Qty = qty, SourceDepot = from, WorkDepot = work, ExpenseAccount = expense, CostCenter = center.Length == 0 ? null : center, SalesOrder = string.IsNullOrEmpty(order) ? null : order, AgreedFee = agreedFee, Note = Clean(note), Date = DateTime.Now };
        OutsideOrders.Add(o); return o;
    }
    IEnumerable<Entry> OutsideEntries(string id) { return Entries.Where(x => !x.Cancelled && x.OutsideOrder == id); }
    /// <summary>Ships a recipe material from the own depot to the supplier's work depot (with its serial/lot; a quarantined one is refused).</summary>
    public void ShipOutsideMaterial(DateTime date, string id, string item, decimal qty, TraceSelection trace)
    {
        var o = ActiveOutside(id); RequireOpenPeriod(date);
        if (!Recipe(o.Recipe).Lines.Any(x => x.Item == item)) throw new ArgumentException("Bu malzeme fason reçetesinde yok.");
        RequireTrace(item, trace, false);
        var e = Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Depo transferi", Date = date, Item = item, Qty = qty, From = o.SourceDepot, To = o.WorkDepot, Tracking = trace, Party = o.Supplier, OutsideOrder = id, OutsideKind = "Sevk", DocumentNo = o.Number, Note = "Fason malzeme sevki" });
        o.Materials.Add(new OutsideMaterial { Item = item, Qty = qty, Date = date, Entry = e.Id });
        OutsideTotals(id);
    }
    /// <summary>Takes unused material back from the supplier's work depot to the own depot; no more than the work depot holds.</summary>
    public void ReturnOutsideMaterial(DateTime date, string id, string item, decimal qty)
    {
        var o = ActiveOutside(id); RequireOpenPeriod(date);
        if (qty > Stock(item, o.WorkDepot)) throw new InvalidOperationException("Fason deposunda bu kadar malzeme yok: " + Stock(item, o.WorkDepot).ToString("0.###"));
        Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = "Depo transferi", Date = date, Item = item, Qty = qty, From = o.WorkDepot, To = o.SourceDepot, Party = o.Supplier, OutsideOrder = id, OutsideKind = "İade", DocumentNo = o.Number, Note = "Fason kalan malzeme dönüşü" });
        OutsideTotals(id);
    }
    public decimal MaterialReturn(string id, string item) { return OutsideEntries(id).Where(x => x.OutsideKind == "İade" && x.Item == item).Sum(x => x.Qty); }
    /// <summary>
    /// Receives finished goods of an outside order: the recipe's materials (normal use and scrap) leave the work depot, the product enters it,
    /// and the labour fee is booked to the expense account against the supplier, all with one date and one group. Refused beyond the ordered
    /// quantity, beyond the agreed fee limit, or when the work depot lacks material. Traces are keyed by item (or "kind|item").
    /// </summary>
    public ProductionJob ProduceForOutside(DateTime date, string id, decimal qty, Dictionary<string, TraceSelection> traces, string reference = null, decimal laborCost = 0)
    {
        var o = ActiveOutside(id); var r = Recipe(o.Recipe);
        if (qty <= 0) throw new ArgumentException("Dönen mamul miktarı sıfırdan büyük olmalı.");
        if (qty > o.Qty - OutsideReceived(id)) throw new InvalidOperationException("Dönen miktar sözleşmenin kalan " + (o.Qty - OutsideReceived(id)).ToString("0.###") + " miktarını aşamaz.");
        if (laborCost < 0) throw new ArgumentException("Dış işçilik bedeli negatif olamaz.");
        if (o.AgreedFee > 0 && OutsideFees(id) + laborCost > o.AgreedFee) throw new InvalidOperationException("Dış işçilik toplamı sözleşmedeki " + o.AgreedFee.ToString("N2") + " TL sınırını aşar.");
        var keyed = new Dictionary<string, TraceSelection>();
        foreach (var t in traces ?? new Dictionary<string, TraceSelection>())
            if (t.Key.Contains("|")) keyed[t.Key] = t.Value; else { keyed["Üretim sarfı|" + t.Key] = t.Value; keyed["Üretim firesi|" + t.Key] = t.Value; }
        reference = Clean(reference); var job = "OUT-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        var done = PostProduction(r, qty, o.WorkDepot, o.WorkDepot, date, keyed, job, id, reference.Length == 0 ? o.Number : reference);
        if (laborCost > 0)
            try { Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = done.Item1, Type = "Gider", Date = date, Party = o.Supplier, Amount = laborCost, Debit = o.ExpenseAccount, Credit = Payables, OutsideOrder = id, OutsideKind = "İşçilik", ProductionJob = job, DocumentNo = reference.Length == 0 ? o.Number : reference, Note = "Fason dış işçilik" + (o.CostCenter == null ? "" : " / " + o.CostCenter) }); }
            catch { Entries.RemoveAll(x => x.Group == done.Item1); throw; }
        var j = new ProductionJob { Id = job, Recipe = r.Id, Product = r.Product, Qty = qty, From = o.WorkDepot, To = o.WorkDepot, Due = date, Date = date, Group = done.Item1, MaterialCost = done.Item2, LaborCost = laborCost, OutsideOrder = id, Reference = reference, TraceChoices = keyed };
        j.WasteQuantity = Needs(r, qty).Sum(x => x.Item3);
        ProductionJobs.Add(j);
        int n = OutsideDeliveries.Count(x => x.Order == id) + 1;
        OutsideDeliveries.Add(new OutsideProtocol { Id = Guid.NewGuid().ToString("N"), Number = o.Number + "/" + n, Order = id, Job = job, Qty = qty, Date = date, Materials = Needs(r, qty).Where(x => x.Item2 > 0).Select(x => new OutsideMaterial { Item = x.Item1.Item, Qty = x.Item2, Date = date }).ToList(), Scrap = Needs(r, qty).Where(x => x.Item3 > 0).Select(x => new OutsideMaterial { Item = x.Item1.Item, Qty = x.Item3, Date = date }).ToList() });
        if (laborCost > 0) OutsideCosts.Add(new OutsideCost { Id = Guid.NewGuid().ToString("N"), Number = reference.Length == 0 ? o.Number + "/" + n : reference, Order = id, Job = job, Amount = laborCost, Date = date, Reference = reference });
        OutsideTotals(id);
        return j;
    }
    public List<OutsideMaterialStatus> OutsideMaterials(string id)
    {
        var o = Outside(id); var r = Recipe(o.Recipe); var all = ProductionRecipeMaterialTotals(o.Recipe, o.Qty);
        decimal left = o.Qty - OutsideReceived(id); var rest = left > 0 ? ProductionRecipeMaterialTotals(o.Recipe, left) : new Dictionary<string, decimal>();
        return r.Lines.Select(l =>
        {
            var s = new OutsideMaterialStatus { Item = l.Item, Planned = all.ContainsKey(l.Item) ? all[l.Item] : 0 };
            s.Sent = OutsideEntries(id).Where(x => x.OutsideKind == "Sevk" && x.Item == l.Item).Sum(x => x.Qty);
            s.Returned = MaterialReturn(id, l.Item);
            s.Used = OutsideEntries(id).Where(x => (x.Type == "Üretim sarfı" || x.Type == "Üretim firesi") && x.Item == l.Item).Sum(x => x.Qty);
            s.AtVendor = s.Sent - s.Returned - s.Used;
            s.Suggested = Math.Max(0, (rest.ContainsKey(l.Item) ? rest[l.Item] : 0) - s.AtVendor);
            return s;
        }).ToList();
    }
    public decimal OutsideReceived(string id) { return ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Sum(x => x.Qty); }
    public decimal OutsideFees(string id) { return OutsideCosts.Where(x => x.Order == id && !x.Cancelled).Sum(x => x.Amount); }
    /// <summary>Other expenses booked against the outside order (besides its labour fees).</summary>
    public decimal OutsideExpenses(string id) { return OutsideEntries(id).Where(x => x.Type == "Gider" && x.OutsideKind != "İşçilik").Sum(x => x.Amount); }
    /// <summary>The value of the material still at the supplier, at the recipe's unit costs.</summary>
    public decimal OutsideMaterialDues(string id) { var r = Recipe(Outside(id).Recipe); return Qty2(OutsideMaterials(id).Sum(m => Math.Max(0, m.AtVendor) * r.Lines.First(l => l.Item == m.Item).UnitCost)); }
    public decimal OutsideTotalCost(string id) { return ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Sum(x => x.MaterialCost) + OutsideFees(id) + OutsideExpenses(id); }
    public List<OutsideMaterial> OutsideFinishedLines(string protocol) { var p = OutsideDeliveries.FirstOrDefault(x => x.Id == protocol); if (p == null) return new List<OutsideMaterial>(); var j = ProductionJobs.FirstOrDefault(x => x.Id == p.Job); return new List<OutsideMaterial> { new OutsideMaterial { Item = j == null ? null : j.Product, Qty = p.Qty, Date = p.Date } }; }
    public List<OutsideMaterial> OutsideScrapLines(string protocol) { var p = OutsideDeliveries.FirstOrDefault(x => x.Id == protocol); return p == null ? new List<OutsideMaterial>() : p.Scrap; }
    /// <summary>The movements, receipts and fees that stand on an outside order.</summary>
    public List<OutsideLink> OutsideLinks(string id)
    {
        var list = OutsideEntries(id).Where(x => x.OutsideKind == "Sevk" || x.OutsideKind == "İade").Select(x => new OutsideLink { Kind = x.OutsideKind == "Sevk" ? "Malzeme sevki" : "Malzeme dönüşü", Id = x.Id, Number = x.DocumentNo }).ToList();
        list.AddRange(ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Select(x => new OutsideLink { Kind = "Mamul dönüşü", Id = x.Id, Number = x.Reference }));
        list.AddRange(OutsideCosts.Where(x => x.Order == id && !x.Cancelled).Select(x => new OutsideLink { Kind = "Dış işçilik", Id = x.Id, Number = x.Number }));
        return list;
    }
    /// <summary>
    /// Cancels an outside order with everything that stands on it: receipts (with their fees) newest first, then material returns and
    /// shipments. Nothing changes when any step is refused. Answers the ids cancelled.
    /// </summary>
    public List<string> CancelOutsideOrderChain(string id, string reason, DateTime utc)
    {
        var o = ActiveOutside(id); var snapshot = WireJson.Encode(this); var ids = new List<string>();
        try
        {
            foreach (var j in ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).OrderByDescending(x => x.Date).ToList()) { CancelProduction(j.Id); ids.Add(j.Id); }
            foreach (var kind in new[] { "İade", "Sevk" })
                foreach (var e in OutsideEntries(id).Where(x => x.OutsideKind == kind).OrderByDescending(x => x.Date).ToList()) { RequireOpenPeriod(e.Date); Cancel(e.Id); ids.Add(e.Id); }
            o.Cancelled = true; ids.Add(o.Id); OutsideTotals(id);
            Admin("Fason sözleşmesi bağlı hareketleriyle iptal edildi", o.Number + (string.IsNullOrWhiteSpace(reason) ? "" : " / " + reason.Trim()));
        }
        catch { AcceptRemote(WireJson.Decode<BusinessData>(snapshot)); throw; }
        return ids;
    }
    /// <summary>Brings an outside order's running totals up to date from its movements, receipts and fees.</summary>
    void OutsideTotals(string id)
    {
        var o = OutsideOrders.FirstOrDefault(x => x.Id == id); if (o == null) return; var r = Recipes.FirstOrDefault(x => x.Id == o.Recipe);
        o.Sent = OutsideEntries(id).Where(x => x.OutsideKind == "Sevk").Sum(x => x.Qty); o.Returned = OutsideEntries(id).Where(x => x.OutsideKind == "İade").Sum(x => x.Qty);
        o.Received = OutsideReceived(id); o.MaterialCost = ProductionJobs.Where(x => x.OutsideOrder == id && !x.Cancelled).Sum(x => x.MaterialCost); o.ConversionCost = OutsideFees(id);
        o.ScrapValue = r == null ? 0 : Qty2(OutsideEntries(id).Where(x => x.Type == "Üretim firesi").Sum(x => x.Amount));
    }
    // The older contract form's calls, answered by the same rules.
    public OutsideOrder CreateOutsideOrder(string number, string supplier, string recipe, decimal qty, string from, string to, string expense, string center, decimal agreedFee, string order, string note) { return RecordOutsideContract(number, supplier, recipe, qty, from, to, expense, center, order, agreedFee, note); }
    public void SendOutsideMaterial(string id, string item, decimal qty, DateTime date, TraceSelection trace, bool returning) { if (returning) ReturnOutsideMaterial(date, id, item, qty); else ShipOutsideMaterial(date, id, item, qty, trace); }
    public ProductionJob ReceiveOutside(string id, decimal qty, DateTime date, decimal fee, string reference, Dictionary<string, TraceSelection> traces) { return ProduceForOutside(date, id, qty, traces, reference, fee); }
    public void CancelOutsideReceipt(string job) { var j = Job(job); if (string.IsNullOrEmpty(j.OutsideOrder)) throw new ArgumentException("Bu kayıt bir fason dönüşü değil."); CancelProduction(job); }
    public void CancelOutsideOrder(string id) { CancelOutsideOrderChain(id, null, DateTime.UtcNow); }

    // ---- technical service ----
    /// <summary>The service card of a card id, or of a service case id (the case's card).</summary>
    ServiceCard ServiceCardOf(string id)
    {
        var c = Services.FirstOrDefault(x => x.Id == id);
        if (c == null) { var sc = ServiceCases.FirstOrDefault(x => x.Id == id); if (sc != null && sc.CardId != null) c = Services.FirstOrDefault(x => x.Id == sc.CardId); }
        if (c == null) throw new ArgumentException("Servis kaydı bulunamadı: " + id); return c;
    }
    /// <summary>Whether a service (by case or card id) is assigned to the user: a case names them by id or by name, or the card's technician is their name.</summary>
    public bool ServiceAssignedTo(string id, string userId, string userName) { return ServiceCases.Any(x => (x.Id == id || x.CardId == id) && (x.TechnicianUserId == userId || x.Technician == userName)) || Services.Any(x => x.Id == id && x.Technician == userName); }
    /// <summary>The service case of a card (its newest one); a card without one gets its case under the card's id.</summary>
    ServiceCase CaseOf(string id)
    {
        var card = ServiceCardOf(id);
        var c = ServiceCases.Where(x => x.Id == id || x.CardId == id || x.CardId == card.Id).OrderByDescending(x => x.ReceivedUtc).FirstOrDefault();
        if (c == null) { c = new ServiceCase { Id = id, CardId = id, Technician = card.Technician, Status = string.IsNullOrEmpty(card.Status) ? "Kabul edildi" : card.Status }; ServiceCases.Add(c); }
        return c;
    }
    static string Text(string s, int max, string what) { s = Clean(s); if (s.Length > max) throw new ArgumentException(what + " en çok " + max + " karakter olabilir."); return s; }
    void AddCaseEvent(ServiceCase c, string kind, string state, string note, string actor) { c.History.Add(new ServiceEvent { Utc = UtcNow(), Kind = kind, State = state, Note = Clean(note), Actor = string.IsNullOrWhiteSpace(actor) ? Environment.UserName : actor.Trim() }); }
    static void RequireOpen(ServiceCard card) { if (card.Status == "Teslim edildi") throw new InvalidOperationException("Teslim edilmiş servis değiştirilemez; gerekiyorsa tekrar kabul açın."); }
    public void SetService(string id, string brand, string model, string accessories, string body, string technician)
    {
        var card = ServiceCardOf(id); RequireOpen(card); var c = CaseOf(id);
        card.Brand = Text(brand, 80, "Marka"); card.Model = Text(model, 80, "Model"); card.Accessories = Text(accessories, 300, "Aksesuar"); card.BodyCondition = Text(body, 300, "Fiziksel durum"); card.Technician = Text(technician, 120, "Teknisyen");
        if (card.Technician.Length > 0) c.Technician = card.Technician; AddCaseEvent(c, "Bilgi", card.Status, "Cihaz / teknisyen bilgisi güncellendi", null);
    }
    /// <summary>Changes the state of an open service (delivery has its own step) and keeps the note in its history; the same state only adds the note.</summary>
    public void SetServiceStatus(string id, string state, string note) { UpdateService(id, state, note, null, null); }
    public void UpdateService(string id, string state, string statusNote, string plainNote, string actor)
    {
        var card = ServiceCardOf(id); RequireOpen(card); var c = CaseOf(id);
        if (plainNote != null)
        {
            if (Clean(plainNote).Length == 0) throw new ArgumentException("Not boş olamaz.");
            AddCaseEvent(c, "Not", card.Status, Text(plainNote, 1000, "Not"), actor); return;
        }
        if (!ServiceStates.Contains(state) || state == "Teslim edildi") throw new ArgumentException("Geçerli bir servis durumu seçin; teslim ayrı kaydedilir.");
        var note = Text(statusNote, 1000, "Açıklama");
        if (state == card.Status && note.Length == 0) throw new ArgumentException("Durum aynı; eklemek için not yazın.");
        AddCaseEvent(c, state == card.Status ? "Not" : "Durum", state, note, actor);
        card.Status = state; c.Status = state;
    }
    /// <summary>Records a new quote version: the part/service lines and, when given, a separate labour line.</summary>
    public ServiceQuote AddServiceQuote(string id, List<DocumentLine> lines, decimal labor, decimal laborVat, bool laborIncluded)
    {
        var card = ServiceCardOf(id); RequireOpen(card); var c = CaseOf(id);
        lines = (lines ?? new List<DocumentLine>()).ToList();
        foreach (var l in lines) { Quantity(Item(l.Item), l.Qty); if (l.Price < 0 || l.Discount < 0 || l.Discount > 100 || l.VatRate < 0 || l.VatRate > 100) throw new ArgumentException("Fiyat, indirim ve KDV oranı geçerli olmalıdır."); RequireTrace(l.Item, Items.First(x => x.Id == l.Item).ServiceOnly ? null : l.Tracking, false); }
        if (labor < 0 || laborVat < 0 || laborVat > 100) throw new ArgumentException("İşçilik ücreti ve KDV oranı geçerli olmalıdır.");
        if (labor > 0) lines.Add(new DocumentLine { Item = null, Qty = 1, Price = labor, VatRate = laborVat, TaxIncluded = laborIncluded });
        if (lines.Count == 0) throw new ArgumentException("Teklife en az bir satır veya işçilik ekleyin.");
        var q = new ServiceQuote { Id = "TKL-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(), Version = c.Quotes.Count + 1, Lines = lines, CreatedUtc = UtcNow() };
        c.Quotes.Add(q); AddCaseEvent(c, "Teklif", "Onay bekliyor", "Teklif sürüm " + q.Version + ": " + lines.Sum(x => x.Total).ToString("N2") + " TL", null);
        card.Status = c.Status = "Onay bekliyor"; return q;
    }
    /// <summary>Records the customer's approval of the latest quote, with who approved it and through which channel.</summary>
    public void RecordServiceQuoteApproval(string id, string channel, string customer, string note)
    {
        var card = ServiceCardOf(id); RequireOpen(card); var c = CaseOf(id); var q = c.Quotes.LastOrDefault();
        if (q == null) throw new InvalidOperationException("Önce teklif oluşturun.");
        if (q.Approved) throw new InvalidOperationException("Son teklif zaten onaylanmış.");
        if (string.IsNullOrWhiteSpace(channel)) throw new ArgumentException("Onay kanalını seçin.");
        customer = Text(customer, 120, "Müşteri adı"); if (customer.Length == 0) throw new ArgumentException("Onay veren müşteri adını yazın.");
        q.Approved = true; q.ApprovedUtc = UtcNow(); q.CustomerName = customer; q.Channel = channel; q.Note = Text(note, 500, "Açıklama");
        AddCaseEvent(c, "Onay", "Onarımda", "Teklif sürüm " + q.Version + " onaylandı: " + customer + " / " + channel, null);
        card.Status = c.Status = "Onarımda";
    }
    /// <summary>
    /// Turns the approved quote into a sales document: parts leave the depot (with their serial/lot), the labour line is booked as
    /// service income; all against the customer. One document per approved quote.
    /// </summary>
    public void CreateServiceBill(string id, string number, string depot)
    {
        var card = ServiceCardOf(id); var c = CaseOf(id); var q = c.Quotes.LastOrDefault(x => x.Approved);
        if (q == null) throw new InvalidOperationException("Belge için müşterinin onayladığı teklif gerekli.");
        if (Entries.Any(x => !x.Cancelled && x.ServiceQuoteId == q.Id)) throw new InvalidOperationException("Bu teklifin belgesi zaten oluşturulmuş.");
        if (string.IsNullOrEmpty(card.Party)) throw new InvalidOperationException("Servis kaydında müşteri yok.");
        number = Clean(number); if (number.Length == 0) throw new ArgumentException("Belge numarası gerekli.");
        if (q.Lines.Any(l => l.Item != null && !Item(l.Item).ServiceOnly) && !IsDepot(depot)) throw new ArgumentException("Parça çıkış deposunu seçin.");
        RequireOpenPeriod(DateTime.Now);
        string group = Guid.NewGuid().ToString("N"); var posted = new List<Entry>();
        try
        {
            foreach (var l in q.Lines)
            {
                if (l.Item != null) posted.Add(Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Type = "Satış", Date = DateTime.Now, Party = card.Party, Item = l.Item, Qty = l.Qty, Price = l.Price, Discount = l.Discount, VatRate = l.VatRate, TaxIncluded = l.TaxIncluded, From = depot, Tracking = l.Tracking, DocumentNo = number, ServiceId = card.Id, ServiceQuoteId = q.Id, Note = "Servis " + id }));
                else { var t = l.Tax; posted.Add(Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Type = "Gelir", Date = DateTime.Now, Party = card.Party, Amount = t.Net + t.Vat, NetAmount = t.Net, VatAmount = t.Vat, VatRate = l.VatRate, TaxIncluded = l.TaxIncluded, Debit = Receivables, Credit = SalesAccount, DocumentNo = number, ServiceId = card.Id, ServiceQuoteId = q.Id, Note = "Servis işçiliği " + id })); }
            }
        }
        catch { foreach (var e in posted) Entries.Remove(e); throw; }
        AddCaseEvent(c, "Belge", card.Status, "Satış belgesi " + number, null);
    }
    /// <summary>Delivers the device: who took it and the warranty recorded. With a balance still open on its documents it needs the user's consent.</summary>
    public void DeliverService(string id, string recipient, int warrantyMonths, bool acceptOpenBalance)
    {
        var card = ServiceCardOf(id); RequireOpen(card); var c = CaseOf(id);
        recipient = Text(recipient, 120, "Teslim alan"); if (recipient.Length == 0) throw new ArgumentException("Teslim alan kişinin adını yazın.");
        if (warrantyMonths < 0 || warrantyMonths > 36) throw new ArgumentException("Garanti 0–36 ay olabilir.");
        decimal open = Entries.Where(x => x.ServiceId == card.Id && !x.Cancelled && (x.Type == "Satış" || x.Type == "Gelir" && x.ServiceQuoteId != null)).Select(DocumentKey).Distinct().Sum(k => DocumentBalance(k));
        if (open > 0 && !acceptOpenBalance) throw new InvalidOperationException("Serviste " + open.ToString("N2") + " TL açık borç var. Tahsil edin veya açık borçla teslimi onaylayın.");
        c.DeliveredTo = recipient; c.DeliveredUtc = UtcNow(); c.WarrantyMonths = warrantyMonths;
        AddCaseEvent(c, "Teslim", "Teslim edildi", "Teslim alan: " + recipient + (warrantyMonths > 0 ? " / " + warrantyMonths + " ay garanti" : "") + (open > 0 ? " / açık borç " + open.ToString("N2") + " TL" : ""), null);
        card.Status = c.Status = "Teslim edildi";
    }
    /// <summary>Adds a device photo (JPEG as Base64); at most 20 photos of up to 2 MB each.</summary>
    public void AddServicePhoto(string id, string base64)
    {
        ServiceCardOf(id); var c = CaseOf(id);
        if (string.IsNullOrEmpty(base64)) throw new ArgumentException("Fotoğraf boş.");
        byte[] bytes; try { bytes = Convert.FromBase64String(base64); } catch (FormatException) { throw new ArgumentException("Fotoğraf verisi okunamadı."); }
        if (bytes.Length > 2000000) throw new ArgumentException("Fotoğraf en fazla 2 MB olmalı.");
        if (c.Photos.Count >= 20) throw new InvalidOperationException("Bir servise en çok 20 fotoğraf eklenebilir.");
        c.Photos.Add(new ServicePhoto { Utc = UtcNow(), Base64 = base64 }); AddCaseEvent(c, "Fotoğraf", c.Status, "Fotoğraf eklendi", null);
    }
    /// <summary>Accepts a delivered device again as a new service card that points back to the earlier one.</summary>
    public ServiceCard ReopenService(string id, string fault)
    {
        var old = ServiceCardOf(id); if (old.Status != "Teslim edildi") throw new InvalidOperationException("Yalnız teslim edilmiş servis tekrar kabul edilir.");
        fault = Text(fault, 1000, "Arıza"); if (fault.Length == 0) throw new ArgumentException("Tekrar kabul için arızayı yazın.");
        var card = new ServiceCard { Id = "SRV-" + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant(), Party = old.Party, Device = old.Device, Serial = old.Serial, Brand = old.Brand, Model = old.Model, Accessories = old.Accessories, BodyCondition = old.BodyCondition, Technician = old.Technician, Fault = fault, Status = "Kabul edildi", ParentService = old.Id, Date = DateTime.Now };
        Services.Add(card); var c = new ServiceCase { Id = card.Id, CardId = card.Id, Technician = card.Technician };
        ServiceCases.Add(c); AddCaseEvent(c, "Tekrar kabul", "Kabul edildi", "Önceki servis: " + old.Id + " / " + fault, null);
        return card;
    }
}

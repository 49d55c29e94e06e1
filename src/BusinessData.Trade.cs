using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Newtonsoft.Json;

/// <summary>
/// Trade: requests, quotes and orders, sale and purchase documents, their history, payments and
/// advances set against documents, party statements, stock counts and serial/lot quality.
/// </summary>
public partial class BusinessData
{
    public List<StockQualityEvent> StockQualityEvents = new List<StockQualityEvent>();
    static readonly string[] AdvanceTypes = { "Müşteri avansı", "Tedarikçi avansı" };

    // ---- sale and purchase documents ----
    /// <summary>The next free number of a series: the highest "PREFIX-n" among documents and plans, plus one.</summary>
    public string NextDocumentNumber(string prefix = "BLG")
    {
        int max = 0, n;
        foreach (var x in Entries.Select(e => e.DocumentNo).Concat(Plans.Select(p => p.Number)))
            if (x != null && x.StartsWith(prefix + "-", StringComparison.Ordinal) && int.TryParse(x.Substring(prefix.Length + 1), out n) && n > max) max = n;
        return prefix + "-" + (max + 1).ToString("000000");
    }
    public DocTotal DocumentTotal(IEnumerable<DocumentLine> lines) { var t = new DocTotal(); foreach (var l in lines) { var x = l.Tax; t.Net += x.Net; t.Vat += x.Vat; } return t; }
    /// <summary>
    /// Records a sale or purchase document: one entry a line, all in one group (the document's key), from or into the
    /// given depot (the first depot when none is given). Either every line is recorded or none.
    /// </summary>
    public DocumentRecord SaveDocument(DocumentRecord r)
    {
        if (r == null) throw new ArgumentNullException("r");
        if (r.Type != "Satış" && r.Type != "Alış") throw new ArgumentException("Belge türü Satış veya Alış olmalı.");
        string number = (r.Number ?? "").Trim();
        if (number.Length == 0 || number.Length > 50) throw new ArgumentException("Belge numarası boş olamaz (en çok 50 karakter).");
        if (string.IsNullOrEmpty(r.Party)) throw new ArgumentException("Cari seçin.");
        Party(r.Party);
        if (r.Lines == null || r.Lines.Count == 0) throw new ArgumentException("Belgeye en az bir ürün satırı ekleyin.");
        bool sale = r.Type == "Satış"; string depot = string.IsNullOrEmpty(r.Depot) ? Warehouses.Select(w => w.Id).FirstOrDefault() ?? MainDepot : r.Depot;
        string key = Guid.NewGuid().ToString("N"); var posted = new List<Entry>();
        try
        {
            foreach (var l in r.Lines)
            {
                if (l.VatRate < 0 || l.VatRate > 100) throw new ArgumentException("KDV oranı 0–100 arasında olmalı.");
                RequireTrace(l.Item, l.Tracking, !sale);
                posted.Add(Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = key, Type = r.Type, Date = r.Date, DocumentNo = number, Party = r.Party, Item = l.Item, Qty = l.Qty, Price = l.Price, Discount = l.Discount, VatRate = l.VatRate, TaxIncluded = l.TaxIncluded, Tracking = l.Tracking, From = sale ? depot : null, To = sale ? null : depot, Note = r.Note }));
            }
        }
        catch { foreach (var e in posted) Entries.Remove(e); throw; }
        return new DocumentRecord { Id = key, Type = r.Type, Number = number, Date = r.Date, Party = r.Party, Depot = depot, Note = r.Note, Lines = r.Lines, Total = posted.Sum(x => x.NetAmount), GrossTotal = posted.Sum(x => x.Amount) };
    }
    public DocumentRecord PostDocument(string type, string number, string party, DateTime date, string depot, string note, List<DocumentLine> lines) { return SaveDocument(new DocumentRecord { Type = type, Number = number, Party = party, Date = date, Depot = string.IsNullOrEmpty(depot) ? null : depot, Note = note, Lines = lines }); }
    /// <summary>The entries of a document (same key), in the order they were recorded.</summary>
    public List<Entry> DocumentEntries(string key) { var list = Entries.Where(x => DocumentKey(x) == key).ToList(); if (list.Count == 0) throw new ArgumentException("Belge bulunamadı: " + key); return list; }
    /// <summary>What is still unpaid of a sale or purchase document.</summary>
    public decimal DocumentBalance(string key) { return GetDocumentHistory(key).Open; }
    IEnumerable<string> DocumentKeys() { return Entries.Where(x => x.Type == "Satış" || x.Type == "Alış").Select(DocumentKey).Distinct(); }
    /// <summary>Documents with something unpaid, as rows: key, party, kind, first amount, paid so far, open.</summary>
    public List<object[]> OpenDocuments() { return DocumentKeys().Select(GetDocumentHistory).Where(h => !h.Cancelled && h.Open > 0).OrderBy(h => h.Date).Select(h => new object[] { h.Key, h.PartyName, h.Kind, h.OriginalGross, h.ActiveGross + h.Refunded - h.Open, h.Open }).ToList(); }
    /// <summary>The settlements that stand, newest first, as rows: settlement id, document, amount, date.</summary>
    public List<object[]> PartialPayments() { return Settlements.Where(s => !s.Cancelled).OrderByDescending(s => s.Date).Select(s => new object[] { s.Id, s.Document, s.Amount, BusinessDay(s.Date).ToString("dd.MM.yyyy") }).ToList(); }
    /// <summary>
    /// The documents whose key, number or party holds the term, dated within the days given (both ends count), newest
    /// first and at most 750; cancelled documents only when asked for.
    /// </summary>
    public List<DocumentListItem> FindDocumentHistory(string term, DateTime from, DateTime to, bool includeCancelled)
    {
        term = (term ?? "").Trim();
        return DocumentKeys().Select(GetDocumentHistory).Where(h => (includeCancelled || !h.Cancelled) && BusinessDay(h.Date) >= from.Date && BusinessDay(h.Date) <= to.Date && (h.Key + " " + h.Number + " " + h.PartyName + " " + h.Party).IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0)
            .OrderByDescending(h => h.Date).Take(750).Select(h => new DocumentListItem { Key = h.Key, Type = h.Type, Number = h.Number, Party = h.Party, PartyName = h.PartyName, Date = h.Date, OriginalGross = h.OriginalGross, ActiveGross = h.ActiveGross, Open = h.Open, Cancelled = h.Cancelled }).ToList();
    }
    /// <summary>
    /// The sale and purchase documents that a record belongs to: a document key or line gives its document, a return
    /// or refund the document returned from, a payment or advance the documents it is set against.
    /// </summary>
    public List<string> HistoryDocumentKeys(string reference)
    {
        var keys = new List<string>();
        var s = Settlements.FirstOrDefault(x => x.Id == reference);
        if (s != null) keys.Add(s.Document);
        var e = Entries.FirstOrDefault(x => x.Id == reference);
        if (e == null) { if (DocumentKeys().Contains(reference)) keys.Add(reference); return keys.Distinct().ToList(); }
        var source = e;
        while (source != null && !string.IsNullOrEmpty(source.ReturnOf)) source = Entries.FirstOrDefault(x => x.Id == source.ReturnOf);
        if (source != null && (source.Type == "Satış" || source.Type == "Alış")) keys.Add(DocumentKey(source));
        string payment = string.IsNullOrEmpty(e.AdvanceOf) ? e.Id : e.AdvanceOf;
        keys.AddRange(Settlements.Where(x => x.Payment == payment).Select(x => x.Document));
        if (PaymentTypes.Contains(e.Type) && !string.IsNullOrEmpty(e.Group)) keys.AddRange(Entries.Where(x => x.Group == e.Group && (x.Type == "Satış" || x.Type == "Alış")).Select(DocumentKey));
        return keys.Distinct().ToList();
    }

    // ---- payments set against documents ----
    /// <summary>
    /// Why a payment cannot be set against a document, or null when it can: it must stand, the document must be an active
    /// sale (for a collection or customer advance) or purchase (for a payment or supplier advance) of the same party.
    /// </summary>
    public string PartyMismatchReason(string payment, string document)
    {
        var pay = Entries.FirstOrDefault(x => x.Id == payment);
        if (pay == null) return "Ödeme kaydı bulunamadı.";
        if (pay.Cancelled) return "İptal edilmiş ödeme eşleştirilemez.";
        var lines = Entries.Where(x => !x.Cancelled && (x.Type == "Satış" || x.Type == "Alış") && DocumentKey(x) == document).ToList();
        if (lines.Count == 0) return "Etkin satış veya alış belgesi bulunamadı.";
        bool inflow = pay.Type == "Tahsilat" || pay.Type == "Kart tahsilatı" || pay.Type == "Müşteri avansı";
        if (lines[0].Type != (inflow ? "Satış" : "Alış")) return inflow ? "Tahsilat yalnız satış belgesine eşleştirilir." : "Ödeme yalnız alış belgesine eşleştirilir.";
        if (lines.Any(x => x.Party != pay.Party)) return "Ödeme ve belge farklı carilere ait.";
        return null;
    }
    /// <summary>What of a payment or advance is not yet set against a document (or refunded); a cancelled one has nothing.</summary>
    public decimal Unallocated(string id)
    {
        var e = Find(id);
        if (!PaymentTypes.Contains(e.Type) && !AdvanceTypes.Contains(e.Type)) throw new ArgumentException("Seçilen kayıt bir tahsilat, ödeme veya avans değil: " + id);
        return e.Cancelled ? 0m : Math.Max(0m, Open(e));
    }
    /// <summary>Sets part or all of a collection or payment against a document; it may exceed neither what is free of the payment nor what is open on the document.</summary>
    public Settlement AllocateSettlement(string payment, string document, decimal amount, DateTime? date = null)
    {
        var pay = Find(payment);
        if (!PaymentTypes.Contains(pay.Type)) throw new ArgumentException("Yalnız tahsilat veya ödeme belgeye eşleştirilir.");
        if (amount <= 0) throw new ArgumentException("Eşleştirme tutarı sıfırdan büyük olmalı.");
        var reason = PartyMismatchReason(payment, document); if (reason != null) throw new ArgumentException(reason);
        decimal free = Unallocated(payment), open = DocumentBalance(document);
        if (amount > free) throw new ArgumentException("Eşleştirme, ödemenin boşta kalan " + free.ToString("N2") + " ₺ tutarını aşamaz.");
        if (amount > open) throw new ArgumentException("Eşleştirme, belgenin açık " + open.ToString("N2") + " ₺ tutarını aşamaz.");
        var s = new Settlement { Id = "STL-" + Guid.NewGuid().ToString("N"), Payment = payment, Document = document, Amount = amount, Date = date ?? DateTime.Now, CreatedUtc = UtcNow() };
        Settlements.Add(s);
        return s;
    }
    /// <summary>A payment or an advance set against a document.</summary>
    public Settlement Allocate(string payment, string document, decimal amount, DateTime date) { return AdvanceTypes.Contains(Find(payment).Type) ? ApplyAdvance(payment, document, amount, date) : AllocateSettlement(payment, document, amount, date); }
    /// <summary>Takes a settlement back; it stays listed as cancelled with its reason.</summary>
    public void CancelSettlement(string id, string code = null, string reason = null)
    {
        var s = Settlements.FirstOrDefault(x => x.Id == id); if (s == null) throw new ArgumentException("Eşleştirme bulunamadı: " + id);
        if (s.Cancelled) throw new InvalidOperationException("Bu eşleştirme zaten iptal edilmiş.");
        s.Cancelled = true; s.CancelCode = code; s.CancelReason = reason;
    }

    // ---- advances ----
    [JsonIgnore, ScriptIgnore] public List<Entry> AdvanceEntries { get { return Entries.Where(x => AdvanceTypes.Contains(x.Type)).ToList(); } }
    public static List<Entry> OrderDate(IEnumerable<Entry> entries) { return entries.OrderBy(x => x.Date).ThenBy(x => x.Id, StringComparer.Ordinal).ToList(); }
    /// <summary>An advance taken from a customer or given to a supplier, into or out of a cash box or bank.</summary>
    public Entry RecordAdvance(bool customer, string party, string finance, decimal amount, string note)
    {
        if (string.IsNullOrEmpty(party)) throw new ArgumentException("Cari seçin.");
        if (string.IsNullOrEmpty(finance)) throw new ArgumentException("Kasa veya banka hesabı seçin.");
        return Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = customer ? "Müşteri avansı" : "Tedarikçi avansı", Date = DateTime.Now, Party = party, FinanceAccount = finance, Amount = amount, Note = note ?? "" });
    }
    public Settlement AllocateAdvance(string id, string document, decimal amount) { return ApplyAdvance(id, document, amount); }
    /// <summary>Pays back (customer) or takes back (supplier) the unused part of an advance, through a cash box or bank.</summary>
    public Entry RefundAdvance(string id, string finance, decimal amount, string note = null) { return RefundAdvance(id, finance, amount, DateTime.Now, note); }
    public Entry RefundAdvance(string id, string finance, decimal amount, DateTime date, string note = null)
    {
        var advance = Find(id);
        if (!AdvanceTypes.Contains(advance.Type)) throw new ArgumentException("Seçilen kayıt bir avans değil: " + id);
        return Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = advance.Type == "Müşteri avansı" ? "Müşteri avans iadesi" : "Tedarikçi avans iadesi", AdvanceOf = id, Date = date, FinanceAccount = finance, Amount = amount, Note = note ?? "" });
    }
    /// <summary>Cancels a record (with its document) and notes the reason on it.</summary>
    public void CancelRecord(string id, string code = null, string reason = null)
    {
        Cancel(id);
        if (!string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(reason)) { var e = Find(id); e.Note = (string.IsNullOrEmpty(e.Note) ? "" : e.Note + " / ") + "İptal: " + ((code ?? "") + " " + (reason ?? "")).Trim(); }
    }
    /// <summary>Refunds of advances, newest first: the records whose reversal the advance page offers.</summary>
    public List<Entry> ReversalHistory() { return Entries.Where(x => !string.IsNullOrEmpty(x.AdvanceOf)).OrderByDescending(x => x.Date).ToList(); }

    // ---- requests, quotes and orders ----
    TradePlan Plan(string id) { var p = Plans.FirstOrDefault(x => x.Id == id); if (p == null) throw new ArgumentException("Belge bulunamadı: " + id); return p; }
    public TradePlan CreatePlan(string number, string kind, string stage, string party, DateTime date, string note, List<TradePlanLine> lines)
    {
        number = (number ?? "").Trim();
        if (number.Length == 0 || number.Length > 50) throw new ArgumentException("Belge numarası boş olamaz (en çok 50 karakter).");
        if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(stage)) throw new ArgumentException("Belge tipi ve aşama seçin.");
        Party(party);
        if (lines == null || lines.Count == 0) throw new ArgumentException("Belgeye en az bir ürün satırı ekleyin.");
        foreach (var l in lines) { var item = Item(l.Item); if (l.Qty <= 0 || !QuantityRules.Valid(l.Qty, item.Unit) || l.Price < 0 || l.Discount < 0 || l.Discount > 100 || l.VatRate < 0 || l.VatRate > 100) throw new ArgumentException(item.Name + ": miktar, fiyat, indirim veya KDV geçersiz."); if (string.IsNullOrEmpty(l.Id)) l.Id = Guid.NewGuid().ToString("N"); }
        var p = new TradePlan { Id = Guid.NewGuid().ToString("N"), Number = number, Kind = kind, Stage = stage, Party = party, Date = date, Note = note ?? "", Lines = lines, CreatedUtc = UtcNow() };
        p.LastUtc = p.CreatedUtc; Plans.Add(p); return p;
    }
    /// <summary>Approves a draft; its lines are fixed from then on.</summary>
    public void ApprovePlan(string id)
    {
        var p = Plan(id);
        if (p.Cancelled) throw new InvalidOperationException("İptal edilmiş belge onaylanamaz.");
        if (p.Approved) throw new InvalidOperationException("Belge zaten onaylı.");
        if (p.Lines.Count == 0) throw new InvalidOperationException("Satırı olmayan belge onaylanamaz.");
        p.Approved = true; p.LastUtc = UtcNow();
    }
    /// <summary>Cancels a plan, which stays listed; refused while a delivery or a next-stage document of it stands.</summary>
    public void CancelPlan(string id)
    {
        var p = Plan(id);
        if (p.Cancelled) throw new InvalidOperationException("Belge zaten iptal edilmiş.");
        if (Entries.Any(e => !e.Cancelled && e.OrderId == id)) throw new InvalidOperationException("Bu siparişe bağlı etkin teslim kaydı var; önce onu iptal edin.");
        if (Plans.Any(x => x.Parent == id && !x.Cancelled)) throw new InvalidOperationException("Devam belgesi olan plan iptal edilemez.");
        p.Cancelled = true; p.LastUtc = UtcNow();
    }
    /// <summary>Carries an approved request on to a quote, or a quote to an order, as a new draft with the same lines.</summary>
    public TradePlan ConvertPlan(string id, string number)
    {
        var source = Plan(id);
        if (!source.Approved || source.Cancelled || source.Stage == "Sipariş") throw new InvalidOperationException("Onaylı talep veya teklif seçin.");
        number = (number ?? "").Trim(); if (number.Length == 0) throw new ArgumentException("Yeni belge numarası girin.");
        var copy = WireJson.Clone(source);
        copy.Id = Guid.NewGuid().ToString("N"); copy.Number = number; copy.Date = DateTime.Today; copy.Parent = source.Id; copy.Stage = source.Stage == "Talep" ? "Teklif" : "Sipariş"; copy.Approved = false; copy.Cancelled = false; copy.CreatedUtc = copy.LastUtc = UtcNow();
        foreach (var l in copy.Lines) { l.SourceLine = l.Id; l.Id = Guid.NewGuid().ToString("N"); l.Delivered = 0; }
        Plans.Add(copy); return copy;
    }
    /// <summary>What is left to deliver of an order line beyond what was delivered outside the order's own documents.</summary>
    public decimal OrderRemaining(TradePlan p, TradePlanLine line) { return Math.Max(0m, RemainingOrder(p.Id, line.Id) - line.Delivered); }
    /// <summary>
    /// Delivers (sale) or receives (purchase) part of an approved order as one document; each line may take at most what
    /// is left of it, and a tracked item needs its serial/lot.
    /// </summary>
    public DocumentRecord FulfillOrder(string id, string number, DateTime date, string depot, Dictionary<string, decimal> quantities, Dictionary<string, TraceSelection> traces)
    {
        var p = Plan(id);
        if (!p.Approved || p.Cancelled || p.Stage != "Sipariş") throw new InvalidOperationException("Yalnız onaylı ve etkin sipariş teslim edilebilir.");
        var lines = new List<DocumentLine>(); var source = new List<TradePlanLine>();
        foreach (var l in p.Lines)
        {
            decimal q; if (quantities == null || !quantities.TryGetValue(l.Id, out q) || q <= 0) continue;
            if (q > RemainingOrder(p.Id, l.Id)) throw new InvalidOperationException("Sipariş kalanı aşılıyor: " + Name(Items, l.Item));
            var d = l.Document(q); TraceSelection t = null; if (traces != null) traces.TryGetValue(l.Id, out t); d.Tracking = t;
            lines.Add(d); source.Add(l);
        }
        if (lines.Count == 0) throw new ArgumentException("Teslim edilecek miktar girin.");
        var w = Warehouses.FirstOrDefault(x => x.Id == depot || x.Name == depot);
        var doc = SaveDocument(new DocumentRecord { Type = p.Kind == "Alış" ? "Alış" : "Satış", Number = number, Date = date, Party = p.Party, Depot = w == null ? depot : w.Id, Note = p.Number, Lines = lines });
        var posted = Entries.Where(x => x.Group == doc.Id).ToList();
        for (int i = 0; i < posted.Count; i++) { posted[i].OrderId = p.Id; posted[i].OrderLineId = source[i].Id; }
        p.LastUtc = UtcNow();
        return doc;
    }
    /// <summary>Approved, active orders as "id|number / party" choices.</summary>
    [JsonIgnore, ScriptIgnore] public List<string> Orders { get { return Plans.Where(x => x.Stage == "Sipariş" && x.Approved && !x.Cancelled).Select(x => x.Id + "|" + x.Number + " / " + Name(Parties, x.Party)).ToList(); } }
    [JsonIgnore, ScriptIgnore] public List<string> ActiveDepots { get { return Warehouses.Select(x => x.Id + "|" + x.Name).ToList(); } }
    [JsonIgnore, ScriptIgnore] public List<string> ActiveCostCenters { get { return CostCenters.Where(x => !string.IsNullOrWhiteSpace(x)).ToList(); } }
    /// <summary>A party as the party lists show it: "id | name".</summary>
    public string PartyRow(string id) { var p = Party(id); return p.Id + " | " + p.Name; }

    // ---- party statements ----
    /// <summary>The entries of a party, cancelled ones too, in date order.</summary>
    public List<Entry> PartyActivity(string party) { return OrderDate(Entries.Where(x => x.Party == party && !string.IsNullOrEmpty(party))); }
    /// <summary>
    /// A party's entries between two days (both count) with what each debits (the party owes more) or credits; the
    /// opening is the balance of the days before, read like Balance.
    /// </summary>
    public PartyLedgerResult PartyLedger(string party, DateTime from, DateTime to)
    {
        Party(party);
        var r = new PartyLedgerResult(); decimal running = 0;
        foreach (var e in PartyActivity(party).Where(x => !x.Cancelled))
        {
            decimal debit = PartyAccounts.Contains(e.Debit) ? e.Amount : 0m, credit = PartyAccounts.Contains(e.Credit) ? e.Amount : 0m; var day = BusinessDay(e.Date);
            if (day < from.Date) { r.Opening += debit - credit; continue; }
            if (day > to.Date) continue;
            if (r.Rows.Count == 0) running = r.Opening;
            running += debit - credit; r.Debit += debit; r.Credit += credit;
            r.Rows.Add(new PartyLedgerRow { Entry = e, Date = e.Date, Id = e.DocumentNo ?? e.Id, Type = e.Type, Note = e.Note, Debit = debit, Credit = credit, Balance = running });
        }
        r.Closing = r.Opening + r.Debit - r.Credit;
        return r;
    }
    public PartyLedgerResult PartyStatement(string party, DateTime from, DateTime to) { return PartyLedger(party, from, to); }
    /// <summary>The money movements of the cash boxes, banks and POS accounts, cancelled ones marked.</summary>
    [JsonIgnore, ScriptIgnore] public List<FinanceMovement> FinanceMovements
    {
        get
        {
            var cards = new HashSet<string>(FinanceCards.Select(x => x.Id)); var list = new List<FinanceMovement>();
            foreach (var e in Entries)
            {
                bool transfer = e.Type == "Banka yatırma" || e.Type == "Banka çekme";
                if (e.Debit != null && cards.Contains(e.Debit)) list.Add(new FinanceMovement { Id = e.Id, Account = e.Debit, Type = transfer ? "Transfer girişi" : "Para girişi", Date = e.Date, Amount = e.Amount, Note = e.Note, Cancelled = e.Cancelled });
                if (e.Credit != null && cards.Contains(e.Credit)) list.Add(new FinanceMovement { Id = e.Id, Account = e.Credit, Type = transfer ? "Transfer çıkışı" : "Para çıkışı", Date = e.Date, Amount = e.Amount, Note = e.Note, Cancelled = e.Cancelled });
            }
            return list;
        }
    }
    /// <summary>One CSV cell (semicolon separated).</summary>
    public string EscapeCsvCell(object value) { return CsvFormat.Cell(value); }

    // ---- stock count ----
    /// <summary>
    /// Brings an item's stock in a depot to the counted quantity with one count entry of the difference. Refused when the
    /// stock is no longer what the count screen showed (before), or when there is no difference.
    /// </summary>
    public Entry SetStockCount(string item, string depot, decimal before, decimal counted, string reason, string actor, TraceSelection trace)
    {
        var card = Item(item); if (card.ServiceOnly) throw new ArgumentException("Hizmet kartının stoku sayılmaz.");
        if (string.IsNullOrWhiteSpace(depot)) throw new ArgumentException("Depo seçin.");
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Sayım gerekçesi girin.");
        if (counted < 0) throw new ArgumentException("Sayılan miktar eksi olamaz.");
        decimal now = Stock(item, depot);
        if (now != before) throw new InvalidOperationException("Stok, sayım ekranı açıldıktan sonra değişti (" + now.ToString("0.###") + "). Yeniden sayın.");
        decimal diff = counted - now; if (diff == 0) throw new ArgumentException("Sayılan miktar kayıtlı stokla aynı; işlenecek fark yok.");
        return Post(new Entry { Id = Guid.NewGuid().ToString("N"), Type = diff > 0 ? "Stok sayım girişi" : "Stok sayım çıkışı", Date = DateTime.Now, Item = item, Qty = Math.Abs(diff), To = diff > 0 ? depot : null, From = diff > 0 ? null : depot, StockCountBefore = now, StockCountAfter = counted, StockCountActor = actor, Note = reason.Trim(), Tracking = trace });
    }
    public Entry CountStock(string item, string depot, decimal counted, string reason, TraceSelection trace) { return SetStockCount(item, depot, Stock(item, depot), counted, reason, Environment.UserName, trace); }
    /// <summary>A quantity that the item's unit allows (a serial-tracked item counts whole units).</summary>
    public bool ValidItemQuantity(string item, decimal qty) { var c = Items.FirstOrDefault(x => x.Id == item); return c != null && qty > 0 && QuantityRules.Valid(qty, c.Unit) && (TrackingMode(item) != "Seri" || qty == Math.Floor(qty)); }

    // ---- serial / lot and quality ----
    public string TrackingMode(string item) { var c = Items.FirstOrDefault(x => x.Id == item); return c == null || string.IsNullOrEmpty(c.TrackingMode) ? "Yok" : c.TrackingMode; }
    /// <summary>Sets how a card is tracked; only a card with no opening stock and no movement may change.</summary>
    public void SetTracking(string item, string mode)
    {
        if (!TrackingModes.Contains(mode)) throw new ArgumentException("Takip yöntemi Yok, Lot veya Seri olmalı.");
        var card = Item(item); if (card.ServiceOnly && mode != "Yok") throw new ArgumentException("Hizmet kartı seri / lot ile izlenmez.");
        if (card.Opening != 0 || Entries.Any(e => e.Item == item || e.Material == item)) throw new InvalidOperationException("Açılış stoku veya hareketi olan kartın takip yöntemi değiştirilemez.");
        card.TrackingMode = mode;
    }
    public bool QualityBlocked(string item, string key) { var last = StockQualityEvents.LastOrDefault(x => x.Item == item && x.Key == key); return last != null && last.Blocked; }
    /// <summary>Blocks (quarantine) or releases one serial/lot with a reason of at least five characters; no stock moves.</summary>
    public void SetQuality(string item, string key, bool blocked, string reason)
    {
        Item(item); reason = (reason ?? "").Trim(); key = (key ?? "").Trim();
        if (key.Length == 0) throw new ArgumentException("Seri / lot seçin.");
        if (reason.Length < 5) throw new ArgumentException("Gerekçe en az beş karakter olmalıdır.");
        if (QualityBlocked(item, key) == blocked) throw new InvalidOperationException(blocked ? "Bu seri / lot zaten bloke." : "Bu seri / lot zaten serbest.");
        StockQualityEvents.Add(new StockQualityEvent { Item = item, Key = key, Blocked = blocked, Reason = reason, Date = UtcNow(), Actor = Environment.UserName });
    }
    /// <summary>The parts of a selection: each serial or lot with its quantity.</summary>
    static IEnumerable<KeyValuePair<string, decimal>> TraceParts(TraceSelection t, decimal qty)
    {
        if (t == null) yield break;
        if (t.Lines != null && t.Lines.Count > 0) { foreach (var l in t.Lines) { var k = !string.IsNullOrWhiteSpace(l.SerialNo) ? l.SerialNo.Trim() : (l.LotNo ?? "").Trim(); if (k.Length > 0) yield return new KeyValuePair<string, decimal>(k, !string.IsNullOrWhiteSpace(l.SerialNo) ? 1m : l.Qty); } yield break; }
        if (t.Serials != null && t.Serials.Any(s => !string.IsNullOrWhiteSpace(s))) { foreach (var s in t.Serials.Where(s => !string.IsNullOrWhiteSpace(s))) yield return new KeyValuePair<string, decimal>(s.Trim(), 1m); yield break; }
        if (!string.IsNullOrWhiteSpace(t.Lot)) yield return new KeyValuePair<string, decimal>(t.Lot.Trim(), qty);
    }
    /// <summary>What each serial/lot of the tracked items holds in each depot, read from the entries that stand.</summary>
    public List<TraceStockRow> TraceStock()
    {
        var sums = new Dictionary<Tuple<string, string, string>, decimal>();
        Action<string, TraceSelection, decimal, string, int> add = (item, t, qty, depot, sign) => { if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(depot)) return; foreach (var p in TraceParts(t, qty)) { var k = Tuple.Create(item, p.Key, depot); decimal v; sums.TryGetValue(k, out v); sums[k] = v + sign * p.Value; } };
        foreach (var e in Entries.Where(x => !x.Cancelled))
        {
            add(e.Item, e.Tracking, e.Qty, e.To, 1); if (e.Type != "Üretim") add(e.Item, e.Tracking, e.Qty, e.From, -1);
            add(e.Material, e.MaterialTracking, e.MaterialQty, e.From, -1);
        }
        return sums.Where(x => x.Value != 0).Select(x => new TraceStockRow { Item = x.Key.Item1, Key = x.Key.Item2, Depot = x.Key.Item3, Qty = x.Value, Mode = TrackingMode(x.Key.Item1), Blocked = QualityBlocked(x.Key.Item1, x.Key.Item2) }).OrderBy(x => x.Item, StringComparer.Ordinal).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// The serial/lot of one unit of a tracked item for a document line (null for an untracked item). A sale takes the
    /// first free serial/lot in stock that is not blocked; a purchase asks for the new serial or lot number.
    /// </summary>
    public TraceSelection SelectTracking(string item, string purpose)
    {
        string mode = TrackingMode(item); if (mode == "Yok") return null;
        var card = Item(item); string key;
        if (purpose == "Satış")
        {
            var free = TraceStock().FirstOrDefault(x => x.Item == item && x.Qty > 0 && !x.Blocked);
            if (free == null) throw new InvalidOperationException(card.Name + ": satılabilir (bloke olmayan) seri / lot stoku yok.");
            key = free.Key;
        }
        else
        {
            key = AskTraceKey(card.Name + " / " + mode, mode == "Seri" ? "Yeni seri numarası" : "Lot numarası");
            if (key == null) return null;
        }
        var t = new TraceSelection { TrackingType = mode, Lot = mode == "Lot" ? key : null };
        if (mode == "Seri") t.Serials.Add(key);
        t.Lines.Add(new TraceSelectionLine { SerialNo = mode == "Seri" ? key : null, LotNo = mode == "Lot" ? key : null, Qty = 1m });
        return t;
    }
    static string AskTraceKey(string caption, string label)
    {
        using (var d = new Form { Text = caption, Width = 460, Height = 170, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false })
        {
            var name = new Label { Text = label, Left = 14, Top = 14, Width = 410 }; var box = new TextBox { Left = 14, Top = 40, Width = 410, MaxLength = 80 };
            var ok = new Button { Text = "Tamam", Left = 218, Top = 84, Width = 100, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Vazgeç", Left = 324, Top = 84, Width = 100, DialogResult = DialogResult.Cancel };
            d.Controls.AddRange(new Control[] { name, box, ok, cancel }); d.AcceptButton = ok; d.CancelButton = cancel;
            if (d.ShowDialog() != DialogResult.OK || box.Text.Trim().Length == 0) return null;
            return box.Text.Trim();
        }
    }

    // ---- technical service steps ----
    ServiceCase ServiceCaseOf(string id) { var c = ServiceCases.FirstOrDefault(x => x.Id == id) ?? ServiceCases.Where(x => x.CardId == id).OrderByDescending(x => x.ReceivedUtc).FirstOrDefault(); if (c == null) throw new ArgumentException("Servis kaydı bulunamadı: " + id); return c; }
    /// <summary>Adds a note to a service case's history without changing its state.</summary>
    public void AddServiceEvent(string id, string kind, string note)
    {
        var c = ServiceCaseOf(id); note = (note ?? "").Trim(); if (note.Length == 0) throw new ArgumentException("Not girin.");
        c.History.Add(new ServiceEvent { Utc = UtcNow(), Kind = kind, State = c.Status, Note = note, Actor = Environment.UserName });
    }
    /// <summary>Moves a service case to another state and notes it in its history (and on its card).</summary>
    public void SetServiceState(string id, string state, string note)
    {
        var c = ServiceCaseOf(id); if (!ServiceStates.Contains(state)) throw new ArgumentException("Servis durumunu listeden seçin.");
        c.Status = state; c.History.Add(new ServiceEvent { Utc = UtcNow(), Kind = "Durum", State = state, Note = (note ?? "").Trim(), Actor = Environment.UserName });
        var card = Services.FirstOrDefault(x => x.Id == c.CardId); if (card != null) card.Status = state;
    }
}

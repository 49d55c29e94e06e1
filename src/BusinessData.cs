using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

/// <summary>
/// The whole business: saved whole as JSON in the trial area's file and held by the server when signed in.
/// Lists start empty, so readers iterate them without null checks. Every sum and balance is read from
/// the entries that are not cancelled; a cancelled entry stays in the list with Cancelled set.
/// </summary>
public partial class BusinessData
{
    public string Business = "", Address = "";
    public List<PartyCard> Parties = new List<PartyCard>();
    public List<ItemCard> Items = new List<ItemCard>();
    public List<Entry> Entries = new List<Entry>();
    public List<WarehouseCard> Warehouses = new List<WarehouseCard>();
    public List<FinanceCard> FinanceCards = new List<FinanceCard>();
    public List<CashShift> CashShifts = new List<CashShift>();
    public List<LedgerAccount> Chart = new List<LedgerAccount>();
    public List<string> CostCenters = new List<string>();
    public List<CartDraft> Drafts = new List<CartDraft>();
    public EDocumentSettings EDocumentSettings = new EDocumentSettings();
    public List<EDocumentRecord> EDocuments = new List<EDocumentRecord>();
    public List<ProductionJob> ProductionJobs = new List<ProductionJob>();
    public List<ServiceCase> ServiceCases = new List<ServiceCase>();
    public List<ServiceCard> Services = new List<ServiceCard>();
    public List<Settlement> Settlements = new List<Settlement>();
    /// <summary>The item cards under the name the label and product pages use.</summary>
    [JsonIgnore, ScriptIgnore] public List<ItemCard> Products { get { return Items; } }

    /// <summary>The depot that holds an item card's opening stock and that sales leave from unless told otherwise.</summary>
    public const string MainDepot = "Merkez";
    /// <summary>The accounts that the typed entries post to. A party's balance is read from the four party accounts.</summary>
    public const string Receivables = "120 Cari", Payables = "320 Tedarikçi", Goods = "153 Ticari Mallar", SalesAccount = "600 Yurt içi satışlar", SalesReturns = "610 Satıştan iadeler", CustomerAdvances = "340 Alınan sipariş avansları", SupplierAdvances = "159 Verilen sipariş avansları", CashAccount = "100 Kasa", BankAccount = "102 Banka";
    static readonly string[] PartyAccounts = { Receivables, Payables, CustomerAdvances, SupplierAdvances };
    static readonly string[] PaymentTypes = { "Tahsilat", "Kart tahsilatı", "Ödeme", "Tediye" };

    /// <summary>The calendar day of a stored time: a UTC time is first turned to local time, any other is taken as stored.</summary>
    public static DateTime BusinessDay(DateTime value) { return (value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value).Date; }
    /// <summary>The time stamp of a change, in UTC to the whole millisecond, so that it stays the same through every JSON copy.</summary>
    public static DateTime UtcNow() { var now = DateTime.UtcNow; return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc); }

    /// <summary>Writes the business to the file through a temporary file beside it, so a failed write never leaves half a file.</summary>
    public void Save(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Kayıt dosyası belirtilmedi.");
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".tmp";
        File.WriteAllText(temp, WireJson.Encode(this), new System.Text.UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }

    public PartyCard Party(string id) { var p = Parties.FirstOrDefault(x => x.Id == id); if (p == null) throw new ArgumentException("Cari kart bulunamadı: " + id); return p; }
    /// <summary>The card's name, or the id itself when no card has it (an empty text for no id).</summary>
    public string Name(IEnumerable<PartyCard> cards, string id) { var c = cards.FirstOrDefault(x => x.Id == id); return c != null ? c.Name : id ?? ""; }
    public string Name(IEnumerable<ItemCard> cards, string id) { var c = cards.FirstOrDefault(x => x.Id == id); return c != null ? c.Name : id ?? ""; }

    /// <summary>
    /// The net of an account: what is posted to its debit less what is posted to its credit. The cash and bank ledger
    /// accounts also gather their cash boxes and bank accounts (finance cards of kind "Kasa" and "Banka").
    /// </summary>
    public decimal Account(string id)
    {
        var ids = new HashSet<string>(FinanceCards.Where(c => (id == CashAccount && c.Kind == "Kasa") || (id == BankAccount && c.Kind == "Banka")).Select(c => c.Id)) { id };
        return Entries.Where(e => !e.Cancelled).Sum(e => (e.Debit != null && ids.Contains(e.Debit) ? e.Amount : 0m) - (e.Credit != null && ids.Contains(e.Credit) ? e.Amount : 0m));
    }
    /// <summary>What the party owes the business (negative: what the business owes the party), over the party accounts.</summary>
    public decimal Balance(string party) { return Entries.Where(e => !e.Cancelled && e.Party == party && !string.IsNullOrEmpty(party)).Sum(e => (PartyAccounts.Contains(e.Debit) ? e.Amount : 0m) - (PartyAccounts.Contains(e.Credit) ? e.Amount : 0m)); }
    /// <summary>
    /// The quantity of an item in a depot: the card's opening stock in the main depot, plus what the entries move in (To)
    /// less what they move out (From; a production entry's From is its material's depot), less the material that production takes from the depot, and the stock moves recorded
    /// on their own (not read from an entry, such as an opening stock decision).
    /// </summary>
    public decimal Stock(string item, string depot)
    {
        var card = Items.FirstOrDefault(x => x.Id == item);
        decimal q = card != null && depot == MainDepot ? card.Opening : 0m;
        foreach (var e in Entries) if (!e.Cancelled)
        {
            if (e.Item == item) { if (e.To == depot) q += e.Qty; if (e.From == depot && e.Type != "Üretim") q -= e.Qty; }
            if (e.Material == item && e.From == depot) q -= e.MaterialQty;
        }
        foreach (var m in StockMoves) if (m.Item == item && string.IsNullOrEmpty(m.Entry)) { if (m.To == depot) q += m.Qty; if (m.From == depot) q -= m.Qty; }
        return q;
    }
    public IEnumerable<string> LedgerAccountIds() { return Chart.Select(x => x.Id).Concat(FinanceCards.Select(x => x.Id)).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal); }
    /// <summary>The key of the document an entry belongs to: its group, or the entry itself when it has none.</summary>
    public string DocumentKey(Entry e) { return string.IsNullOrEmpty(e.Group) ? e.Id : e.Group; }

    Entry Find(string id) { var e = Entries.FirstOrDefault(x => x.Id == id); if (e == null) throw new ArgumentException("Kayıt bulunamadı: " + id); return e; }
    ItemCard Item(string id) { var i = Items.FirstOrDefault(x => x.Id == id); if (i == null) throw new ArgumentException("Ürün kartı bulunamadı: " + id); return i; }
    string MoneyAccount(string given, string kind) { if (!string.IsNullOrWhiteSpace(given)) { if (!FinanceCards.Any(x => x.Id == given) && !Chart.Any(x => x.Id == given)) throw new ArgumentException("Finans hesabı bulunamadı: " + given); return given; } var c = FinanceCards.FirstOrDefault(x => x.Kind == kind); return c != null ? c.Id : kind == "Banka" ? BankAccount : CashAccount; }
    static decimal Round(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

    /// <summary>
    /// Records one entry after the rules of its type: the party, item, depots and accounts must exist, quantities and
    /// amounts must be positive, stock may not go below zero, a return may not exceed what is left of its source, and
    /// each known type gets its debit and credit accounts. Sales and purchases are priced from Qty, Price, Discount (%)
    /// and VAT like a document line. Nothing is changed when a rule fails.
    /// </summary>
    public Entry Post(Entry e)
    {
        if (e == null) throw new ArgumentNullException("e");
        if (string.IsNullOrWhiteSpace(e.Id)) e.Id = Guid.NewGuid().ToString("N");
        if (Entries.Any(x => x.Id == e.Id)) throw new ArgumentException("Bu kayıt kimliği zaten var: " + e.Id);
        if (string.IsNullOrWhiteSpace(e.Type)) throw new ArgumentException("İşlem türü boş olamaz.");
        if (e.Date == DateTime.MinValue) e.Date = DateTime.Now;
        RequireOpenPeriod(e.Date);
        if (e.Qty < 0 || e.Amount < 0 || e.Price < 0 || e.MaterialQty < 0) throw new ArgumentException("Miktar ve tutar eksi olamaz.");
        if (e.Discount < 0 || e.Discount > 100) throw new ArgumentException("İndirim oranı 0–100 arasında olmalı.");
        if (!string.IsNullOrEmpty(e.Party)) Party(e.Party);
        Entry source = null;
        switch (e.Type)
        {
            case "Satış":
            case "Alış":
                {
                    bool sale = e.Type == "Satış";
                    if (string.IsNullOrEmpty(e.Party)) throw new ArgumentException("Cari seçin.");
                    var item = Item(e.Item); Quantity(item, e.Qty);
                    if (sale) { if (string.IsNullOrEmpty(e.From)) e.From = MainDepot; e.To = null; } else { if (string.IsNullOrEmpty(e.To)) e.To = MainDepot; e.From = null; }
                    if (item.ServiceOnly) { if (!sale) throw new ArgumentException("Hizmet kartına mal kabulü yapılamaz."); e.From = null; }
                    if (e.Price > 0 || e.Amount == 0)
                    {
                        var t = new DocumentLine { Item = e.Item, Qty = e.Qty, Price = e.Price, Discount = e.Discount, VatRate = e.VatRate, TaxIncluded = e.TaxIncluded }.Tax;
                        e.NetAmount = t.Net; e.VatAmount = t.Vat; e.Amount = t.Net + t.Vat;
                    }
                    else if (e.NetAmount == 0) e.NetAmount = e.Amount - e.VatAmount;
                    e.Debit = sale ? Receivables : Goods; e.Credit = sale ? SalesAccount : Payables;
                    break;
                }
            case "Satış iadesi":
            case "Alış iadesi":
                {
                    bool sale = e.Type == "Satış iadesi";
                    source = Find(e.ReturnOf);
                    if (source.Type != (sale ? "Satış" : "Alış") || source.Cancelled) throw new ArgumentException("İade edilecek etkin " + (sale ? "satış" : "alış") + " kaydını seçin.");
                    if (e.Qty <= 0) throw new ArgumentException("İade miktarı sıfırdan büyük olmalı.");
                    decimal left = source.Qty - Entries.Where(x => !x.Cancelled && x.ReturnOf == source.Id && x.Type == e.Type).Sum(x => x.Qty);
                    if (e.Qty > left) throw new ArgumentException("İade miktarı kalan " + left.ToString("0.###") + " miktarı aşamaz.");
                    e.Item = source.Item; e.Party = source.Party; e.Price = source.Price; e.Discount = source.Discount; e.VatRate = source.VatRate; e.TaxIncluded = source.TaxIncluded;
                    if (sale) { e.To = source.From; e.From = null; } else { e.From = source.To; e.To = null; }
                    if (e.Tracking == null) e.Tracking = source.Tracking;
                    bool whole = e.Qty == left;
                    decimal done = Entries.Where(x => !x.Cancelled && x.ReturnOf == source.Id && x.Type == e.Type).Sum(x => x.Amount), doneNet = Entries.Where(x => !x.Cancelled && x.ReturnOf == source.Id && x.Type == e.Type).Sum(x => x.NetAmount);
                    e.Amount = whole ? source.Amount - done : Round(source.Amount * e.Qty / source.Qty);
                    e.NetAmount = whole ? source.NetAmount - doneNet : Round(source.NetAmount * e.Qty / source.Qty);
                    e.VatAmount = e.Amount - e.NetAmount;
                    e.Debit = sale ? SalesReturns : Payables; e.Credit = sale ? Receivables : Goods;
                    break;
                }
            case "Tahsilat":
            case "Kart tahsilatı":
            case "Ödeme":
            case "Tediye":
                {
                    bool inflow = e.Type != "Ödeme" && e.Type != "Tediye";
                    if (string.IsNullOrEmpty(e.Party) && e.Type != "Kart tahsilatı") throw new ArgumentException("Cari seçin.");
                    Positive(e.Amount);
                    e.FinanceAccount = MoneyAccount(e.FinanceAccount, e.Type == "Kart tahsilatı" ? "POS" : "Kasa");
                    e.Debit = inflow ? e.FinanceAccount : Payables; e.Credit = inflow ? Receivables : e.FinanceAccount;
                    break;
                }
            case "Müşteri avansı":
            case "Tedarikçi avansı":
                {
                    bool customer = e.Type == "Müşteri avansı";
                    if (string.IsNullOrEmpty(e.Party)) throw new ArgumentException("Cari seçin.");
                    Positive(e.Amount);
                    e.FinanceAccount = MoneyAccount(e.FinanceAccount, "Kasa");
                    e.Debit = customer ? e.FinanceAccount : SupplierAdvances; e.Credit = customer ? CustomerAdvances : e.FinanceAccount;
                    break;
                }
            case "Müşteri avans iadesi":
            case "Tedarikçi avans iadesi":
                {
                    bool customer = e.Type == "Müşteri avans iadesi";
                    source = Find(e.AdvanceOf);
                    if (source.Type != (customer ? "Müşteri avansı" : "Tedarikçi avansı") || source.Cancelled) throw new ArgumentException("İade edilecek etkin avansı seçin.");
                    Positive(e.Amount);
                    if (e.Amount > AdvanceRemaining(source.Id)) throw new ArgumentException("İade, avansın kullanılmayan " + AdvanceRemaining(source.Id).ToString("N2") + " ₺ tutarını aşamaz.");
                    e.Party = source.Party;
                    e.FinanceAccount = MoneyAccount(string.IsNullOrWhiteSpace(e.FinanceAccount) ? source.FinanceAccount : e.FinanceAccount, "Kasa");
                    e.Debit = customer ? CustomerAdvances : e.FinanceAccount; e.Credit = customer ? e.FinanceAccount : SupplierAdvances;
                    break;
                }
            case "İade ödemesi":
            case "Tedarikçi iade tahsilatı":
                {
                    bool customer = e.Type == "İade ödemesi";
                    source = Find(e.ReturnOf);
                    if (source.Type != (customer ? "Satış iadesi" : "Alış iadesi") || source.Cancelled) throw new ArgumentException("Para iadesine konu etkin iade kaydını seçin.");
                    Positive(e.Amount);
                    decimal left = source.Amount - Entries.Where(x => !x.Cancelled && x.ReturnOf == source.Id && x.Type == e.Type).Sum(x => x.Amount);
                    if (e.Amount > left) throw new ArgumentException("Para iadesi, iadenin kalan " + left.ToString("N2") + " ₺ tutarını aşamaz.");
                    e.Party = source.Party;
                    e.FinanceAccount = MoneyAccount(e.FinanceAccount, "Kasa");
                    e.Debit = customer ? Receivables : e.FinanceAccount; e.Credit = customer ? e.FinanceAccount : Payables;
                    break;
                }
            case "Banka yatırma":
            case "Banka çekme":
                {
                    Positive(e.Amount);
                    e.CashAccount = MoneyAccount(e.CashAccount, "Kasa"); e.BankAccount = MoneyAccount(e.BankAccount, "Banka");
                    if (e.Type == "Banka yatırma") { e.Debit = e.BankAccount; e.Credit = e.CashAccount; } else { e.Debit = e.CashAccount; e.Credit = e.BankAccount; }
                    break;
                }
            case "Gelir":
            case "Gider":
            case "Muhasebe fişi":
                Positive(e.Amount);
                if (string.IsNullOrWhiteSpace(e.Debit) || string.IsNullOrWhiteSpace(e.Credit)) throw new ArgumentException("Borç ve alacak hesabı seçin.");
                if (e.Debit == e.Credit) throw new ArgumentException("Borç ve alacak hesabı aynı olamaz.");
                break;
            case "Depo transferi":
                {
                    var item = Item(e.Item); Quantity(item, e.Qty);
                    if (string.IsNullOrEmpty(e.From) || string.IsNullOrEmpty(e.To)) throw new ArgumentException("Kaynak ve hedef depo seçin.");
                    if (e.From == e.To) throw new ArgumentException("Kaynak ve hedef depo aynı olamaz.");
                    if (string.IsNullOrEmpty(e.OutsideOrder)) RequireTrace(e.Item, e.Tracking, false);
                    break;
                }
            case "Stok sayım girişi":
            case "Stok sayım çıkışı":
                {
                    var item = Item(e.Item); Quantity(item, e.Qty);
                    if (e.Type == "Stok sayım girişi") { if (string.IsNullOrEmpty(e.To)) e.To = MainDepot; e.From = null; } else { if (string.IsNullOrEmpty(e.From)) e.From = MainDepot; e.To = null; }
                    break;
                }
            case "Üretim":
                {
                    var item = Item(e.Item); Quantity(item, e.Qty);
                    if (string.IsNullOrEmpty(e.To)) e.To = MainDepot;
                    if (!string.IsNullOrEmpty(e.Material)) { var m = Item(e.Material); Quantity(m, e.MaterialQty); if (e.Material == e.Item) throw new ArgumentException("Mamul kendi hammaddesi olamaz."); if (string.IsNullOrEmpty(e.From)) e.From = MainDepot; }
                    else e.From = null;
                    break;
                }
            default:
                if (!string.IsNullOrEmpty(e.Item)) Item(e.Item);
                if (!string.IsNullOrEmpty(e.Material)) Item(e.Material);
                break;
        }
        foreach (var depot in new[] { e.From, e.To }) if (!string.IsNullOrEmpty(depot) && (!string.IsNullOrEmpty(e.Item) || !string.IsNullOrEmpty(e.Material)) && Warehouses.Count > 0 && !Warehouses.Any(w => w.Id == depot)) throw new ArgumentException("Depo bulunamadı: " + depot);
        Entries.Add(e);
        try { CheckStock(e); } catch { Entries.Remove(e); throw; }
        return e;
    }
    static void Positive(decimal amount) { if (amount <= 0) throw new ArgumentException("Tutar sıfırdan büyük olmalı."); }
    static void Quantity(ItemCard item, decimal qty)
    {
        if (qty <= 0) throw new ArgumentException("Miktar sıfırdan büyük olmalı.");
        if (!QuantityRules.Valid(qty, item.Unit)) throw new ArgumentException(item.Name + ": " + item.Unit + " için en çok " + QuantityRules.Places(item.Unit) + " ondalık girilebilir.");
    }
    /// <summary>Throws when the entry leaves a goods item below zero in a depot that it takes from.</summary>
    void CheckStock(Entry e)
    {
        foreach (var pair in new[] { new { Item = e.Item, Depot = e.From }, new { Item = e.Material, Depot = e.From }, new { Item = e.Item, Depot = e.To } })
        {
            if (string.IsNullOrEmpty(pair.Item) || string.IsNullOrEmpty(pair.Depot)) continue;
            var card = Items.FirstOrDefault(x => x.Id == pair.Item);
            if (card == null || card.ServiceOnly) continue;
            if (Stock(pair.Item, pair.Depot) < 0) throw new InvalidOperationException("Yeterli stok yok: " + card.Name + " / " + pair.Depot + ".");
        }
    }

    /// <summary>
    /// Cancels an entry together with the other entries of its document (same group). Refused when it is already
    /// cancelled, when a return, refund or settlement that still stands depends on it, or when taking its stock back
    /// would leave an item below zero.
    /// </summary>
    public void Cancel(string id)
    {
        var e = Find(id);
        if (e.Cancelled) throw new InvalidOperationException("Bu kayıt zaten iptal edilmiş.");
        RequireOpenPeriod(e.Date);
        var group = string.IsNullOrEmpty(e.Group) ? new List<Entry> { e } : Entries.Where(x => x.Group == e.Group && !x.Cancelled).ToList();
        var ids = new HashSet<string>(group.Select(x => x.Id)); var key = DocumentKey(e);
        if (Entries.Any(x => !x.Cancelled && !ids.Contains(x.Id) && ((x.ReturnOf != null && ids.Contains(x.ReturnOf)) || (x.AdvanceOf != null && ids.Contains(x.AdvanceOf)))))
            throw new InvalidOperationException("Bu kayda bağlı iade veya avans hareketi var; önce onu iptal edin.");
        if (Settlements.Any(s => !s.Cancelled && (ids.Contains(s.Payment) || s.Document == key && group.Any(x => x.Type == "Satış" || x.Type == "Alış"))))
            throw new InvalidOperationException("Bu kayda bağlı ödeme eşleştirmesi var; önce eşleştirmeyi kaldırın.");
        foreach (var x in group) x.Cancelled = true;
        try { foreach (var x in group) CheckStock(new Entry { Item = x.Item, Material = x.Material, From = x.To, To = x.From, Cancelled = true }); }
        catch (InvalidOperationException) { foreach (var x in group) x.Cancelled = false; throw new InvalidOperationException("İptal sonrası stok eksiye düşer; önce çıkan stoku iptal edin."); }
    }

    /// <summary>
    /// The entry form's record: builds the entry of the chosen type from the form's fields (its unit price
    /// carries no separate VAT), posts it and answers the
    /// notice to show. The reference becomes the document number.
    /// </summary>
    public string Add(string kind, string reference, string type, DateTime date, string party, string item, string from, string to, string material, string debit, string credit, decimal qty, decimal price, decimal amount, decimal materialQty, TraceSelection trace, TraceSelection materialTrace, string note, string money, string cashAccount, string bankAccount)
    {
        if (kind != type) throw new InvalidOperationException("İşlem türü değiştirilemez.");
        var e = new Entry { Id = Guid.NewGuid().ToString("N"), Type = type, Date = date == DateTime.MinValue ? DateTime.Now : date, DocumentNo = string.IsNullOrWhiteSpace(reference) ? null : reference, Party = Blank(party), Item = Blank(item), From = Blank(from), To = Blank(to), Material = Blank(material), Debit = Blank(debit), Credit = Blank(credit), Qty = qty, Price = price, Amount = amount, MaterialQty = materialQty, Tracking = trace, MaterialTracking = materialTrace, Note = note ?? "", FinanceAccount = Blank(money), CashAccount = Blank(cashAccount), BankAccount = Blank(bankAccount) };
        Post(e);
        return type + " kaydedildi" + (e.DocumentNo == null ? "" : ": " + e.DocumentNo) + " / " + e.Amount.ToString("N2") + " ₺";
    }
    static string Blank(string s) { return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }

    /// <summary>
    /// Checks the whole business before it is saved: ids present and unique, entries naming cards that exist,
    /// no negative amounts, no goods item below zero in any depot, no payment or advance set against documents
    /// for more than it holds. Throws InvalidOperationException naming the first fault.
    /// </summary>
    public void Validate()
    {
        Unique(Parties.Select(x => x.Id), "cari kart"); Unique(Items.Select(x => x.Id), "ürün kartı"); Unique(Entries.Select(x => x.Id), "kayıt");
        Unique(Warehouses.Select(x => x.Id), "depo"); Unique(FinanceCards.Select(x => x.Id), "finans hesabı"); Unique(CashShifts.Select(x => x.Id), "kasa vardiyası"); Unique(Settlements.Select(x => x.Id), "ödeme eşleştirmesi");
        var parties = new HashSet<string>(Parties.Select(x => x.Id)); var items = new HashSet<string>(Items.Select(x => x.Id));
        foreach (var e in Entries)
        {
            if (string.IsNullOrWhiteSpace(e.Type)) throw new InvalidOperationException("Türü olmayan kayıt: " + e.Id);
            if (e.Amount < 0 || e.Qty < 0 || e.MaterialQty < 0) throw new InvalidOperationException("Eksi tutarlı veya miktarlı kayıt: " + e.Id);
            if (!string.IsNullOrEmpty(e.Party) && !parties.Contains(e.Party)) throw new InvalidOperationException("Kayıt " + e.Id + " olmayan bir cariye bağlı: " + e.Party);
            if (!string.IsNullOrEmpty(e.Item) && !items.Contains(e.Item)) throw new InvalidOperationException("Kayıt " + e.Id + " olmayan bir ürüne bağlı: " + e.Item);
            if (!string.IsNullOrEmpty(e.Material) && !items.Contains(e.Material)) throw new InvalidOperationException("Kayıt " + e.Id + " olmayan bir hammaddeye bağlı: " + e.Material);
        }
        var stock = new Dictionary<Tuple<string, string>, decimal>();
        Action<string, string, decimal> move = (item, depot, q) => { if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(depot)) return; var k = Tuple.Create(item, depot); decimal v; stock.TryGetValue(k, out v); stock[k] = v + q; };
        foreach (var i in Items) move(i.Id, MainDepot, i.Opening);
        foreach (var e in Entries.Where(x => !x.Cancelled)) { move(e.Item, e.To, e.Qty); move(e.Item, e.From, -e.Qty); move(e.Material, e.From, -e.MaterialQty); }
        foreach (var m in StockMoves.Where(x => string.IsNullOrEmpty(x.Entry))) { move(m.Item, m.To, m.Qty); move(m.Item, m.From, -m.Qty); }
        var goods = Items.Where(x => !x.ServiceOnly).ToDictionary(x => x.Id, x => x.Name);
        var depots = new HashSet<string>(Warehouses.Select(w => w.Id).Concat(Entries.SelectMany(x => new[] { x.From, x.To })).Concat(new[] { MainDepot }));
        foreach (var pair in stock) if (pair.Value < 0 && goods.ContainsKey(pair.Key.Item1) && depots.Contains(pair.Key.Item2)) throw new InvalidOperationException("Stok eksiye düşemez: " + goods[pair.Key.Item1] + " / " + pair.Key.Item2 + " " + pair.Value.ToString("0.###"));
        foreach (var s in Settlements.Where(x => !x.Cancelled))
        {
            if (s.Amount <= 0) throw new InvalidOperationException("Ödeme eşleştirmesi sıfırdan büyük olmalı: " + s.Id);
            var pay = Entries.FirstOrDefault(x => x.Id == s.Payment);
            if (pay == null || pay.Cancelled) throw new InvalidOperationException("Eşleştirme " + s.Id + " etkin bir ödemeye bağlı değil.");
        }
        foreach (var g in Settlements.Where(x => !x.Cancelled).GroupBy(x => x.Payment))
        {
            var pay = Entries.First(x => x.Id == g.Key);
            if (g.Sum(x => x.Amount) > pay.Amount - Entries.Where(x => !x.Cancelled && x.AdvanceOf == pay.Id).Sum(x => x.Amount)) throw new InvalidOperationException("Ödeme " + pay.Id + " tutarından fazla eşleştirilemez.");
        }
    }
    static void Unique(IEnumerable<string> ids, string what)
    {
        var seen = new HashSet<string>();
        foreach (var id in ids) { if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Kimliği boş " + what + " var."); if (!seen.Add(id)) throw new InvalidOperationException("Aynı kimlikle iki " + what + " var: " + id); }
    }

    /// <summary>What is left of an advance: its amount less what is set against documents and what is refunded. A cancelled advance has nothing left.</summary>
    public decimal AdvanceRemaining(string id)
    {
        var e = Find(id);
        if (e.Type != "Müşteri avansı" && e.Type != "Tedarikçi avansı") throw new ArgumentException("Seçilen kayıt bir avans değil: " + id);
        return e.Cancelled ? 0m : Open(e);
    }
    /// <summary>What is free of a payment or advance; a payment posted in its document's group is that document's and has nothing free.</summary>
    decimal Open(Entry e) { if (PaymentTypes.Contains(e.Type) && !string.IsNullOrEmpty(e.Group) && Entries.Any(x => x.Group == e.Group && (x.Type == "Satış" || x.Type == "Alış"))) return 0m; return e.Amount - Settlements.Where(s => !s.Cancelled && s.Payment == e.Id).Sum(s => s.Amount) - Entries.Where(x => !x.Cancelled && x.AdvanceOf == e.Id).Sum(x => x.Amount); }
    /// <summary>
    /// The open amount of a record: for a sale or purchase what is unpaid of its document, for an advance what is left
    /// of it, for a payment what is not yet set against a document; a cancelled record has none. An unknown id throws,
    /// or answers 0 when strict is false.
    /// </summary>
    public decimal Status(string id, bool strict = true)
    {
        var e = Entries.FirstOrDefault(x => x.Id == id);
        if (e == null) { if (strict) throw new ArgumentException("Kayıt bulunamadı: " + id); return 0m; }
        if (e.Cancelled) return 0m;
        if (e.Type == "Satış" || e.Type == "Alış") return GetDocumentHistory(DocumentKey(e)).Open;
        return Math.Max(0m, Open(e));
    }
    /// <summary>
    /// Sets part of an advance against an open sale (customer advance) or purchase (supplier advance) of the same party.
    /// The amount may exceed neither what is left of the advance nor what is open on the document.
    /// </summary>
    public Settlement ApplyAdvance(string id, string document, decimal amount, DateTime? date = null)
    {
        var advance = Find(id);
        if (advance.Type != "Müşteri avansı" && advance.Type != "Tedarikçi avansı") throw new ArgumentException("Seçilen kayıt bir avans değil: " + id);
        if (advance.Cancelled) throw new InvalidOperationException("İptal edilmiş avans mahsup edilemez.");
        if (amount <= 0) throw new ArgumentException("Mahsup tutarı sıfırdan büyük olmalı.");
        string kind = advance.Type == "Müşteri avansı" ? "Satış" : "Alış";
        var lines = Entries.Where(x => !x.Cancelled && x.Type == kind && DocumentKey(x) == document).ToList();
        if (lines.Count == 0) throw new ArgumentException("Avansın bağlanacağı etkin " + (kind == "Satış" ? "satış" : "alış") + " belgesi bulunamadı.");
        if (lines.Any(x => x.Party != advance.Party)) throw new ArgumentException("Avans ve belge aynı cariye ait olmalı.");
        decimal left = AdvanceRemaining(id), open = GetDocumentHistory(document).Open;
        if (amount > left) throw new ArgumentException("Mahsup, avansın kalan " + left.ToString("N2") + " ₺ tutarını aşamaz.");
        if (amount > open) throw new ArgumentException("Mahsup, belgenin açık " + open.ToString("N2") + " ₺ tutarını aşamaz.");
        var s = new Settlement { Id = "STL-" + Guid.NewGuid().ToString("N"), Payment = id, Document = document, Amount = amount, Date = date ?? DateTime.Now, CreatedUtc = UtcNow() };
        Settlements.Add(s);
        return s;
    }

    /// <summary>
    /// The history of a sale or purchase document (its entries share the key): the amount first saved, what is left after
    /// returns, what payments in the document, settlements and refunds did, what is still open, and each of those as an event.
    /// </summary>
    public DocumentHistoryResult GetDocumentHistory(string key)
    {
        // A service bill's labour is a "Gelir" line of the same document.
        var lines = Entries.Where(x => (x.Type == "Satış" || x.Type == "Alış" || x.Type == "Gelir" && x.ServiceQuoteId != null) && DocumentKey(x) == key).OrderBy(x => x.Type == "Gelir").ToList();
        if (lines.Count == 0) throw new ArgumentException("Belge bulunamadı: " + key);
        var first = lines[0]; var ids = new HashSet<string>(lines.Select(x => x.Id)); bool sale = first.Type != "Alış";
        string returnType = sale ? "Satış iadesi" : "Alış iadesi", refundType = sale ? "İade ödemesi" : "Tedarikçi iade tahsilatı";
        var returns = Entries.Where(x => x.Type == returnType && x.ReturnOf != null && ids.Contains(x.ReturnOf)).ToList();
        var returnIds = new HashSet<string>(returns.Select(x => x.Id));
        var refunds = Entries.Where(x => x.Type == refundType && x.ReturnOf != null && returnIds.Contains(x.ReturnOf)).ToList();
        var paid = string.IsNullOrEmpty(first.Group) ? new List<Entry>() : Entries.Where(x => x.Group == first.Group && PaymentTypes.Contains(x.Type)).ToList();
        var settled = Settlements.Where(s => s.Document == key).ToList();
        var h = new DocumentHistoryResult { Key = key, Kind = first.Type, Type = first.Type, Number = first.DocumentNo ?? key, Party = first.Party, PartyName = Name(Parties, first.Party), Date = first.Date, Cancelled = lines.All(x => x.Cancelled) };
        h.OriginalGross = lines.Sum(x => x.Amount);
        h.Returned = returns.Where(x => !x.Cancelled).Sum(x => x.Amount);
        h.ActiveGross = lines.Where(x => !x.Cancelled).Sum(x => x.Amount) - h.Returned;
        h.Allocated = settled.Where(s => !s.Cancelled).Sum(s => s.Amount);
        h.Refunded = refunds.Where(x => !x.Cancelled).Sum(x => x.Amount);
        h.Open = h.Cancelled ? 0m : Math.Max(0m, h.ActiveGross - h.Allocated - paid.Where(x => !x.Cancelled).Sum(x => x.Amount) + h.Refunded);
        foreach (var x in lines.Concat(paid).Concat(returns).Concat(refunds))
            h.Events.Add(new DocumentHistoryEvent { Id = x.Id, Kind = x.Type, Source = x.DocumentNo ?? x.Id, Detail = x.Note, Date = x.Date, Amount = x.Amount, Cancelled = x.Cancelled, AppliedToDocument = x.Cancelled ? 0m : returns.Contains(x) || paid.Contains(x) ? -x.Amount : refunds.Contains(x) ? x.Amount : x.Amount });
        foreach (var s in settled)
            h.Events.Add(new DocumentHistoryEvent { Id = s.Id, Kind = Entries.Any(x => x.Id == s.Payment && (x.Type == "Müşteri avansı" || x.Type == "Tedarikçi avansı")) ? "Avans mahsubu" : "Ödeme eşleştirme", Source = s.Payment, Detail = s.CancelReason, Date = s.Date, Amount = s.Amount, Cancelled = s.Cancelled, AppliedToDocument = s.Cancelled ? 0m : -s.Amount });
        h.Events = h.Events.OrderBy(x => x.Date).ToList();
        return h;
    }

    /// <summary>
    /// The state of a request, quote or order: cancelled, draft until approved, then for an order whether it is fully or
    /// partly delivered, and for a request or quote whether it is carried on to the next stage.
    /// </summary>
    public string PlanStatus(TradePlan p)
    {
        if (p.Cancelled) return "İptal";
        if (!p.Approved) return "Taslak";
        if (p.Stage == "Sipariş")
        {
            if (p.Lines.Count > 0 && p.Lines.All(l => RemainingOrder(p.Id, l.Id) <= 0)) return "Tamamlandı";
            if (p.Lines.Any(l => RemainingOrder(p.Id, l.Id) < l.Qty)) return "Kısmi teslim";
            return "Onaylandı";
        }
        return Plans.Any(x => x.Parent == p.Id && !x.Cancelled) ? "Dönüştürüldü" : "Onaylandı";
    }
    /// <summary>What is still to deliver of an order line: its quantity less the deliveries that name it and stand.</summary>
    public decimal RemainingOrder(string plan, string line)
    {
        var p = Plans.FirstOrDefault(x => x.Id == plan); if (p == null) throw new ArgumentException("Sipariş bulunamadı: " + plan);
        var l = p.Lines.FirstOrDefault(x => x.Id == line); if (l == null) throw new ArgumentException("Sipariş satırı bulunamadı: " + line);
        return Math.Max(0m, l.Qty - Entries.Where(e => !e.Cancelled && e.OrderId == plan && e.OrderLineId == line).Sum(e => e.Qty));
    }

    /// <summary>
    /// A scanned code as an item and quantity: an item's own barcode (or id) gives one unit, a package barcode its
    /// factor, a weighed-item barcode its item and weight. An unknown code throws.
    /// </summary>
    public ScannedItem DecodeBarcode(string barcode)
    {
        string code = (barcode ?? "").Trim();
        if (code.Length == 0) throw new ArgumentException("Barkod okutun veya yazın.");
        var item = Items.FirstOrDefault(x => x.Barcode == code) ?? Items.FirstOrDefault(x => string.Equals(x.Id, code, StringComparison.OrdinalIgnoreCase));
        if (item != null) return new ScannedItem { Item = item.Id, Qty = 1m };
        foreach (var i in Items) foreach (var b in i.AlternateBarcodes ?? new List<ProductBarcode>()) if (b.Code == code) return new ScannedItem { Item = i.Id, Qty = b.Factor };
        var scan = ScaleBarcodeScanner.Decode(code, ScaleEnabled, ScaleRules);
        if (scan.HasValue)
        {
            var card = Item(scan.Value.Code);
            if (!QuantityRules.Valid(scan.Value.Value, card.Unit) || scan.Value.Value <= 0) throw new ArgumentException("Terazi barkodundaki miktar " + card.Name + " için geçersiz.");
            return new ScannedItem { Item = card.Id, Qty = scan.Value.Value };
        }
        throw new ArgumentException("Barkod bulunamadı: " + code);
    }
    /// <summary>The package barcodes of an item; Id is the barcode that the edit and remove calls name.</summary>
    public List<AlternateBarcodeRow> AlternateBarcodes(string item) { return (Item(item).AlternateBarcodes ?? new List<ProductBarcode>()).Select(b => new AlternateBarcodeRow { Id = b.Code, Barcode = b.Code, Unit = b.Unit, Factor = b.Factor }).ToList(); }

    /// <summary>
    /// The multi-level need of an open production job: each material of its recipe for the job's quantity (normal use
    /// plus waste), taken first from what the job's material depot holds less what other open jobs reserve and what
    /// earlier rows already took; the rest is produced when the material has a published recipe of its own (its rows
    /// follow one level deeper) and purchased otherwise. The fingerprint changes whenever any row changes.
    /// </summary>
    public MultiLevelMaterialPlan MultiLevelPlan(string job)
    {
        var j = ProductionJobs.FirstOrDefault(x => x.Id == job);
        if (j == null) throw new ArgumentException("İş emri bulunamadı: " + job);
        if (j.Cancelled || !string.IsNullOrEmpty(j.Group)) throw new InvalidOperationException("Yalnız açık iş emrinin ihtiyacı planlanır.");
        var recipe = Recipes.FirstOrDefault(x => x.Id == j.Recipe);
        if (recipe == null) throw new InvalidOperationException("İş emrinin reçetesi bulunamadı.");
        string depot = string.IsNullOrEmpty(j.From) ? MainDepot : j.From;
        var plan = new MultiLevelMaterialPlan { Job = j.Id, Product = recipe.Product, Depot = depot, Due = j.Due };
        var reserved = new Dictionary<string, decimal>();
        foreach (var other in ProductionJobs.Where(x => x.Id != j.Id && !x.Cancelled && string.IsNullOrEmpty(x.Group) && (string.IsNullOrEmpty(x.From) ? MainDepot : x.From) == depot))
        {
            var r = Recipes.FirstOrDefault(x => x.Id == other.Recipe); if (r == null || r.BaseQty <= 0) continue;
            foreach (var l in r.Lines) { decimal need = l.Qty * (1 + l.WastePercent / 100m) * other.Qty / r.BaseQty; decimal v; reserved.TryGetValue(l.Item, out v); reserved[l.Item] = v + need; }
        }
        var taken = new Dictionary<string, decimal>();
        var root = Items.FirstOrDefault(x => x.Id == recipe.Product);
        plan.Rows.Add(new MultiLevelMaterialRow { Item = recipe.Product, Name = root == null ? recipe.Product : root.Name, Unit = root == null ? "Adet" : root.Unit ?? "Adet", Recipe = recipe.Id, RecipeVersion = recipe.Version, Root = true, Level = 0, Normal = j.Qty, Required = j.Qty, Produce = j.Qty });
        Explode(plan, recipe, j.Qty, 1, depot, reserved, taken, new List<string> { recipe.Product });
        plan.Fingerprint = WireJson.Hash(WireJson.Encode(new { plan.Job, plan.Depot, plan.Rows }));
        return plan;
    }
    void Explode(MultiLevelMaterialPlan plan, ProductRecipe recipe, decimal quantity, int level, string depot, Dictionary<string, decimal> reserved, Dictionary<string, decimal> taken, List<string> path)
    {
        if (recipe.BaseQty <= 0) throw new InvalidOperationException("Reçetenin temel miktarı sıfırdan büyük olmalı: " + recipe.Name);
        foreach (var l in recipe.Lines)
        {
            if (path.Contains(l.Item)) throw new InvalidOperationException("Reçeteler birbirini döngüyle kullanıyor: " + string.Join(" → ", path.Concat(new[] { l.Item })));
            var card = Items.FirstOrDefault(x => x.Id == l.Item);
            int places = QuantityRules.Places(card == null ? null : card.Unit);
            decimal normal = Math.Round(l.Qty * quantity / recipe.BaseQty, places, MidpointRounding.AwayFromZero), waste = Math.Round(normal * l.WastePercent / 100m, places, MidpointRounding.AwayFromZero), required = normal + waste;
            decimal onHand = Stock(l.Item, depot), other, used; reserved.TryGetValue(l.Item, out other); taken.TryGetValue(l.Item, out used);
            decimal available = Math.Max(0m, onHand - Math.Round(other, places, MidpointRounding.AwayFromZero) - used), use = Math.Min(required, available), rest = required - use;
            taken[l.Item] = used + use;
            var own = Recipes.Where(x => x.Product == l.Item && x.Published).OrderByDescending(x => x.Version).FirstOrDefault();
            var row = new MultiLevelMaterialRow { Item = l.Item, Name = card == null ? l.Item : card.Name, Unit = card == null ? "Adet" : card.Unit ?? "Adet", Level = level, Normal = normal, Waste = waste, Required = required, OnHand = onHand, OtherReserved = Math.Round(other, places, MidpointRounding.AwayFromZero), Available = available, UseStock = use, Produce = own != null ? rest : 0m, Purchase = own != null ? 0m : rest, Recipe = own == null ? null : own.Id, RecipeVersion = own == null ? 0 : own.Version };
            plan.Rows.Add(row);
            if (own != null && rest > 0) Explode(plan, own, rest, level + 1, depot, reserved, taken, path.Concat(new[] { l.Item }).ToList());
        }
    }
}

/// <summary>One package barcode of an item as the barcode page lists it.</summary>
public sealed class AlternateBarcodeRow { public string Id, Barcode, Unit; public decimal Factor; }

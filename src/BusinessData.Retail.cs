using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

/// <summary>Shop floor: barcode sale and its payments, returns, cash shifts, scale barcodes, campaigns.</summary>
public partial class BusinessData
{
    /// <summary>The party of a sale made without choosing a customer.</summary>
    public const string RetailParty = "CR-SYSTEM-RETAIL";

    public List<ScaleBarcodeRule> ScaleRules = new List<ScaleBarcodeRule>();
    /// <summary>Weighed-item barcodes are read once at least one format is defined.</summary>
    [JsonIgnore, ScriptIgnore] public bool ScaleEnabled { get { return ScaleRules.Count > 0; } }
    /// <summary>Barcode start (prefix + five-digit scale code) → stock card id, over all formats.</summary>
    [JsonIgnore, ScriptIgnore] public Dictionary<string, string> ScaleMappings { get { return ScaleRules.SelectMany(r => r.Products.Select(p => new KeyValuePair<string, string>(r.Prefix + p.Key, p.Value))).ToDictionary(p => p.Key, p => p.Value); } }

    /// <summary>A small business to try the program with: two warehouses, a cash box, a POS and a bank account, a chart of accounts, the walk-in customer, a customer, a supplier and stocked items.</summary>
    public static BusinessData Seed()
    {
        var d = Base("Örnek İşletme");
        d.Warehouses.Add(new WarehouseCard { Id = "Şube", Name = "Şube depo", Branch = "Merkez" });
        d.Parties.Add(new PartyCard { Id = "CR-0001", Name = "Örnek Market", Type = "Müşteri" });
        d.Parties.Add(new PartyCard { Id = "CR-0002", Name = "Örnek Teknoloji", Type = "Tedarikçi" });
        var items = new[] {
            new ItemCard { Id = "ST-001", Name = "USB-C şarj kablosu", Barcode = "8690000000012", Unit = "Adet", Category = "Aksesuar", Price = 150, PurchasePrice = 90, PurchaseCostEntered = true, VatRate = 20, TaxIncluded = true, Opening = 42, Condition = "Sıfır", NewPrice = 150 },
            new ItemCard { Id = "ST-002", Name = "Kablosuz mouse", Barcode = "8690000000029", Unit = "Adet", Category = "Aksesuar", Price = 325, PurchasePrice = 210, PurchaseCostEntered = true, VatRate = 20, TaxIncluded = true, Opening = 18, Condition = "Sıfır", NewPrice = 325 },
            new ItemCard { Id = "ST-003", Name = "A4 fotokopi kağıdı", Barcode = "8690000000036", Unit = "Paket", Category = "Kırtasiye", Price = 210, PurchasePrice = 150, PurchaseCostEntered = true, VatRate = 20, TaxIncluded = true, Opening = 30, Condition = "Sıfır", NewPrice = 210 } };
        d.Items.AddRange(items);
        return d;
    }

    /// <summary>What a new business starts with, before any item or party of its own: the main branch and depot, a cash box, a POS and a bank account, the chart of accounts and the walk-in customer.</summary>
    public static BusinessData Base(string business)
    {
        var d = new BusinessData { Business = business };
        d.Branches.Add(new BranchCard { Id = MainDepot, Name = "Merkez şube" });
        d.Warehouses.Add(new WarehouseCard { Id = MainDepot, Name = "Merkez depo", Branch = MainDepot });
        d.FinanceCards.Add(new FinanceCard { Id = "KS-001", Name = "Merkez kasa", Kind = "Kasa" });
        d.FinanceCards.Add(new FinanceCard { Id = "PS-001", Name = "POS hesabı", Kind = "POS" });
        d.FinanceCards.Add(new FinanceCard { Id = "BN-001", Name = "Banka hesabı", Kind = "Banka" });
        foreach (var a in new[] { CashAccount + "|Varlık", BankAccount + "|Varlık", Receivables + "|Varlık", Goods + "|Varlık", SupplierAdvances + "|Varlık", "253 Tesis makine|Varlık", "257 Birikmiş amortisman|Varlık", Payables + "|Kaynak", CustomerAdvances + "|Kaynak", SalesAccount + "|Gelir", SalesReturns + "|Gelir", "679 Diğer Gelir|Gelir", "770 Gider|Gider" })
            d.AddLedgerAccount(a.Substring(0, 3), a.Substring(4, a.IndexOf('|') - 4), a.Substring(a.IndexOf('|') + 1));
        d.Parties.Add(new PartyCard { Id = RetailParty, Name = "Perakende müşteri", Type = "Müşteri" });
        return d;
    }

    /// <summary>Stock of an item over every warehouse.</summary>
    public decimal CurrentStock(string item) { return Warehouses.Select(w => w.Id).Concat(new[] { MainDepot }).Distinct().Sum(w => Stock(item, w)); }

    /// <summary>The item that carries the code as one of its extra (pack / unit) barcodes, or null.</summary>
    public ItemCard ResolveAlternateBarcode(string code)
    {
        string c = (code ?? "").Trim();
        return c.Length == 0 ? null : Items.FirstOrDefault(i => i.AlternateBarcodes != null && i.AlternateBarcodes.Any(b => b.Code == c));
    }

    /// <summary>
    /// Saves a barcode sale: one "Satış" entry a line (its stock leaves the main depot; its purchase
    /// cost without VAT is kept as the sale's cost) and a "Tahsilat" / "Kart tahsilatı" entry for the
    /// cash and the card share, all under the batch id. Refused: an empty basket, a quantity above
    /// stock, a payment above the total, or less than the total without an account (veresiye) on a
    /// chosen customer.
    /// </summary>
    public void RetailSale(string batch, string party, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender, bool credit)
    {
        if (string.IsNullOrWhiteSpace(batch)) throw new ArgumentException("Satış kimliği gerekli.");
        if (Entries.Any(e => e.Group == batch && e.Type == "Satış")) throw new InvalidOperationException("Bu satış zaten kaydedildi.");
        if (lines == null || lines.Count == 0) throw new ArgumentException("Sepet boş.");
        if (cash < 0 || card < 0 || tender < 0 || cash != Math.Round(cash, 2) || card != Math.Round(card, 2)) throw new ArgumentException("Ödeme tutarları pozitif ve en çok iki ondalık olmalı.");
        party = string.IsNullOrWhiteSpace(party) ? RetailParty : party.Trim();
        bool walkIn = party == RetailParty && !Parties.Any(p => p.Id == RetailParty);
        if (!walkIn && !Parties.Any(p => p.Id == party)) throw new ArgumentException("Cari hesap bulunamadı.");
        string warehouse = Warehouses.Count == 0 || Warehouses.Any(w => w.Id == MainDepot) ? MainDepot : Warehouses[0].Id;
        foreach (var group in lines.GroupBy(l => l.Item))
        {
            ItemCard item = Items.FirstOrDefault(i => i.Id == group.Key);
            if (item == null) throw new ArgumentException("Ürün kartı bulunamadı: " + group.Key);
            if (group.Any(l => l.Qty <= 0 || !QuantityRules.Valid(l.Qty, item.Unit))) throw new ArgumentException(item.Name + ": miktar pozitif ve birimin ondalığına uygun olmalı.");
            if (!item.ServiceOnly && group.Sum(l => l.Qty) > CurrentStock(item.Id)) throw new InvalidOperationException("Stok yetersiz: " + item.Name);
        }
        var taxes = lines.Select(l => TaxMath.Calculate(l.Qty * l.Price, discount, l.VatRate, l.TaxIncluded)).ToList();
        decimal due = taxes.Sum(t => t.Gross), paid = cash + card;
        if (paid > due) throw new ArgumentException("Ödeme satış toplamını aşıyor.");
        if (paid < due && !credit) throw new ArgumentException("Ödeme yetersiz.");
        if (paid < due && party == RetailParty) throw new ArgumentException("Veresiye satış için müşteri seçin.");
        if (tender > 0) SaleMath.Change(cash, tender);
        FinanceCard box = FinanceCards.FirstOrDefault(f => f.Kind == "Kasa");
        if (cash > 0 && box == null) throw new InvalidOperationException("Nakit için kasa hesabı tanımlayın.");
        FinanceCard pos = FinanceCards.FirstOrDefault(f => f.Kind == "POS");
        if (card > 0 && pos == null) throw new InvalidOperationException("Kart kaydı için POS hesabı tanımlayın.");
        CashShift shift = box == null ? null : CashShifts.FirstOrDefault(s => !s.Closed && s.CardId == box.Id);
        string shiftId = shift == null ? null : shift.Id;
        DateTime now = DateTime.Now;
        int before = Entries.Count;
        if (walkIn) Parties.Add(new PartyCard { Id = RetailParty, Name = "Perakende müşteri", Type = "Müşteri" });
        try
        {
            foreach (CartLine l in lines)
            {
                ItemCard item = Items.First(i => i.Id == l.Item);
                SaleCostSnapshot cost = item.PurchaseCostEntered || item.PurchasePrice > 0 ? new SaleCostSnapshot { Amount = Math.Round((item.PurchaseTaxIncluded ? item.PurchasePrice * 100m / (100m + item.PurchaseVatRate) : item.PurchasePrice) * l.Qty, 2, MidpointRounding.AwayFromZero) } : null;
                Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = batch, Date = now, Type = "Satış", Party = party, Item = l.Item, Qty = l.Qty, Price = l.Price, Discount = discount, VatRate = l.VatRate, TaxIncluded = l.TaxIncluded, From = warehouse, Tracking = l.Tracking, CashShift = shiftId, SaleCost = cost, Note = "Barkodlu satış" });
            }
            if (cash > 0) Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = batch, Date = now, Type = "Tahsilat", Party = party, Amount = cash, FinanceAccount = box.Id, CashShift = shiftId, Note = "Nakit satış tahsilatı" });
            if (card > 0) Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = batch, Date = now, Type = "Kart tahsilatı", Party = party, Amount = card, FinanceAccount = pos.Id, Note = "Kart satış tahsilatı" });
        }
        catch { Entries.RemoveRange(before, Entries.Count - before); if (walkIn) Parties.RemoveAll(p => p.Id == RetailParty); throw; }
    }

    /// <summary>Sold quantity of a sale line that has not been returned yet.</summary>
    public decimal RemainingReturn(string sale)
    {
        Entry s = Entries.FirstOrDefault(e => e.Id == sale && e.Type == "Satış" && !e.Cancelled);
        if (s == null) return 0;
        return s.Qty - Entries.Where(e => e.ReturnOf == sale && e.Type == "Satış iadesi" && !e.Cancelled).Sum(e => e.Qty);
    }

    /// <summary>
    /// Takes back part of a sale line into the depot it left. With cash, the refund is what the
    /// customer's account is left owed by the business after the return, at most the returned
    /// amount (150 returned with a balance of -40 pays 40; a balance of +20 pays nothing).
    /// </summary>
    public Entry RegisterReturn(string sale, decimal qty, bool cash, string note, string item, TraceSelection tracking)
    {
        Entry s = Entries.FirstOrDefault(e => e.Id == sale && e.Type == "Satış" && !e.Cancelled);
        if (s == null) throw new ArgumentException("Satış bulunamadı.");
        if (!string.IsNullOrEmpty(item) && item != s.Item) throw new ArgumentException("İade ürünü satıştaki ürün olmalı.");
        int before = Entries.Count;
        try
        {
            string group = Guid.NewGuid().ToString("N");
            Entry returned = Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "Satış iadesi", ReturnOf = sale, Tracking = tracking, Qty = qty, Note = note });
            decimal refund = Math.Min(returned.Amount, Math.Max(0, -Balance(returned.Party)));
            if (cash && refund > 0)
            {
                FinanceCard box = FinanceCards.FirstOrDefault(f => f.Kind == "Kasa");
                CashShift shift = box == null ? null : CashShifts.FirstOrDefault(x => !x.Closed && x.CardId == box.Id);
                Post(new Entry { Id = Guid.NewGuid().ToString("N"), Group = group, Date = DateTime.Now, Type = "İade ödemesi", ReturnOf = returned.Id, Party = returned.Party, Amount = refund, FinanceAccount = box == null ? null : box.Id, CashShift = shift == null ? null : shift.Id, Note = "Nakit satış iadesi" });
            }
            return returned;
        }
        catch { Entries.RemoveRange(before, Entries.Count - before); throw; }
    }

    /// <summary>Opens a shift on a cash box with its counted float. One open shift a cash box.</summary>
    public CashShift OpenShift(string user, string card, decimal opening)
    {
        FinanceCard box = FinanceCards.FirstOrDefault(f => f.Id == card);
        if (box == null || box.Kind != "Kasa") throw new ArgumentException("Kasa seçin.");
        if (opening < 0 || opening != Math.Round(opening, 2)) throw new ArgumentException("Açılış nakdi pozitif ve en çok iki ondalık olmalı.");
        if (CashShifts.Any(s => !s.Closed && s.CardId == card)) throw new InvalidOperationException("Bu kasada açık vardiya var; önce sayıp kapatın.");
        int n = CashShifts.Count + 1;
        while (CashShifts.Any(s => s.Id == "VR-" + n.ToString("0000"))) n++;
        var shift = new CashShift { Id = "VR-" + n.ToString("0000"), Name = string.IsNullOrWhiteSpace(user) ? "Yerel kullanıcı" : user.Trim(), CardId = card, Opening = opening };
        CashShifts.Add(shift);
        return shift;
    }

    /// <summary>Cash that should be in the box: the float plus cash taken in, less cash paid out, during the shift.</summary>
    public decimal ShiftExpected(string id)
    {
        CashShift shift = CashShifts.FirstOrDefault(s => s.Id == id);
        if (shift == null) throw new ArgumentException("Vardiya bulunamadı.");
        var moves = Entries.Where(e => e.CashShift == id && !e.Cancelled).ToList();
        return shift.Opening + moves.Where(e => e.Debit == shift.CardId).Sum(e => e.Amount) - moves.Where(e => e.Credit == shift.CardId).Sum(e => e.Amount);
    }

    /// <summary>Closes an open shift with the counted cash; the expected amount is fixed at that moment.</summary>
    public CashShift CloseShift(string id, decimal counted, string note = null)
    {
        CashShift shift = CashShifts.FirstOrDefault(s => s.Id == id);
        if (shift == null) throw new ArgumentException("Vardiya bulunamadı.");
        if (shift.Closed) throw new InvalidOperationException("Vardiya zaten kapandı.");
        if (counted < 0 || counted != Math.Round(counted, 2)) throw new ArgumentException("Sayılan tutar pozitif ve en çok iki ondalık olmalı.");
        shift.Expected = ShiftExpected(id);
        shift.Counted = counted;
        shift.Note = (note ?? "").Trim();
        shift.Closed = true;
        return shift;
    }

    /// <summary>Adds a weighed-item barcode format: a new two-digit prefix and a divisor of 1, 10, 100 or 1000.</summary>
    public ScaleBarcodeRule AddScaleRule(string prefix, string name, int divisor)
    {
        prefix = (prefix ?? "").Trim();
        if (prefix.Length != 2 || !prefix.All(char.IsDigit)) throw new ArgumentException("Önek iki rakam olmalı.");
        if (ScaleRules.Any(r => r.Prefix == prefix)) throw new InvalidOperationException("Bu önek zaten var.");
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Biçim adı gerekli.");
        if (divisor != 1 && divisor != 10 && divisor != 100 && divisor != 1000) throw new ArgumentException("Miktar böleni 1, 10, 100 veya 1000 olmalı.");
        var rule = new ScaleBarcodeRule { Prefix = prefix, Name = name.Trim(), Divisor = divisor };
        ScaleRules.Add(rule);
        return rule;
    }

    /// <summary>Ties the scale's five-digit product code under a format's prefix to a stock card.</summary>
    public void MapScaleProduct(string prefix, string code, string item)
    {
        ScaleBarcodeRule rule = ScaleRules.FirstOrDefault(r => r.Prefix == (prefix ?? "").Trim());
        if (rule == null) throw new ArgumentException("Önce bu önekle barkod biçimi ekleyin.");
        code = (code ?? "").Trim();
        if (code.Length != 5 || !code.All(char.IsDigit)) throw new ArgumentException("Ürün kodu tam 5 rakam olmalıdır.");
        ItemCard card = Items.FirstOrDefault(i => i.Id == item);
        if (card == null || card.ServiceOnly) throw new ArgumentException("Stok kartı seçin.");
        rule.Products[code] = card.Id;
        rule.ProductDigitsMode = "plu5"; rule.FixedPlu = "";
    }

    /// <summary>Campaigns must run forward in time and sell below the normal price; scale prefixes must not repeat.</summary>
    public void ValidateMarketManagement()
    {
        foreach (ItemCard item in Items.Where(i => i.Campaign != null))
        {
            if (BusinessDay(item.Campaign.From) > BusinessDay(item.Campaign.Through)) throw new ArgumentException(item.Name + ": kampanya bitişi başlangıçtan önce olamaz.");
            if (item.Campaign.Price <= 0 || item.Campaign.Price >= item.Price || item.Campaign.Price != Math.Round(item.Campaign.Price, 2)) throw new ArgumentException(item.Name + ": kampanya fiyatı sıfırdan büyük ve normal fiyattan düşük olmalı.");
        }
        if (ScaleRules.GroupBy(r => r.Prefix).Any(g => g.Count() > 1)) throw new ArgumentException("Terazi barkod önekleri tekrarlanamaz.");
    }
}

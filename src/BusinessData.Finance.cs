/*
 * Keeps the finance ledger: a chart of accounts, balanced multi-line vouchers, cost centres, and
 * fixed assets whose acquisition and monthly depreciation are themselves vouchers. A period lock
 * is replayed from an event list, and every dated posting or cancellation passes
 * RequireOpenPeriod, which reads LockedThrough. Asset vouchers are linked by Asset and
 * AssetPeriod: -1 marks the acquisition, 0 and up the depreciation months. Cancellations must run
 * from the latest month back to the acquisition. The file also validates held carts and alternate
 * barcodes and routes e-document state changes to the draft methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>One step of the period lock history: a lock through a day, or the reopening of the latest lock.</summary>
public class PeriodLockEvent { public string Id, Action, Reason, Actor; public DateTime Through, Utc; }

/// <summary>
/// Finance part of the business: chart of accounts, multi-line vouchers, cost centres, fixed assets
/// with monthly depreciation, the period lock, held carts and alternate barcodes.
/// </summary>
public partial class BusinessData
{
    /// <summary>
    /// These are the only classes AddLedgerAccount accepts; AccountClass also answers "Varlık" for
    /// finance accounts.
    /// </summary>
    public static readonly string[] AccountClasses = { "Varlık", "Kaynak", "Özkaynak", "Gelir", "Gider" };
    /// <summary>
    /// Vouchers are never removed: cancelling sets a flag, and the depreciation methods count only
    /// uncancelled vouchers.
    /// </summary>
    public List<JournalVoucher> Journals = new List<JournalVoucher>();
    public List<FixedAssetCard> Assets = new List<FixedAssetCard>();
    /// <summary>
    /// Append-only list that LockedThrough replays in order, so the order of entries matters.
    /// </summary>
    public List<PeriodLockEvent> PeriodLocks = new List<PeriodLockEvent>();

    /// <summary>
    /// Turkish casing for comparing cost centres, where "i" upper-cases to "İ" rather than "I".
    /// </summary>
    static readonly CultureInfo FinanceCulture = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Keeps the trimmed text before the first '|': "100 Kasa | note" gives "100 Kasa", and null
    /// gives an empty string.
    /// </summary>
    static string FinanceKey(string text) { text = (text ?? "").Trim(); int bar = text.IndexOf('|'); return (bar >= 0 ? text.Substring(0, bar) : text).Trim(); }

    // ---- period lock ----
    /// <summary>The last day that is locked, or null. Each reopening undoes the latest lock still standing.</summary>
    public DateTime? LockedThrough()
    {
        // Works as a stack: each lock pushes its day and each reopening pops the latest one. A
        // lock through January, then one through February, then a reopening leaves January. A
        // reopening with nothing locked is ignored.
        var open = new List<DateTime>();
        foreach (var x in PeriodLocks) { if (x.Action == "Kilitlendi") open.Add(x.Through.Date); else if (open.Count > 0) open.RemoveAt(open.Count - 1); }
        return open.Count == 0 ? (DateTime?)null : open[open.Count - 1];
    }
    public void AddPeriodLock(DateTime through, string reason, bool reopen = false)
    {
        // The reason is trimmed here but is required only for a reopening.
        reason = (reason ?? "").Trim(); var locked = LockedThrough();
        if (reopen)
        {
            if (!locked.HasValue) throw new ArgumentException("Kilitli dönem yok.");
            // Only the latest standing lock can be reopened, which keeps the stack in
            // LockedThrough consistent.
            if (through.Date != locked.Value) throw new ArgumentException("Yalnız en güncel kilit açılabilir.");
            if (reason.Length == 0) throw new ArgumentException("Dönemi yeniden açmak için gerekçe yazın.");
        }
        else
        {
            if (through.Date > DateTime.Today) throw new ArgumentException("Gelecek bir gün kilitlenemez.");
            // A new lock must reach past the current one, so the locked range only grows until it
            // is reopened.
            if (locked.HasValue && through.Date <= locked.Value) throw new ArgumentException("Dönem " + locked.Value.ToString("dd.MM.yyyy") + " tarihine kadar zaten kilitli.");
        }
        // Through is stored without a time of day, and Actor is the operating-system user name.
        PeriodLocks.Add(new PeriodLockEvent { Id = Guid.NewGuid().ToString("N"), Action = reopen ? "Yeniden açıldı" : "Kilitlendi", Through = through.Date, Reason = reason, Actor = Environment.UserName, Utc = DateTime.UtcNow });
    }
    /// <summary>Refuses a posting or cancellation dated inside the locked period.</summary>
    public void RequireOpenPeriod(DateTime date)
    {
        var locked = LockedThrough();
        // The date is mapped through BusinessDay before comparing, and the locked day itself
        // counts as closed.
        if (locked.HasValue && BusinessDay(date) <= locked.Value) throw new InvalidOperationException("Dönem " + locked.Value.ToString("dd.MM.yyyy") + " tarihine kadar kilitli; bu tarihe kayıt veya iptal yapılamaz.");
    }

    // ---- chart of accounts and cost centres ----
    /// <summary>Adds an account to the chart under "code name" (as "100 Kasa"); the code is unique.</summary>
    public void AddLedgerAccount(string code, string name, string classification)
    {
        code = (code ?? "").Trim(); name = (name ?? "").Trim();
        // The code cannot hold spaces or '|', because the account id is "code name" and FinanceKey
        // cuts at '|'.
        if (code.Length == 0 || code.Length > 20 || code.Any(c => char.IsWhiteSpace(c) || c == '|')) throw new ArgumentException("Hesap kodu boş olamaz, en çok 20 karakter olur; boşluk ve | içeremez.");
        if (name.Length == 0 || name.Length > 120 || name.Contains("|")) throw new ArgumentException("Hesap adı boş olamaz (en çok 120 karakter, | içeremez).");
        if (!AccountClasses.Contains(classification)) throw new ArgumentException("Hesap sınıfını seçin.");
        // Clashes with an id equal to the code or starting with the code and a space. So "100"
        // clashes with "100 Kasa" but not with "1000 X".
        if (LedgerAccountIds().Any(x => x == code || x.StartsWith(code + " "))) throw new ArgumentException("Bu hesap kodu zaten var: " + code);
        Chart.Add(new LedgerAccount { Id = code + " " + name, Name = name, Class = classification });
    }
    /// <summary>The class of a ledger account; the finance accounts (cash, bank, POS) are assets.</summary>
    public string AccountClass(string account)
    {
        var a = Chart.FirstOrDefault(x => x.Id == account);
        // Chart accounts come first; an id found only among finance cards is an asset, and an
        // unknown id gives an empty string.
        return a != null ? a.Class : FinanceCards.Any(x => x.Id == account) ? "Varlık" : "";
    }
    public void AddCostCenter(string name)
    {
        // FinanceKey drops anything after '|' before the length check.
        name = FinanceKey(name);
        if (name.Length == 0 || name.Length > 60) throw new ArgumentException("Masraf merkezi adı boş olamaz (en çok 60 karakter).");
        // The duplicate check ignores case under Turkish rules, so "iade" and "İADE" clash.
        if (CostCenters.Any(x => x.ToUpper(FinanceCulture) == name.ToUpper(FinanceCulture))) throw new ArgumentException("Bu masraf merkezi zaten var.");
        CostCenters.Add(name);
    }

    // ---- vouchers ----
    /// <summary>
    /// Saves a voucher of at least two lines whose TRY debit equals its TRY credit; an unbalanced one is
    /// refused with the caller's message.
    /// </summary>
    public JournalVoucher CreateJournal(string number, DateTime date, string note, List<JournalLine> rows, string unbalanced)
    {
        number = (number ?? "").Trim();
        if (number.Length == 0) throw new ArgumentException("Fiş numarası gerekli.");
        // Numbers are unique across all vouchers, cancelled ones included, ignoring case.
        if (Journals.Any(x => string.Equals(x.Number, number, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu fiş numarası zaten kullanıldı: " + number);
        if (BusinessDay(date) > DateTime.Today) throw new ArgumentException("Fiş tarihi gelecekte olamaz.");
        // The lock is checked before any line is read, so a locked date fails even with bad lines.
        RequireOpenPeriod(date);
        if (rows == null || rows.Count < 2) throw new ArgumentException("Fiş en az iki satırdan oluşmalı.");
        var accounts = new HashSet<string>(LedgerAccountIds());
        var lines = new List<JournalLine>();
        foreach (var r in rows)
        {
            // A blank party or centre becomes null. A blank currency defaults to TRY; any other
            // currency is trimmed and upper-cased before validation.
            var l = new JournalLine { Account = FinanceKey(r.Account), Party = string.IsNullOrWhiteSpace(FinanceKey(r.Party)) ? null : FinanceKey(r.Party), Center = string.IsNullOrWhiteSpace(FinanceKey(r.Center)) ? null : FinanceKey(r.Center), Currency = string.IsNullOrWhiteSpace(r.Currency) ? "TRY" : r.Currency.Trim().ToUpperInvariant(), Rate = r.Rate, Debit = r.Debit, Credit = r.Credit };
            if (!accounts.Contains(l.Account)) throw new ArgumentException("Hesap planında olmayan hesap: " + l.Account);
            // Exactly one side must be positive: debit 50 with credit 0 passes, but 50 and 50, or
            // 0 and 0, fail.
            if (l.Debit < 0 || l.Credit < 0 || (l.Debit > 0) == (l.Credit > 0)) throw new ArgumentException(l.Account + ": her satırda yalnız borç ya da yalnız alacak tutarı olmalı.");
            if (l.Currency.Length != 3 || !l.Currency.All(char.IsLetter)) throw new ArgumentException(l.Account + ": döviz kodu üç harf olmalı.");
            // A TRY line must use rate 1; a foreign line may use any positive rate.
            if (l.Rate <= 0 || (l.Currency == "TRY" && l.Rate != 1)) throw new ArgumentException(l.Account + ": kur sıfırdan büyük olmalı; TRY satırında kur 1'dir.");
            // Accounts whose id starts with 120 or 320 need a party.
            if ((l.Account.StartsWith("120") || l.Account.StartsWith("320")) && l.Party == null) throw new ArgumentException(l.Account + " satırı için cari seçin.");
            if (l.Party != null && !Parties.Any(x => x.Id == l.Party)) throw new ArgumentException("Cari bulunamadı: " + l.Party);
            if (l.Center != null && !CostCenters.Contains(l.Center)) throw new ArgumentException("Masraf merkezi bulunamadı: " + l.Center);
            lines.Add(l);
        }
        // The voucher must balance on its TryDebit and TryCredit totals and must not total zero;
        // the message used is the caller's.
        if (lines.Sum(x => x.TryDebit) != lines.Sum(x => x.TryCredit) || lines.Sum(x => x.TryDebit) == 0) throw new ArgumentException(unbalanced);
        // Only the normalized lines are stored, not the rows passed in.
        var v = new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = number, Date = date, Note = (note ?? "").Trim(), CreatedUtc = DateTime.UtcNow, Lines = lines };
        Journals.Add(v); return v;
    }
    /// <summary>Marks a voucher cancelled (its lines stay for the history). An acquisition voucher cancels its asset.</summary>
    public void CancelJournal(string id)
    {
        var v = Journals.FirstOrDefault(x => x.Id == id);
        if (v == null) throw new ArgumentException("Fiş bulunamadı.");
        if (v.Cancelled) throw new ArgumentException("Fiş zaten iptal edilmiş.");
        // An acquisition voucher (AssetPeriod -1) is passed to CancelAsset. That refuses while
        // depreciation stands and cancels the card together with the voucher.
        if (v.Asset != null && v.AssetPeriod < 0) { CancelAsset(v.Asset); return; }
        // Depreciation months must be cancelled from the latest backwards: a later uncancelled
        // month blocks an earlier one.
        if (v.Asset != null && Journals.Any(x => !x.Cancelled && x.Asset == v.Asset && x.AssetPeriod > v.AssetPeriod)) throw new ArgumentException("Önce sonraki ayların amortisman fişlerini iptal edin.");
        RequireOpenPeriod(v.Date);
        v.Cancelled = true;
    }

    // ---- fixed assets ----
    public FixedAssetCard AcquireAsset(string name, decimal cost, DateTime acquired, DateTime start, int months, string asset, string accumulated, string expense, string offset, string party, string center)
    {
        // After FinanceKey trimming, a blank party or centre becomes null.
        name = (name ?? "").Trim(); party = FinanceKey(party); center = FinanceKey(center); if (party.Length == 0) party = null; if (center.Length == 0) center = null;
        if (name.Length == 0) throw new ArgumentException("Demirbaş adı gerekli.");
        // The cost must be positive with at most two decimals: 100.5 passes, 100.505 fails.
        if (cost <= 0 || cost != Math.Round(cost, 2)) throw new ArgumentException("Bedel sıfırdan büyük ve en çok iki ondalıklı olmalı.");
        if (months < 1 || months > 600) throw new ArgumentException("Faydalı ömür 1 ile 600 ay arasında olmalı.");
        if (BusinessDay(acquired) > DateTime.Today) throw new ArgumentException("Edinim tarihi gelecekte olamaz.");
        // Depreciation runs from the first day of the start month, which may not precede the
        // acquisition month.
        var month = new DateTime(start.Year, start.Month, 1);
        if (month < new DateTime(acquired.Year, acquired.Month, 1)) throw new ArgumentException("Amortisman başlangıç ayı edinim ayından önce olamaz.");
        foreach (var a in new[] { asset, accumulated, expense, offset }) if (!LedgerAccountIds().Contains(a)) throw new ArgumentException("Hesap planında olmayan hesap: " + a);
        // All four accounts must differ; for example, an asset account equal to the offset would
        // put the debit and the credit on one account.
        if (new[] { asset, accumulated, expense, offset }.Distinct().Count() < 4) throw new ArgumentException("Demirbaş, birikmiş amortisman, gider ve ödeme hesapları farklı olmalı.");
        // Crediting Payables needs a known supplier; any other offset account drops the party.
        if (offset == Payables && (party == null || !Parties.Any(x => x.Id == party))) throw new ArgumentException("320 Tedarikçi için tedarikçi seçin.");
        if (offset != Payables) party = null;
        if (center != null && !CostCenters.Contains(center)) throw new ArgumentException("Masraf merkezi bulunamadı: " + center);
        RequireOpenPeriod(acquired);
        // The card's Id also gives the acquisition voucher number: "DMR-" followed by its first
        // eight characters in upper case.
        var card = new FixedAssetCard { Id = Guid.NewGuid().ToString("N"), Name = name, Cost = cost, Acquired = acquired, StartMonth = month, Months = months, AssetAccount = asset, AccumulatedAccount = accumulated, ExpenseAccount = expense, OffsetAccount = offset, Party = party, Center = center };
        // AssetPeriod -1 marks the acquisition, so the depreciation sums and counts skip this
        // voucher.
        var v = new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = "DMR-" + card.Id.Substring(0, 8).ToUpperInvariant(), Date = acquired, Note = "Demirbaş edinimi: " + name, CreatedUtc = DateTime.UtcNow, Asset = card.Id, AssetPeriod = -1 };
        v.Lines.Add(new JournalLine { Account = asset, Center = center, Debit = cost });
        v.Lines.Add(new JournalLine { Account = offset, Party = party, Credit = cost });
        // The card keeps its acquisition voucher id so that CancelAsset can find and cancel the
        // voucher.
        card.AcquisitionVoucher = v.Id; Assets.Add(card); Journals.Add(v); return card;
    }
    public decimal AccumulatedDepreciation(string id)
    {
        // Sums the credits of standing depreciation vouchers, each of which credits only the
        // accumulated account.
        return Journals.Where(x => !x.Cancelled && x.Asset == id && x.AssetPeriod >= 0).Sum(x => x.Lines.Sum(l => l.TryCredit));
    }
    /// <summary>Posts the first month not yet depreciated, once that month has ended; the last month takes the rounding rest.</summary>
    public JournalVoucher DepreciateAsset(string id)
    {
        var a = Assets.FirstOrDefault(x => x.Id == id);
        if (a == null) throw new ArgumentException("Demirbaş bulunamadı.");
        if (a.Cancelled) throw new ArgumentException("İptal edilmiş demirbaşa amortisman ayrılamaz.");
        // The first missing period is chosen, so a cancelled month is posted again before any
        // later one.
        var done = new HashSet<int>(Journals.Where(x => !x.Cancelled && x.Asset == id && x.AssetPeriod >= 0).Select(x => x.AssetPeriod));
        int period = 0; while (done.Contains(period)) period++;
        if (period >= a.Months) throw new ArgumentException(a.Name + " tamamen amorti edildi.");
        var month = a.StartMonth.AddMonths(period); var last = month.AddMonths(1).AddDays(-1);
        // The month's last day must be before today, so a month ending today waits until tomorrow.
        if (last >= DateTime.Today) throw new ArgumentException(a.Name + ": sıradaki ay (" + month.ToString("MM.yyyy") + ") henüz tamamlanmadı.");
        RequireOpenPeriod(last);
        // Each month takes cost over months rounded to cents, and the last month takes what is
        // left. A cost of 1000 over 3 months gives 333.33, 333.33, then 1000 − 666.66 = 333.34.
        decimal amount = period == a.Months - 1 ? a.Cost - AccumulatedDepreciation(id) : Math.Round(a.Cost / a.Months, 2, MidpointRounding.AwayFromZero);
        // The voucher is dated on the month's last day. Its number is "AMR-", up to eight id
        // characters and the 1-based month, so period 2 ends in "-3".
        var v = new JournalVoucher { Id = Guid.NewGuid().ToString("N"), Number = "AMR-" + id.Substring(0, Math.Min(8, id.Length)).ToUpperInvariant() + "-" + (period + 1), Date = last, Note = a.Name + " amortismanı " + month.ToString("MM.yyyy"), CreatedUtc = DateTime.UtcNow, Asset = id, AssetPeriod = period };
        while (Journals.Any(x => x.Number == v.Number)) v.Number += "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
        v.Lines.Add(new JournalLine { Account = a.ExpenseAccount, Center = a.Center, Debit = amount });
        // Only the accumulated account is credited, which is what AccumulatedDepreciation sums.
        v.Lines.Add(new JournalLine { Account = a.AccumulatedAccount, Credit = amount });
        Journals.Add(v); return v;
    }
    /// <summary>Depreciates every active asset whose next month has ended by one month.</summary>
    public int PostDepreciation()
    {
        int posted = 0;
        foreach (var a in Assets.Where(x => !x.Cancelled).ToList())
        {
            // Counts the posted months; each call posts at most one month per asset, even when
            // several months have ended.
            var done = Journals.Count(x => !x.Cancelled && x.Asset == a.Id && x.AssetPeriod >= 0);
            // Applies the same month-end test DepreciateAsset uses for the next month when no
            // earlier month is missing.
            if (done < a.Months && a.StartMonth.AddMonths(done + 1).AddDays(-1) < DateTime.Today) { DepreciateAsset(a.Id); posted++; }
        }
        // Throws when nothing was due, so the caller gets an error rather than a zero.
        if (posted == 0) throw new ArgumentException("Amortisman ayrılacak tamamlanmış ay yok.");
        return posted;
    }
    /// <summary>Cancels the latest depreciation voucher still standing.</summary>
    public void CancelDepreciation()
    {
        // Across all assets, picks the standing voucher with the latest date, then the latest
        // creation time. CancelJournal then applies the later-month and lock rules.
        var v = Journals.Where(x => !x.Cancelled && x.Asset != null && x.AssetPeriod >= 0).OrderByDescending(x => x.Date).ThenByDescending(x => x.CreatedUtc).FirstOrDefault();
        if (v == null) throw new ArgumentException("İptal edilecek amortisman yok.");
        CancelJournal(v.Id);
    }
    public void CancelAsset(string id)
    {
        var a = Assets.FirstOrDefault(x => x.Id == id);
        if (a == null) throw new ArgumentException("Demirbaş bulunamadı.");
        if (a.Cancelled) throw new ArgumentException("Demirbaş zaten iptal edilmiş.");
        // Depreciation must be cancelled first, so no depreciation voucher stands for a cancelled
        // asset.
        if (Journals.Any(x => !x.Cancelled && x.Asset == id && x.AssetPeriod >= 0)) throw new ArgumentException("Önce bağlı amortismanları iptal edin.");
        var v = Journals.FirstOrDefault(x => x.Id == a.AcquisitionVoucher);
        // The lock is checked on the acquisition voucher's date, or on the card's date when there
        // is no voucher, before anything changes.
        RequireOpenPeriod(v != null ? v.Date : a.Acquired);
        if (v != null) v.Cancelled = true; a.Cancelled = true;
    }

    // ---- held carts ----
    public void ValidateDraft(CartDraft draft, bool itemsMustExist)
    {
        // With itemsMustExist false, lines whose item is gone pass without their quantity and
        // price checks.
        if (draft == null || string.IsNullOrWhiteSpace(draft.Id)) throw new ArgumentException("Bekletilen sepet geçersiz.");
        if (draft.Lines == null || draft.Lines.Count == 0) throw new ArgumentException("Bekletilecek ürün yok.");
        // The discount is a percentage from 0 to 100 inclusive.
        if (draft.Discount < 0 || draft.Discount > 100) throw new ArgumentException("İndirim 0 ile 100 arasında olmalı.");
        foreach (var l in draft.Lines)
        {
            var item = Items.FirstOrDefault(x => x.Id == l.Item);
            if (item == null) { if (itemsMustExist) throw new ArgumentException("Bekletilen sepetteki bir ürün artık kayıtlı değil."); continue; }
            // The quantity must be positive and valid for the item's unit by QuantityRules.
            if (l.Qty <= 0 || !QuantityRules.Valid(l.Qty, item.Unit)) throw new ArgumentException(item.Name + ": miktar geçersiz.");
            if (l.Price < 0) throw new ArgumentException(item.Name + ": fiyat negatif olamaz.");
        }
    }
    public void SaveDraft(CartDraft draft)
    {
        ValidateDraft(draft, true);
        // Cart ids are unique among the held carts.
        if (Drafts.Any(x => x.Id == draft.Id)) throw new ArgumentException("Bu sepet zaten bekletiliyor.");
        Drafts.Add(draft);
    }
    public void RestoreDraft(string id)
    {
        // Removes every held cart with that id; if none was removed, it throws.
        if (Drafts.RemoveAll(x => x.Id == id) == 0) throw new ArgumentException("Bekletilen sepet bulunamadı.");
    }

    // ---- alternate barcodes ----
    /// <summary>Adds a package barcode to an item, or replaces the one whose code is <paramref name="selected"/>.</summary>
    public void SetAlternateBarcode(string item, string selected, string code, string unit, decimal factor)
    {
        // Single throws when the item id matches no card or more than one.
        var card = Items.Single(x => x.Id == item); code = (code ?? "").Trim(); unit = (unit ?? "").Trim();
        if (code.Length == 0 || code.Length > 80) throw new ArgumentException("Ek barkod boş olamaz (en çok 80 karakter).");
        if (unit.Length == 0 || unit.Length > 40) throw new ArgumentException("Ambalaj adı boş olamaz (en çok 40 karakter).");
        if (factor <= 0 || !QuantityRules.Valid(factor, card.Unit)) throw new ArgumentException("Çarpan sıfırdan büyük ve birimine uygun olmalı.");
        // A code clashes with any main barcode or any alternate code, except the row on this item
        // that is being replaced.
        if (Items.Any(x => x.Barcode == code || (x.AlternateBarcodes ?? new List<ProductBarcode>()).Any(b => b.Code == code && !(x.Id == item && b.Code == selected)))) throw new ArgumentException("Bu barkod başka bir kayıtta kullanılıyor: " + code);
        if (card.AlternateBarcodes == null) card.AlternateBarcodes = new List<ProductBarcode>();
        var row = string.IsNullOrEmpty(selected) ? null : card.AlternateBarcodes.FirstOrDefault(x => x.Code == selected);
        // When selected is empty or not found, a new row is added instead of an existing one being
        // replaced.
        if (row == null) card.AlternateBarcodes.Add(row = new ProductBarcode());
        row.Code = code; row.Unit = unit; row.Factor = factor;
    }
    public void RemoveAlternateBarcode(string item, string selected, int version)
    {
        var card = Items.Single(x => x.Id == item);
        // Removes every row with the selected code; if none was removed, it throws.
        if (card.AlternateBarcodes == null || card.AlternateBarcodes.RemoveAll(x => x.Code == selected) == 0) throw new ArgumentException("Barkod bulunamadı.");
    }

    // ---- e-document drafts (the dialog forms of App.EDocumentAndAccountingScopes.cs, on the e-document centre's own rules) ----
    public string CreateEDocument(string key, string kind, string sourceType) { return CreateEDocumentDraft(sourceType + " / " + key, kind); }
    /// <summary>
    /// Only "Hazır" and "Vazgeçildi" are accepted. "Hazır" runs the preflight first, so a failing
    /// draft keeps its state; "Vazgeçildi" goes through CancelEDocumentDraft with a fixed reason.
    /// </summary>
    public void SetEDocumentState(string id, string state)
    {
        // Single throws InvalidOperationException for an unknown id, not the ArgumentException
        // that EDocument gives.
        var r = EDocuments.Single(x => x.Id == id);
        if (state == "Hazır") { EDocumentPreflight(id); r.State = "Hazır"; r.ReadyUtc = DateTime.UtcNow; AddEDocumentEvent(id, "Hazır olarak işaretlendi", "Kuyruğa almaya hazır; imza/test gönderimi henüz yapılmadı"); }
        else if (state == "Vazgeçildi") CancelEDocumentDraft(id, "Taslak kullanımından vazgeçildi");
        else throw new ArgumentException("Geçersiz taslak durumu: " + state);
    }
    public static string EDocumentPreview(EDocumentRecord x)
    {
        // A record with an empty snapshot shows no amount line.
        var d = string.IsNullOrEmpty(x.Snapshot) ? null : WireJson.Decode<EInvoiceDraft>(x.Snapshot);
        // The creation time is shown in UTC, as stored.
        return "Tür: " + x.Kind + "\nKaynak: " + x.SourceType + " / " + x.Source + "\nDurum: " + x.State + (d == null ? "" : "\nTutar: " + d.Gross.ToString("N2") + " TL") + "\nOluşturma (UTC): " + x.CreatedUtc.ToString("dd.MM.yyyy HH:mm") + "\n\nResmî belge değildir; gönderim yapılmadı.";
    }
    /// <summary>The preparation record as XML; not an official e-document.</summary>
    public static string EDocumentExport(EDocumentRecord x)
    {
        // XmlSerializer writes the record's public fields and properties into the string, and the
        // StringWriter is disposed after the text is returned.
        using (var w = new System.IO.StringWriter()) { new System.Xml.Serialization.XmlSerializer(typeof(EDocumentRecord)).Serialize(w, x); return w.ToString(); }
    }
}

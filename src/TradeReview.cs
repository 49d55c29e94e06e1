/*
 * Shows a trade change before it is committed. Prepare applies the change to a JSON clone of the
 * data and validates the clone. Build compares the original with the clone and records only the
 * values that differ. Both snapshots are hashed at that moment. Apply later copies the clone onto
 * the live data, but only if both hashes still match, so the reviewed result is exactly the one
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

/// <summary>
/// Preview of a trade change (sale, purchase, payment, return, advance, allocation or a
/// cancellation of one), built by running the change on a clone of the data. It lists the new and
/// cancelled movements and every stock, party, account, document and advance balance that moves.
/// Matches confirms before applying that neither the data nor Candidate changed since.
/// </summary>
public sealed class TradeReview
{
    /// <summary>
    /// These are the movement types Supports accepts; the list is checked by exact string equality.
    /// </summary>
    static readonly string[] Types = { "Satış", "Alış", "Satış iadesi", "Alış iadesi", "Tahsilat", "Kart tahsilatı", "Ödeme", "Tediye", "Müşteri avansı", "Tedarikçi avansı", "Müşteri avans iadesi", "Tedarikçi avans iadesi", "İade ödemesi", "Tedarikçi iade tahsilatı" };
    /// <summary>
    /// The two hashes are taken from the JSON encoding of the data before the change and of
    /// Candidate after it.
    /// </summary>
    public string Title, Role, SourceHash, CandidateHash;
    /// <summary>
    /// Sales and Returns are set by Build. CashShare, Tender and Change are set only by Sale and
    /// stay zero for other reviews.
    /// </summary>
    public decimal Sales, Returns, CashShare, Tender, Change;
    public bool Retail;
    public BusinessData Candidate;
    public List<TradeReviewEvent> Events = new List<TradeReviewEvent>();
    public List<TradeReviewStock> Stocks = new List<TradeReviewStock>();
    public List<TradeReviewBalance> Parties = new List<TradeReviewBalance>(), Accounts = new List<TradeReviewBalance>(), Documents = new List<TradeReviewBalance>(), Advances = new List<TradeReviewBalance>();
    public List<TradeReviewAllocation> Allocations = new List<TradeReviewAllocation>();

    /// <summary>Movement types whose effects this review can show; the others are committed without it.</summary>
    public static bool Supports(string type) { return Types.Contains(type); }

    public static TradeReview Prepare(BusinessData data, string role, string title, Action<BusinessData> action)
    {
        if (data == null || action == null) throw new ArgumentException("İşletme verisi ve işlem gerekli.");
        // The action runs on the clone, so if it or Validate throws, the caller's data is
        // untouched and no review is produced.
        var next = WireJson.Clone(data); action(next); next.Validate();
        return Build(data, next, role, title);
    }

    public static TradeReview Sale(BusinessData data, string role, string batch, string party, List<CartLine> lines, decimal discount, decimal cash, decimal card, decimal tender, bool credit)
    {
        var r = Prepare(data, role, "Barkodlu satış", next => next.RetailSale(batch, party, lines, discount, cash, card, tender, credit));
        // Change is the tender minus the cash share, never below zero. With cash 85 and tender 100
        // it is 15; with tender 50 it is 0.
        r.Retail = true; r.CashShare = cash; r.Tender = tender; r.Change = Math.Max(0m, tender - cash);
        return r;
    }

    static TradeReview Build(BusinessData before, BusinessData after, string role, string title)
    {
        var r = new TradeReview { Title = title, Role = role, Candidate = after, SourceHash = WireJson.Hash(WireJson.Encode(before)), CandidateHash = WireJson.Hash(WireJson.Encode(after)) };
        // ToDictionary throws ArgumentException if two entries share an id.
        var old = before.Entries.ToDictionary(x => x.Id);
        // New entries, then entries that this change cancelled.
        var changed = after.Entries.Where(e => !old.ContainsKey(e.Id)).Select(e => new { e, kind = "Yeni" })
            .Concat(after.Entries.Where(e => e.Cancelled && old.ContainsKey(e.Id) && !old[e.Id].Cancelled).Select(e => new { e, kind = "İptal" })).ToList();
        foreach (var c in changed)
        {
            // The item is found by Item, or by Material when Item is null. The trace shows the lot
            // if there is one, otherwise the serial numbers separated by commas.
            var e = c.e; var item = after.Items.FirstOrDefault(x => x.Id == (e.Item ?? e.Material)); var t = e.Tracking;
            r.Events.Add(new TradeReviewEvent { Change = c.kind, Type = e.Type, Party = after.Parties.Where(x => x.Id == e.Party).Select(x => x.Name).FirstOrDefault() ?? "", Name = item == null ? "" : item.Name, Qty = e.Qty, Unit = item == null ? "" : item.Unit ?? "Adet", Net = e.NetAmount, Vat = e.VatAmount, Amount = e.Amount, From = e.From, To = e.To, Trace = t == null ? "" : !string.IsNullOrEmpty(t.Lot) ? t.Lot : string.Join(", ", t.Serials ?? new List<string>()), Source = e.DocumentNo ?? e.Id });
            // A cancelled entry counts negatively: cancelling a 200 sale gives Sales −200.
            decimal sign = c.kind == "Yeni" ? 1 : -1;
            if (e.Type == "Satış") r.Sales += sign * e.Amount;
            if (e.Type == "Satış iadesi") r.Returns += sign * e.Amount;
        }
        var entries = changed.Select(x => x.e).ToList();
        // Each item or material touched by a changed entry is checked once, in ordinal id order,
        // so the stock rows come out in a stable order. Service-only items have no stock. Only
        // warehouses whose quantity moved are listed.
        foreach (var id in entries.SelectMany(e => new[] { e.Item, e.Material }).Where(x => !string.IsNullOrEmpty(x)).Distinct().OrderBy(x => x, StringComparer.Ordinal))
        {
            var item = after.Items.FirstOrDefault(x => x.Id == id); if (item == null || item.ServiceOnly) continue;
            foreach (var w in after.Warehouses) { decimal b = before.Stock(id, w.Id), a = after.Stock(id, w.Id); if (b != a) r.Stocks.Add(new TradeReviewStock { Item = id, Name = item.Name, Depot = w.Id, Unit = item.Unit ?? "Adet", Before = b, After = a }); }
        }
        // A party or finance card that exists only after the change starts from a balance of 0.
        foreach (var p in after.Parties) { decimal b = before.Parties.Any(x => x.Id == p.Id) ? before.Balance(p.Id) : 0, a = after.Balance(p.Id); if (b != a) r.Parties.Add(new TradeReviewBalance { Id = p.Id, Name = p.Name, Before = b, After = a }); }
        foreach (var f in after.FinanceCards) { decimal b = before.FinanceCards.Any(x => x.Id == f.Id) ? before.CardBalance(f.Id) : 0, a = after.CardBalance(f.Id); if (b != a) r.Accounts.Add(new TradeReviewBalance { Id = f.Id, Name = f.Name, Before = b, After = a }); }
        // Documents touched by a changed movement or by a changed allocation.
        var settlements = after.Settlements.Where(s => !before.Settlements.Any(x => x.Id == s.Id) || s.Cancelled && before.Settlements.Any(x => x.Id == s.Id && !x.Cancelled)).ToList();
        // The documents are those of changed sales and purchases, those named as a settlement
        // document, the original documents of returns, and those of new or cancelled allocations.
        // First throws if a return names an entry id not in the data.
        var keys = entries.Where(e => e.Type == "Satış" || e.Type == "Alış").Select(after.DocumentKey).Concat(entries.Where(e => !string.IsNullOrEmpty(e.SettlementDocument)).Select(e => e.SettlementDocument)).Concat(entries.Where(e => !string.IsNullOrEmpty(e.ReturnOf)).Select(e => after.DocumentKey(after.Entries.First(x => x.Id == e.ReturnOf)))).Concat(settlements.Select(s => s.Document)).Distinct().ToList();
        // A document with no entries before the change starts at 0. Its name is the DocumentNo of
        // its first entry, or the key when that is null.
        foreach (var k in keys) { decimal b = before.Entries.Any(x => before.DocumentKey(x) == k) ? before.DocumentBalance(k) : 0, a = after.DocumentBalance(k); if (b != a) r.Documents.Add(new TradeReviewBalance { Id = k, Name = after.DocumentEntries(k)[0].DocumentNo ?? k, Before = b, After = a }); }
        // An advance entry that is new in this change starts with an unallocated amount of 0.
        foreach (var e in after.AdvanceEntries) { decimal b = old.ContainsKey(e.Id) ? before.Unallocated(e.Id) : 0, a = after.Unallocated(e.Id); if (b != a) r.Advances.Add(new TradeReviewBalance { Id = e.Id, Name = e.Type + " / " + (after.Parties.Where(x => x.Id == e.Party).Select(x => x.Name).FirstOrDefault() ?? ""), Before = b, After = a }); }
        foreach (var s in settlements) r.Allocations.Add(new TradeReviewAllocation { Change = s.Cancelled ? "İptal" : "Yeni", Payment = s.Payment, Document = s.Document, Amount = s.Amount });
        return r;
    }

    /// <summary>True only while the data still hashes as reviewed and Candidate was not altered.</summary>
    public bool Matches(BusinessData data) { return data != null && Candidate != null && SourceHash == WireJson.Hash(WireJson.Encode(data)) && CandidateHash == WireJson.Hash(WireJson.Encode(Candidate)); }

    /// <summary>Makes data what was reviewed: every field of Candidate is copied onto it.</summary>
    public void Apply(BusinessData data)
    {
        if (!Matches(data)) throw new InvalidOperationException("Ticari önizleme sonrasında kayıtlar değişti. Güncel verilerle özeti yeniden hazırlayın.");
        // Replace makes lists and objects from Candidate replace those in data instead of being
        // merged into them. RoundtripKind keeps each DateTime's Kind as encoded.
        JsonConvert.PopulateObject(WireJson.Encode(Candidate), data, new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind, ObjectCreationHandling = ObjectCreationHandling.Replace });
    }
}

public sealed class TradeReviewEvent { public string Change, Type, Party, Name, Unit, From, To, Trace, Source; public decimal Qty, Net, Vat, Amount; }
/// <summary>
/// Delta is After minus Before: a stock of 10 that becomes 7 gives −3.
/// </summary>
public sealed class TradeReviewStock { public string Item, Name, Depot, Unit; public decimal Before, After; public decimal Delta { get { return After - Before; } } }
/// <summary>
/// Delta is After minus Before, so a balance that falls is negative.
/// </summary>
public sealed class TradeReviewBalance { public string Id, Name; public decimal Before, After; public decimal Delta { get { return After - Before; } } }
public sealed class TradeReviewAllocation { public string Change, Payment, Document; public decimal Amount; }

/*
 * Tests the trade flows: quotes turned into orders and delivered in parts, sale and purchase
 * documents, returns, advances, payment allocation, reviewed changes, stock counts and lot
 * tracking. Most tests build seeded data with an added supplier, call its methods directly, and
 * check stock, balances and statuses after each step. The rest drive the program's main form by
 * reflection, some of them signed in to a test server. A timer answers the form's dialogs and runs
 * each answer on that dialog's own message queue, so that dialogs opened from inside an answer can
 * be answered too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class TradeTests
{
    /// <summary>
    /// Builds seeded data plus one supplier, which the purchase and tracking tests use as their
    /// party.
    /// </summary>
    static BusinessData Data()
    {
        var d = BusinessData.Seed();
        d.Parties.Add(new PartyCard { Id = "TD-0001", Name = "Örnek Tedarikçi", Type = "Tedarikçi" });
        return d;
    }
    static List<DocumentLine> Lines(params DocumentLine[] lines) { return lines.ToList(); }
    /// <summary>
    /// Saves a sale dated today for party CR-0001; every line made by Line carries 20% VAT.
    /// </summary>
    static DocumentRecord Sale(BusinessData d, string number, params DocumentLine[] lines) { return d.SaveDocument(new DocumentRecord { Type = "Satış", Number = number, Date = DateTime.Today, Party = "CR-0001", Lines = Lines(lines) }); }
    static DocumentLine Line(string item, decimal qty, decimal price, decimal discount = 0, bool included = false) { return new DocumentLine { Item = item, Qty = qty, Price = price, Discount = discount, VatRate = 20, TaxIncluded = included }; }
    /// <summary>
    /// Builds an approved quote of 5 × ST-001 at 100 and 2 × ST-002 at 300; approval is needed
    /// because a draft cannot be converted.
    /// </summary>
    static TradePlan Quote(BusinessData d)
    {
        var p = d.CreatePlan("TEK-1", "Satış", "Teklif", "CR-0001", DateTime.Today, "", new List<TradePlanLine> { new TradePlanLine { Item = "ST-001", Qty = 5, Price = 100, VatRate = 20 }, new TradePlanLine { Item = "ST-002", Qty = 2, Price = 300, VatRate = 20 } });
        d.ApprovePlan(p.Id);
        return p;
    }

    // The program's own form signed in to site's server, its pending-write file kept in the site's folder.
    internal static Form SignedIn(ServerTests.Site site, out Type kind)
    {
        // The signed-in connection and its data replace the form's own fields, so the form's later
        // actions work on the server's data.
        var app = RetailTests.Program(out kind); var c = site.SignIn("yonetici", "yonetici-parola");
        kind.GetField("remote", RetailTests.Own).SetValue(app, c); kind.GetField("data", RetailTests.Own).SetValue(app, c.Data);
        // Pointing the profile file into the site's folder keeps one test's files away from the
        // others.
        kind.GetField("profileFile", RetailTests.Own).SetValue(app, System.IO.Path.Combine(site.Root, "istemci", "connection.json"));
        // ProShell runs only after the fields are set, so the shell is built over the server's
        // data.
        kind.GetMethod("ProShell", RetailTests.Own).Invoke(app, null); app.Show();
        return app;
    }
    // Each dialog that opens over app while body runs is given to answer once, then closed; from the dialog's own queue, so that
    // the timer ticks again for a dialog that answer opens.
    internal static void Answer(Form app, Action<Form> answer, Action body)
    {
        // The seen set stops a dialog from being answered twice while it stays open across several
        // ticks.
        var seen = new HashSet<Form>(); var t = new Timer { Interval = 100 };
        // The most recently opened visible form other than app is taken; its answer runs through
        // BeginInvoke inside that form's own loop, and the form is closed afterwards only if the
        // answer left it open.
        t.Tick += delegate { var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x != app && x.Visible && !seen.Contains(x)); if (f == null) return; seen.Add(f); f.BeginInvoke(new Action(() => { answer(f); if (!f.IsDisposed && f.Visible) f.Close(); })); };
        // The timer is disposed even if body throws, so it cannot answer the dialogs of a later
        // test.
        t.Start(); try { body(); } finally { t.Dispose(); }
    }
    /// <summary>
    /// Only a visible button with exactly this text is clicked, and the first such button wins.
    /// </summary>
    internal static void Click(Control c, string text) { RetailTests.All(c).OfType<Button>().First(b => b.Visible && b.Text == text).PerformClick(); }
    static BusinessData DataOf(Form app, Type kind) { return (BusinessData)kind.GetField("data", RetailTests.Own).GetValue(app); }

    [Fact]
    public void QuoteBecomesOrderAndIsFulfilledInParts()
    {
        var d = Data(); var quote = Quote(d);
        var order = d.ConvertPlan(quote.Id, "SIP-1");
        Assert.Equal("Sipariş", order.Stage); Assert.Equal("Taslak", d.PlanStatus(order)); Assert.Equal("Dönüştürüldü", d.PlanStatus(quote));
        d.ApprovePlan(order.Id);
        // Three of the five ST-001 units are delivered from Merkez, which leaves two open on that
        // line.
        d.FulfillOrder(order.Id, "SAT-1", DateTime.Today, "Merkez", new Dictionary<string, decimal> { { order.Lines[0].Id, 3 } }, null);
        Assert.Equal("Kısmi teslim", d.PlanStatus(order));
        Assert.Equal(2, d.RemainingOrder(order.Id, order.Lines[0].Id));
        // The seed holds 42 units of ST-001 in Merkez, the same figure the count tests use, so 42
        // − 3 = 39.
        Assert.Equal(39, d.Stock("ST-001", "Merkez"));
    }

    [Fact]
    public void OrderCannotDeliverMoreThanRemains()
    {
        var d = Data(); var order = d.ConvertPlan(Quote(d).Id, "SIP-1"); d.ApprovePlan(order.Id);
        var line = order.Lines[1].Id;
        // The second line's full 2 units are delivered, so one more unit must be refused, with
        // nothing left open.
        d.FulfillOrder(order.Id, "SAT-1", DateTime.Today, "Merkez", new Dictionary<string, decimal> { { line, 2 } }, null);
        Assert.Throws<InvalidOperationException>(() => d.FulfillOrder(order.Id, "SAT-2", DateTime.Today, "Merkez", new Dictionary<string, decimal> { { line, 1 } }, null));
        Assert.Equal(0m, d.RemainingOrder(order.Id, line));
    }

    // Talep, teklif ve sipariş (signed in): "Teslim / mal kabul" on a partly delivered order delivers what is left of each line.
    [Fact]
    public void PlanListDeliversWhatIsLeftOfAPartlyDeliveredOrder()
    {
        var d = Data(); var order = d.ConvertPlan(Quote(d).Id, "SIP-1"); d.ApprovePlan(order.Id);
        d.FulfillOrder(order.Id, "SAT-1", DateTime.Today, "Merkez", new Dictionary<string, decimal> { { order.Lines[0].Id, 3 } }, null);
        using (var site = new ServerTests.Site(data: d))
        {
            Type kind; var app = SignedIn(site, out kind);
            kind.GetMethod("LegacyPlanList", RetailTests.Own).Invoke(app, null); var g = RetailTests.All(app).OfType<DataGridView>().Single(x => x.Visible && x.Columns.Contains("Aşama"));
            // The current cell is placed on the order's row so that the button acts on that order.
            g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == order.Id).Cells[1];
            // The delivery dialog is confirmed with Devam, so its default quantities must be what
            // is left: 2 of ST-001 and 2 of ST-002.
            Answer(app, f => { if (f.Text == "Sipariş teslimatı") Click(f, "Devam"); }, () => Click(app, "Teslim / mal kabul"));
            // The data is read back from the form because the signed-in form holds the server's
            // copy, not d.
            Assert.Equal(new[] { 0m, 0m }, order.Lines.Select(l => DataOf(app, kind).RemainingOrder(order.Id, l.Id)));
            app.Dispose();
        }
    }

    [Fact]
    public void DraftCannotBeConvertedAndDeliveredPlanCannotBeCancelled()
    {
        var d = Data(); var quote = d.CreatePlan("TEK-1", "Satış", "Teklif", "CR-0001", DateTime.Today, "", new List<TradePlanLine> { new TradePlanLine { Item = "ST-001", Qty = 1, Price = 100 } });
        // A quote still in draft is refused.
        Assert.Throws<InvalidOperationException>(() => d.ConvertPlan(quote.Id, "SIP-1"));
        d.ApprovePlan(quote.Id); var order = d.ConvertPlan(quote.Id, "SIP-1");
        // The quote cannot be cancelled while its order stands, but once the order is cancelled it
        // can be.
        Assert.Throws<InvalidOperationException>(() => d.CancelPlan(quote.Id));
        d.CancelPlan(order.Id); d.CancelPlan(quote.Id);
        Assert.Equal("İptal", d.PlanStatus(quote));
    }

    [Fact]
    public void SaleDocumentWithSeveralLinesTotalsVatAndDiscount()
    {
        var d = Data();
        var doc = Sale(d, "SAT-1", Line("ST-001", 3, 100, 10), Line("ST-002", 1, 120, 0, true));
        // Line one is 3 × 100 less the 10 discount, which gives 270 net and 324 with VAT. Line two
        // includes VAT, so its 120 gross is 100 net. The totals are 370 net and 444 gross.
        Assert.Equal(270m + 100m, doc.Total); Assert.Equal(324m + 120m, doc.GrossTotal);
        // Each document line becomes its own entry.
        Assert.Equal(2, d.DocumentEntries(doc.Id).Count);
        Assert.Equal(39, d.Stock("ST-001", "Merkez"));
        // Nothing has been paid, so the open balance is the full gross.
        Assert.Equal(444m, d.DocumentBalance(doc.Id));
        var t = d.DocumentTotal(Lines(Line("ST-001", 3, 100, 10), Line("ST-002", 1, 120, 0, true)));
        // The VAT is 54 + 20 = 74.
        Assert.Equal(370m, t.Net); Assert.Equal(74m, t.Vat);
    }

    [Fact]
    public void DocumentIsSavedWholeOrNotAtAll()
    {
        var d = Data(); int before = d.Entries.Count;
        // The second line's 1000 units make the save throw; the entry count staying the same shows
        // the first line was not kept either.
        Assert.ThrowsAny<Exception>(() => Sale(d, "SAT-1", Line("ST-001", 1, 100), Line("ST-002", 1000, 100)));
        Assert.Equal(before, d.Entries.Count);
        // A document with no lines is refused as an argument error.
        Assert.Throws<ArgumentException>(() => Sale(d, "SAT-2"));
    }

    [Fact]
    public void PurchaseDocumentAddsStockAndCancelTakesItBack()
    {
        var d = Data();
        var doc = d.PostDocument("Alış", "ALI-1", "TD-0001", DateTime.Today, "Merkez", "", Lines(Line("ST-003", 5, 150), Line("ST-001", 2, 90)));
        // The 30 units of ST-003 plus the 5 bought give 35.
        Assert.Equal(35, d.Stock("ST-003", "Merkez"));
        // Cancelling only the first entry, the ST-003 line, takes its 5 units back out.
        d.CancelRecord(d.DocumentEntries(doc.Id)[0].Id, "Hatalı kayıt", "yanlış tedarikçi");
        Assert.Equal(30, d.Stock("ST-003", "Merkez"));
        Assert.True(d.GetDocumentHistory(doc.Id).Cancelled);
    }

    [Fact]
    public void HistoryFindsDocumentsAndLeavesCancelledOutUnlessAsked()
    {
        var d = Data(); var a = Sale(d, "SAT-A", Line("ST-001", 1, 100)); var b = Sale(d, "SAT-B", Line("ST-002", 1, 100));
        // Only B's entry is cancelled, so a number search that leaves out cancelled records
        // returns A alone.
        d.Cancel(d.DocumentEntries(b.Id)[0].Id);
        Assert.Equal(new[] { a.Id }, d.FindDocumentHistory("SAT-", DateTime.Today, DateTime.Today, false).Select(x => x.Key));
        // With cancelled records included, searching for Örnek Market finds both documents.
        Assert.Equal(2, d.FindDocumentHistory("Örnek Market", DateTime.Today, DateTime.Today, true).Count);
        // A range after today finds nothing, even with an empty search.
        Assert.Empty(d.FindDocumentHistory("", DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), true));
    }

    // Belge geçmişi: a document whose party card was removed is still listed, under the party's id.
    [Fact]
    public void HistoryListKeepsADocumentWhosePartyWasRemoved()
    {
        Type kind; var app = RetailTests.Program(out kind); var d = (BusinessData)kind.GetField("data", RetailTests.Own).GetValue(app);
        Sale(d, "SAT-1", Line("ST-001", 1, 100)); d.Parties.RemoveAll(x => x.Id == "CR-0001");
        // DocumentHistoryPage is public and returns the page control, whose only grid is read.
        var g = RetailTests.All((Control)kind.GetMethod("DocumentHistoryPage").Invoke(app, null)).OfType<DataGridView>().Single();
        Assert.Equal("SAT-1", g.Rows[0].Cells["No"].Value); Assert.Equal("CR-0001", g.Rows[0].Cells["Cari"].Value);
        app.Dispose();
    }

    [Fact]
    public void ReturnIsShownInHistoryAndNeverExceedsWhatRemains()
    {
        var d = Data(); var doc = Sale(d, "SAT-1", Line("ST-001", 2, 100));
        var sale = d.DocumentEntries(doc.Id)[0];
        // One of the two units is returned, and the return is linked back to the sale document.
        var ret = d.RegisterReturn(sale.Id, 1, false, "", null, null);
        Assert.Equal(new List<string> { doc.Id }, d.HistoryDocumentKeys(ret.Id));
        var h = d.GetDocumentHistory(doc.Id);
        // One unit at 100 with 20% VAT gives 120 returned, which leaves 120 of the 240 active.
        Assert.Equal(120m, h.Returned); Assert.Equal(120m, h.ActiveGross);
        // Returning 2 more units exceeds the one unit that remains.
        Assert.ThrowsAny<Exception>(() => d.RegisterReturn(sale.Id, 2, false, "", null, null));
    }

    [Fact]
    public void AdvanceIsRecordedAppliedAndRefunded()
    {
        var d = Data(); var doc = Sale(d, "SAT-1", Line("ST-001", 1, 100));
        // An advance of 500 is received into account KS-001, and 120 of it closes the 120 gross
        // sale.
        var adv = d.RecordAdvance(true, "CR-0001", "KS-001", 500, "");
        d.AllocateAdvance(adv.Id, doc.Id, 120);
        Assert.Equal(380m, d.Unallocated(adv.Id)); Assert.Equal(0m, d.DocumentBalance(doc.Id));
        // Only 380 is unallocated, so refunding 400 fails, while refunding 380 empties the advance
        // and adds one reversal.
        Assert.ThrowsAny<Exception>(() => d.RefundAdvance(adv.Id, "KS-001", 400));
        d.RefundAdvance(adv.Id, "KS-001", 380);
        Assert.Equal(0m, d.Unallocated(adv.Id));
        Assert.Single(d.ReversalHistory());
    }

    // Avanslar: allocating an advance with no sale or purchase document says so; a used-up advance still opens the allocation, at its least amount.
    [Fact]
    public void AdvanceAllocationSaysThereIsNoDocumentAndOpensForAUsedUpAdvance()
    {
        Type kind; var app = RetailTests.Program(out kind); var d = (BusinessData)kind.GetField("data", RetailTests.Own).GetValue(app);
        var adv = d.RecordAdvance(true, "CR-0001", "KS-001", 100, ""); string said = null; decimal amount = 0;
        kind.GetMethod("ProShell", RetailTests.Own).Invoke(app, null); app.Show();
        // Each run reopens the advance page, selects the first advance row and presses the
        // allocate button; the dialog it opens is handled by the Answer set up before the run.
        Action allocate = () => { kind.GetMethod("AdvancePage", RetailTests.Own).Invoke(app, null); Application.DoEvents(); var all = RetailTests.All(app).ToList(); var g = all.OfType<DataGridView>().First(x => x.Columns.Contains("Kullanılmayan")); g.ClearSelection(); g.Rows[0].Selected = true; all.OfType<Button>().First(x => x.Text == "Belgeye mahsup et").PerformClick(); };
        // The first run should only show a message, since no sale or purchase document exists yet.
        RetailTests.Answer(f => RetailTests.Said(f) != null, f => { said = RetailTests.Said(f); f.Close(); });
        allocate();
        Assert.Equal("Mahsup edilecek satış / alış belgesi yok.", said);
        // The whole 100 of the advance is used, which leaves nothing unallocated.
        d.AllocateAdvance(adv.Id, Sale(d, "SAT-1", Line("ST-001", 1, 100)).Id, 100);
        RetailTests.Answer(f => f.Text == "Avansı belgeye bağla", f => { amount = RetailTests.All(f).OfType<NumericUpDown>().Single().Value; f.Close(); });
        allocate();
        // The allocation dialog still opens, and its amount sits at its minimum of 0.01.
        Assert.Equal(.01m, amount);
        app.Dispose();
    }

    [Fact]
    public void PaymentIsAllocatedInPartsUpToWhatIsOpen()
    {
        var d = Data(); var doc = Sale(d, "SAT-1", Line("ST-001", 2, 100));
        // A collection of 300 is taken against a sale of 2 × 100 plus VAT, 240 gross.
        var pay = d.Post(new Entry { Type = "Tahsilat", Party = "CR-0001", Amount = 300, FinanceAccount = "KS-001" });
        d.AllocateSettlement(pay.Id, doc.Id, 100);
        // 240 − 100 leaves 140 open on the document, and 300 − 100 leaves 200 on the payment.
        Assert.Equal(140m, d.DocumentBalance(doc.Id)); Assert.Equal(200m, d.Unallocated(pay.Id));
        // 150 exceeds the 140 still open.
        Assert.Throws<ArgumentException>(() => d.AllocateSettlement(pay.Id, doc.Id, 150));
        var s = d.AllocateSettlement(pay.Id, doc.Id, 140);
        Assert.Equal(0m, d.DocumentBalance(doc.Id));
        // Cancelling the settlement reopens the 140, and one partial payment record remains.
        d.CancelSettlement(s.Id, "Hatalı kayıt", "yanlış belge");
        Assert.Equal(140m, d.DocumentBalance(doc.Id));
        Assert.Single(d.PartialPayments());
    }

    [Fact]
    public void PaymentOfAnotherPartyOrDirectionIsNotMatched()
    {
        var d = Data(); var doc = Sale(d, "SAT-1", Line("ST-001", 1, 100));
        // A collection from the retail party rather than CR-0001 gives a party mismatch.
        var other = d.Post(new Entry { Type = "Tahsilat", Party = BusinessData.RetailParty, Amount = 50, FinanceAccount = "KS-001" });
        // A payment to the same party runs the other way, so it is not matched either.
        var paid = d.Post(new Entry { Type = "Ödeme", Party = "CR-0001", Amount = 50, FinanceAccount = "KS-001" });
        Assert.Equal("Ödeme ve belge farklı carilere ait.", d.PartyMismatchReason(other.Id, doc.Id));
        Assert.NotNull(d.PartyMismatchReason(paid.Id, doc.Id));
        Assert.Throws<ArgumentException>(() => d.AllocateSettlement(other.Id, doc.Id, 50));
    }

    [Fact]
    public void TradeReviewShowsTheChangeAndAppliesItOnlyUnchanged()
    {
        var d = Data(); int before = d.Entries.Count;
        // The change runs on a copy, so d keeps its entry count until Apply.
        var review = TradeReview.Prepare(d, "Yönetici", "Satış", next => next.SaveDocument(new DocumentRecord { Type = "Satış", Number = "SAT-1", Date = DateTime.Today, Party = "CR-0001", Lines = Lines(Line("ST-001", 2, 100)) }));
        Assert.Equal(before, d.Entries.Count);
        Assert.Equal(240m, review.Sales);
        // Two units leave stock, and the party's balance rises by the 240 gross.
        Assert.Equal(-2m, review.Stocks.Single().Delta);
        Assert.Equal(240m, review.Parties.Single(x => x.Id == "CR-0001").Delta);
        review.Apply(d);
        Assert.Equal(before + 1, d.Entries.Count);
        // After Apply, the data no longer matches what the review was prepared from, so a second
        // Apply is refused.
        Assert.False(review.Matches(d));
        Assert.Throws<InvalidOperationException>(() => review.Apply(d));
    }

    [Fact]
    public void StockCountRefusesAStaleCount()
    {
        var d = Data();
        // The count gives the stock it expects (42) and the counted figure (40); the update goes
        // through only when the expectation matches.
        d.SetStockCount("ST-001", "Merkez", 42, 40, "Fiziki sayım", "Yönetici", null);
        Assert.Equal(40, d.Stock("ST-001", "Merkez"));
        // Stock is now 40, so a count that still expects 42 is stale and refused.
        Assert.Throws<InvalidOperationException>(() => d.SetStockCount("ST-001", "Merkez", 42, 41, "Fiziki sayım", "Yönetici", null));
    }

    // Stok miktarını güncelle (signed in): a count of the depot chosen after opening is saved. Sayım ve düzeltme starts at the recorded stock.
    [Fact]
    public void StockCountOfTheChosenDepotIsSavedAndTheCountStartsAtTheStock()
    {
        using (var site = new ServerTests.Site(data: Data()))
        {
            Type kind; var app = SignedIn(site, out kind); decimal shown = -1;
            // Once the dialog is open, the Şube depot is chosen and the count set to 5 before
            // saving, so the save must use the depot chosen last.
            Answer(app, f => { if (f.Text != "Stok miktarını güncelle") return; RetailTests.All(f).OfType<ComboBox>().First().SelectedItem = "Şube | Şube depo"; ((NumericUpDown)f.Controls.Find("stockCountTarget", true)[0]).Value = 5; Click(f, "Stok miktarını kaydet"); },
                () => kind.GetMethod("StockCountEditor", RetailTests.Own).Invoke(app, new object[] { "ST-001" }));
            Assert.Equal(5m, DataOf(app, kind).Stock("ST-001", "Şube"));
            // The count dialog starts at ST-001's recorded stock in Merkez.
            Answer(app, f => shown = RetailTests.All(f).OfType<NumericUpDown>().Single().Value, () => kind.GetMethod("StockCount", RetailTests.Own).Invoke(app, new object[] { "ST-001" }));
            Assert.Equal(42m, shown);
            app.Dispose();
        }
    }

    // Alış belgesi: a lot product added without its lot and then again with one gets a second row that keeps the lot.
    [Fact]
    public void TrackedProductAddedAgainWithItsLotGetsItsOwnRow()
    {
        Type kind; var app = RetailTests.Program(out kind); var d = DataOf(app, kind); List<string> lots = null; bool second = false;
        // The new item is set to lot tracking before the purchase editor opens.
        d.Items.Add(new ItemCard { Id = "LT-1", Name = "Lotlu ürün", Unit = "Adet", Price = 10, VatRate = 20 }); d.SetTracking("LT-1", "Lot");
        Answer(app, f => {
            // On the first add the lot dialog gets no answer, so Answer closes it and the row
            // keeps no lot; on the second add it is answered with L-1.
            if (f.Text == "Lotlu ürün / Lot") { if (second) { RetailTests.All(f).OfType<TextBox>().Single().Text = "L-1"; Click(f, "Tamam"); } return; }
            RetailTests.All(f).OfType<ComboBox>().Single(c => c.Items.Contains("LT-1 | Lotlu ürün")).SelectedItem = "LT-1 | Lotlu ürün";
            Click(f, "＋ Ürün satırı"); second = true; Click(f, "＋ Ürün satırı");
            // Each row's Tag holds its trace selection, if it has one, and the lot of each is
            // collected.
            lots = RetailTests.All(f).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => r.Tag is TraceSelection t ? t.Lot : null).ToList();
        }, () => kind.GetMethod("DocumentEditor", RetailTests.Own).Invoke(app, new object[] { "Alış belgeleri" }));
        Assert.Equal(new[] { null, "L-1" }, lots);
        app.Dispose();
    }

    [Fact]
    public void QualityBlockNeedsAReasonAndBlocksTheLot()
    {
        var d = Data(); d.Items.Add(new ItemCard { Id = "LT-1", Name = "Lotlu ürün", Unit = "Adet", Price = 10, VatRate = 20 });
        d.SetTracking("LT-1", "Lot");
        // Four units are bought under lot L1, which becomes the only traced stock.
        d.PostDocument("Alış", "ALI-1", "TD-0001", DateTime.Today, "Merkez", "", Lines(new DocumentLine { Item = "LT-1", Qty = 4, Price = 5, Tracking = new TraceSelection { Lot = "L1" } }));
        Assert.Equal(4m, d.TraceStock().Single().Qty);
        // One reason is refused as an argument error, and another is accepted.
        Assert.Throws<ArgumentException>(() => d.SetQuality("LT-1", "L1", true, "kötü"));
        d.SetQuality("LT-1", "L1", true, "Nem hasarı");
        Assert.True(d.QualityBlocked("LT-1", "L1"));
        // With the only lot blocked, tracking cannot be selected for a sale, and the tracking kind
        // cannot be switched to serial.
        Assert.Throws<InvalidOperationException>(() => d.SelectTracking("LT-1", "Satış"));
        Assert.Throws<InvalidOperationException>(() => d.SetTracking("LT-1", "Seri"));
    }
}

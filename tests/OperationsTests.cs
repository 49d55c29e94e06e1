/*
 * Drives BusinessData through production, capacity planning, outside (fason) work, lot tracking
 * and repair services. Workshop builds the cake maker every test starts from. Published creates
 * and publishes the cake recipe most tests plan against, since planning refuses unpublished
 * versions. Tests post through the high-level calls, then read back stock, balances and derived
 * plans, and check that each refused step leaves no entries behind. Two tests reach into the
 * retail window through RetailTests to check its screens and CSV export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class OperationsTests
{
    // A workshop: flour (UN) and sugar (SK) make cake (KEK); the recipe takes 2 kg flour (5 % waste) and 1 kg sugar for 10 cakes.
    static BusinessData Workshop()
    {
        // Merkez holds the materials, Mamul takes finished cakes, and FSN is the outside firm's
        // depot.
        var d = new BusinessData { Business = "Atölye" };
        d.Warehouses.Add(new WarehouseCard { Id = "Merkez", Name = "Merkez depo" });
        d.Warehouses.Add(new WarehouseCard { Id = "Mamul", Name = "Mamul depo" });
        d.Warehouses.Add(new WarehouseCard { Id = "FSN", Name = "Fason firma deposu" });
        d.Parties.Add(new PartyCard { Id = "S1", Name = "Fasoncu AŞ", Type = "Tedarikçi" });
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Yılmaz", Type = "Müşteri" });
        d.Chart.Add(new LedgerAccount { Id = "770 Fason", Name = "Dış işçilik", Class = "Gider" });
        d.Items.Add(new ItemCard { Id = "UN", Name = "Un", Unit = "Kg", Opening = 10 });
        d.Items.Add(new ItemCard { Id = "SK", Name = "Şeker", Unit = "Kg", Opening = 3 });
        d.Items.Add(new ItemCard { Id = "KEK", Name = "Kek", Unit = "Adet", Price = 50, VatRate = 10 });
        d.Items.Add(new ItemCard { Id = "MY", Name = "Maya", Unit = "Kg" });
        d.Items.Add(new ItemCard { Id = "ISC", Name = "İşçilik", Unit = "Adet", ServiceOnly = true, Price = 100, VatRate = 20 });
        return d;
    }
    /// <summary>
    /// Each line is per 10 cakes: flour 2 kg plus 5 % waste at 20, and sugar 1 kg at 30.
    /// </summary>
    static List<RecipeLine> CakeLines() { return new List<RecipeLine> { new RecipeLine { Item = "UN", Qty = 2, WastePercent = 5, UnitCost = 20 }, new RecipeLine { Item = "SK", Qty = 1, UnitCost = 30 } }; }
    /// <summary>
    /// Each recipe goes through PublishRecipe, because planning refuses a version that is not
    /// published.
    /// </summary>
    static ProductRecipe Published(BusinessData d) { var r = d.CreateRecipe("Kek", "KEK", 10, CakeLines()); d.PublishRecipe(r.Id); return r; }

    [Fact]
    public void RecipeVersionsAndPublishing()
    {
        var d = Workshop(); var v1 = Published(d);
        // Saving over a published recipe creates version 2, unpublished, which cannot be planned
        // yet.
        var v2 = d.SaveRecipe(v1.Id, "Kek", "KEK", 10, CakeLines());
        Assert.Equal(2, v2.Version); Assert.False(v2.Published);
        Assert.Throws<InvalidOperationException>(() => d.PlanProduction(v2.Id, 10, "Merkez", "Mamul", DateTime.Today, "", ""));
        d.PublishRecipe(v2.Id);
        // Publishing version 2 unpublishes version 1, leaving one live version.
        Assert.True(v2.Published); Assert.False(v1.Published);
        // A recipe that lists its own product as a material is refused.
        Assert.Throws<ArgumentException>(() => d.SaveRecipe("", "Kek", "KEK", 10, new List<RecipeLine> { new RecipeLine { Item = "KEK", Qty = 1 } }));
    }

    [Fact]
    public void CompletedJobConsumesMaterialsAndAddsTheProductAtCost()
    {
        var d = Workshop(); var r = Published(d);
        var j = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", DateTime.Today, "Fırın", "");
        // Planning alone moves no stock.
        Assert.Equal(10m, d.Stock("UN", "Merkez"));
        d.CompleteProduction(j.Id, DateTime.Now, 40, 10, 90);
        // Ten cakes use 2 × 1.05 = 2.1 kg flour and 1 kg sugar, leaving 7.9 and 2, and add 10
        // cakes to Mamul.
        Assert.Equal(7.9m, d.Stock("UN", "Merkez")); Assert.Equal(2m, d.Stock("SK", "Merkez")); Assert.Equal(10m, d.Stock("KEK", "Mamul"));
        // Material cost is 2.1 × 20 + 1 × 30 = 72.
        Assert.Equal(72m, j.MaterialCost); Assert.Equal(12.2m, d.ProductionUnitCost(j));
        // A completed job cannot be completed again.
        Assert.Throws<InvalidOperationException>(() => d.CompleteProduction(j.Id, DateTime.Now, 0, 0, 0));
    }

    [Fact]
    public void JobShortOfMaterialIsRefusedWithNothingPosted()
    {
        var d = Workshop(); var r = Published(d);
        var j = d.PlanProduction(r.Id, 40, "Merkez", "Mamul", DateTime.Today, "", "");
        var need = d.MaterialPlan(j.Id).Single(x => x.Item == "SK");
        // Forty cakes need 4 kg sugar against 3 in stock, a shortage of 1.
        Assert.Equal(4m, need.Required); Assert.Equal(1m, need.Shortage);
        Assert.Throws<InvalidOperationException>(() => d.CompleteProduction(j.Id, DateTime.Now, 0, 0, 0));
        // The refusal posts nothing and leaves the job without a group.
        Assert.Empty(d.Entries); Assert.True(string.IsNullOrEmpty(j.Group));
    }

    [Fact]
    public void OtherOpenJobsReserveMaterial()
    {
        var d = Workshop(); var r = Published(d);
        d.PlanProduction(r.Id, 20, "Merkez", "Mamul", DateTime.Today, "", "");
        var j = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", DateTime.Today, "", "");
        var sugar = d.MaterialPlan(j.Id).Single(x => x.Item == "SK");
        // The open job of 20 cakes holds 2 of the 3 kg sugar, leaving 1 available, exactly what 10
        // cakes need.
        Assert.Equal(2m, sugar.OtherReserved); Assert.Equal(1m, sugar.Available); Assert.Equal(0m, sugar.Shortage);
    }

    [Fact]
    public void CancellingACompletedJobTakesItsMovementsBack()
    {
        var d = Workshop(); var r = Published(d);
        var j = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", DateTime.Today, "", "");
        d.CompleteProduction(j.Id, DateTime.Now, 0, 0, 0);
        // The review is read before CancelProduction. It sees the job as completed and lists four
        // movements.
        var review = ProductionReview.Cancel(d, j.Id);
        Assert.True(review.PreviouslyCompleted); Assert.Equal(4, review.Movements.Count);
        d.CancelProduction(j.Id);
        // Cancelling restores flour to its opening 10 and empties the cake stock, and a second
        // cancel is refused.
        Assert.True(j.Cancelled); Assert.Equal(10m, d.Stock("UN", "Merkez")); Assert.Equal(0m, d.Stock("KEK", "Mamul"));
        Assert.Throws<InvalidOperationException>(() => d.CancelProduction(j.Id));
    }

    [Fact]
    public void CapacityPlanFillsWorkingDaysByDueDate()
    {
        var d = Workshop(); var r = Published(d);
        var monday = new DateTime(2026, 7, 6);
        // The later-due job is planned first, so the plan must order jobs by due date rather than
        // by creation.
        var late = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", monday.AddDays(1), "Fırın", "");
        var first = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", monday, "Fırın", "");
        // Both jobs run at Fırın with 480 minutes a day, and the override closes Fırın for all of
        // Tuesday.
        var q = new CapacityRequest { StartDay = CapacityCalendar.Day(monday), EndDay = CapacityCalendar.Day(monday.AddDays(6)), DailyMinutes = 480, Overrides = CapacityOverrides.Parse("07.07.2026:07.07.2026,0 Fırın") };
        // Job minutes come from two sources: an estimate for the later job and a direct map entry
        // for the first.
        q.Estimates.Add(new CapacityEstimate { Job = late.Id, Minutes = 600 }); q.JobMinutes[first.Id] = 300;
        var plan = d.PlanCapacity(q);
        var a = plan.Jobs.Single(x => x.Job == first.Id); var b = plan.Jobs.Single(x => x.Job == late.Id);
        // The first job is due Monday, and its 300 minutes fit that day.
        Assert.Equal(CapacityCalendar.Day(monday), a.FirstDay); Assert.False(a.Late);
        // 180 minutes fit on Monday, Tuesday is closed, the rest falls on Wednesday: after its due day.
        Assert.Equal(CapacityCalendar.Day(monday.AddDays(2)), b.LastDay); Assert.True(b.Late); Assert.Equal(0m, b.Remaining);
        // Saturday, five days after Monday, has no capacity unless q.Saturday is set.
        Assert.Equal(0m, plan.Days.Single(x => x.Day == CapacityCalendar.Day(monday.AddDays(5))).Capacity);
        q.Saturday = true; Assert.Equal(480m, d.PlanCapacity(q).Days.Single(x => x.Day == CapacityCalendar.Day(monday.AddDays(5))).Capacity);
        // Giving the later job minutes in JobMinutes as well as in an estimate is refused.
        q.JobMinutes[late.Id] = 1; Assert.Throws<ArgumentException>(() => d.PlanCapacity(q));
    }

    [Fact]
    public void CalendarExceptionsReadBackAsTyped()
    {
        // The text mixes a label, both date forms and a part with no minutes or centre. It parses
        // into three entries, and the last has 0 minutes and an empty centre.
        var list = CapacityOverrides.Parse("bakım: 2026-07-20:2026-07-21,120 A; 01.08.2026:01.08.2026,");
        Assert.Equal(3, list.Count); Assert.Equal(120m, list[0].Minutes); Assert.Equal("A", list[0].Center); Assert.Equal("", list[2].Center); Assert.Equal(0m, list[2].Minutes);
        // Writing the entries back with Values and parsing them again keeps the count.
        Assert.Equal(list.Count, CapacityOverrides.Parse(CapacityOverrides.Values(list)).Count);
        // A range that ends before it starts is a format error.
        Assert.Throws<FormatException>(() => CapacityOverrides.Parse("2026-07-21:2026-07-20,60"));
    }

    [Fact]
    public void OutsideOrderShipsMaterialsReceivesGoodsAndBooksTheFee()
    {
        var d = Workshop(); var r = Published(d);
        // A contract for 10 cakes worked at FSN from Merkez materials, with fees charged to 770
        // Fason up to 500.
        var o = d.RecordOutsideContract("FSN-1", "S1", r.Id, 10, "Merkez", "FSN", "770 Fason", "", "", 500, "");
        // Shipping moves material from Merkez to FSN, so sending 3 kg flour leaves 7 at home.
        d.ShipOutsideMaterial(DateTime.Now, o.Id, "UN", 3, null); d.ShipOutsideMaterial(DateTime.Now, o.Id, "SK", 1, null);
        Assert.Equal(3m, d.Stock("UN", "FSN")); Assert.Equal(7m, d.Stock("UN", "Merkez"));
        // Receiving 10 cakes at FSN uses 2.1 kg of the shipped flour there and books a fee of 300
        // with delivery note IRS-9.
        var job = d.ProduceForOutside(DateTime.Now, o.Id, 10, null, "IRS-9", 300);
        Assert.Equal(10m, d.Stock("KEK", "FSN")); Assert.Equal(0.9m, d.Stock("UN", "FSN"));
        // Total cost 372 is the 72 of materials plus the 300 fee. The fee is owed to S1, hence
        // -300.
        Assert.Equal(10m, d.OutsideReceived(o.Id)); Assert.Equal(300m, d.OutsideFees(o.Id)); Assert.Equal(372m, d.OutsideTotalCost(o.Id)); Assert.Equal(-300m, d.Balance("S1"));
        // The 0.1 scrap matches the 5 % waste on 2 kg of flour.
        Assert.Equal(0.1m, d.OutsideScrapLines(d.OutsideDeliveries.Single().Id).Sum(x => x.Qty));
        var flour = d.OutsideMaterials(o.Id).Single(x => x.Item == "UN"); Assert.Equal(0.9m, flour.AtVendor); Assert.Equal(2.1m, flour.Used);
        d.ReturnOutsideMaterial(DateTime.Now, o.Id, "UN", 0.9m);
        // Returning the 0.9 left at the vendor brings Merkez back to 7.9.
        Assert.Equal(0.9m, d.MaterialReturn(o.Id, "UN")); Assert.Equal(7.9m, d.Stock("UN", "Merkez"));
        // All 10 ordered are received, so producing one more is refused.
        Assert.Throws<InvalidOperationException>(() => d.ProduceForOutside(DateTime.Now, o.Id, 1, null));
        // The production job created for the receipt links back to the contract as Mamul dönüşü.
        Assert.Equal("Mamul dönüşü", d.OutsideLinks(o.Id).Single(x => x.Id == job.Id).Kind);
    }

    [Fact]
    public void OutsideFeeLimitAndWorkDepotStockAreEnforced()
    {
        var d = Workshop(); var r = Published(d);
        // The fee limit in this test is 100.
        var o = d.RecordOutsideContract("FSN-1", "S1", r.Id, 10, "Merkez", "FSN", "770 Fason", "", "", 100, "");
        // Two more contracts are refused: FSN-2 on the same FSN depot with Mamul as source, and
        // FSN-3 for customer C1 working in Merkez.
        Assert.Throws<ArgumentException>(() => d.RecordOutsideContract("FSN-2", "S1", r.Id, 5, "Mamul", "FSN", "770 Fason", "", "", 0, ""));
        Assert.Throws<ArgumentException>(() => d.RecordOutsideContract("FSN-3", "C1", r.Id, 5, "Mamul", "Merkez", "770 Fason", "", "", 0, ""));
        d.ShipOutsideMaterial(DateTime.Now, o.Id, "UN", 3, null); d.ShipOutsideMaterial(DateTime.Now, o.Id, "SK", 0.5m, null);
        // A fee of 150 exceeds the 100 limit.
        Assert.Throws<InvalidOperationException>(() => d.ProduceForOutside(DateTime.Now, o.Id, 10, null, null, 150));
        // Only 3 kg of flour is at FSN, so returning 4 fails.
        Assert.Throws<InvalidOperationException>(() => d.ReturnOutsideMaterial(DateTime.Now, o.Id, "UN", 4));
        int before = d.Entries.Count;
        // Ten cakes need 1 kg sugar but only 0.5 kg was shipped, so even a fee within the limit is
        // refused. The saved count shows the refusal left nothing behind.
        Assert.Throws<InvalidOperationException>(() => d.ProduceForOutside(DateTime.Now, o.Id, 10, null, null, 50));
        // The next shipment adds exactly one entry.
        d.ShipOutsideMaterial(DateTime.Now, o.Id, "SK", 1, null); Assert.Equal(before + 1, d.Entries.Count);
    }

    [Fact]
    public void CancellingAnOutsideOrderUndoesItsChain()
    {
        var d = Workshop(); var r = Published(d);
        var o = d.RecordOutsideContract("FSN-1", "S1", r.Id, 10, "Merkez", "FSN", "770 Fason", "", "", 0, "");
        d.ShipOutsideMaterial(DateTime.Now, o.Id, "UN", 3, null); d.ShipOutsideMaterial(DateTime.Now, o.Id, "SK", 1, null);
        d.ProduceForOutside(DateTime.Now, o.Id, 5, null, null, 80); d.ReturnOutsideMaterial(DateTime.Now, o.Id, "UN", 1);
        // The cancel returns five ids for the records of this chain.
        var ids = d.CancelOutsideOrderChain(o.Id, "iptal", DateTime.UtcNow);
        Assert.True(o.Cancelled); Assert.Equal(5, ids.Count);
        // Once the chain is undone, flour is home again, no cakes remain at FSN, and both fees and
        // the supplier balance are zero.
        Assert.Equal(10m, d.Stock("UN", "Merkez")); Assert.Equal(0m, d.Stock("KEK", "FSN")); Assert.Equal(0m, d.OutsideFees(o.Id)); Assert.Equal(0m, d.Balance("S1"));
        // A cancelled contract takes no further shipments.
        Assert.Throws<InvalidOperationException>(() => d.ShipOutsideMaterial(DateTime.Now, o.Id, "UN", 1, null));
    }

    [Fact]
    public void QuarantinedLotCannotBeUsedAndTrackedItemsNeedTheirLot()
    {
        // This recipe uses Maya, which becomes lot-tracked through ItemTrackings.
        var d = Workshop(); var r = d.CreateRecipe("Mayalı kek", "KEK", 10, new List<RecipeLine> { new RecipeLine { Item = "UN", Qty = 2 }, new RecipeLine { Item = "MY", Qty = 1 } }); d.PublishRecipe(r.Id);
        d.ItemTrackings["MY"] = "Lot";
        Assert.Equal("Lot", d.TrackingMode("MY")); Assert.True(d.NeedsMaterialTrace(r.Id, 10));
        var j = d.PlanProduction(r.Id, 10, "Merkez", "Mamul", DateTime.Today, "", "");
        // Completing without a lot for the tracked Maya is refused.
        Assert.Throws<InvalidOperationException>(() => d.CompleteProductionWithTraceableComponents(j.Id, new Dictionary<string, TraceSelection>(), 0, 0, 0));
        d.SetStockQuality("MY", "L-7", "Kalite", "Nem testi başarısız");
        Assert.True(d.StockQuarantine("MY", "L-7"));
        // Choices are keyed by movement type and item joined with a pipe.
        var lot = new Dictionary<string, TraceSelection> { { "Üretim sarfı|MY", new TraceSelection { TrackingType = "Lot", Lot = "L-7" } } };
        var error = Assert.Throws<InvalidOperationException>(() => d.CompleteProductionWithTraceableComponents(j.Id, lot, 0, 0, 0));
        Assert.Contains("karantina", error.Message);
        // The quarantine refusal posts no entry and stores no trace choice on the job.
        Assert.Empty(d.Entries); Assert.Empty(j.TraceChoices);
        // Buying 2 Maya in lot L-8 gives a lot that is not quarantined.
        d.Post(new Entry { Type = "Alış", Party = "S1", Item = "MY", Qty = 2, Price = 10, Tracking = new TraceSelection { TrackingType = "Lot", Lot = "L-8" } });
        // transfer moves one Maya from Merkez to Mamul with the given trace choice.
        Func<TraceSelection, string> transfer = t => d.Add("Depo transferi", "", "Depo transferi", DateTime.Today, "", "MY", "Merkez", "Mamul", "", "", "", 1, 0, 0, 0, t, null, "", "", "", "");
        // Lot-tracked stock cannot move without its lot.
        Assert.Throws<InvalidOperationException>(() => transfer(null));
        transfer(new TraceSelection { TrackingType = "Lot", Lot = "L-8" });
        // The one trace-stock row for Maya in Merkez must match the plain stock figure.
        Assert.Equal(d.Stock("MY", "Merkez"), d.TraceStock().Single(x => x.Item == "MY" && x.Depot == "Merkez").Qty);
    }

    // Kimlik geçmişi: two items share lot L1; the lot's history of the one lists its own production job, not the other's.
    [Fact]
    public void LotHistoryListsOnlyTheJobsOfItsOwnItemAndItsCsvHeadsEachColumn()
    {
        // The window's private data field is read through reflection so entries can be added
        // beneath the screen.
        Type kind; var app = RetailTests.Program(out kind); var d = (BusinessData)kind.GetField("data", RetailTests.Own).GetValue(app);
        // Both items get lot L1, each from its own production job, IE- plus the item code.
        foreach (var item in new[] { "ST-001", "ST-002" }) d.Entries.Add(new Entry { Id = "E-" + item, Type = "Üretim girişi", Date = DateTime.Now, Item = item, To = "Merkez", Qty = 1, ProductionJob = "IE-" + item, Tracking = new TraceSelection { TrackingType = "Lot", Lot = "L1" } });
        // ProShell builds the window, and TraceHistory opens the history of lot L1 of ST-001.
        kind.GetMethod("ProShell", RetailTests.Own).Invoke(app, null); kind.GetMethod("TraceHistory", RetailTests.Own).Invoke(app, new object[] { "ST-001", "L1" });
        var jobs = RetailTests.All(app).OfType<System.Windows.Forms.DataGridView>().Where(g => g.Columns[0].HeaderText == "İş emri").SelectMany(g => g.Rows.Cast<System.Windows.Forms.DataGridViewRow>()).Select(r => r.Cells[0].Value);
        // Only the job for ST-001 may be listed, even though ST-002 shares the lot name.
        Assert.Equal(new object[] { "IE-ST-001" }, jobs);
        string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // When the save dialog appears, the handler closes any message box, types the CSV path
        // into the editable combo box and presses accept.
        RetailTests.Answer(o => o != app && o.Visible && o.AcceptButton != null, o => { RetailTests.Answer(m => RetailTests.Said(m) != null, m => m.Close()); RetailTests.All(o).OfType<System.Windows.Forms.ComboBox>().First(c => c.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown).Text = csv; ((System.Windows.Forms.Button)o.AcceptButton).PerformClick(); });
        app.Show(); RetailTests.All(app).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "CSV hareket geçmişi").PerformClick();
        // Header and first row must have the same number of fields, and the header must carry an
        // İş emri column.
        var lines = File.ReadAllLines(csv); Assert.Equal(lines[0].Split(';').Length, lines[1].Split(';').Length); Assert.Contains(";İş emri;", lines[0]); File.Delete(csv);
        app.Dispose();
    }

    [Fact]
    public void OrderDeliveryRefusesAQuarantinedLot()
    {
        // Maya is lot-tracked and bought as lot L-1, and an approved sales order for 2 then
        // delivers from it.
        var d = Workshop(); d.SetTracking("MY", "Lot");
        d.Post(new Entry { Id = "A1", Type = "Alış", Party = "S1", Item = "MY", Qty = 5, Price = 10, Tracking = new TraceSelection { TrackingType = "Lot", Lot = "L-1" } });
        var order = d.CreatePlan("SIP-1", "Satış", "Sipariş", "C1", DateTime.Today, "", new List<TradePlanLine> { new TradePlanLine { Id = "PL1", Item = "MY", Qty = 2, Price = 20 } });
        d.ApprovePlan(order.Id); d.SetStockQuality("MY", "L-1", "Kalite", "Küf görüldü");
        var lot = new Dictionary<string, TraceSelection> { { "PL1", new TraceSelection { TrackingType = "Lot", Lot = "L-1" } } };
        var line = new List<Line> { new Line("PL1", "MY", 2, 20, 0, 0, false) };
        // Delivery from the order is refused while L-1 is quarantined.
        Assert.Throws<InvalidOperationException>(() => d.FromPlan(order.Id, line, lot));
        // A second quality record on the lot lets the same delivery through.
        d.SetStockQuality("MY", "L-1", "Kalite", "Tekrar test edildi");
        d.FromPlan(order.Id, line, lot);
        // Five bought less two delivered leaves 3, and the order line has nothing left.
        Assert.Equal(3m, d.Stock("MY", "Merkez")); Assert.Equal(0m, d.RemainingOrder(order.Id, "PL1"));
    }

    static BusinessData Repair()
    {
        var d = Workshop();
        // Each service test starts from case SRV-1 for C1, already accepted.
        d.Services.Add(new ServiceCard { Id = "SRV-1", Party = "C1", Device = "Telefon", Serial = "IMEI1", Fault = "Ekran", Status = "Kabul edildi", Date = DateTime.Now });
        return d;
    }

    [Fact]
    public void ServiceCaseRunsFromQuoteToDelivery()
    {
        var d = Repair();
        d.SetService("SRV-1", "Mark", "X1", "Şarj aleti", "Çizik", "Ali");
        // An empty technician keeps the one already set, Ali.
        d.SetService("SRV-1", "Mark", "X1", "Şarj aleti", "Çizik", ""); Assert.Equal("Ali", d.ServiceCases.Single().Technician);
        d.SetServiceStatus("SRV-1", "İnceleniyor", "Ekran kırık");
        // The quote is one cake at 50 plus 10 % and labour of 100 at 20 %. The labour becomes a
        // second line, and the case now waits for approval.
        var q = d.AddServiceQuote("SRV-1", new List<DocumentLine> { new DocumentLine { Item = "KEK", Qty = 1, Price = 50, VatRate = 10 } }, 100, 20, false);
        Assert.Equal(2, q.Lines.Count); Assert.Equal("Onay bekliyor", d.Services[0].Status);
        // Billing before the quote is approved is refused.
        Assert.Throws<InvalidOperationException>(() => d.CreateServiceBill("SRV-1", "SRV-B1", "Mamul"));
        d.RecordServiceQuoteApproval("SRV-1", "Telefon görüşmesi", "Ayşe Yılmaz", "");
        // A cake goes into Mamul first, because the bill takes the quoted cake out of stock.
        d.Post(new Entry { Id = "IN", Type = "Üretim girişi", Item = "KEK", To = "Mamul", Qty = 1 });
        d.CreateServiceBill("SRV-1", "SRV-B1", "Mamul");
        // The bill is 55 for the cake plus 120 for labour, 175, charged to C1 and still open on
        // its document.
        Assert.Equal(0m, d.Stock("KEK", "Mamul")); Assert.Equal(175m, d.Balance("C1")); Assert.Equal(175m, d.DocumentBalance(d.Entries.First(x => x.DocumentNo == "SRV-B1").Group));
        // A case is billed only once.
        Assert.Throws<InvalidOperationException>(() => d.CreateServiceBill("SRV-1", "SRV-B2", "Mamul"));
        d.AddServicePhoto("SRV-1", Convert.ToBase64String(new byte[] { 1, 2, 3 }));
        d.DeliverService("SRV-1", "Ayşe Yılmaz", 6, true);
        var c = d.ServiceCases.Single();
        Assert.Equal("Teslim edildi", d.Services[0].Status); Assert.Equal(6, c.WarrantyMonths); Assert.Single(c.Photos);
        Assert.Contains("SERVİS TESLİM BELGESİ", ServiceDeliveryDocument.Build(d, "SRV-1", "Yönetici", DateTime.UtcNow));
        // A delivered case can no longer change status, and ReopenService opens a new case that
        // points back to SRV-1.
        Assert.Throws<InvalidOperationException>(() => d.SetServiceStatus("SRV-1", "Onarımda", ""));
        var again = d.ReopenService("SRV-1", "Ekran yine kapanıyor");
        Assert.Equal("SRV-1", again.ParentService); Assert.Equal("Kabul edildi", again.Status);
    }

    [Fact]
    public void DeliveryWithAnOpenBalanceNeedsConsent()
    {
        var d = Repair();
        d.AddServiceQuote("SRV-1", new List<DocumentLine>(), 100, 20, false);
        d.RecordServiceQuoteApproval("SRV-1", "Yüz yüze", "Ayşe", "");
        d.CreateServiceBill("SRV-1", "SRV-B1", "Mamul");
        // The labour-only bill is still unpaid, so delivery without consent is refused.
        Assert.Throws<InvalidOperationException>(() => d.DeliverService("SRV-1", "Ayşe", 0, false));
        Assert.Throws<ArgumentException>(() => d.DeliverService("SRV-1", " ", 0, true));
        // Teslim edildi may not be set directly as a status.
        Assert.Throws<ArgumentException>(() => d.SetServiceStatus("SRV-1", "Teslim edildi", ""));
        d.DeliverService("SRV-1", "Ayşe", 0, true);
        // With consent the delivery goes through, and its history note records the open debt.
        Assert.Contains("açık borç", d.ServiceCases.Single().History.Last().Note);
    }
}

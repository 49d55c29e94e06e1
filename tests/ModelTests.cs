/*
 * Exercises BusinessData as one in-memory ledger. The small shop built by Shop is changed through
 * Post, Cancel, ApplyAdvance and the plan methods, then read back through Stock, Balance, Account
 * and the status queries. Every test starts from a fresh Shop, so no state passes between tests.
 * Sale builds the standard line used throughout, and most asserted figures trace back to its
 * price, discount and VAT. Other tests cover saving and loading, validation of hand-edited data,
 * barcode lookup, day boundaries and the seeded demo business.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class ModelTests
{
    /// <summary>
    /// P1 opens with 10 units and names no depot, yet the asserts count those units in Merkez. C1
    /// is the customer and S1 the supplier.
    /// </summary>
    static BusinessData Shop()
    {
        var d = new BusinessData { Business = "Deneme Ltd." };
        d.Warehouses.Add(new WarehouseCard { Id = "Merkez", Name = "Merkez depo", Branch = "B1" });
        d.Warehouses.Add(new WarehouseCard { Id = "Şube", Name = "Şube depo", Branch = "B1" });
        d.FinanceCards.Add(new FinanceCard { Id = "100 Kasa", Name = "Kasa", Kind = "Kasa" });
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Yılmaz", Type = "Müşteri" });
        d.Parties.Add(new PartyCard { Id = "S1", Name = "Tedarik AŞ", Type = "Tedarikçi" });
        d.Items.Add(new ItemCard { Id = "P1", Name = "Kablo", Barcode = "8690000000011", Unit = "Adet", Opening = 10, Price = 100, VatRate = 20 });
        return d;
    }
    /// <summary>
    /// Sale lines carry no From depot, and their stock leaves Merkez. Price 100, discount 10 and 20
    /// % VAT make three units 270 net, 54 VAT and 324 gross.
    /// </summary>
    static Entry Sale(string id, decimal qty, string group = null) { return new Entry { Id = id, Group = group, Type = "Satış", Party = "C1", Item = "P1", Qty = qty, Price = 100, Discount = 10, VatRate = 20 }; }

    [Fact]
    public void SavedTrialFileLoadsBackTheSameBusiness()
    {
        // The payment carries an explicit UTC time, so the date is part of what the round trip
        // must reproduce.
        var d = Shop(); d.Post(Sale("E1", 3)); d.Post(new Entry { Id = "E2", Type = "Tahsilat", Party = "C1", Amount = 100, Date = new DateTime(2026, 3, 31, 21, 30, 0, DateTimeKind.Utc) });
        // A fresh GUID folder keeps runs apart, and nothing here creates it, so Save has to.
        string path = Path.Combine(Path.GetTempPath(), "model-" + Guid.NewGuid().ToString("N"), "isletme.json");
        d.Save(path);
        var loaded = BusinessData.Load(path);
        // Comparing the encoded JSON of both objects checks every field at once rather than a
        // chosen few.
        Assert.Equal(WireJson.Encode(d), WireJson.Encode(loaded));
        Assert.Equal(7m, loaded.Stock("P1", "Merkez"));
        // No .tmp file may be left beside the saved file after Save returns.
        Assert.False(File.Exists(path + ".tmp"));
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    [Fact]
    public void SaleIsPricedLikeADocumentLineAndMovesStockAndBalance()
    {
        var d = Shop(); var e = d.Post(Sale("E1", 3));
        // Net 270 is 300 less the discount, and VAT is 20 % of net, or 54. The gross 324 lands on
        // both the customer and the 120 Cari account.
        Assert.Equal(270m, e.NetAmount); Assert.Equal(54m, e.VatAmount); Assert.Equal(324m, e.Amount);
        Assert.Equal(7m, d.Stock("P1", "Merkez")); Assert.Equal(0m, d.Stock("P1", "Şube"));
        Assert.Equal(324m, d.Balance("C1")); Assert.Equal(324m, d.Account("120 Cari"));
    }

    [Fact]
    public void SaleBeyondStockIsRefusedAndLeavesNoEntry()
    {
        var d = Shop();
        // Eleven units against an opening of 10 must fail before anything is recorded, so the
        // entry list stays empty and stock is unchanged.
        Assert.Throws<InvalidOperationException>(() => d.Post(Sale("E1", 11)));
        Assert.Empty(d.Entries); Assert.Equal(10m, d.Stock("P1", "Merkez"));
        // A quantity with three decimals is refused as an argument error, not a stock error.
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Id = "E2", Type = "Satış", Party = "C1", Item = "P1", Qty = 1.234m, Price = 1 }));
    }

    [Fact]
    public void PaymentLowersThePartyBalanceAndRaisesCash()
    {
        var d = Shop(); d.Post(Sale("E1", 3));
        // After the 324 sale, receipts of 124 and then 50 leave 150 on C1. The second receipt
        // names KS-2 and is counted there.
        d.Post(new Entry { Id = "E2", Type = "Tahsilat", Party = "C1", Amount = 124 });
        d.FinanceCards.Add(new FinanceCard { Id = "KS-2", Name = "Şube kasası", Kind = "Kasa" });
        d.Post(new Entry { Id = "E4", Type = "Tahsilat", Party = "C1", Amount = 50, FinanceAccount = "KS-2" });
        Assert.Equal(150m, d.Balance("C1")); Assert.Equal(174m, d.Account("100 Kasa")); Assert.Equal(50m, d.Account("KS-2"));
        // A receipt without a party is refused, and so is one that reuses the id E2.
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Id = "E3", Type = "Tahsilat", Amount = 5 }));
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Id = "E2", Type = "Tahsilat", Party = "C1", Amount = 5 }));
    }

    [Fact]
    public void CancelTakesBackTheWholeDocumentOnce()
    {
        // Sharing group G1 makes the sale and its receipt one document, so cancelling the sale
        // cancels both.
        var d = Shop(); d.Post(Sale("E1", 3, "G1")); d.Post(new Entry { Id = "E2", Group = "G1", Type = "Tahsilat", Party = "C1", Amount = 324 });
        d.Cancel("E1");
        Assert.True(d.Entries.All(x => x.Cancelled));
        Assert.Equal(10m, d.Stock("P1", "Merkez")); Assert.Equal(0m, d.Balance("C1")); Assert.Equal(0m, d.Account("100 Kasa"));
        // The receipt was already cancelled through its group, so a second cancel is refused. An
        // unknown id is an argument error instead.
        Assert.Throws<InvalidOperationException>(() => d.Cancel("E2"));
        Assert.Throws<ArgumentException>(() => d.Cancel("yok"));
    }

    [Fact]
    public void ReturnIsLimitedToWhatIsLeftAndHoldsItsSale()
    {
        var d = Shop(); d.Post(Sale("E1", 3));
        // The return names only its sale and a quantity. Party, item, price and the depot Merkez
        // come from E1.
        var r = d.Post(new Entry { Id = "R1", Type = "Satış iadesi", ReturnOf = "E1", Qty = 2 });
        // Returning two of three units takes back two thirds of 324, which is 216, leaving 108 on
        // C1 and 9 in Merkez.
        Assert.Equal(216m, r.Amount); Assert.Equal("Merkez", r.To); Assert.Equal(9m, d.Stock("P1", "Merkez")); Assert.Equal(108m, d.Balance("C1"));
        // Only one unit is left to return, so asking for two again fails.
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Id = "R2", Type = "Satış iadesi", ReturnOf = "E1", Qty = 2 }));
        // A sale with live returns cannot be cancelled, so the final lines cancel both returns
        // first.
        Assert.Throws<InvalidOperationException>(() => d.Cancel("E1"));
        Assert.Equal(108m, d.Post(new Entry { Id = "R3", Type = "Satış iadesi", ReturnOf = "E1", Qty = 1 }).Amount);
        d.Cancel("R1"); d.Cancel("R3"); d.Cancel("E1");
        Assert.Equal(0m, d.Balance("C1")); Assert.Equal(10m, d.Stock("P1", "Merkez"));
    }

    [Fact]
    public void CancellingAPurchaseWhoseGoodsAreSoldIsRefused()
    {
        var d = Shop();
        // The purchase puts 5 × 40 into Şube, so the supplier is owed 200, shown as a negative
        // balance.
        d.Post(new Entry { Id = "A1", Type = "Alış", Party = "S1", Item = "P1", Qty = 5, Price = 40, To = "Şube" });
        Assert.Equal(-200m, d.Balance("S1"));
        d.Post(new Entry { Id = "E1", Type = "Satış", Party = "C1", Item = "P1", Qty = 4, Price = 100, From = "Şube" });
        // Four of the five units were sold, so cancelling the purchase would take Şube from 1 to
        // -4. The cancel is refused and the purchase stays as it was.
        Assert.Throws<InvalidOperationException>(() => d.Cancel("A1"));
        Assert.False(d.Entries.Single(x => x.Id == "A1").Cancelled); Assert.Equal(1m, d.Stock("P1", "Şube"));
    }

    [Fact]
    public void ValidateNamesBrokenData()
    {
        // Validate passes on posted data. It fails on a duplicate party id, on a sale of an
        // unknown item, and on an entry added straight to the list that sells 12 of the 10 in
        // stock.
        var d = Shop(); d.Post(Sale("E1", 3)); d.Validate();
        d.Parties.Add(new PartyCard { Id = "C1", Name = "İkinci" });
        Assert.Throws<InvalidOperationException>(() => d.Validate());
        d = Shop(); d.Entries.Add(new Entry { Id = "X", Type = "Satış", Party = "C1", Item = "YOK", Qty = 1 });
        Assert.Throws<InvalidOperationException>(() => d.Validate());
        d = Shop(); d.Entries.Add(new Entry { Id = "X", Type = "Satış", Party = "C1", Item = "P1", Qty = 12, From = "Merkez" });
        Assert.Throws<InvalidOperationException>(() => d.Validate());
    }

    [Fact]
    public void AdvanceIsUsedBySettlementsAndRefundsUpToWhatIsLeft()
    {
        // The 500 advance is applied to document D1 for 300. That leaves 200 of the advance, and
        // D1 still has 24 of its 324 open.
        var d = Shop(); d.Post(new Entry { Id = "AV", Type = "Müşteri avansı", Party = "C1", Amount = 500 }); d.Post(Sale("E1", 3, "D1"));
        d.ApplyAdvance("AV", "D1", 300);
        Assert.Equal(200m, d.AdvanceRemaining("AV")); Assert.Equal(24m, d.GetDocumentHistory("D1").Open); Assert.Equal(200m, d.Status("AV"));
        // Another 100 is refused even though 200 of the advance remains, since D1 has only 24
        // open.
        Assert.Throws<ArgumentException>(() => d.ApplyAdvance("AV", "D1", 100));
        // A refund may take only what is left of the advance: 250 fails, while 200 passes and
        // empties it.
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Id = "RF", Type = "Müşteri avans iadesi", AdvanceOf = "AV", Amount = 250 }));
        d.Post(new Entry { Id = "RF", Type = "Müşteri avans iadesi", AdvanceOf = "AV", Amount = 200 });
        // C1 stood at -500 + 324 = -176 before the refund, and paying back 200 raises it to 24.
        Assert.Equal(0m, d.AdvanceRemaining("AV")); Assert.Equal(-176m + 200m, d.Balance("C1"));
        // An advance that has been used and refunded can no longer be cancelled.
        Assert.Throws<InvalidOperationException>(() => d.Cancel("AV"));
    }

    [Fact]
    public void DecodeBarcodeReadsMainAndPackageBarcodes()
    {
        // KOLI12 is a package barcode for P1 with factor 12, held as an alternate beside the main
        // barcode.
        var d = Shop(); d.Items[0].AlternateBarcodes = new System.Collections.Generic.List<ProductBarcode> { new ProductBarcode { Code = "KOLI12", Unit = "Koli", Factor = 12 } };
        // Surrounding spaces are ignored, the main barcode reads as one unit, and the package code
        // reads as its factor, 12.
        var main = d.DecodeBarcode(" 8690000000011 "); Assert.Equal("P1", main.Item); Assert.Equal(1m, main.Qty);
        Assert.Equal(12m, d.DecodeBarcode("KOLI12").Qty);
        Assert.Equal("KOLI12", d.AlternateBarcodes("P1").Single().Id);
        // A code that matches no barcode is an argument error.
        Assert.Throws<ArgumentException>(() => d.DecodeBarcode("0000"));
    }

    [Fact]
    public void BusinessDayReadsUtcAsLocal()
    {
        var utc = new DateTime(2026, 3, 31, 21, 30, 0, DateTimeKind.Utc);
        // A UTC time is turned to local time and then cut to its date, so 21:30 UTC may fall on
        // the next local day. An unspecified time keeps its own date.
        Assert.Equal(utc.ToLocalTime().Date, BusinessData.BusinessDay(utc));
        Assert.Equal(new DateTime(2026, 3, 31), BusinessData.BusinessDay(new DateTime(2026, 3, 31, 23, 59, 0)));
        // UtcNow drops everything below a millisecond.
        Assert.Equal(0, BusinessData.UtcNow().Ticks % TimeSpan.TicksPerMillisecond);
    }

    [Fact]
    public void OrderStatusFollowsItsDeliveries()
    {
        var d = Shop(); var p = new TradePlan { Id = "PL", Number = "SIP-1", Kind = "Satış", Stage = "Sipariş", Party = "C1" };
        p.Lines.Add(new TradePlanLine { Id = "L1", Item = "P1", Qty = 4, Price = 100 }); d.Plans.Add(p);
        // A plan reads as Taslak until approved and Onaylandı after. Deliveries linked by OrderId
        // and OrderLineId then move it on.
        Assert.Equal("Taslak", d.PlanStatus(p)); p.Approved = true; Assert.Equal("Onaylandı", d.PlanStatus(p));
        var e = Sale("E1", 3); e.OrderId = "PL"; e.OrderLineId = "L1"; d.Post(e);
        // Three of four delivered leaves 1 and reads as Kısmi teslim. The fourth makes it
        // Tamamlandı, and cancelling that sale opens 1 again.
        Assert.Equal(1m, d.RemainingOrder("PL", "L1")); Assert.Equal("Kısmi teslim", d.PlanStatus(p));
        e = Sale("E2", 1); e.OrderId = "PL"; e.OrderLineId = "L1"; d.Post(e);
        Assert.Equal("Tamamlandı", d.PlanStatus(p));
        d.Cancel("E2"); Assert.Equal(1m, d.RemainingOrder("PL", "L1"));
    }

    [Fact]
    public void MultiLevelPlanUsesStockThenProducesOrBuys()
    {
        var d = Shop();
        d.Items.Add(new ItemCard { Id = "M", Name = "Masa", Unit = "Adet" }); d.Items.Add(new ItemCard { Id = "T", Name = "Tabla", Unit = "Adet", Opening = 1 });
        // One Masa takes one Tabla and two Kablo with 10 % waste, and one Tabla takes one Kablo.
        d.Recipes.Add(new ProductRecipe { Id = "R1", Product = "M", Published = true, Lines = { new RecipeLine { Item = "T", Qty = 1 }, new RecipeLine { Item = "P1", Qty = 2, WastePercent = 10 } } });
        d.Recipes.Add(new ProductRecipe { Id = "R2", Product = "T", Published = true, Lines = { new RecipeLine { Item = "P1", Qty = 1 } } });
        d.ProductionJobs.Add(new ProductionJob { Id = "J1", Recipe = "R1", Product = "M", Qty = 3, From = "Merkez" });
        var plan = d.MultiLevelPlan("J1");
        var top = plan.Rows.Single(x => x.Item == "T");
        // Three Masa need three Tabla. The one in stock is used and two are produced, so none is
        // bought.
        Assert.Equal(1m, top.UseStock); Assert.Equal(2m, top.Produce); Assert.Equal(0m, top.Purchase);
        var cable = plan.Rows.Single(x => x.Item == "P1" && x.Level == 1); var inner = plan.Rows.Single(x => x.Item == "P1" && x.Level == 2);
        // Level one asks 3 × 2 × 1.1 = 6.6 Kablo, and level two asks 2 × 1 = 2 for the produced
        // Tabla. Together 8.6 fits in the 10 in stock.
        Assert.Equal(6.6m, cable.Required); Assert.Equal(2m, inner.Required); Assert.Equal(8.6m, cable.UseStock + inner.UseStock); Assert.Equal(0m, cable.Purchase + inner.Purchase);
        // The sale moves P1 stock, so a fresh plan's fingerprint must differ from the earlier one.
        d.Post(Sale("E1", 3)); Assert.NotEqual(plan.Fingerprint, d.MultiLevelPlan("J1").Fingerprint);
    }

    // Örnek işletme: the demo pages record a depot transfer, a production entry (the product into its depot, the material out of
    // its own) and a fixed asset bought from a supplier on the seeded cards and chart.
    [Fact]
    public void DemoBusinessCarriesTheDepotsChartAndSupplierItsPagesUse()
    {
        var d = BusinessData.Seed();
        // Moves two ST-001 from Merkez to Şube through the positional Add call.
        d.Add("Depo transferi", "", "Depo transferi", DateTime.Today, "", "ST-001", "Merkez", "Şube", "", "", "", 2, 0, 0, 0, null, null, "", "", "", "");
        decimal mouse = d.Stock("ST-002", "Merkez"), paper = d.Stock("ST-003", "Merkez");
        // The production entry puts ST-002 into Merkez and takes ST-003 out of it. The asserts
        // show 2 made and 1 used.
        d.Add("Üretim", "", "Üretim", DateTime.Today, "", "ST-002", "Merkez", "Merkez", "ST-003", "", "", 2, 0, 0, 1, null, null, "", "", "", "");
        Assert.Equal(mouse + 2, d.Stock("ST-002", "Merkez")); Assert.Equal(paper - 1, d.Stock("ST-003", "Merkez"));
        // The asset is bought on credit from CR-0002 through BusinessData.Payables, and Validate
        // must still accept the data afterwards.
        var asset = d.AcquireAsset("Yazarkasa", 1200, DateTime.Today, DateTime.Today, 12, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", BusinessData.Payables, "CR-0002", "");
        d.Validate();
        Assert.Equal(2m, d.Stock("ST-001", "Şube")); Assert.Equal("CR-0002", asset.Party);
        // AddLedgerAccount refuses the code 100 with an argument error.
        Assert.Throws<ArgumentException>(() => d.AddLedgerAccount("100", "İkinci kasa", "Varlık"));
    }
}

/*
 * Exercises the accounting side of BusinessData: cash and bank postings, multi-line journal
 * vouchers, period locks, fixed assets and their depreciation, chart and cost-centre rules, held
 * carts, package barcodes and several reports. Most tests start from Books, which returns a fresh
 * in-memory set with a small chart, one cash card, one bank card, a customer, a supplier and one
 * item. Postings are dated six months back so that the lock and depreciation rules treat them as
 * past. Two tests instead drive the Windows Forms screens through reflection and a test server,
 * finding the controls by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class FinanceTests
{
    /// <summary>
    /// Six months back keeps postings out of the future, which locks refuse. It also leaves whole
    /// ended months behind them, which depreciation needs.
    /// </summary>
    static readonly DateTime Past = DateTime.Today.AddMonths(-6);

    static BusinessData Books()
    {
        var d = new BusinessData { Business = "Deneme" };
        // Each entry is "code name|class". The chart id keeps the whole "100 Kasa" text, while
        // Substring(4) drops the three-digit code and the space, so "100 Kasa|Varlık" gives the
        // name "Kasa" in class "Varlık".
        foreach (var a in new[] { "100 Kasa|Varlık", "102 Banka|Varlık", "120 Cari|Varlık", "153 Ticari Mallar|Varlık", "253 Tesis makine|Varlık", "257 Birikmiş amortisman|Varlık", "320 Tedarikçi|Kaynak", "600 Yurt içi satışlar|Gelir", "770 Gider|Gider" })
            d.Chart.Add(new LedgerAccount { Id = a.Split('|')[0], Name = a.Split('|')[0].Substring(4), Class = a.Split('|')[1] });
        d.FinanceCards.Add(new FinanceCard { Id = "K1", Name = "Merkez kasa", Kind = "Kasa" });
        d.FinanceCards.Add(new FinanceCard { Id = "B1", Name = "Banka", Kind = "Banka" });
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Market", Type = "Müşteri" });
        d.Parties.Add(new PartyCard { Id = "S1", Name = "Toptancı", Type = "Tedarikçi" });
        d.Items.Add(new ItemCard { Id = "I1", Name = "Kablo", Barcode = "8690000000011", Unit = "Adet", Price = 150 });
        return d;
    }
    /// <summary>
    /// Takes flat triples of account, debit and credit. Convert.ToDecimal lets int and decimal
    /// literals be mixed, and an argument count not divisible by three ends in an index error.
    /// </summary>
    static List<JournalLine> Lines(params object[] x)
    {
        var l = new List<JournalLine>();
        for (int i = 0; i < x.Length; i += 3) l.Add(new JournalLine { Account = (string)x[i], Debit = Convert.ToDecimal(x[i + 1]), Credit = Convert.ToDecimal(x[i + 2]) });
        return l;
    }

    [Fact]
    public void CollectionsPaymentsAndDepositsGiveTheNetOfEachAccount()
    {
        var d = Books();
        d.Post(new Entry { Type = "Tahsilat", Party = "C1", Amount = 500, FinanceAccount = "K1", Date = Past });
        d.Post(new Entry { Type = "Ödeme", Party = "S1", Amount = 120, FinanceAccount = "K1", Date = Past });
        d.Post(new Entry { Type = "Banka yatırma", Amount = 300, CashAccount = "K1", BankAccount = "B1", Date = Past });
        // K1 takes in 500, pays out 120 and deposits 300 in the bank: 500 − 120 − 300 = 80. B1
        // holds the 300.
        Assert.Equal(80m, d.Account("K1"));
        Assert.Equal(300m, d.Account("B1"));
    }

    [Fact]
    public void ABalancedVoucherOfSeveralLinesKeepsTheTrialBalanceEven()
    {
        var d = Books(); d.AddCostCenter("Mağaza");
        var rows = Lines("770 Gider", 60, 0, "770 Gider", 40, 0, "K1", 0, 100);
        // The doubled form "Mağaza | Mağaza" is stored as plain "Mağaza", as the assertion below
        // checks.
        rows[0].Center = "Mağaza | Mağaza";
        // The last argument is only the message used when a voucher is unbalanced. Here 60 + 40
        // debit against 100 credit balances, so the message goes unused.
        var v = d.CreateJournal("MF-1", Past, "Kira ve su", rows, "dengesiz");
        Assert.Equal(3, v.Lines.Count); Assert.Equal("Mağaza", v.Lines[0].Center);
        var book = d.BookRows().ToList();
        Assert.Equal(book.Sum(x => x.Debit), book.Sum(x => x.Credit));
        Assert.Equal(-100m, book.Where(x => x.Account == "K1").Sum(x => x.Debit - x.Credit));
    }

    [Fact]
    public void AnUnbalancedVoucherIsRefusedWithTheCallersMessage()
    {
        var d = Books();
        // 100 against 99.99 is off by one kuruş and is still refused. The exception carries
        // exactly the given message, and nothing is added to Journals.
        var ex = Assert.Throws<ArgumentException>(() => d.CreateJournal("MF-1", Past, "", Lines("770 Gider", 100, 0, "K1", 0, 99.99m), "Borç ve alacak eşitliği sağlanmadan kayıt yapılamaz."));
        Assert.Equal("Borç ve alacak eşitliği sağlanmadan kayıt yapılamaz.", ex.Message);
        Assert.Empty(d.Journals);
    }

    [Fact]
    public void ForeignCurrencyLinesBalanceInLira()
    {
        var d = Books();
        // 10 USD at a rate of 33.33 is 333.30 lira, which balances the sales credit. The currency
        // code comes back upper-cased.
        var rows = Lines("B1", 10, 0, "600 Yurt içi satışlar", 0, 333.30m);
        rows[0].Currency = "usd"; rows[0].Rate = 33.33m;
        Assert.Equal("USD", d.CreateJournal("MF-2", Past, "", rows, "x").Lines[0].Currency);
        // This pair is balanced yet still refused, so balance alone does not make a voucher valid.
        Assert.Throws<ArgumentException>(() => d.CreateJournal("MF-3", Past, "", Lines("120 Cari", 5, 0, "K1", 0, 5), "x"));
    }

    [Fact]
    public void ACancelledVoucherLeavesTheBooksAndCannotBeCancelledTwice()
    {
        var d = Books();
        var v = d.CreateJournal("MF-1", Past, "", Lines("770 Gider", 100, 0, "K1", 0, 100), "x");
        d.CancelJournal(v.Id);
        // A cancelled voucher drops out of BookRows, and a second cancel throws instead of doing
        // nothing.
        Assert.DoesNotContain(d.BookRows(), x => x.Number == "MF-1");
        Assert.Throws<ArgumentException>(() => d.CancelJournal(v.Id));
    }

    [Fact]
    public void ALockedDayRefusesAPostingUntilReopenedWithAReason()
    {
        var d = Books();
        d.AddPeriodLock(Past, "Ay kapandı");
        // LockedThrough reports the locked day with the time of day cut off.
        Assert.Equal(Past.Date, d.LockedThrough());
        Assert.Throws<InvalidOperationException>(() => d.CreateJournal("MF-1", Past, "", Lines("770 Gider", 100, 0, "K1", 0, 100), "x"));
        // The lock covers plain entries as well as journal vouchers.
        Assert.Throws<InvalidOperationException>(() => d.Post(new Entry { Type = "Gelir", Date = Past, Amount = 5 }));
        // Reopening, selected by the third argument true, needs a reason that is not blank.
        Assert.Throws<ArgumentException>(() => d.AddPeriodLock(Past, " ", true));
        d.AddPeriodLock(Past, "Düzeltme", true);
        Assert.Null(d.LockedThrough());
        d.CreateJournal("MF-1", Past, "", Lines("770 Gider", 100, 0, "K1", 0, 100), "x");
        // After the reopen no day is locked, and both actions stay in PeriodLocks in the order
        // they were made.
        Assert.Equal(new[] { "Kilitlendi", "Yeniden açıldı" }, d.PeriodLocks.Select(x => x.Action).ToArray());
    }

    [Fact]
    public void ALockCannotMoveBackOrIntoTheFuture()
    {
        var d = Books();
        d.AddPeriodLock(Past, "Ay kapandı");
        // A lock only moves forward and never past today. Reopening from the day before the lock
        // is refused as well.
        Assert.Throws<ArgumentException>(() => d.AddPeriodLock(Past.AddDays(-1), "geri"));
        Assert.Throws<ArgumentException>(() => d.AddPeriodLock(DateTime.Today.AddDays(1), "ileri"));
        Assert.Throws<ArgumentException>(() => d.AddPeriodLock(Past.AddDays(-1), "eski kilit", true));
    }

    [Fact]
    public void AnAssetIsAcquiredAndDepreciatedMonthByMonthToItsCost()
    {
        var d = Books();
        var start = new DateTime(Past.Year, Past.Month, 1);
        var a = d.AcquireAsset("Kasa terazisi", 100, start, start, 3, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "K1", null, null);
        var acquisition = d.Journals.Single(x => x.Id == a.AcquisitionVoucher);
        Assert.Equal(100m, acquisition.Lines.Sum(x => x.TryDebit)); Assert.Equal(100m, acquisition.Lines.Sum(x => x.TryCredit));
        // 100 / 3 rounds to 33.33 for each of the first two months. The third month takes the
        // remainder, 100 − 66.66 = 33.34, so the total equals the cost exactly and a fourth run is
        // refused.
        Assert.Equal(33.33m, d.DepreciateAsset(a.Id).Lines[0].Debit);
        d.DepreciateAsset(a.Id);
        Assert.Equal(33.34m, d.DepreciateAsset(a.Id).Lines[0].Debit);
        Assert.Equal(100m, d.AccumulatedDepreciation(a.Id));
        Assert.Throws<ArgumentException>(() => d.DepreciateAsset(a.Id));
    }

    [Fact]
    public void AMonthThatHasNotEndedIsNotDepreciated()
    {
        var d = Books();
        var a = d.AcquireAsset("Raf", 1200, DateTime.Today, DateTime.Today, 12, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "320 Tedarikçi", "S1 | Toptancı", "");
        // The party text "S1 | Toptancı" is stored as "S1" on the second line of the acquisition
        // voucher.
        Assert.Equal("S1", d.Journals.Single().Lines[1].Party);
        // The current month has not ended, so nothing can be depreciated. PostDepreciation throws
        // when nothing is due rather than returning zero.
        Assert.Throws<ArgumentException>(() => d.DepreciateAsset(a.Id));
        Assert.Throws<ArgumentException>(() => d.PostDepreciation());
    }

    [Fact]
    public void AnAssetIsCancelledOnlyAfterItsDepreciation()
    {
        var d = Books();
        var start = new DateTime(Past.Year, Past.Month, 1);
        var a = d.AcquireAsset("Yazarkasa", 600, start, start, 6, "253 Tesis makine", "257 Birikmiş amortisman", "770 Gider", "K1", null, null);
        Assert.Equal(1, d.PostDepreciation());
        // The asset cannot be cancelled while its posted depreciation still stands.
        Assert.Throws<ArgumentException>(() => d.CancelAsset(a.Id));
        d.CancelDepreciation();
        // The order matters: depreciation is cancelled first, then the asset. Cancelling the asset
        // also cancels every voucher it produced, leaving zero accumulated.
        d.CancelAsset(a.Id);
        Assert.True(a.Cancelled); Assert.All(d.Journals, x => Assert.True(x.Cancelled));
        Assert.Equal(0m, d.AccumulatedDepreciation(a.Id));
    }

    [Fact]
    public void ChartAccountsAndCostCentresAreUnique()
    {
        var d = Books();
        d.AddLedgerAccount("642", "Faiz gelirleri", "Gelir");
        // Ids are listed as the code and the name joined by a space.
        Assert.Contains("642 Faiz gelirleri", d.LedgerAccountIds());
        Assert.Throws<ArgumentException>(() => d.AddLedgerAccount("642", "Başka", "Gelir"));
        Assert.Throws<ArgumentException>(() => d.AddLedgerAccount("643", "Sınıfsız", "Bilinmiyor"));
        d.AddCostCenter("İstanbul şube");
        // Cost centres are compared without regard to case, and Turkish İ counts the same as i, so
        // this is a duplicate.
        Assert.Throws<ArgumentException>(() => d.AddCostCenter("istanbul ŞUBE"));
    }

    [Fact]
    public void AHeldCartIsRestoredOnce()
    {
        var d = Books();
        var draft = new CartDraft { Id = "H1", Date = DateTime.Now, Lines = new List<CartLine> { new CartLine { Item = "I1", Qty = 2, Price = 150 } } };
        d.SaveDraft(draft);
        d.ValidateDraft(d.Drafts.Single(), true);
        d.RestoreDraft("H1");
        Assert.Empty(d.Drafts);
        // Restoring removes the held cart, so a second restore finds nothing.
        Assert.Throws<ArgumentException>(() => d.RestoreDraft("H1"));
        // A fractional quantity of 1.234 is refused when the cart is saved.
        Assert.Throws<ArgumentException>(() => d.SaveDraft(new CartDraft { Id = "H2", Lines = new List<CartLine> { new CartLine { Item = "I1", Qty = 1.234m } } }));
    }

    [Fact]
    public void APackageBarcodeIsSetReplacedAndRemoved()
    {
        var d = Books();
        d.SetAlternateBarcode("I1", "", "8690000000028", "Koli", 12);
        // An empty old barcode adds a package barcode. This call names the existing one and
        // replaces it with a new code and factor 24, so one entry is left.
        d.SetAlternateBarcode("I1", "8690000000028", "8690000000035", "Koli", 24);
        Assert.Equal(24m, d.Items[0].AlternateBarcodes.Single().Factor);
        // The item's main barcode cannot be reused as a package barcode.
        Assert.Throws<ArgumentException>(() => d.SetAlternateBarcode("I1", "", "8690000000011", "Paket", 6));
        d.RemoveAlternateBarcode("I1", "8690000000035", 0);
        Assert.Empty(d.Items[0].AlternateBarcodes);
    }

    [Fact]
    public void TheAverageCostReportTakesSalesAtTheAverage()
    {
        var d = Books();
        d.Post(new Entry { Type = "Alış", Party = "S1", Item = "I1", Qty = 10, Price = 10, Date = Past });
        d.Post(new Entry { Type = "Alış", Party = "S1", Item = "I1", Qty = 10, Price = 14, Date = Past.AddDays(1) });
        d.Post(new Entry { Type = "Satış", Party = "C1", Item = "I1", Qty = 5, Price = 20, Date = Past.AddDays(2) });
        var row = MovingAverageAnalysis.Build(d, DateTime.Today, "Yönetici", false).Single();
        // 10 units at 10 and 10 at 14 cost 240 for 20, an average of 12. Selling 5 at that cost
        // leaves 15 units worth 180.
        Assert.Equal(15m, row.Quantity); Assert.Equal(180m, row.Value); Assert.Equal(12m, row.UnitCost);
    }

    [Fact]
    public void TheAnnualReviewEstimatesZakatAboveTheNisab()
    {
        var d = Books();
        d.Post(new Entry { Type = "Tahsilat", Party = "C1", Amount = 100000, FinanceAccount = "K1", Date = new DateTime(DateTime.Today.Year, 1, 1) });
        var s = AnnualReview.Build(d, DateTime.Today.Year, DateTime.Today, "Yönetici", DateTime.Today);
        Assert.Equal(100000m, s.Cash);
        var o = new ZakatOptions { GoldGramPrice = 1000, RatePercent = 2.5m, OwnershipPercent = 100, Reviewed = true, LunarYearCompleted = true, Stocks = s.Stocks };
        var z = AnnualReview.Calculate(s, o);
        // At a gold price of 1000 per gram the nisab is 80180, which is below the 100000 in cash,
        // so 2.5% gives 2500. At a gold price of 2000 the amount due is 0.
        Assert.Equal(80180m, z.Nisab); Assert.Equal(2500m, z.Due);
        o.GoldGramPrice = 2000; Assert.Equal(0m, AnnualReview.Calculate(s, o).Due);
        // The options must be marked as reviewed before any amount is calculated.
        o.Reviewed = false; Assert.Throws<ArgumentException>(() => AnnualReview.Calculate(s, o));
        // Amounts are formatted with a dot for thousands and a comma for decimals.
        Assert.Contains("2.500,00 TL", AnnualReview.Text(s, z));
    }

    [Fact]
    public void OnlyAManagerReadsTheAnnualReview()
    {
        Assert.Throws<UnauthorizedAccessException>(() => AnnualReview.Build(Books(), DateTime.Today.Year, DateTime.Today, "Kasiyer", DateTime.Today));
        // Asking for last year while passing today's date is refused, even for a manager.
        Assert.Throws<ArgumentException>(() => AnnualReview.Build(Books(), DateTime.Today.Year - 1, DateTime.Today, "Yönetici", DateTime.Today));
    }

    // Yıl sonu ve zekât: choosing last year lists last year's stocks; back to this year from last year's last day, the valuation day is today.
    // Signed in, the page lists the stocks.
    [Fact]
    public void AnnualReviewListsTheYearsStocksAndKeepsTheDayWithinToday()
    {
        // The private data field is read by reflection so the test can post directly into the
        // running form's books.
        Type kind; var app = RetailTests.Program(out kind); var d = (BusinessData)kind.GetField("data", RetailTests.Own).GetValue(app);
        // A purchase of 5 dated today makes this year's stock list differ from last year's.
        d.PostDocument("Alış", "ALI-1", "CR-0002", DateTime.Today, "Merkez", "", new List<DocumentLine> { new DocumentLine { Item = "ST-003", Qty = 5, Price = 150, VatRate = 20 } });
        kind.GetMethod("ProShell", RetailTests.Own).Invoke(app, null); app.Show(); kind.GetMethod("AnnualReviewPage", RetailTests.Own).Invoke(app, null);
        var year = (NumericUpDown)app.Controls.Find("annualYear", true)[0]; var date = (DateTimePicker)app.Controls.Find("zakatDate", true)[0]; var stock = (DataGridView)app.Controls.Find("annualStocks", true)[0];
        // Column 3 of the stock grid holds the quantity that is compared against
        // AnnualReview.Build.
        Func<IEnumerable<decimal>> listed = () => stock.Rows.Cast<DataGridViewRow>().Select(r => (decimal)r.Cells[3].Value).ToList();
        var now = listed(); year.Value--;
        Assert.Equal(AnnualReview.Build(d, DateTime.Today.Year - 1, date.Value, "Yönetici", DateTime.Today).Stocks.Select(s => s.Quantity), listed()); Assert.NotEqual(now, listed());
        date.Value = new DateTime(DateTime.Today.Year - 1, 12, 31); year.Value++;
        Assert.Equal(DateTime.Today, date.Value);
        app.Dispose();
        using (var site = new ServerTests.Site(data: BusinessData.Seed()))
        {
            app = TradeTests.SignedIn(site, out kind); TradeTests.Answer(app, f => { }, () => kind.GetMethod("AnnualReviewPage", RetailTests.Own).Invoke(app, null));
            Assert.Equal(3, ((DataGridView)app.Controls.Find("annualStocks", true)[0]).Rows.Count);
            app.Dispose();
        }
    }

    // Gelir / gider signed in: the saved income is listed on the open page at once and keeps the account chosen in the dialog.
    [Fact]
    public void SignedInIncomeIsListedAtOnceOnTheChosenAccount()
    {
        using (var site = new ServerTests.Site(data: BusinessData.Seed()))
        {
            Type kind; var app = TradeTests.SignedIn(site, out kind); kind.GetMethod("IncomeExpense", RetailTests.Own).Invoke(app, null);
            // The callback answers the dialog: it picks the BN-001 bank account, enters 1250 and a
            // description, then clicks Kaydet.
            TradeTests.Answer(app, f => { var all = RetailTests.All(f).ToList(); all.OfType<ComboBox>().First().SelectedItem = "BN-001 | Banka hesabı"; all.OfType<NumericUpDown>().First().Value = 1250; all.OfType<TextBox>().Last().Text = "Proje geliri"; TradeTests.Click(f, "Kaydet"); },
                () => kind.GetMethod("IncomeEditor", RetailTests.Own).Invoke(app, new object[] { "Gelir" }));
            // The page grid is the one not yet disposed whose first column header is "Kayıt". Its
            // column 4 holds the description.
            var listed = RetailTests.All(app).OfType<DataGridView>().Single(g => !g.IsDisposed && g.Columns[0].HeaderText == "Kayıt");
            Assert.Equal("Proje geliri", listed.Rows.Cast<DataGridViewRow>().Single().Cells[4].Value);
            // A fresh sign-in reads the data back from the site, which shows the account was saved
            // as its code alone.
            Assert.Equal("BN-001", site.SignIn("yonetici", "yonetici-parola").Data.OtherFinanceTransactions.Single().Account);
            app.Dispose();
        }
    }

    [Fact]
    public void IncomeAndExpenseMoveTheChosenAccount()
    {
        var d = Books();
        d.Post(new Entry { Type = "Gelir", Amount = 250, Debit = "K1", Credit = "679 Diğer Gelir", Date = Past });
        d.Post(new Entry { Type = "Gider", Amount = 75, Debit = "770 Gider", Credit = "K1", Date = Past });
        // 250 in and 75 out of K1 gives 250 − 75 = 175.
        Assert.Equal(175m, d.Account("K1"));
        // An entry whose debit and credit are the same account is refused.
        Assert.Throws<ArgumentException>(() => d.Post(new Entry { Type = "Gider", Amount = 5, Debit = "K1", Credit = "K1" }));
    }

    [Fact]
    public void TheDailyReportSplitsTheDaysSalesByPayment()
    {
        var d = Books(); d.Items[0].Opening = 10;
        d.Post(new Entry { Type = "Satış", Group = "G1", Party = "C1", Item = "I1", Qty = 2, Price = 150, Date = DateTime.Now });
        d.Post(new Entry { Type = "Tahsilat", Group = "G1", Party = "C1", Amount = 100, FinanceAccount = "K1", Date = DateTime.Now });
        var r = DailyOverview.Build(d, DateTime.Today, "Muhasebe", DateTime.Today);
        // The sale is 2 × 150 = 300. The 100 collected in the same group G1 counts as paid in
        // cash, which leaves 200 on credit.
        Assert.Equal(300m, r.Sales); Assert.Equal(100m, r.CashSales); Assert.Equal(200m, r.Credit);
        d.Post(new Entry { Type = "Satış iadesi", ReturnOf = d.Entries.Single(e => e.Type == "Satış").Id, Qty = 1, Date = DateTime.Now });
        // Returning one unit takes 150 off the credit: 200 − 150 = 50.
        Assert.Equal(50m, DailyOverview.Build(d, DateTime.Today, "Muhasebe", DateTime.Today).Credit);
        Assert.Throws<UnauthorizedAccessException>(() => DailyOverview.Build(d, DateTime.Today, "Kasiyer", DateTime.Today));
    }

    [Fact]
    public void ACategoryVatDefaultChangeIsKeptInTheHistoryAndOnlyByAManager()
    {
        // The change is made on a clone so that the before and after states can be compared.
        var before = Books(); var after = WireJson.Clone(before);
        after.VatCategoryDefaults.Add(new SysaNix.VatCategoryDefault { Category = "Gıda", Rate = 1 });
        Assert.Throws<InvalidOperationException>(() => BusinessData.ValidateVatChanges(before, after, "Kasiyer"));
        BusinessData.ValidateVatChanges(before, after, "Yönetici");
        BusinessData.StampVatChanges(before, after, "Yerel deneme");
        var e = after.VatChanges.Single();
        // A new category default is recorded with an empty Before and its rate as After.
        Assert.Equal("Kategori KDV", e.Kind); Assert.Equal("Gıda", e.Target); Assert.Equal("", e.Before); Assert.Equal("1", e.After);
    }

    [Fact]
    public void ANewFinanceAccountTakesTheNextCodeOfItsKind()
    {
        var d = Books(); d.FinanceCards.Add(new FinanceCard { Id = "BANKA-002", Kind = "Banka" });
        // The next code follows the existing BANKA-002, giving BANKA-003. K1 does not follow the
        // KASA pattern, so cash codes start at KASA-001.
        Assert.Equal("BANKA-003", d.NextFinanceCode("Banka"));
        Assert.Equal("KASA-001", d.NextFinanceCode("Kasa"));
    }
}

/*
 * Tests the program's shell services, each on its own seeded data or temporary file, so no test
 * sees another's state. Pure helpers such as CSV cells, import parsing, Turkish prefix search and
 * retry references are checked directly. The preference store and the capacity scenario file are
 * checked by reopening the same file through a new instance. The last two tests drive the real
 * main form through reflection and close its dialogs from a timer, so they rely on the invoked
 * calls running the message loop until those dialogs close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ShellTests
{
    /// <summary>
    /// Each call makes a fresh folder named with a new GUID under the temp path, so files from
    /// earlier or parallel runs never collide; the folders are not removed afterwards.
    /// </summary>
    static string TempFile(string name) { string dir = Path.Combine(Path.GetTempPath(), "sysanix-shell-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return Path.Combine(dir, name); }

    // Başlangıç: the home cards read the day's sales, how they were paid and the cash boxes.
    [Fact]
    public void HomeSummarySplitsTheDaysSalesByPayment()
    {
        var d = BusinessData.Seed();
        // The item must not be service-only and must hold at least two units, since the sale below
        // takes two.
        var i = d.Items.First(x => !x.ServiceOnly && d.CurrentStock(x.Id) >= 2);
        var party = d.Parties.First(p => p.Id != BusinessData.RetailParty);
        var line = new CartLine { Item = i.Id, Qty = 2, Price = i.Price, VatRate = i.VatRate, TaxIncluded = i.TaxIncluded };
        // The expected total comes from the same tax routine, with no discount, so the test holds
        // whether the item's price includes VAT or not.
        decimal gross = TaxMath.Calculate(2 * i.Price, 0, i.VatRate, i.TaxIncluded).Gross;
        // Of this sale, 10 is paid in cash and 5 by card, and the rest stays on the party's
        // account.
        d.RetailSale("H1", party.Id, new List<CartLine> { line }, 0, 10, 5, 10, true);
        var o = DailyOverview.Build(d, DateTime.Today);
        Assert.Equal(gross, o.Report.Sales);
        Assert.Equal(10m, o.Report.CashSales);
        Assert.Equal(5m, o.Report.CardSales);
        // For example, a gross of 120 leaves 120 − 10 − 5 = 105 on credit.
        Assert.Equal(gross - 15m, o.Report.Credit);
        Assert.Equal(o.Report.CashAccounts.Sum(a => a.Balance), o.Report.CashBalance);
        Assert.Contains("Net satış", DailyOverview.TurkishReport(o));
    }

    [Fact]
    public void DailyReportIsForManagersAndNotForLaterDays()
    {
        var d = BusinessData.Seed();
        // A role other than the manager role is refused before anything is built, and a day two
        // days after the given today is refused as an argument error.
        Assert.Throws<UnauthorizedAccessException>(() => DailyOverview.Build(d, DateTime.Today, "İşlem görevlisi", DateTime.Today));
        Assert.Throws<ArgumentException>(() => DailyOverview.Build(d, DateTime.Today.AddDays(2), "Yönetici", DateTime.Today));
        // A width below the second argument gives two columns, and a width above it gives four.
        Assert.Equal(2, DailyOverview.Columns(700, 980)); Assert.Equal(4, DailyOverview.Columns(1200, 980));
    }

    // Cihaz ayarları: the program's own printer profile (App.PrintProfile) is there again after a restart (a new store on the same file).
    [Fact]
    public void PrinterChoiceSurvivesARestart()
    {
        string file = TempFile("tercih.bin");
        // The profile type is nested in App and can't be named here, so it is loaded by reflection
        // with throwOnError set, and its fields are filled one by one.
        var kind = typeof(PreferenceStore).Assembly.GetType("App+PrintProfile", true);
        var profile = Activator.CreateInstance(kind); kind.GetField("Printer").SetValue(profile, "PDF"); kind.GetField("Paper").SetValue(profile, "Termal 80 mm"); kind.GetField("Width").SetValue(profile, 58m);
        // Set and Get are generic, so closed versions for the nested type are built with
        // MakeGenericMethod before they are invoked.
        var set = typeof(PreferenceStore).GetMethod("Set").MakeGenericMethod(kind); var get = typeof(PreferenceStore).GetMethod("Get").MakeGenericMethod(kind);
        Assert.True((bool)set.Invoke(new PreferenceStore(file), new[] { "printer:Satış fişi", profile }));
        // A second store instance writes another key to the same file, and the reads below prove
        // this write did not drop the profile saved by the first instance.
        Assert.True(new PreferenceStore(file).Set("choice:depo", "Merkez"));
        var again = new PreferenceStore(file);
        var p = get.Invoke(again, new object[] { "printer:Satış fişi" });
        Assert.Equal("Termal 80 mm", kind.GetField("Paper").GetValue(p)); Assert.Equal(58m, kind.GetField("Width").GetValue(p));
        Assert.Equal("Merkez", again.Get<string>("choice:depo"));
        // A key that was never written reads back as null rather than throwing.
        Assert.Null(get.Invoke(again, new object[] { "printer:A4 belge" }));
    }

    [Fact]
    public void UnreadablePreferencesReadAsEmptyAndSayWhy()
    {
        string file = TempFile("tercih.bin");
        // Three arbitrary bytes are not a valid preference file, so the store must fall back to
        // empty contents and keep the reason in LastError.
        File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
        var store = new PreferenceStore(file);
        Assert.Empty(store.Snapshot());
        Assert.NotNull(store.LastError);
        // ReplaceAll writes the whole set over the unreadable file, and a fresh store then reads
        // the value back as a bool.
        store.ReplaceAll(new Dictionary<string, string> { { "retail:auto-receipt", "true" } });
        Assert.True(new PreferenceStore(file).Get<bool>("retail:auto-receipt"));
    }

    // Kullanım kılavuzu: the guide lists its topics, finds one by its code and an error by its words.
    [Fact]
    public void GuideFindsTopicsByCodeAndByTheErrorsWords()
    {
        Assert.True(HelpGuide.Filter("").Count > 5);
        var scale = HelpGuide.Filter("TERAZI-01").Single();
        // The guide text begins with the title, a blank line and the first numbered step, all
        // separated by CRLF.
        Assert.StartsWith("Canlı terazi bağlantısı\r\n\r\n1. ", scale.Guide());
        // The advice is chosen from the error's wording alone.
        Assert.Equal("STOK-01", OperationAdvice.Create("Stok yetersiz: Kalem", false).Topic.Id);
        Assert.Empty(HelpGuide.Filter("zzzz"));
    }

    [Fact]
    public void CsvQuotesOnlyWhatNeedsIt()
    {
        // The default separator is a semicolon, so a plain word and a text containing a comma both
        // stay unquoted.
        Assert.Equal("Kalem", CSV.Cell("Kalem"));
        Assert.Equal("\"a;b\"", CSV.Cell("a;b"));
        // Inner quotes are doubled and the whole cell is wrapped in quotes.
        Assert.Equal("\"5 \"\"kalın\"\"\"", CSV.Cell("5 \"kalın\""));
        Assert.Equal("\"iki\nsatır\"", CSV.Cell("iki\nsatır"));
        Assert.Equal("a,b", CSV.Cell("a,b"));
        // Passing a comma as the separator makes the comma force quoting.
        Assert.Equal("\"a,b\"", CSV.Cell("a,b", ","));
        // Every row ends with CRLF, the header included, and the decimal comma in 12,50 needs no
        // quotes under the semicolon separator.
        Assert.Equal("Ad;Fiyat\r\nÇay;12,50\r\n", CSV.Write(new[] { "Ad", "Fiyat" }, new[] { new[] { "Çay", "12,50" } }));
    }

    [Fact]
    public void SafeCsvReplacesWholeWithBom()
    {
        string file = TempFile("rapor.csv");
        File.WriteAllText(file, "eski");
        SafeCsv.Write(file, "Ad;Tutar\r\n");
        var bytes = File.ReadAllBytes(file);
        // The written file must begin with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3).ToArray());
        // File.ReadAllText drops the mark, so the rest must equal the new text exactly, with
        // nothing of the old content left.
        Assert.Equal("Ad;Tutar\r\n", File.ReadAllText(file));
        // No temporary sibling file may remain after the write.
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Fact]
    public void ImportFileFindsItsSeparatorAndQuotes()
    {
        // The header uses commas, so the comma becomes the separator; the input also mixes CRLF
        // and LF endings and holds a blank line.
        var t = ImportTable.Parse("Ad,Barkod,Fiyat\r\n\"Kalem, mavi\",869001,\"12\"\"\"\r\n\r\nSilgi,869002,3\n");
        Assert.Equal(new[] { "Ad", "Barkod", "Fiyat" }, t.Headers);
        // Rows include the header and skip the blank line: the header plus two data rows makes
        // three.
        Assert.Equal(3, t.Rows.Count);
        Assert.Equal("Kalem, mavi", t.Rows[1][0]); Assert.Equal("12\"", t.Rows[1][2]);
        Assert.False(t.Broken);
        // A quote that never closes marks the table as broken instead of throwing.
        Assert.True(ImportTable.Parse("Ad;Barkod\n\"açık;1\n").Broken);
    }

    [Fact]
    public void ImportReadsNumbersInTheChosenFormatAndRefusesRepeatedBarcodes()
    {
        var d = BusinessData.Seed();
        // Turkish column headers are normalized and then mapped to item fields; the price uses a
        // dot for thousands and a comma for decimals.
        var t = DispatchTable.Normalize(ImportTable.Parse("Ürün adı;Barkod;Satış fiyatı;KDV\nÇay;86900001;1.234,50;10\n"));
        var map = DispatchTable.Map(t, true);
        // Apply returns new data, and the tr-TR culture reads 1.234,50 as 1234.50.
        var next = ImportEngine.Apply(d, t, map, true, System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        var card = next.Items.Single(x => x.Barcode == "86900001");
        // The unit is missing from the file, so it defaults to Adet.
        Assert.Equal(1234.50m, card.Price); Assert.Equal(10m, card.VatRate); Assert.Equal("Adet", card.Unit);
        // The source data gains no item, which shows that Apply left it untouched.
        Assert.Equal(d.Items.Count, d.Items.Count(x => x.Barcode != "86900001"));
        var twice = DispatchTable.Normalize(ImportTable.Parse("Ad;Barkod\nA;1\nB;1\n"));
        // Two rows with the same barcode make the whole import fail.
        Assert.Throws<ArgumentException>(() => ImportEngine.Apply(d, twice, DispatchTable.Map(twice, true), true, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")));
    }

    [Fact]
    public void ListSearchMatchesWordBeginningsTheTurkishWay()
    {
        // Every query word must start some word of the text; "ist" matches İSTANBUL because the
        // Turkish dotted capital İ lowers to i.
        Assert.True(PrefixSearch.Matches("İSTANBUL Şube Kalem", "ist kal"));
        Assert.True(PrefixSearch.Matches("Kırmızı ışık", "IŞI"));
        // A query word that matches only inside a word does not count.
        Assert.False(PrefixSearch.Matches("Mavi kalem", "alem"));
        Assert.False(PrefixSearch.Matches("Mavi kalem", "mavi silgi"));
        // A query of only spaces matches everything.
        Assert.True(PrefixSearch.Matches("Mavi kalem", "  "));
    }

    [Fact]
    public void PriceHistoryOnlyGrowsAndRecordsEachChange()
    {
        var before = BusinessData.Seed();
        // The clone is compared against the untouched seed, so only the first item's price
        // differs.
        var after = WireJson.Clone(before);
        var item = after.Items.First();
        item.Price += 5;
        BusinessData.ValidatePriceHistory(before, after);
        BusinessData.StampPriceChanges(before, after, "Yerel deneme");
        Assert.Equal(item.Id, after.PriceChanges.Last().Item);
        // Stamping adds a price change for the item and an audit record whose operation is sales.
        Assert.Equal("sales", after.Audits.Last().Op);
        // The trial area's commit copies the data with JavaScriptSerializer first: local times and milliseconds change form, the history does not.
        after.RecordChange("Ürün", item.Name, "0", "1", DateTime.Now, "Yönetici", "Açılış", "", "Merkez");
        // The round-tripped copy, with its changed date form, must still pass validation against
        // the data it came from.
        BusinessData.ValidatePriceHistory(WireJson.Decode<BusinessData>(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(after)), after);
        // Removing the last price change shrinks the history, which validation refuses.
        var tampered = WireJson.Clone(after); tampered.PriceChanges.RemoveAt(tampered.PriceChanges.Count - 1);
        Assert.Throws<InvalidOperationException>(() => BusinessData.ValidatePriceHistory(after, tampered));
    }

    [Fact]
    public void RetryOfOneSaleKeepsItsReference()
    {
        string r = BusinessData.Reference("Barkodlu satış", new DateTime(2026, 5, 1, 10, 30, 0));
        // The reference joins the operation name, the minute as yyyyMMddHHmm and a further suffix.
        Assert.StartsWith("Barkodlu satış-202605011030-", r);
        // Key order and empty keys are ignored: S2, L1 and an empty key give the same reference as
        // L1, S2.
        Assert.Equal(BusinessData.RetryReference(r, new[] { "S2", "L1", "" }), BusinessData.RetryReference(r, new[] { "L1", "S2" }));
        Assert.NotEqual(BusinessData.RetryReference(r, new[] { "L1" }), BusinessData.RetryReference(r, new[] { "L2" }));
        // With no keys, the original reference comes back unchanged.
        Assert.Equal(r, BusinessData.RetryReference(r, new string[0]));
    }

    [Fact]
    public void DatePickerShowsTheTurkishDay()
    {
        using (var p = new TurkishDateTimePicker { Value = new DateTime(2026, 3, 9, 15, 45, 0) })
        {
            Assert.Equal(DateTimePickerFormat.Short, p.Format);
            Assert.Equal("dd.MM.yyyy", p.CustomFormat);
            // Date drops the time of day and keeps only 9 March.
            Assert.Equal(new DateTime(2026, 3, 9), p.Date("Tarih"));
            // After construction, the format can still be switched to a custom one that shows the
            // time.
            p.Format = DateTimePickerFormat.Custom; p.CustomFormat = "dd.MM.yyyy HH:mm";
            Assert.Equal(DateTimePickerFormat.Custom, p.Format);
        }
    }

    [Fact]
    public void CapacityScenarioOpensOnlyForItsBusiness()
    {
        string file = TempFile("senaryo.kapasite.json");
        var d = BusinessData.Seed();
        // The scenario is saved under one business key and role; reading it with another key must
        // fail, and the technician role is refused outright.
        CapacityScenarioFile.Save(file, d, new CapacityRequest { DailyMinutes = 420 }, "local|a", "Yönetici");
        Assert.Equal(420m, CapacityScenarioFile.Read(file, d, "local|a", "Yönetici").DailyMinutes);
        Assert.Throws<InvalidOperationException>(() => CapacityScenarioFile.Read(file, d, "local|b", "Yönetici"));
        Assert.Throws<UnauthorizedAccessException>(() => CapacityScenarioFile.Authorize("Teknisyen"));
    }

    // Başlangıç on a wide window: the six action cards reflow into its four columns. Cihaz ayarları: the sample receipt starts below its title.
    [Fact]
    public void HomeActionsReflowAndReceiptPreviewStartsBelowItsTitle()
    {
        // The shared helper also returns the form's runtime type, so private methods are reached
        // through reflection with the shared binding flags.
        Type kind; var app = RetailTests.Program(out kind);
        kind.GetMethod("ProShell", RetailTests.Own).Invoke(app, null);
        // The wide size and DoEvents let the layout run before the table is measured.
        app.Show(); app.Size = new System.Drawing.Size(2100, 1000); Application.DoEvents();
        var actions = (TableLayoutPanel)app.Controls.Find("professionalHomeActions", true).Single();
        Assert.Equal(4, actions.ColumnCount);
        // The fourth action card sits in the last column of the first row.
        Assert.Equal(new TableLayoutPanelCellPosition(3, 0), actions.GetCellPosition(app.Controls.Find("homeAction3", true).Single()));
        Assert.True(actions.Width <= actions.Parent.ClientSize.Width);
        var t = new Timer { Interval = 100 }; TextBox text = null; Label title = null;
        // While the call below is still running, the timer polls every 100 ms for the preview
        // form, records its text box and title, and closes it so the call can return.
        t.Tick += delegate { var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Satış fişi • Örnek önizleme"); if (f == null) return; t.Stop(); text = f.Controls.OfType<TextBox>().Single(); title = f.Controls.OfType<Label>().Single(); f.Close(); };
        t.Start();
        kind.GetMethod("ShowReceiptSettingsPreview", RetailTests.Own).Invoke(app, new object[] { "SATIŞ FİŞİ", new RetailReceiptOptions() });
        // The preview text must start at or below the bottom edge of the title.
        Assert.True(text.Top >= title.Bottom);
        app.Dispose();
    }

    // Tam taşıma yedeği: every field of the migration dialog, the repeated password too, starts empty.
    [Fact]
    public void MigrationDialogStartsWithAnEmptyRepeatedPassword()
    {
        Type kind; var app = RetailTests.Program(out kind); string[] texts = null;
        // The callback records the text of every text box, then closes the dialog so that
        // LockedMigration returns.
        RetailTests.Answer(f => f.Text == "Tam bilgisayar taşıma yedeği", f => { texts = RetailTests.All(f).OfType<TextBox>().Select(x => x.Text).ToArray(); f.Close(); });
        kind.GetMethod("LockedMigration", RetailTests.Own).Invoke(app, null);
        Assert.Equal(new[] { "", "", "", "" }, texts);
        app.Dispose();
    }
}

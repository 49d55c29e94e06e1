/*
 * Exercises the retail side of the program: checkout posting through BusinessData.RetailSale and
 * its receipt, cash shifts, returns, bulk pricing and campaigns, product labels and their
 * barcodes, weighed-item barcodes, live scale readings, and the sale screens of the App form. Data
 * tests start from BusinessData.Seed and build cart lines priced from the item cards with the Line
 * helper. The UI tests create App by reflection, give it seed data, and answer its modal dialogs
 * with WinForms timers that find the open form and act on it while the modal loop runs. Scale
 * tests read from a ScaleStreamStub on a local TCP port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class RetailTests
{
    /// <summary>
    /// Builds a cart line for a seed item, copying price, VAT rate and tax-included flag from its
    /// card so the sale is charged exactly the card price; Single throws if the id is missing or
    /// appears twice.
    /// </summary>
    static CartLine Line(BusinessData d, string id, decimal qty)
    {
        var i = d.Items.Single(x => x.Id == id);
        return new CartLine { Item = id, Qty = qty, Price = i.Price, VatRate = i.VatRate, TaxIncluded = i.TaxIncluded };
    }

    [Fact]
    public void BarcodeSaleSavesLinesStockAndPayments()
    {
        var d = BusinessData.Seed();
        decimal cable = d.CurrentStock("ST-001"), mouse = d.CurrentStock("ST-002");
        // Two cables and one mouse, with ST-001 at 150 and ST-002 at 325 as the other tests show:
        // 2 × 150 + 325 = 625, paid as 400 cash and 225 card, with 500 handed over for the cash
        // part. The argument after the lines is the discount, zero here.
        d.RetailSale("B1", null, new List<CartLine> { Line(d, "ST-001", 2), Line(d, "ST-002", 1) }, 0, 400, 225, 500, false);
        Assert.Equal(cable - 2, d.CurrentStock("ST-001"));
        Assert.Equal(mouse - 1, d.CurrentStock("ST-002"));
        // All sale entries of group B1 together must carry the whole 625, however the lines are
        // split.
        Assert.Equal(625m, d.Entries.Where(e => e.Group == "B1" && e.Type == "Satış").Sum(e => e.Amount));
        Assert.Equal(400m, d.Entries.Single(e => e.Group == "B1" && e.Type == "Tahsilat").Amount);
        Assert.Equal(225m, d.Entries.Single(e => e.Group == "B1" && e.Type == "Kart tahsilatı").Amount);
        // The cash collection is fully used by this sale, so none of it is left to allocate
        // elsewhere.
        Assert.Equal(0m, d.Unallocated(d.Entries.Single(e => e.Group == "B1" && e.Type == "Tahsilat").Id));
        string receipt = RetailCheckout.Receipt(d, "B1", 80, RetailReceiptOptions.Defaults());
        // Nothing was put on account, so the receipt must not carry the credit label.
        Assert.DoesNotContain(RetailReceiptOptions.Defaults().CreditLabel, receipt);
        // Change is what was handed over minus the cash due: 500 − 400 = 100.
        Assert.Equal(100m, SaleMath.Change(400, 500));
    }

    [Fact]
    public void SaleAboveStockOrEmptyIsRefusedAndLeavesNothing()
    {
        var d = BusinessData.Seed();
        int before = d.Entries.Count;
        // Nineteen mice are more than the seed stock of ST-002 (19 × 325 = 6175, paid in full), so
        // the sale is refused with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => d.RetailSale("B2", null, new List<CartLine> { Line(d, "ST-002", 19) }, 0, 6175, 0, 6175, false));
        // An empty cart is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => d.RetailSale("B3", null, new List<CartLine>(), 0, 0, 0, 0, false));
        // Neither refusal may leave any entry behind.
        Assert.Equal(before, d.Entries.Count);
    }

    [Fact]
    public void ShortPaymentNeedsAccountOnAChosenCustomer()
    {
        var d = BusinessData.Seed();
        var lines = new List<CartLine> { Line(d, "ST-003", 1) };
        // ST-003 costs 210 and only 100 is paid; with no customer and no account flag the
        // shortfall is refused.
        Assert.Throws<ArgumentException>(() => d.RetailSale("B4", null, lines, 0, 100, 0, 100, false));
        // The account flag alone is not enough when no customer is chosen.
        Assert.Throws<ArgumentException>(() => d.RetailSale("B4", null, lines, 0, 100, 0, 100, true));
        // With customer CR-0001 chosen, the unpaid 210 − 100 = 110 becomes that customer's
        // balance.
        d.RetailSale("B4", "CR-0001", lines, 0, 100, 0, 100, true);
        Assert.Equal(110m, d.Balance("CR-0001"));
    }

    [Fact]
    public void DiscountIsTakenBeforeVatSplitAndShownOnReceipt()
    {
        var d = BusinessData.Seed();
        // The 10 is a percentage off the basket: (2 × 150 + 210) × 0.9 = 459, which is the cash
        // due; 500 is handed over.
        d.RetailSale("B5", null, new List<CartLine> { Line(d, "ST-001", 2), Line(d, "ST-003", 1) }, 10, 459, 0, 500, false);
        string receipt = RetailCheckout.Receipt(d, "B5", 80, RetailReceiptOptions.Defaults());
        Assert.Contains("USB-C şarj kablosu", receipt);
        Assert.Contains("A4 fotokopi kağıdı", receipt);
        Assert.Contains("GENEL TOPLAM", receipt);
        // The grand total is printed with a decimal comma and the TL suffix.
        Assert.Contains("459,00 TL", receipt);
        Assert.Contains("TOPLAM İNDİRİM", receipt);
    }

    [Fact]
    public void ReceiptOptionsRefuseAScaleOutsideOneToThree()
    {
        // A business name scale of 4 lies outside 1 to 3, so Checked throws.
        Assert.Throws<ArgumentException>(() => new RetailReceiptOptions { BusinessNameScale = 4 }.Checked());
        // Checked also trims the sale title and returns the options it checked.
        Assert.Equal("SATIŞ FİŞİ", new RetailReceiptOptions { SaleTitle = "  SATIŞ FİŞİ " }.Checked().SaleTitle);
    }

    [Fact]
    public void CustomerDisplayShowsTheDiscountedTotal()
    {
        var d = BusinessData.Seed();
        // The display names each line through the given lookup and applies the percentage
        // discount: 2 × 150 = 300, less 10 % = 270.
        var view = CustomerBasketView.Create(new[] { Line(d, "ST-001", 2) }, id => d.Items.Single(i => i.Id == id).Name, 10);
        Assert.Equal(270m, view.Total);
        Assert.StartsWith("USB-C", view.Lines.Single().Key);
    }

    [Fact]
    public void ShiftExpectsFloatPlusCashAndClosesOnce()
    {
        var d = BusinessData.Seed();
        // Opens a shift with a float of 200; a second open with the same cashier and register is
        // refused while this one is open.
        var shift = d.OpenShift("Kasiyer", "KS-001", 200);
        Assert.Throws<InvalidOperationException>(() => d.OpenShift("Kasiyer", "KS-001", 0));
        // The 210 cash sale counts towards the open shift although RetailSale is not given the
        // shift id: 200 + 210 = 410 expected.
        d.RetailSale("B6", null, new List<CartLine> { Line(d, "ST-003", 1) }, 0, 210, 0, 210, false);
        Assert.Equal(410m, d.ShiftExpected(shift.Id));
        // Closing stores the counted 400 beside the expected 410, with a note, on the shift object
        // itself.
        d.CloseShift(shift.Id, 400, "eksik");
        Assert.Equal(410m, shift.Expected); Assert.Equal(400m, shift.Counted); Assert.True(shift.Closed);
        // A closed shift cannot be closed a second time.
        Assert.Throws<InvalidOperationException>(() => d.CloseShift(shift.Id, 400));
    }

    [Fact]
    public void CashReturnRefundsWhatWasPaidAndLimitsTheQuantity()
    {
        var d = BusinessData.Seed();
        // Three cables at 150 for 450 in cash.
        d.RetailSale("B7", null, new List<CartLine> { Line(d, "ST-001", 3) }, 0, 450, 0, 450, false);
        string sale = d.Entries.Single(e => e.Group == "B7" && e.Type == "Satış").Id;
        // Returning one with the refund flag set pays back 450 / 3 = 150 in cash and leaves 2
        // returnable.
        d.RegisterReturn(sale, 1, true, "", "ST-001", null);
        Assert.Equal(2m, d.RemainingReturn(sale));
        Assert.Equal(150m, d.Entries.Single(e => e.Type == "İade ödemesi").Amount);
        // Three more exceed the remaining 2, so the return throws an ArgumentException or a type
        // derived from it.
        Assert.ThrowsAny<ArgumentException>(() => d.RegisterReturn(sale, 3, false, "", "ST-001", null));
    }

    [Fact]
    public void BulkPriceAndCampaignChangeThePriceList()
    {
        var d = BusinessData.Seed();
        // Raises ST-001 and ST-002 by 10 %, applied in the name of Yönetici: 150 × 1.1 = 165.
        BulkPricePlan.Create(d, new[] { "ST-001", "ST-002" }, 10).Apply(d, "Yönetici");
        Assert.Equal(165m, d.Items.Single(i => i.Id == "ST-001").Price);
        // A 20 % campaign from today for three days makes ST-003's effective price today 210 × 0.8
        // = 168.
        BulkCampaignPlan.Create(d, new[] { "ST-003" }, DateTime.Today, DateTime.Today.AddDays(3), 20).Apply(d, "Yönetici");
        Assert.Equal(168m, MarketManagement.EffectivePrice(d.Items.Single(i => i.Id == "ST-003"), DateTime.Today));
        // A campaign price of 250, above the card price of 210, is expected to make the market
        // management validation throw.
        d.Items.Single(i => i.Id == "ST-003").Campaign.Price = 250;
        Assert.Throws<ArgumentException>(() => d.ValidateMarketManagement());
    }

    [Fact]
    public void Code128LabelEncodesStartDataChecksumAndStop()
    {
        // Encodes the two characters "A1" as a string of 0 and 1 modules.
        string bits = ProductLabelBarcode.Encode("A1", "Code 128");
        // Quiet zones of 10, four symbols of 11 modules and the stop of 13.
        Assert.Equal(10 + 4 * 11 + 13 + 10, bits.Length);
        // Ten light quiet modules, then the 11-module start symbol.
        Assert.StartsWith(new string('0', 10) + "11010010000", bits);
        // The 13-module stop pattern, then the trailing quiet zone.
        Assert.EndsWith("1100011101011" + new string('0', 10), bits);
    }

    [Fact]
    public void LabelPreviewDrawsTheTextInItsRow()
    {
        // Only the name is drawn, so any dark pixels in its row come from the name.
        var t = new ProductLabelTemplate { ShowPrice = false, ShowBarcode = false, ShowCode = false };
        using (var image = ProductLabelRenderer.Preview(t, new ProductLabelContent { Name = "Gofret", Barcode = "1" }))
        {
            // The name's row lies 2 mm to 2 + 3.97 * 1.4 mm from the top, at 300 dpi.
            int dark = 0;
            // At 300 dpi, 2 mm is about 23.6 px and 7.56 mm about 89.3 px, so rows 24 to 88 are
            // scanned across the full width, counting pixels with brightness under 0.5.
            for (int y = 24; y < 89; y++) for (int x = 0; x < image.Width; x++) if (image.GetPixel(x, y).GetBrightness() < 0.5f) dark++;
            // More than 200 dark pixels shows the name was drawn there; the message reports the
            // count if not.
            Assert.True(dark > 200, "dark pixels: " + dark);
        }
    }

    [Fact]
    public void BatchLabelsRunThroughEveryCopyInOrder()
    {
        var a = new ProductLabelContent { Name = "A", Barcode = "8690000000012", Price = 1 };
        var b = new ProductLabelContent { Name = "B", Barcode = "8690000000029", Price = 2 };
        // A with two copies and B with one, in that order.
        var plan = new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = a, Copies = 2 }, new ProductLabelBatchEntry { Item = b, Copies = 1 } });
        Assert.True(plan.Validate().Allowed);
        var cursor = new ProductLabelBatchCursor(plan);
        var printed = new List<string>();
        // The cursor yields one label per copy, in entry order: A, A, B.
        for (cursor.Reset(); cursor.HasMore; cursor.Advance()) printed.Add(cursor.Current.Name);
        Assert.Equal(new[] { "A", "A", "B" }, printed);
        // A single entry of 1001 copies is refused.
        Assert.False(new ProductLabelBatchPlan(new[] { new ProductLabelBatchEntry { Item = a, Copies = 1001 } }).Validate().Allowed);
    }

    [Fact]
    public void ChangedPriceMarksTheConfirmedLabel()
    {
        var item = new ProductLabelContent { Name = "A", Barcode = "8690000000012", Unit = "Adet", Price = 12.5m };
        // Confirm stamps each item's printed content under its key, starting from no earlier
        // stamps.
        var stamps = LabelChangeTracking.Confirm(null, new[] { new KeyValuePair<string, ProductLabelContent>("ST-1", item) });
        Assert.Equal("Güncel", LabelChangeTracking.Status("ST-1", item, stamps));
        item.Price = 13m;
        // Changing only the price after confirming makes the status report that the label changed.
        Assert.Equal("Etiket değişti", LabelChangeTracking.Status("ST-1", item, stamps));
    }

    [Fact]
    public void WeighedBarcodeDecodesToTheMappedItemAndQuantity()
    {
        var d = BusinessData.Seed();
        // Prefix 27 with divisor 1000 turns the five value digits into kilograms.
        d.AddScaleRule("27", "Tartılı", 1000);
        // Maps product code 00123 under prefix 27 to ST-003; the mapping is stored under the
        // joined key 2700123.
        d.MapScaleProduct("27", "00123", "ST-003");
        string code = "27" + "00123" + "01250";
        // Prefix, product code and value make 12 digits; the check digit brings the code to 13.
        code += ProductLabelBarcode.CheckDigit(code);
        var scan = ScaleBarcodeScanner.Decode(code, d.ScaleEnabled, d.ScaleRules).Value;
        // 01250 / 1000 = 1.25, with the code resolved to the mapped item rather than 00123.
        Assert.Equal("ST-003", scan.Code); Assert.Equal(1.25m, scan.Value);
        Assert.Equal("ST-003", d.ScaleMappings["2700123"]);
        // A barcode whose prefix has no rule is not a scale barcode and decodes to null.
        Assert.Null(ScaleBarcodeScanner.Decode("8690000000012", d.ScaleEnabled, d.ScaleRules));
        // The last digit is raised by one modulo 10, so the check digit no longer matches and
        // decoding throws.
        Assert.Throws<ArgumentException>(() => ScaleBarcodeScanner.Decode(code.Substring(0, 12) + ((code[12] - '0' + 1) % 10), d.ScaleEnabled, d.ScaleRules));
        // A prefix can hold only one rule.
        Assert.Throws<InvalidOperationException>(() => d.AddScaleRule("27", "İkinci", 100));
    }

    [Fact]
    public void ScaleLinesOfBothProfilesParse()
    {
        // AUTO recognises this line: ST status is stable and 1.250 kg reads as 1.25 with unit kg.
        var st = LiveScaleParser.Parse("ST,GS,+  1.250kg", "AUTO");
        Assert.True(st.Stable); Assert.Equal(1.25m, st.Value); Assert.Equal("kg", st.Unit);
        var sics = LiveScaleParser.Parse("S D     850 g", "SICS");
        // In SICS the D status is not stable, and 850 g comes back as 0.85, so the value is in
        // kilograms.
        Assert.False(sics.Stable); Assert.Equal(0.85m, sics.Value);
        // A SICS-style line given to the ST profile does not parse and throws.
        Assert.Throws<ArgumentException>(() => LiveScaleParser.Parse("S S 1.0 kg", "ST"));
    }

    [Fact]
    public void LiveScaleReadsAStableWeightOverTcp()
    {
        using (var scale = new ScaleStreamStub(new[] { "ST,GS,+  2.345kg" }, 50))
        using (var connection = new LiveScaleConnection(new LiveScaleSettings { Transport = "TCP", Address = "127.0.0.1", TcpPort = scale.Port, Profile = "ST" }))
        {
            connection.Open();
            LiveScaleReading reading = connection.Poll();
            // The first poll can come before a whole stable line has arrived, so it is repeated up
            // to 100 times 50 ms apart, about five seconds.
            for (int i = 0; i < 100 && !reading.Stable; i++) { Thread.Sleep(50); reading = connection.Poll(); }
            Assert.True(reading.Stable);
            Assert.Equal(2.345m, reading.Value);
            // Raw keeps the line exactly as received, spaces included.
            Assert.Equal("ST,GS,+  2.345kg", reading.Raw);
        }
    }
    // The program's own form (signed out) with the seed catalogue as its products; the sale screen's parts are called on it.
    internal static System.Windows.Forms.Form Program(out Type kind)
    {
        // App is internal to the program's assembly, so it is looked up by name there and made
        // through its non-public constructor; its data field is then replaced and SyncItems
        // called, both through reflection.
        kind = typeof(PreferenceStore).Assembly.GetType("App", true);
        var app = (System.Windows.Forms.Form)Activator.CreateInstance(kind, true);
        kind.GetField("data", Own).SetValue(app, BusinessData.Seed()); kind.GetMethod("SyncItems", Own).Invoke(app, null);
        return app;
    }
    /// <summary>
    /// Binding flags for the App form's private instance fields and methods, also used by
    /// ServerTests.
    /// </summary>
    internal const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
    /// <summary>
    /// Walks a control tree depth first, each control followed by all its descendants, so tests can
    /// find controls by type or text wherever they sit.
    /// </summary>
    internal static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) { return c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    // A Timer (run by the program's modal loop) acts on the first open form that matches; a message box's text is its msgbox_text.
    internal static void Answer(Func<System.Windows.Forms.Form, bool> match, Action<System.Windows.Forms.Form> act) { var t = new System.Windows.Forms.Timer { Interval = 100 }; t.Tick += delegate { var f = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(match); if (f == null) return; t.Dispose(); act(f); }; t.Start(); }
    /// <summary>
    /// Returns null for forms without a msgbox_text field, so it also tells whether a form is such
    /// a message box.
    /// </summary>
    internal static string Said(System.Windows.Forms.Form f) { var x = f.GetType().GetField("msgbox_text", Own); return x == null ? null : (string)x.GetValue(f); }

    // Barkodlu satış: the quantity chosen in the name search goes into the basket; the touch catalogue shows its cards when opened;
    // the tool buttons' grid spans its panel, and its rows and the filters fit in it.
    [Fact]
    public void NameSearchAddsTheChosenQuantity()
    {
        Type kind; var app = Program(out kind);
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer fires inside the name search dialog's modal loop: it sets quantity 3, presses
        // the choose button and stops itself so only this dialog is answered.
        t.Tick += delegate { var f = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault(x => x.Text == "Ürün adıyla ara / seç"); if (f == null) return; t.Stop(); ((System.Windows.Forms.NumericUpDown)f.Controls.Find("saleNameQuantity", true)[0]).Value = 3; ((System.Windows.Forms.Button)f.Controls.Find("saleNameChoose", true)[0]).PerformClick(); };
        t.Start();
        // Searches for "kablo"; afterwards the basket must hold exactly one row.
        kind.GetMethod("ShowSaleNameMatches", Own).Invoke(app, new object[] { "kablo", new System.Windows.Forms.TextBox() });
        var row = ((System.Collections.IList)kind.GetField("basket", Own).GetValue(app)).Cast<object>().Single();
        // Qty is read by reflection because the basket row type is not visible to the tests.
        Assert.Equal(3m, row.GetType().GetField("Qty").GetValue(row));
        var catalogue = (System.Windows.Forms.Control)kind.GetMethod("Cat", Own).Invoke(app, new object[] { new System.Windows.Forms.TextBox() });
        // The catalogue's last flow panel holds one card per item, compared with a fresh seed's
        // item count.
        var cards = catalogue.Controls.OfType<System.Windows.Forms.FlowLayoutPanel>().Last().Controls;
        Assert.Equal(BusinessData.Seed().Items.Count, cards.Count);
        // Builds the shell and the live sale page, shows the form and pumps messages so layout is
        // done before sizes are read.
        kind.GetMethod("ProShell", Own).Invoke(app, null); kind.GetMethod("LiveSale", Own).Invoke(app, null); app.Show(); System.Windows.Forms.Application.DoEvents();
        var tools = app.Controls.Find("saleFrequentButtons", true).Single();
        Assert.Equal(tools.Parent.ClientSize.Width, tools.Width);
        // The panel holding the touch search must end within the tool panel's client height.
        Assert.True(app.Controls.Find("touchSearch", true).Single().Parent.Bottom <= tools.Parent.ClientSize.Height);
        app.Dispose();
    }

    // Barkodlu satış, canlı terazi: the sale page's scale dialog on the TCP stand-in.
    static Form LiveScaleDialog(Action<decimal> apply, int port)
    {
        var t = typeof(PreferenceStore).Assembly.GetType("App", true); var app = Activator.CreateInstance(t, true); var f = BindingFlags.Instance | BindingFlags.NonPublic;
        string dir = Path.Combine(Path.GetTempPath(), "sysanix-scale-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); string data = Path.Combine(dir, "data.json");
        // Data file, preference scope and preference store all point into a fresh temporary
        // folder, so settings the dialog saves stay inside the test.
        t.GetField("dataFile", f).SetValue(app, data); t.GetField("preferenceScope", f).SetValue(app, "demo|" + data); t.GetField("preferenceStore", f).SetValue(app, new PreferenceStore(Path.Combine(dir, "tercih.bin")));
        // Makes the dialog with the apply callback and unit Adet, shown non-modally so the test
        // can drive it.
        var d = (Form)t.GetMethod("CreateLiveScaleDialog", f).Invoke(app, new object[] { apply, "Adet" }); d.Show();
        // The first combo picks the transport and the last the profile.
        var combos = All(d).OfType<ComboBox>().ToList(); combos[0].SelectedItem = "TCP"; combos.Last().SelectedItem = "ST";
        // A NumericUpDown holds an inner TextBox, so the address box is the first text box outside
        // one; the first NumericUpDown takes the port.
        All(d).OfType<TextBox>().First(x => !(x.Parent is NumericUpDown)).Text = "127.0.0.1"; All(d).OfType<NumericUpDown>().First().Value = port;
        return d;
    }
    /// <summary>
    /// Clicks the first button with that text and pumps messages once so its handler's effects
    /// show.
    /// </summary>
    static void Click(Form d, string text) { All(d).OfType<Button>().First(b => b.Text == text).PerformClick(); Application.DoEvents(); }
    /// <summary>
    /// Pumps messages up to 200 times 25 ms apart, about five seconds, and returns the condition's
    /// final value.
    /// </summary>
    static bool Pump(Func<bool> until) { for (int i = 0; i < 200 && !until(); i++) { Application.DoEvents(); Thread.Sleep(25); } return until(); }

    [Fact]
    public void LiveScaleAppliesAStableWeightOnlyWhileConnected()
    {
        using (var scale = new ScaleStreamStub(new[] { "ST,GS,+  3.000kg" }, 50))
        {
            // applied collects every weight the dialog hands to the sale line; liveWeight shows
            // the current reading.
            var applied = new List<decimal>(); var d = LiveScaleDialog(applied.Add, scale.Port); var weight = All(d).First(c => c.Name == "liveWeight");
            Click(d, "Bağlan / yeniden bağlan");
            // Waits until the reading is shown as kararlı.
            Assert.True(Pump(() => weight.Text.Contains("kararlı")), weight.Text);
            // After disconnecting, the last stable weight must not be applied.
            Click(d, "Bağlantıyı kes"); Click(d, "Kararlı ağırlığı satıra uygula");
            Assert.Empty(applied);
            Click(d, "Bağlan / yeniden bağlan");
            Assert.True(Pump(() => weight.Text.Contains("kararlı")), weight.Text);
            Click(d, "Kararlı ağırlığı satıra uygula");
            // Once connected again the stable 3.000 kg is applied exactly once, as 3.
            Assert.Equal(new[] { 3m }, applied);
        }
    }

    [Fact]
    public void LiveScaleSearchReadsTheScaleItTries()
    {
        // XDG_DATA_HOME points at a fresh temporary path during the search and is restored in
        // finally, even when an assert fails.
        string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME"); Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "sysanix-scale-" + Guid.NewGuid().ToString("N")));
        try { using (var scale = new ScaleStreamStub(new[] { "ST,GS,+  3.000kg" }, 50))
        {
            var applied = new List<decimal>(); var d = LiveScaleDialog(applied.Add, scale.Port);
            Click(d, "COM teraziyi bul");
            Assert.True(Pump(() => All(d).Any(c => c is Label && c.Text == "Terazi bulundu, bağlandı.")));
            Click(d, "Kararlı ağırlığı satıra uygula");
            Assert.Equal(new[] { 3m }, applied);
        } }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", home); }
    }

    // Terazi barkod ayarları: the try dialog leaves the basket alone, and a blank prefix is refused.
    static object ScaleBarcodeDialog(BusinessData data, string button, Action<Form> onDialog)
    {
        var t = typeof(PreferenceStore).Assembly.GetType("App", true); var app = Activator.CreateInstance(t, true); var f = BindingFlags.Instance | BindingFlags.NonPublic;
        // Builds App with the given data and opens the scale barcode page, whose buttons sit in
        // the content control.
        t.GetField("data", f).SetValue(app, data); t.GetMethod("SyncItems", f).Invoke(app, null); t.GetMethod("ScaleBarcodePage", f).Invoke(app, null);
        Form first = null;
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // The first modal form is the dialog under test: onDialog runs on it through
            // BeginInvoke and then it is closed; any later modal, such as a message raised by the
            // dialog, is closed at once so the click can return.
            timer.Tick += (s, e) => { var modal = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal); if (modal == null) return; if (first == null) { first = modal; modal.BeginInvoke(new Action(() => { onDialog(modal); modal.Close(); })); } else if (modal != first) modal.Close(); };
            // PerformClick blocks in the modal loop until the dialog closes, so the timer is
            // disposed only afterwards.
            timer.Start(); All((Control)t.GetField("content", f).GetValue(app)).OfType<Button>().First(b => b.Text == button).PerformClick();
        }
        return app;
    }

    [Fact]
    public void ScaleBarcodeTrialAddsNothingAndABlankPrefixIsRefused()
    {
        // Divisor 100 this time, with product 00123 under prefix 27 mapped to ST-001.
        var d = BusinessData.Seed(); d.AddScaleRule("27", "Tartılı", 100); d.MapScaleProduct("27", "00123", "ST-001"); string output = null;
        // The trial decodes 2700123015001 and its last label shows the item name and the rule
        // name.
        var app = ScaleBarcodeDialog(d, "Etiketi işlem yapmadan dene", dialog => { All(dialog).OfType<TextBox>().First().Text = "2700123015001"; Click(dialog, "Çözümle"); output = All(dialog).OfType<Label>().Last().Text; });
        Assert.StartsWith("USB-C şarj kablosu | Tartılı ", output);
        // Trying a label must not add anything to the basket.
        Assert.Empty((System.Collections.IList)app.GetType().GetField("basket", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app));
        // Saving a format with an empty prefix is refused, so the rule list keeps only 27.
        ScaleBarcodeDialog(d, "Barkod biçimi ekle", dialog => { All(dialog).OfType<TextBox>().First().Text = ""; Click(dialog, "Kaydet"); });
        Assert.Equal(new[] { "27" }, d.ScaleRules.Select(r => r.Prefix));
    }
}

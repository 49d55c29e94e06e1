/*
 * Builds the entry dialogs and live pages of App: general transaction entry, service intake,
 * reports, backup, a cash sale dialog, menu routing and bulk price updates. Most write paths
 * branch on remote. When it is null the change is applied to the local data and written to
 * dataFile, followed by SyncItems. Otherwise the change goes through the server client via
 * NetMove, Commit or remote.BulkPrice. Combo boxes list "Id | Name" entries, and Key turns a
 * selection back into the Id that the data methods expect.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;

internal partial class App : Form
{
    /// <summary>
    /// template, when given, preselects the transaction type; the two document menus are passed to
    /// DocumentEditor instead.
    /// </summary>
    void EntryEditor(string menu, string template = null)
    {
        if (menu == "Satış belgeleri" || menu == "Satın alma belgeleri")
        {
            DocumentEditor(menu);
            return;
        }
        // Holds the type the user switched to. The dialog's fields are built for one type, so a
        // change closes the dialog and it is reopened below with the new type.
        string again = null;
        using (var d = Editor("Yeni işlem / " + menu))
        {
            var p = Flow(d, true);
            // Two refund types are kept out of the list. value records the type the controls are
            // built for.
            var type = Select(p, "İşlem türü", Types(menu).Where(x => x != "İade ödemesi" && x != "Tedarikçi iade tahsilatı").ToArray()); if (template != null) type.SelectedItem = template; var value = type.Text;
            // Any real type change records the new type and closes the dialog so it can be
            // rebuilt.
            type.SelectedIndexChanged += delegate { if (type.Text != value) { again = type.Text; d.Close(); } };
            // MaxDate of today stops future-dated entries.
            var dt = new TurkishDateTimePicker { Width = 300, Format = DateTimePickerFormat.Short, Value = DateTime.Today, MaxDate = DateTime.Today };
            p.Controls.Add(L("", 10)); p.Controls.Add(dt);
            // Only the controls that the chosen type needs are created. The rest stay null, so Key
            // returns "" for them and their numbers are read as 0.
            ComboBox party=null,item=null,from=null,to=null,material=null,debit=null,credit=null; NumericUpDown qty=null,price=null,amount=null,matqty=null;
            // Party selection appears only for sales, purchases, collections and payments.
            if (new[] { "Satış", "Alış", "Tahsilat", "Ödeme" }.Contains(value)) party = Select(p, "Cari hesap", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray());
            // Item and quantity appear for stock-moving types; for production the item is the
            // product that gets made.
            if (new[] { "Satış", "Alış", "Depo transferi", "Üretim" }.Contains(value)) { item = Select(p, value == "Üretim" ? "Üretilecek mamul" : "Ürün", data.Items.Select(x => x.Id + " | " + x.Name).ToArray()); qty = Number(p, "Miktar", 1, 0.01M, 1000000); }
            if (value == "Satış" || value == "Alış") price = Number(p, "Birim fiyat (vergi ayrıştırılmaz)", 0, 0, 100000000);
            if (value == "Satış" || value == "Depo transferi" || value == "Üretim") from = Select(p, "Kaynak depo", DepotOptions());
            if (value == "Alış" || value == "Depo transferi" || value == "Üretim") to = Select(p, "Hedef depo", DepotOptions());
            // The target starts at index 1, which requires at least two depot options.
            if (value == "Depo transferi") to.SelectedIndex = 1;
            if (value == "Üretim") { material = Select(p, "Tüketilecek hammadde", data.Items.Select(x => x.Id + " | " + x.Name).ToArray()); matqty = Number(p, "Toplam hammadde tüketimi", 1, 0.01M, 1000000); }
            if (new[] { "Tahsilat", "Ödeme", "Kart tahsilatı", "Banka yatırma", "Banka çekme", "Muhasebe fişi" }.Contains(value)) amount = Number(p, "Tutar (₺)", 0, 0, 1000000000);
            // Both account lists hold the manual accounts plus cash and bank finance card Ids,
            // with duplicates removed; the credit side starts at index 1.
            if (value == "Muhasebe fişi") { debit = Select(p, "Borç hesabı", BusinessData.ManualAccounts.Concat(data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka").Select(x => x.Id)).Distinct().ToArray()); credit = Select(p, "Alacak hesabı", BusinessData.ManualAccounts.Concat(data.FinanceCards.Where(x => x.Kind == "Kasa" || x.Kind == "Banka").Select(x => x.Id)).Distinct().ToArray()); credit.SelectedIndex = 1; }
            ComboBox money=null,cashAccount=null,bankAccount=null;
            EventHandler kart=null;
            if (new[] { "Tahsilat", "Ödeme", "Kart tahsilatı" }.Contains(value))
            {
                // Card collections list POS accounts and default to data.DefaultPos; other types
                // list cash accounts and default to data.DefaultCash.
                money = Select(p, "İşlemin hesabı", FinanceOptions(type.Text == "Kart tahsilatı" ? "POS" : "Kasa"));
                ChooseKey(money, type.Text == "Kart tahsilatı" ? data.DefaultPos : data.DefaultCash);
                // The handler refills the account list with the same rule if the type text
                // changes.
                type.SelectedIndexChanged += kart = delegate { money.Items.Clear(); money.Items.AddRange(FinanceOptions(type.Text == "Kart tahsilatı" ? "POS" : "Kasa")); ChooseKey(money, type.Text == "Kart tahsilatı" ? data.DefaultPos : data.DefaultCash); };
            }
            if (value == "Banka yatırma" || value == "Banka çekme")
            {
                // Bank deposit and withdrawal need both a cash and a bank account, each preset to
                // its default.
                cashAccount = Select(p, "Kasa hesabı", FinanceOptions("Kasa")); ChooseKey(cashAccount, data.DefaultCash);
                bankAccount = Select(p, "Banka hesabı", FinanceOptions("Banka")); ChooseKey(bankAccount, data.DefaultBank);
            }
            // The defaults return null, so types without items or materials pass no trace.
            Func<TraceSelection> trace = () => null,materialTrace=()=>null;
            if (item != null) trace = RawTraceFields(p, "Ürün seri / lot (yalnız takipli ürünlerde)");
            if (material != null) materialTrace = RawTraceFields(p, "Hammadde seri / lot");
            // The note is capped at 1000 characters.
            var note = Field(p, "Açıklama", ""); note.MaxLength = 1000; p.Controls.Add(Btn("İşlemi kaydet", delegate
            {
                try
                {
                    // Guard for a type that changed before the close-and-reopen took effect.
                    if (type.Text != value) throw new InvalidOperationException("İşlem türü değiştirilemez. Vazgeçip yeni şablonla girin.");
                    // Quantity range is checked here only in local mode.
                    var qtyVal = qty == null ? 0 : qty.Value; if (remote == null && (qty != null && (qtyVal <= 0 || qtyVal > 1000000))) throw new InvalidOperationException("Miktar 0,01 ile 1.000.000 arasında olmalıdır.");
                    // The local reference is built from the chosen date with seconds dropped; the
                    // server path passes no reference.
                    var reference = remote == null ? BusinessData.Reference(value, new DateTime(dt.Value.Year, dt.Value.Month, dt.Value.Day, dt.Value.Hour, dt.Value.Minute, 0)) : "";
                    // Notice shows whatever data.Add or NetMove returns.
                    Notice(remote == null ? data.Add(value, reference, type.Text, dt.Value.Date, Key(party), Key(item), Key(from), Key(to), Key(material), Key(debit), Key(credit), qtyVal, price == null ? 0 : price.Value, amount == null ? 0 : amount.Value, matqty == null ? 0 : matqty.Value, trace(), materialTrace(), note.Text, Key(money), Key(cashAccount), Key(bankAccount)) : NetMove(p.FindForm(), remote, type.Text, dt.Value.Date, qtyVal, Key(party), Key(item), Key(from), Key(to), amount == null ? 0 : amount.Value, note.Text, Key(money)));
                    // The local file is saved only after data.Add succeeds; on any exception Fail
                    // reports it and the dialog stays open.
                    if (remote == null) { data.Save(dataFile); SyncItems(); }
                    d.Close();
                }
                catch (Exception x) { Fail(x); }
            }, true)); d.ShowDialog(this);
        }
        // Runs after the dialog is disposed, opening a fresh editor for the new type.
        if (again != null) EntryEditor(menu, again);
    }

    /// <summary>
    /// Example: "C12 | Store" gives "C12". A null combo or one with no selection gives "".
    /// </summary>
    string Key(ComboBox c) { return c == null || c.SelectedItem == null ? "" : c.Text.Split('|')[0].Trim(); }

    void LedgerView()
    {
        // Net per account is debit total minus credit total, e.g. 1,500 and 400 give 1,100.00.
        var p = Page("Hesap hareket özeti"); var g = Table(new[] { "Hesap", "Borç hareketi", "Alacak hareketi", "Net" }, 360);
        foreach (var a in data.LedgerAccountIds())
        {
            // Sums the Debit values in BookRows for this account; rows with zero Debit are
            // skipped.
            var debit = data.BookRows().Where(x => x.Debit != 0 && x.Account == a).Sum(x => x.Debit);
            var credit = data.BookRows().Where(x => x.Credit != 0 && x.Account == a).Sum(x => x.Credit);
            g.Rows.Add(a, debit.ToString("N2"), credit.ToString("N2"), (debit - credit).ToString("N2"));
        }
        p.Controls.Add(g); p.Controls.Add(L("", 10));
    }

    void PriorServiceList()
    {
        var p = Page("Teknik servis"); var g = Table(new[] { "Kayıt", "Tarih", "Müşteri", "Cihaz", "Seri / IMEI", "Durum" }, 330);
        // Newest records come first; a missing party shows an empty customer name.
        foreach (var s in data.Services.OrderByDescending(x => x.Date))
        {
            var c = data.Parties.FirstOrDefault(x => x.Id == s.Party);
            g.Rows.Add(s.Id, s.Date.ToString("dd.MM.yyyy"), c == null ? "" : c.Name, s.Device, s.Serial, s.Status);
        }
        p.Controls.Add(g); p.Controls.Add(Btn("CSV dışa aktar", delegate { Export("servisler.csv", data.ServiceCsv()); }, false));
        var actions = new FlowLayoutPanel { Width = 1000, Height = 60 }; actions.Controls.Add(Btn("Cihaz kabul", delegate { ServiceEditor(null); }, true));
        actions.Controls.Add(Btn("Düzenle / durum", delegate
        {
            // The Id is read from column 0 through ValueText.Of; with no match the user is asked
            // to select a record.
            var id = ValueText.Of(g, 0); var card = data.Services.FirstOrDefault(x => x.Id == id);
            if (card == null) MessageBox.Show("Önce servis kaydı seçin."); else ServiceEditor(card);
        }, false)); p.Controls.Add(actions); p.Controls.Add(L("", 10));
    }

    /// <summary>
    /// A null card means a new intake; otherwise the card is edited in place.
    /// </summary>
    void LegacyServiceEditor(ServiceCard card)
    {
        using (var d = Editor("Servis kabul / takip"))
        {
            var p = Flow(d, true);
            var customer = Select(p, "Müşteri", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray());
            // The customer is matched by the "Id |" prefix of each combo item.
            if (card != null) foreach (string item in customer.Items) if (item.StartsWith(card.Party + " |")) { customer.SelectedItem = item; break; }
            var device = Field(p, "Cihaz *", card == null ? "" : card.Device);
            var serial = Field(p, "Seri / IMEI", card == null ? "" : card.Serial);
            var fault = Field(p, "Bildirilen arıza *", card == null ? "" : card.Fault);
            var status = Select(p, "Durum", "Kabul edildi", "İncelemede", "Parça bekliyor", "İşlemde", "Teslime hazır", "Teslim edildi");
            if (card != null) status.SelectedItem = card.Status;
            var note = Field(p, "İşlem notu", card == null ? "" : card.Note);
            p.Controls.Add(Btn("Kaydet", delegate
            {
                // Customer, device and fault are required; nothing is saved without them.
                if (customer.SelectedItem == null || device.Text.Trim().Length == 0 || fault.Text.Trim().Length == 0) { MessageBox.Show("Müşteri, cihaz ve arıza zorunludur."); return; }
                // New cards get an Id of "SRV-" plus the local time down to milliseconds; existing
                // cards have their fields overwritten.
                Action keep = delegate { if (card == null) data.Services.Add(new ServiceCard { Id = "SRV-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"), Date = DateTime.Now, Party = Key(customer), Device = device.Text.Trim(), Serial = serial.Text.Trim(), Fault = fault.Text.Trim(), Status = (string)status.SelectedItem, Note = note.Text.Trim() }); else { card.Party = Key(customer); card.Device = device.Text.Trim(); card.Serial = serial.Text.Trim(); card.Fault = fault.Text.Trim(); card.Status = (string)status.SelectedItem; card.Note = note.Text.Trim(); } };
                // On the server path the change runs through Commit and stops if that fails;
                // locally it runs directly, then saves and syncs.
                if (remote != null) { if (!Commit(keep)) return; } else { keep(); data.Save(dataFile); SyncItems(); }
                Notice("Servis takip kaydı kaydedildi."); d.Close();
            }, true)); d.ShowDialog(this);
        }
    }

    void LiveReports()
    {
        var p = Page("Raporlar");
        // The cost and gross profit report is offered only to the "Yönetici" role.
        if (CurrentTradeRole == "Yönetici") p.Controls.Add(Btn("Satış maliyeti / brüt kâr", delegate { SalesProfitPage(); }, true));
        p.Controls.Add(Btn("Günlük nakit / kart / veresiye", delegate { DailyOverviewPage(DateTime.Today); }, true));
        p.Controls.Add(Btn("Yıl sonu ve zekât hesabı", delegate { AnnualReviewPage(); }, true));
        p.Controls.Add(L("", 15));
        var start = new TurkishDateTimePicker { Value = DateTime.Today.AddMonths(-1), Width = 200 }; var end = new TurkishDateTimePicker { Value = DateTime.Today, Width = 200 };
        var row = new FlowLayoutPanel { Width = 1000, Height = 55 }; row.Controls.Add(start); row.Controls.Add(end); p.Controls.Add(row);
        var g = Table(new[] { "Tarih", "Tür", "Miktar", "Tutar (₺)", "Not" }, 330); System.Action fill = delegate
        {
            // Both picker values are cut to whole days. The range is start inclusive up to the day
            // after the end, so 1 to 31 May includes rows at 31 May 23:59.
            DateTime a = new DateTime(start.Value.Year, start.Value.Month, start.Value.Day), b = new DateTime(end.Value.Year, end.Value.Month, end.Value.Day);
            var rows = data.HistoryRows().Where(x => x.Date >= a && x.Date < b.AddDays(1)).OrderByDescending(x => x.Date).Select(x => new[] { x.Date.ToString("dd.MM.yyyy HH:mm"), x.Type, x.Quantity.ToString("N3"), x.Amount.ToString("N2"), x.Note }).ToArray(); Fill(g, rows, new decimal[0], new[] { 2, 3 });
        };
        // The table is refilled on every picker change and once while the page is built.
        start.ValueChanged += delegate { fill(); }; end.ValueChanged += delegate { fill(); }; fill(); p.Controls.Add(g);
        // Write errors are shown in a message box instead of being thrown.
        p.Controls.Add(Btn("CSV dışa aktar", delegate { using (var f = new SaveFileDialog { Filter = "CSV|*.csv", FileName = "ticari-rapor.csv" }) if (f.ShowDialog(this) == DialogResult.OK) try { SafeCsv.Write(f.FileName, data.ReportCsv()); } catch (Exception ay) { MessageBox.Show("Rapor dosyaya yazılamadı: " + ay.Message); } }, false));
        p.Controls.Add(Btn("Hesap hareket özeti", delegate { LedgerView(); }, false)); p.Controls.Add(Btn("Yedekleme", delegate { BackupView(); }, false));
    }

    void BackupView()
    {
        // With a server connection the server's backup page is shown instead.
        if (remote != null) { ServerBackupPage(); return; }
        var p = Page("Veri yedekleme"); p.Controls.Add(L("", 18)); p.Controls.Add(L(dataFile, 10)); p.Controls.Add(L("", 11));
        // Data is saved before the copy so the backup holds the latest state. File.Copy with
        // overwrite false throws if the target exists, and the message is shown.
        p.Controls.Add(Btn("Yedek dışa aktar", delegate { using (var f = new SaveFileDialog { Filter = "JSON yedek|*.json", FileName = "SysaNix-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json" }) if (f.ShowDialog(this) == DialogResult.OK) try { data.Save(dataFile); System.IO.File.Copy(dataFile, f.FileName, false); MessageBox.Show("Yedek oluşturuldu."); } catch (Exception ay) { MessageBox.Show(ay.Message); } }, false));
        p.Controls.Add(Btn("Doğrulanmış yedeği geri yükle", delegate { RestoreBackup(); }, false));
    }

    /// <summary>
    /// Items are synced before the sale screen opens.
    /// </summary>
    void LiveSale() { SyncItems(); ProSale(); }

    void LegacyLivePay()
    {
        if (basket.Count == 0) { MessageBox.Show("Sepet boş."); return; }
        // The total must be above 0 and at most 1 billion.
        var due = Due(); if (due <= 0 || due > 1000000000) { MessageBox.Show("Toplam 0 ile 1 milyar TL arasında olmalı."); return; }
        using (var dialog = Editor("Nakit satış / yerel deneme"))
        {
            var panel = Flow(dialog, true); panel.Controls.Add(L("Ödenecek: " + due.ToString("N2") + " ₺", 22));
            var party = Select(panel, "Müşteri", data.Parties.Select(x => x.Id + " | " + x.Name).ToArray()); var paid = Number(panel, "Alınan nakit", due, 0, 1000000000);
            panel.Controls.Add(L("", 11));
            panel.Controls.Add(Btn("Satışı ve tahsilatı kaydet", delegate {
                try {
                    // Checks are repeated at click time because the basket and inputs can change
                    // while the dialog is open.
                    if (basket.Count == 0) throw new ArgumentException("Sepet boş."); if (party.SelectedItem == null) throw new ArgumentException("Müşteri seçin."); if (paid.Value < 0 || paid.Value > 1000000000) throw new ArgumentException("Alınan tutar 0 ile 1 milyar TL arasında olmalı.");
                    // The basket is copied. Each line's warehouse is the selected machine's Tag,
                    // or the first depot option without a machine. The reference is passed through
                    // RetryReference together with every serial and lot in the sale.
                    var active = new System.Collections.Generic.List<BasketRow>(basket); var customer = Key(party); DateTime operationDate = DateTime.Today; var lines = active.Select(x => new SaleLine { ItemId = x.Product.Id, Warehouse = SelectedMachine == null ? DepotOptions()[0] : (string)SelectedMachine.Tag, Quantity = x.Qty, Price = x.Price, Trace = x.Trace }).ToArray(); var reference = BusinessData.RetryReference(BusinessData.Reference("Barkodlu satış", operationDate), lines.SelectMany(x => x.Trace == null ? new string[0] : x.Trace.Serials.ToArray()).Concat(lines.Select(x => x.Trace == null ? null : x.Trace.Lot)));
                    // Customer "NAKIT" is booked to the cash account, anyone else to open account.
                    // After recording, the basket is replaced with an empty one and redrawn.
                    data.AddSaleFromMachine(reference, CurrentSaleCode, operationDate, customer, customer == "NAKIT" ? "Nakit kasa" : "Açık hesap", paid.Value, active.Sum(x => x.Qty), lines); basket = new System.Collections.Generic.List<BasketRow>(); RefreshBasket(); Notice("Satış kaydedildi."); dialog.Close(); } catch (Exception y) { Fail(y);} 
            }, true)); dialog.ShowDialog(this);
        }
    }

    void LiveNavigate(string n)
    {
        // Maps a menu caption to its page. Several captions share a page, and any unknown caption
        // goes to Register.
        switch (n)
        {
            case "E-belge hazırlık merkezi": EDocumentPage(); break; case "Etiket ve barkod yazdırma": ProductLabelsPage(); break; case "Belge işlem geçmişi": DocumentHistoryList(); break; case "Çevrimdışı satış kuyruğu": OfflineQueuePage(); break; case "Fason ve dış işçilik": OutsidePage(); break; case "Seri / lot ve kalite": TrackingPage(); break; case "Terazi barkod ayarları": ScaleBarcodePage(); break; case "Hesap planı ve muhasebe fişleri": AccountingPage(); break; case "İki aşamalı doğrulama": MultiFactorPage(); break; case "Otomatik yedek": AutomaticBackupPage(); break; case "Dönem kilidi": PeriodPage(); break; case "Kasa vardiyası ve sayım": ShiftPage(); break; case "Reçeteler ve iş emirleri": ProductionPage(); break; case "Avanslar": AdvancePage(); break; case "Belge ödeme eşleştirme": SettlementPage(); break;
            case "Talep, teklif ve sipariş": PlanList(); break;
            case "Çalışma masası": Home(); break;
            case "Başlangıç": Home(); break;
            case "Stok fiyat listesi": PriceList(); break;
            case "Gelir / gider": IncomeExpense(); break;
            case "Barkodlu satış": Sale(); break;
            case "Cari hesaplar": Customers(); break;
            case "Stok ve ürünler": ProStock(); break;
            case "Teknik servis": Service(); break;
            case "Raporlar": LiveReports(); break;
            case "Satış iadeleri": ReturnList(); break;
            case "Alış iadeleri": PurchaseReturnList(); break;
            case "KDV hesaplama": TaxCalculator(); break;
            case "İşletme kurulumu": DefinitionsPage(); break;
            case "İşletme ve hesap tanımları": DefinitionsPage(); break;
            case "Depolara göre stok": WarehouseInventory(); break;
            case "Kasa / banka hesap hareketleri": FinanceLedger(); break;
            case "Cihaz ayarları": Devices(); break;
            case "Hakkımızda": About(); break; default: Register(n); break;
        }
    }

    void LegacyLiveSetup()
    {
        var p = Page("İşletme ayarları"); var name = Field(p, "İşletme adı", data.Business);
        // For a non-empty name the file is saved, the window title updated and a notice shown.
        p.Controls.Add(Btn("Kaydet", delegate { data.Business = name.Text.Trim(); if (data.Business.Length == 0) MessageBox.Show("İşletme adı boş olamaz."); else { data.Save(dataFile); Text = data.Business; Notice("Ayarlar kaydedildi."); } }, true));
        p.Controls.Add(L("", 11)); p.Controls.Add(Btn("Yedekleme", delegate { BackupView(); }, false));
    }

    void InstallLoginBrand(Control header)
    {
        // Text and padding are cleared so the docked wordmark fills the whole header.
        header.Text = "";
        header.Padding = Padding.Empty;
        header.Controls.Add(new BrandWordmark
        {
            Name = "loginBrandLogo",
            AccessibleName = "SysaNix logosu",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(14, 10, 14, 10)
        });
    }

    void RequireMarketAdmin()
    {
        // Callers rely on the exception to stop building an admin-only page.
        if (CurrentTradeRole != "Yönetici")
            throw new UnauthorizedAccessException("Bu ekran yalnız yöneticiye açıktır.");
    }

    void BulkPricePage()
    {
        // Throws before any control is created when the user is not an admin.
        RequireMarketAdmin();
        var p = Page("Toplu fiyat güncelleme"); p.Controls.Add(L("", 11));
        var filters = new FlowLayoutPanel { Width = 1000, AutoSize = true };
        // The first entry is "Tümü", followed by sorted distinct categories, with a null category
        // listed as "".
        var category = Select(filters, "Kategori", new[] { "Tümü" }.Concat(
            data.Items.Select(x => x.Category ?? "").Distinct().OrderBy(x => x)).ToArray());
        var brand = Select(filters, "Marka", new[] { "Tümü" }.Concat(
            data.Items.Select(x => x.Brand ?? "").Distinct().OrderBy(x => x)).ToArray());
        // The rate ranges from -99.99 to 10000 percent, and negative values are discounts.
        var rate = Number(filters, "Zam / indirim (%) — indirim için eksi girin",
            0, -99.99M, 10000);
        p.Controls.Add(filters);
        var g = Table(new[] { "Kod", "Ürün", "Eski fiyat", "Yeni fiyat" }, 300);
        g.Name = "bulkPricePreview"; p.Controls.Add(g);
        // Holds the last server preview; applying on the server path needs a non-empty plan.
        BulkPricePlan plan = null;
        var status = L("", 11); p.Controls.Add(status);
        // Without a server a BulkPriceForm handles preview, apply and reset itself.
        var local = remote == null ? new BulkPriceForm { category = category, brand = brand, rate = rate, grid = g, status = status, owner = this } : null;
        var apply = Btn("Onayla ve fiyatları güncelle", delegate {
            if (local != null) { local.Apply(); return; }
            try {
                if (plan == null || plan.Rows.Count == 0) throw new InvalidOperationException("Önce önizleyin.");
                // The preview's row count and old and new totals are sent as the expected values
                // with the filters and rate.
                remote.BulkPrice(new BulkPriceApplyRequest {
                    Category = (string)category.SelectedItem, Brand = (string)brand.SelectedItem, Rate = rate.Value,
                    ExpectedCount = plan.Rows.Count, ExpectedOldTotal = plan.OldTotal, ExpectedNewTotal = plan.NewTotal });
                // The page is rebuilt after success, which clears the preview.
                Notice(plan.Rows.Count + " fiyat güncellendi."); BulkPricePage();
            } catch (Exception ex) { Fail(ex); }
        }, true); apply.Name = "bulkPriceApply";
        Action showPreview = delegate {
            if (local != null) { local.Preview(); return; }
            try {
                // The server computes the plan for the current filters and rate, and the grid and
                // summary are then rebuilt from it.
                plan = remote.BulkPricePreview((string)category.SelectedItem, (string)brand.SelectedItem, rate.Value);
                g.Rows.Clear();
                foreach (var row in plan.Rows) g.Rows.Add(row.Item, row.Name,
                    row.Before.ToString("N2") + " ₺", row.After.ToString("N2") + " ₺");
                status.Text = plan.Rows.Count == 0 ? "Seçime uyan ürün bulunamadı."
                    : plan.Rows.Count + " ürün — toplam " + plan.OldTotal.ToString("N2") + " ₺ → "
                        + plan.NewTotal.ToString("N2") + " ₺";
            } catch (Exception ex) { plan = null; status.Text = ""; Fail(ex); }
        };
        var preview = Btn("Eski / yeni fiyatları önizle", showPreview, false);
        // Any change to category, brand or rate drops the preview, so what gets applied always
        // matches the last preview shown.
        EventHandler reset = local != null ? (EventHandler)local.OnSelectionChanged : delegate { plan = null; g.Rows.Clear(); status.Text = ""; };
        category.SelectedIndexChanged += reset; brand.SelectedIndexChanged += reset; rate.ValueChanged += reset;
        p.Controls.Add(preview); p.Controls.Add(apply);
        p.Controls.Add(Btn("Fiyat değişiklik geçmişi", delegate { PriceHistoryPage(); }, false));
    }
}

/*
 * Builds several administration screens of the App form: a year-end and zakat summary page, an
 * automatic-backup page with its storage-settings dialog, and a batch product-label printing
 * dialog. Each screen is assembled from helper factories such as Page, Number, Field, Btn and
 * Table. Closures capture the controls, so handlers read and reset values directly instead of
 * going through fields. Server work goes through remote.Require requests keyed by an Op string.
 * Most handlers catch any exception and show its message in a MessageBox. Refresh and several
 * backup actions rebuild a page by calling its builder method again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

internal partial class App
{
    /// <summary>
    /// Authorization and remote loading run before any input control exists. With no remote
    /// connection, a local AnnualReviewState receives every control and does the loading and
    /// calculation. With a remote, the closures below do that work through server requests. Every
    /// wired input clears the report and disables printing when it changes, so a shown report
    /// belongs to the current inputs.
    /// </summary>
    private void AnnualReviewPage() {
        FlowLayoutPanel loadPage;
        try {
            // The message of a failed authorization or remote load becomes the whole page content
            // in the catch below.
            AnnualReview.Authorize(CurrentTradeRole);
            if (remote != null) LoadRemote();
        } catch (Exception ex) {
            loadPage = Page("Yıl sonu ve zekât");
            loadPage.Controls.Add(L(ex.Message, 13));
            return;
        }
        var p = Page("Yıl sonu ve zekât");
        p.Controls.Add(L("", 17));
        p.Controls.Add(L("", 10));
        // The year runs from 2000 to the current year; the current year is summarized only up to
        // today, matching the date picker's MaxDate.
        var year = Number(p, "Özet yılı (içinde bulunulan yıl bugüne kadardır)", DateTime.Today.Year, 2000, DateTime.Today.Year);
        year.DecimalPlaces = 0; year.Name = "annualYear"; p.Controls.Add(L("", 10));
        var date = new TurkishDateTimePicker { Width = 230, Value = DateTime.Today, MaxDate = DateTime.Today }; date.Name = "zakatDate";
        p.Controls.Add(date);
        var extraCost = Number(p, "Deftere girmemiş satılan mal maliyeti / diğer gider TL (kayıtlı gideri tekrar eklemeyin)", 0, 0, 1000000000000m);
        extraCost.Name = "annualExtraCost";
        var costs = new CheckBox { Text = "Satılan mal maliyeti, gider, amortisman ve vergileri kontrol ettim; ek maliyet yalnız deftere girmeyen tutardır.", Width = 980, Height = 45 }; costs.Name = "annualCostsReviewed"; p.Controls.Add(costs);
        // The table helper's first column is replaced by a checkbox column named includeStock,
        // which the calculation reads. Only column 0 (include) and column 4 (unit sale value) stay
        // editable; id, name and quantity come from the records.
        var stock = Table(new[] { "Dahil", "Ürün kimliği", "Ürün", "Miktar", "Birim satış değeri TL" }, 240); stock.Name = "annualStocks"; stock.ReadOnly = false; stock.Columns.RemoveAt(0); stock.Columns.Insert(0, new DataGridViewCheckBoxColumn { HeaderText = "Dahil", Name = "includeStock" }); foreach (DataGridViewColumn col in stock.Columns) col.ReadOnly = col.Index != 0 && col.Index != 4;
        p.Controls.Add(stock);
        var recorded = L("", 11); p.Controls.Add(recorded);
        var gold = Number(p, "Değerleme tarihindeki 24 ayar gram altın fiyatı TL (kendiniz girin; internetten otomatik alınmaz)", 0, 0, 1000000000000m); gold.Name = "zakatGold";
        // Entered as a percentage and divided by 100 when the review is built, so the default 2.5
        // becomes 0.025.
        var rate = Number(p, "Zekât oranı % (başlangıç 2,5; danıştığınız esasa göre değiştirebilirsiniz)", 2.5m, 0.0001m, 100m);
        rate.DecimalPlaces = 4; rate.Increment = .1m; rate.Name = "zakatRate";
        // Also divided by 100: the default 100 gives a partner ownership rate of 1.
        var ownership = Number(p, "İşletme net varlıklarındaki kişisel ortaklık payınız % (zekât oranından farklıdır)", 100, .01m, 100); ownership.Name = "zakatOwnership";
        var excluded = Number(p, "Kayıtlı alacaklardan bu hesaba katmayacağınız tutar TL (POS hariç)", 0, 0, 1000000000000m); excluded.Name = "zakatExcluded";
        var debt = Number(p, "Düşülmesi uygun olan İŞLETME borcu TL (bilgi tutarının tümü otomatik düşülmez)", 0, 0, 1000000000000m); debt.Name = "zakatBusinessDebt";
        var personal = Number(p, "İşletme dışında size ait zekâta tabi varlık TL (işletmede sayılanı tekrar girmeyin)", 0, 0, 1000000000000m); personal.Name = "zakatPersonal";
        var personalDebt = Number(p, "İşletmede sayılmayan, size ait düşülecek kişisel borç TL", 0, 0, 1000000000000m); personalDebt.Name = "zakatPersonalDebt";
        var lunar = new CheckBox { Text = "Kamerî yıl şartını kendi durumum için kontrol ettim ve tamamlandı.", Width = 980, Height = 35 }; lunar.Name = "zakatLunar"; p.Controls.Add(lunar);
        var reviewed = new CheckBox { Text = "Stok fiyatı/kapsamı, alacak niteliği, borç vadeleri, oran, ortaklık ve kişisel varlık bilgilerimi doğruladım.", Width = 980, Height = 45 }; reviewed.Name = "zakatReviewed"; p.Controls.Add(reviewed);
        var output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Width = 980, Height = 400 }; output.Name = "annualResult";
        var print = Btn("Raporu yazdır / PDF", () => { if (output.Text.Length > 0) PrintTextReport(output.Text, "Yıl sonu ve zekât özeti"); }, false); var save = Btn("Metin olarak kaydet", () => { if (output.Text.Length > 0) SaveTextReport(output.Text, "Yıl sonu ve zekât özeti"); }, false);
        print.Enabled = save.Enabled = false;
        // Created only when there is no remote; a non-null value makes load and the calculate
        // button take the local path. invalidate is assigned to it once it exists.
        var local = remote == null ? new AnnualReviewState { year = year, date = date, extraCost = extraCost, costs = costs, stock = stock, recorded = recorded, gold = gold, rate = rate, ownership = ownership, excluded = excluded, debt = debt, personal = personal, personalDebt = personalDebt, lunar = lunar, reviewed = reviewed, output = output, print = print, save = save, owner = this } : null;
        // invalidate empties the report and disables both export buttons. load refreshes the
        // recorded stock value and, on the remote path, the stock grid.
        Action invalidate = () => { output.Text = ""; print.Enabled = save.Enabled = false; }, load = () => {
            if (local != null) { local.LoadRecords(); return; }
            // The recorded-stock label sums the Debit of each itemized row. The grid is rebuilt
            // only when the date already lies in the selected year. Otherwise load returns early,
            // because the year handler that moves the date calls load again afterwards. Each row's
            // Tag carries the unit of the matching item, which the calculation reads back.
            try { var r = remote.Require(new ApiRequest { Op = "annual-review-stocks" }); recorded.Text = r.ItemizedRows.Count == 0 ? "Kayıtlı yaklaşık stok değeri: yok" : "Kayıtlı yaklaşık stok değeri: " + Money(r.ItemizedRows.Sum(x => x.Tag.Debit)) + " TL"; if (date.Value.Year != year.Value) return; stock.Rows.Clear(); foreach (var s in AnnualReview.Build(data, (int)year.Value, date.Value, CurrentTradeRole, DateTime.Today).Stocks) stock.Rows[stock.Rows.Add(s.Include, s.Item, s.Name, s.Quantity, s.UnitPrice)].Tag = new SeedItem { Unit = data.Items.First(x => x.Id == s.Item).Unit }; }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }; if (local != null) local.invalidate = invalidate;
        // On the remote path this gathers the checked stock rows and the year's varlik asset
        // records as manual rows, and stops with a message when there are none. It refuses to
        // continue if annual-review-stocks up to 31 December still returns itemized rows, so stock
        // is not counted both from product cards and from the manual list. Commercial receivables
        // are summed from their Tutar field, and the entered figures fill an AnnualReview whose
        // report goes to the output box. Print and save are enabled only after a successful run.
        p.Controls.Add(Btn("Tek dokunuşla hesapla", () => { if (local != null) { local.Calculate(); return; } try { AnnualReview.Authorize(CurrentTradeRole); var selected = new List<AnnualReviewManualRow>(); foreach (DataGridViewRow row in stock.Rows) if (Convert.ToBoolean(row.Cells["includeStock"].Value)) { string name = Convert.ToString(row.Cells["Ürün"].Value), id = Convert.ToString(row.Cells["Ürün kimliği"].Value), unit = Convert.ToString(((SeedItem)row.Tag).Unit); selected.Add(new AnnualReviewManualRow { Name = name, SourceRowIds = new[] { id }, Quantity = (decimal)row.Cells["Miktar"].Value, Unit = unit, UnitStockValue = (decimal)row.Cells["Birim satış değeri TL"].Value }); } var maintenance = remote.Require(new ApiRequest { Op = "list", Module = "varlik", User = CurrentUser, Items = MaintenanceAddItems(MaintenanceTaxYear(year.Value.ToString())) }); maintenance.Validate(); var criteria = MaintenanceAddItems(year.Value.ToString()); foreach (var m in Query(maintenance, "varlik", criteria, false)) { string name = Convert.ToString(m["Amac"]) + " / " + Convert.ToString(m["Kod"]), unit = Unit(m["BirimSinif"].ToString()); selected.Add(new AnnualReviewManualRow { Name = name, ExternalAssetId = Convert.ToString(m["Id"]), Quantity = Number(m["Miktar"]), Unit = unit, UnitStockValue = Number(m["FaydalıOmur"]) }); } if (selected.Count == 0) throw new Exception("Gider Yönetimi'nde " + year.Value + " için stok, sabit kıymet veya duran varlık bulunamadı."); var automatic = remote.Require(new ApiRequest { Op = "annual-review-stocks", Items = new Book { Month = "0", To = year.Value + "-12-31" } }); automatic.Validate(); if (automatic.ItemizedRows.Count > 0) throw new Exception("Çift stok engellendi: ürün kartı stoklarında muhasebe hareketi kalıntısı var. 'Stok kalıntısı kontrol et' ekranındaki adımı tamamlayın."); var receivables = remote.Require(new ApiRequest { Op = "list", Module = "alacak", User = CurrentUser, ReceivableClass = ReceivableClass.Commercial.ToString() }); receivables.Validate(); var result = new AnnualReview { CompletedLunarYear = lunar.Checked, AssetsReviewed = true, LiabilitiesReviewed = true, CostsReviewed = costs.Checked, ManualStockReviewed = true, StockUnit = "", GoldPricePerGram = gold.Value, GoldReviewed = true, ZakatRate = rate.Value / 100, CollectibilityReviewed = false, CommercialReceivablesReported = Rows(receivables, "alacak").Sum(x => Number(x["Tutar"])), PartnerOwnershipRate = ownership.Value / 100, ExcludedCommercialReceivables = excluded.Value, BusinessLiabilitiesDeducted = debt.Value, OptionalPersonalZakatAssets = personal.Value, OptionalPersonalDebts = personalDebt.Value, ManualStocksReviewed = selected.ToArray() }; output.Text = AnnualReview.Calculate(year.Value, date.Value, rows, extraCost.Value, result).BuildReport(); print.Enabled = save.Enabled = true; } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true));
        // Rebuilds the whole page by calling this method again, which discards every entered
        // value, as the button text warns.
        p.Controls.Add(Btn("Kayıtları ve stokları yenile (girilmiş değerler sıfırlanır)", AnnualReviewPage));
        p.Controls.Add(output); p.Controls.Add(print); p.Controls.Add(save);
        p.Controls.Add(Btn("Yıl sonu / zekât kullanım rehberi", () => GuidedHelpFor("YILSONU-01")));
        p.Controls.Add(L("", 10));
        // Every numeric input clears the report when it changes.
        foreach (var c in new[] { gold, rate, ownership, excluded, debt, personal, personalDebt }) c.ValueChanged += (_, __) => invalidate();
        extraCost.ValueChanged += (_, __) => invalidate();
        // A year change both clears the report and reloads. This handler is registered before the
        // date-sync handler below, so it runs first.
        year.ValueChanged += (_, __) => { invalidate(); load(); };
        foreach (var check in new[] { costs, lunar, reviewed }) check.CheckedChanged += (_, __) => invalidate();
        stock.CellValueChanged += (_, __) => invalidate();
        // A checkbox cell raises CellValueChanged only after its edit is committed. Committing
        // while the cell is dirty lets an include toggle clear the report at once.
        stock.CurrentCellDirtyStateChanged += (_, __) => { if (stock.IsCurrentCellDirty) stock.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Moving the date into another year also moves the year selector, which fires the year
        // handlers. Those handlers then find the years equal and leave the date alone, so the two
        // handlers do not loop.
        date.ValueChanged += (_, __) => { if (date.Value.Year != year.Value) year.Value = date.Value.Year; invalidate(); };
        // Keeps the month and day, clamps the day to the new month's length and clamps the result
        // to MaxDate. Example: 29 February 2024 moved to 2023 becomes 28 February 2023; a date
        // after today in the current year becomes today. load then runs again with the date inside
        // the year.
        year.ValueChanged += (_, __) => { if (date.Value.Year != year.Value) { var day = new DateTime((int)year.Value, date.Value.Month, Math.Min(date.Value.Day, DateTime.DaysInMonth((int)year.Value, date.Value.Month))); date.Value = day > date.MaxDate ? date.MaxDate : day; load(); } };
        // Initial fill of the recorded value and the stock grid.
        load();
    }
    /// <summary>
    /// Shows the server's backup status and offers actions to open the latest backup, show the
    /// recovery key, back up now and disable backups. If the first info request fails, only a
    /// message is shown and no page is built.
    /// </summary>
    private void AutomaticBackupPage() {
        try {
            var info = remote.Require(new ApiRequest { Op = "auto-backup-info" }).BackupInfo;
            var page = Page("Otomatik yedek");
            page.Controls.Add(L(info.Enabled ? "24 saatlik otomatik yedek açık" : "Otomatik yedek kapalı", 18));
            // A default LastUtc means no verified backup exists yet.
            page.Controls.Add(L("Son doğrulanan yedek: " + (info.LastUtc == default ? "Henüz yok" : info.LastUtc.ToLocalTime().ToString()) + "\nDosya: " + info.LastFile + "\n" + info.LastError, 12));
            // KeepCount 0 means old backups are kept. SameVolume adds a warning that the second
            // folder is not on a separate disk.
            page.Controls.Add(L("İkinci konum: " + (info.ExternalRoot ?? "Kapalı") + "\nSon dış kopya: " + (info.LastMirrorUtc == default ? "Henüz yok" : info.LastMirrorUtc.ToLocalTime().ToString()) + "\n" + info.LastMirrorError + (info.SameVolume ? "\nUYARI: İkinci klasör ana veriyle aynı sürücüde; farklı fiziksel disk değildir." : "") + "\nSaklama: " + (info.KeepCount == 0 ? "Eski yedekler otomatik silinmez" : info.KeepCount + " doğrulanmış kopya"), 11));
            page.Controls.Add(Btn("İkinci konum / saklama ayarları", () => BackupStorageDialog(info)));
            page.Controls.Add(L("", 11));
            var pw = Field(page, "Yönetici parolanız (açma / anahtarı görme için)", ""); pw.UseSystemPasswordChar = true;
            var factor = Field(page, "Doğrulama / kurtarma kodu (etkinse)", ""); factor.UseSystemPasswordChar = true;
            // BackupKeyState receives the password and code fields and the info snapshot; its
            // recover delegate is set to its own ShowRecoveryKey.
            var keys = new BackupKeyState { info = info, password = pw, code = factor, owner = this }; keys.recover = keys.ShowRecoveryKey;
            // prepare opens a backup for viewing. original is an explicit archive path, and null
            // means the latest backup file; here it is only called with null.
            Action<string> prepare = original => {
                try {
                    // RetryWithProtectionCode repeats the request with the typed verification
                    // code. The returned text tells the user whether a new protection code needs a
                    // restart.
                    var verification = RetryWithProtectionCode(page, VerificationRemote(), () => remote.Require(new ApiRequest { Op = "auto-backup-info", VerificationCode = TypedFactor(factor) }).ProtectionCodeNew ? ProtectionCodeReset.RestartMessage : "İşlem kurtarma / temporary kodla başarıyla tamamlandı.");
                    if (!verification.Completed) return;
                    AutomaticBackupInfo opened = verification.Response.BackupInfo;
                    var base64Key = (string)opened.Settings["Key"];
                    var key = BackupRecovery.KeyFromBackupBase64(base64Key);
                    // Without an explicit path, LastFile is resolved inside the external root when
                    // one is set, otherwise inside the main backup folder.
                    var archivePath = original ?? PathSecurity.ConfinedFullPath(opened.ExternalRoot ?? opened.Folder, opened.LastFile);
                    // The archive is opened once only to see whether it embeds a recovery entry.
                    // If it does, the embedded key package is read and its JSON is shown;
                    // otherwise the whole archive is decrypted with the key.
                    var archive = ZipFile.Open(archivePath, ZipArchiveMode.Read); var embedded = archive.GetEntry(BackupRecovery.RecoveryEntry) != null; archive.Dispose(); var recovered = embedded ? BackupRecovery.ReadEmbeddedKeyPackage(archivePath, key) : null; var plain = recovered == null ? BackupRecovery.Decrypt(archivePath, key) : Encoding.UTF8.GetBytes(recovered.Json);
                    var target = Path.GetTempFileName(); File.WriteAllBytes(target, plain);
                    // The temporary copy is deleted when Notepad exits. If Notepad cannot start,
                    // the copy is deleted at once and the error is rethrown to the catch below.
                    try { var viewer = Process.Start("notepad.exe", target); viewer.EnableRaisingEvents = true; viewer.Exited += delegate { File.Delete(target); viewer.Dispose(); }; } catch { File.Delete(target); throw; }
                    if (recovered != null) MessageBox.Show(recovered.NewProtectionCode ? ProtectionCodeReset.RestartMessage : "Kurtarma dosyası doğrulandı.");
                } catch (Exception ex) {
                    // An error mentioning the backup key, or any error while no code was typed,
                    // leads to a prompt to pick a verified recovery file. Other errors are shown
                    // as plain messages.
                    var target = ex.Message.Contains("Yedek anahtarı") ? new TextPrompt("Doğrulanmış .yticari kurtarma dosyasını seçin", "Yedek anahtarı değişmiş", "Değiştirilmiş olabilecek anahtar yerine doğrulanmış .yticari kurtarma dosyasını seçerek verileri deneme kopyasında açın.") : factor.Text.Trim().Length == 0 ? new TextPrompt("Doğrulanmış yedek dosyasını seçin", "Temporary verification kodunu girin", "Yedek anahtarı bu bilgisayarda değil. Doğrulanmış .yticari kurtarma dosyasını seçin; temporary kod yalnız güncel dosyayı doğrular.") : null;
                    if (target != null) { target.Show(page); return; }
                    MessageBox.Show(ex.Message);
                }
            };
            // When backups are already on, the button opens the latest backup; otherwise it
            // enables them through the key state.
            page.Controls.Add(Btn("Otomatik yedeği aç / anahtarı al", () => { if (info.Enabled) prepare(null); else keys.EnableBackup(); }, true));
            page.Controls.Add(Btn("Kurtarma anahtarını görüntüle", () => {
                try {
                    // Shows the KeyCode of the verification result. An error asking for the
                    // administrator password retries through ConfirmPassword, which sends the
                    // entered password as AdminPassword.
                    MessageBox.Show(RetryWithProtectionCode(page, VerificationRemote(), () => remote.Require(new ApiRequest { Op = "auto-backup-info", VerificationCode = TypedFactor(factor) }).ProtectionCodeNew ? ProtectionCodeReset.RestartMessage : "İşlem kurtarma / temporary kodla başarıyla tamamlandı.").KeyCode);
                } catch (Exception ex) {
                    if (ex.Message.Contains("Yönetici parolası")) ConfirmPassword(page, message => remote.Require(new ApiRequest { Op = "auto-backup-info", AdminUser = CurrentUser, AdminPassword = message }).BackupInfo.KeyCode);
                    else MessageBox.Show(ex.Message);
                }
            }));
            // After a successful backup the page is rebuilt, so the status labels show the new
            // result.
            page.Controls.Add(Btn("Şimdi yedekle ve doğrula", () => { try { remote.Require(new ApiRequest { Op = "auto-backup-now" }); AutomaticBackupPage(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }));
            // Disabling also rebuilds the page from fresh server info.
            page.Controls.Add(Btn("Otomatik yedeği kapat", () => { try { remote.Require(new ApiRequest { Op = "auto-backup-disable" }); AutomaticBackupPage(); } catch (Exception ex) { MessageBox.Show(ex.Message); } }));
        } catch (Exception ex) { MessageBox.Show(ex.Message); }
    }
    /// <summary>
    /// Modal dialog for the second backup folder and the retention count; the values are sent
    /// through the administrator password confirmation.
    /// </summary>
    private void BackupStorageDialog(AutomaticBackupInfo info) {
        using (var d = Editor("İkinci yedek konumu ve saklama")) {
            var page = Flow(d, true);
            page.Controls.Add(L("", 13)); page.Controls.Add(L("", 10));
            // An empty folder turns the second copy off.
            var folder = Field(page, "Ana bilgisayardaki ikinci kopya klasörü (boş = kapalı)", info.ExternalRoot ?? "");
            // Retention runs from 0, meaning nothing is deleted, up to 365 copies.
            var keep = Number(page, "Tutulacak en az doğrulanmış yedek adedi (0 = eski yedek silinmez)", info.KeepCount, 0, 365); keep.DecimalPlaces = 0;
            page.Controls.Add(L("", 10));
            var pw = Field(page, "İşletme yöneticisi parolası", ""); pw.UseSystemPasswordChar = true;
            var factor = Field(page, "Doğrulama / kurtarma kodu (etkinse)", ""); factor.UseSystemPasswordChar = true;
            page.Controls.Add(Btn("Konum ve saklama ayarını kaydet", () => {
                try {
                    // An own-computer setup (Os.IsOwnCloud) is refused before any password prompt
                    // or request.
                    if (Os.IsOwnCloud) throw new Exception("Kendi bilgisayarınız gerçek bir sunucu değildir. Otomatik yedek; Çevrimiçi Sunucu Ayarları ile PlanetScale veya MySQL Workbench gibi yönetici barındırmalı yetkili sınıra ya da ayrı bilimsel saklama modülüne bağlanmalıdır.");
                    // The folder is trimmed before sending. The dialog closes after
                    // ConfirmPassword returns; an exception skips the close and shows its message.
                    ConfirmPassword(page, message => remote.Require(new ApiRequest { Op = "auto-backup-settings", AdminUser = CurrentUser, AdminPassword = message, Folder = folder.Text.Trim(), KeepCount = (int)keep.Value }));
                    d.Close();
                } catch (Exception ex) { MessageBox.Show(ex.Message); }
            }, true));
            // Caps label width at 620 pixels so long texts wrap inside the dialog.
            foreach (var label in page.Controls.OfType<Label>()) label.MaximumSize = new Size(620, 0);
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Turns the checked grid rows into a print plan in grid order. Rows hidden by the filter are
    /// still included when they are checked. Each Copies value must parse as an invariant-culture
    /// integer from 1 to 1000. The first bad row gets an error mark and stops the build with an
    /// ArgumentException naming the product.
    /// </summary>
    private static ProductLabelBatchPlan BatchLabelPlanFromGrid(DataGridView grid, bool commitEdits = true) {
        // EndEdit first pushes a pending cell edit into the grid, and a value the grid rejects
        // stops the build. Passing commitEdits as false skips this step.
        if (commitEdits && !grid.EndEdit()) throw new ArgumentException("Adet alanındaki hatalı değeri düzeltin.");
        var entries = new List<ProductLabelBatchEntry>();
        foreach (DataGridViewRow row in grid.Rows) {
            if (!Convert.ToBoolean(row.Cells["Selected"].Value)) continue;
            string text = Convert.ToString(row.Cells["Copies"].Value, System.Globalization.CultureInfo.InvariantCulture);
            int copies;
            if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out copies) || copies < 1 || copies > 1000) { row.ErrorText = "Adet 1–1000 arasında tam sayı olmalı."; throw new ArgumentException(Convert.ToString(row.Cells["Product"].Value) + ": etiket adedini düzeltin."); }
            // Clears a mark left by an earlier failed attempt once the row passes.
            row.ErrorText = "";
            // The row Tag holds the label content built when the dialog filled the grid.
            entries.Add(new ProductLabelBatchEntry { Item = (ProductLabelContent)row.Tag, Copies = copies });
        }
        return new ProductLabelBatchPlan(entries);
    }
    /// <summary>
    /// The dialog is disposed when it closes, because CreateBatchLabelsDialog leaves ownership to
    /// its caller.
    /// </summary>
    private void ShowBatchLabels(ProductLabelTemplate template) {
        using (var dialog = CreateBatchLabelsDialog(template)) dialog.ShowDialog(this);
    }
    /// <summary>
    /// Builds the batch label dialog without showing it: one row per product with a checkbox,
    /// price, label status and copy count. It adds search, a changed-only filter, and check,
    /// preview, print and confirm-checked actions. Technicians are refused. Prices are computed
    /// once, when the grid is filled.
    /// </summary>
    private Form CreateBatchLabelsDialog(ProductLabelTemplate template) {
        if (IsTechnician) throw new System.UnauthorizedAccessException("Ürün listesi yetkisi gerekli.");
        // A validated clone supplies the name, size and printer shown in the header; the actions
        // below use the passed template.
        var t = WireJson.Clone(template); t.Validate();
        var dialog = new Form { Text = "Toplu etiket yazdırma", Size = new Size(1100, 820), MinimumSize = new Size(900, 620), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg };
        // Eight rows: title, template and printer, filter, the grid taking all remaining height,
        // summary, actions, note and the confirm button.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(18) };
        foreach (var h in new[] { 55f, 65f, 90f }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var h in new[] { 42f, 65f, 48f, 55f }) page.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
        dialog.Controls.Add(page); dialog.Height = Math.Min(dialog.Height, Screen.FromControl(this).WorkingArea.Height);
        page.Controls.Add(new Label { Text = "Ürünleri işaretleyin; her satırın etiket adedini ayrı yazın.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16), AutoEllipsis = true }, 0, 0);
        var controls = new FlowLayoutPanel { Dock = DockStyle.Fill };
        controls.Controls.Add(new Label { Text = "Şablon: " + t.Name + "  /  " + t.Width + " × " + t.Height + " mm", AutoSize = true, Margin = new Padding(4, 8, 18, 5) });
        var printer = new ComboBox { Name = "batch-label-printer", Width = 400, DropDownStyle = ComboBoxStyle.DropDownList };
        // If the installed printers cannot be listed, the combo stays empty and printing gets an
        // empty printer name. The template's printer is preselected only if it is installed.
        try { printer.Items.AddRange(System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray()); } catch { }
        if (printer.Items.Contains(t.Printer)) printer.SelectedItem = t.Printer;
        controls.Controls.Add(printer);
        page.Controls.Add(controls, 0, 1);
        var filter = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var search = new TextBox { Name = "batch-label-search", Width = 275 };
        filter.Controls.Add(new Label { Text = "Ürün / barkod ara", AutoSize = true, Margin = new Padding(3, 8, 8, 0) });
        filter.Controls.Add(search);
        page.Controls.Add(filter, 0, 2);
        var grid = new DataGridView { Name = "batch-label-grid", Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "Seç", FillWeight = 45 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "Barkod", ReadOnly = true, FillWeight = 140 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Product", HeaderText = "Ürün", ReadOnly = true, FillWeight = 260 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "KDV dahil fiyat", ReadOnly = true, FillWeight = 100, ValueType = typeof(decimal), DefaultCellStyle = new DataGridViewCellStyle { Format = "N2" } });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LabelStatus", HeaderText = "Etiket durumu", ReadOnly = true, FillWeight = 125 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copies", HeaderText = "Etiket adedi", FillWeight = 95, ValueType = typeof(int) });
        StyleGrid(grid);
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.Columns["LabelStatus"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        page.Controls.Add(grid, 0, 3);
        // The closures below capture this variable, so reassigning it in the confirm action
        // updates every later status check.
        var stamps = LoadLabelStamps();
        var labelIds = new Dictionary<DataGridViewRow, string>();
        foreach (var item in data.Items.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) {
            // The price is the gross amount from the item's effective price for today, using its
            // VAT rate and tax-included flag. The unit defaults to Adet.
            var content = new ProductLabelContent { Business = data.Business, Name = item.Name, Barcode = item.Barcode, Price = TaxMath.Calculate(MarketManagement.EffectivePrice(item, DateTime.Today), 0, item.VatRate, item.TaxIncluded).Gross, Unit = item.Unit ?? "Adet" };
            // New rows start unchecked with 1 copy.
            var row = grid.Rows[grid.Rows.Add(false, item.Barcode, item.Name, content.Price, LabelChangeTracking.Status(item.Id, content, stamps), 1)];
            row.Tag = content;
            // Maps each row to its item id for status lookups.
            labelIds[row] = item.Id;
        }
        var summary = new Label { Name = "batch-label-summary", Dock = DockStyle.Fill, AutoEllipsis = true }; page.Controls.Add(summary, 0, 4);
        // The summary counts all rows, the checked rows that are visible, and the rows whose
        // status is Güncelleme gerekli; the last count ignores the filter.
        Action update = () => { var rows = grid.Rows.Cast<DataGridViewRow>().ToArray(); int dirty = rows.Count(x => LabelChangeTracking.Status((string)labelIds[x], (ProductLabelContent)x.Tag, stamps) == "Güncelleme gerekli"); summary.Text = rows.Length + " ürün  •  şablon tümüne ortak uygulanır  •  " + rows.Count(x => Convert.ToBoolean(x.Cells["Selected"].Value) && x.Visible) + " görünür seçili ürün  •  " + dirty + " ürün güncel etiketten farklı"; };
        grid.CurrentCellDirtyStateChanged += (_, __) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // An invalid or out-of-range copy count is replaced by 1 rather than clamped: "0" or
        // "1500" become 1, while "12" stays 12. The value is written only when it differs, because
        // writing raises this event again; the second pass finds the values equal and stops.
        grid.CellValueChanged += (_, e) => { if (e.ColumnIndex == grid.Columns["Copies"].Index && e.RowIndex >= 0) { var row = grid.Rows[e.RowIndex]; decimal value; bool ok = decimal.TryParse(Convert.ToString(row.Cells["Copies"].Value), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value); object copies = ok && value >= 1 && value <= 1000 ? (int)value : 1; if (!Equals(row.Cells["Copies"].Value, copies)) row.Cells["Copies"].Value = copies; } update(); };
        // A value the int column cannot convert is replaced by 1, and the exception is suppressed.
        grid.DataError += (_, e) => { if (e.ColumnIndex == grid.Columns["Copies"].Index) { grid.Rows[e.RowIndex].Cells["Copies"].Value = 1; e.ThrowException = false; } };
        var changedOnly = new CheckBox { Name = "batch-label-changed-only", Text = "Güncel olmayanlar", AutoSize = true };
        filter.Controls.Add(changedOnly);
        // A row stays visible when the search text is empty or is found, case-insensitively, in
        // "barcode product". With the changed-only box checked, its status must also be Güncelleme
        // gerekli.
        Action applyLabelFilter = () => { string query = search.Text.Trim(); bool onlyChanged = changedOnly.Checked; foreach (DataGridViewRow row in grid.Rows) row.Visible = (query.Length == 0 || (Convert.ToString(row.Cells["Barcode"].Value) + " " + Convert.ToString(row.Cells["Product"].Value)).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0) && (!onlyChanged || LabelChangeTracking.Status((string)labelIds[row], (ProductLabelContent)row.Tag, stamps) == "Güncelleme gerekli"); update(); };
        search.TextChanged += (_, __) => applyLabelFilter();
        changedOnly.CheckedChanged += (_, __) => applyLabelFilter();
        // Only visible rows get checked; the button beside it clears every row, hidden ones too.
        filter.Controls.Add(Btn("Görünenleri seç", () => { foreach (DataGridViewRow row in grid.Rows.Cast<DataGridViewRow>().Where(x => x.Visible)) row.Cells["Selected"].Value = true; update(); }));
        filter.Controls.Add(Btn("Seçimleri kaldır", () => { foreach (DataGridViewRow row in grid.Rows) row.Cells["Selected"].Value = false; update(); }));
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        // Shows the plan's validation message without printing anything.
        var check = Btn("Listeyi kontrol et", () => { template.Validate(); MessageBox.Show(BatchLabelPlanFromGrid(grid).Validate().Message, "Toplu etiket"); });
        check.Name = "batch-label-check"; actions.Controls.Add(check);
        // Previews only the first checked row in grid order, then returns.
        var preview = Btn("Seçili etiketi önizle", () => { foreach (DataGridViewRow row in grid.Rows) if (Convert.ToBoolean(row.Cells["Selected"].Value)) { using (var p = row.Tag is RestaurantLabelContent restaurantContent ? RestaurantLabelCanvas.CreatePreview(template, restaurantContent) : ProductLabelCanvas.CreatePreview(template, (ProductLabelContent)row.Tag)) { p.Tag = false; p.ShowDialog(dialog); } return; } MessageBox.Show("Önizlemek için en az bir ürün seçin."); });
        preview.Name = "batch-label-preview"; actions.Controls.Add(preview);
        // Builds and validates the plan, asks for confirmation with the total label count, then
        // prints through Start and Stamp. Restaurant templates print only restaurant entries. For
        // the display label type, a 62 × 16 mm template whose rows are all BarcodeUnitedPricing
        // goes to PrintPriceTagBatch, and other display templates go to PrintDisplayBatch; both
        // receive items only, without copy counts. All other types print the entries with their
        // copies.
        var print = Btn("Toplu etiketleri yazdır", () => { try { var plan = BatchLabelPlanFromGrid(grid); var c = plan.Validate(); if (!c.Allowed) throw new ArgumentException(c.Message); if (MessageBox.Show(plan.TotalLabels + " etiket yazdırılacak. Onaylıyor musunuz?", "Toplu etiket onayı", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return; Start(() => Stamp(template.LabelType == RestaurantLabelContent.LabelType ? RestaurantLabelCanvas.PrintBatch(template, printer.Text.Trim(), plan.Entries.Where(e => e.Item is RestaurantLabelContent).ToArray()) : string.Equals(template.LabelType, ProductLabelBatchPlan.DisplayLabelType, StringComparison.Ordinal) ? (template.Width == 62m && template.Height == 16m && template.Rows.All(r => r.Role == ProductLabelRowRole.BarcodeUnitedPricing) ? ProductLabelCanvas.PrintPriceTagBatch(template, printer.Text.Trim(), plan.Entries.Select(e => e.Item).ToArray()) : ProductLabelCanvas.PrintDisplayBatch(template, printer.Text.Trim(), plan.Entries.Select(e => e.Item).ToArray(), true)) : ProductLabelCanvas.PrintBatch(template, printer.Text.Trim(), plan.Entries))); } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true);
        print.Name = "batch-label-print"; actions.Controls.Add(print);
        actions.Controls.Add(Btn("Kapat", dialog.Close));
        page.Controls.Add(actions, 0, 5);
        var labelActions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        // For each checked row, records the label as checked, reloads stamps and refreshes that
        // row's status; update then recounts.
        var confirmChecked = Btn("Seçili etiketleri kontrol ettim", () => { foreach (DataGridViewRow row in grid.Rows) if (Convert.ToBoolean(row.Cells["Selected"].Value)) { var content = (ProductLabelContent)row.Tag; LabelChangeTracking.ConfirmLabelsChecked(new[] { (string)labelIds[row] }, content, template, stamps); stamps = LoadLabelStamps(); row.Cells["LabelStatus"].Value = LabelChangeTracking.Status((string)labelIds[row], content, stamps); } update(); }); confirmChecked.Name = "batch-label-confirm-checked"; labelActions.Controls.Add(confirmChecked);
        page.Controls.Add(labelActions, 0, 7);
        // Added after row 7, but the explicit cell index places it in row 6.
        page.Controls.Add(new Label { Text = "Bütün ürünler ortak seçili şablon ve yazıcıyla, listedeki sıra ve adetleriyle basılır. Şablonu değiştirmek için ana etiket ekranına dönün. Bu pencere açıldığı andaki fiyatlar kullanılır; yeni liste öncesi ürünleri yenileyin. Stok veya satış kaydı oluşmaz.", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9) }, 0, 6);
        // Fills the summary before the dialog is first shown.
        update();
        // Returned undisposed; the caller shows it and disposes it.
        return dialog;
    }
}

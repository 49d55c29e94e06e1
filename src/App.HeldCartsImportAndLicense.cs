/*
 * Handles held carts, the home greeting header, checked card imports, blank import templates,
 * label price stamps and the license lock and renewal screens. An import starts in ConfirmImport,
 * which records the remote session state. It then builds the rows with ImportReview.Prepare and
 * shows them in ShowImportReview, and checks the recorded state again before it hands the prepared
 * review back. Label stamps are stored as numbered preference chunks, written and read by a
 * matching pair of methods. The license flows share the remote client and licenseTimer:
 * LicenseLockedPage stops the timer and replaces the form's controls, while renewal and the timer
 * tick reload data. Each method that swaps in new data sets data and business, then calls
 * SyncItems before Shell.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;

partial class App : Form
{
    /// <summary>
    /// Lists held carts in a modal dialog. Resuming a cart moves the chosen draft's lines and
    /// discount into the active cart and takes the draft out of the held list.
    /// </summary>
    void HeldCartList()
    {
        using (Form dialog = Editor("Bekleyen satışlar"))
        {
            FlowLayoutPanel host = Flow(dialog, true);
            host.Controls.Add(L("", 12));
            DataGridView grid = Table(new[] { "Kayıt", "Tarih", "Ürün satırı", "İndirim %" }, 280);
            grid.Width = 620;
            // The first cell holds the draft Id, which the resume handler reads back to find the
            // draft. The line column shows only how many lines there are.
            foreach (CartDraft d in data.Drafts)
                grid.Rows.Add(d.Id, d.Date.ToString("dd.MM.yyyy HH:mm"), d.Lines.Count, d.Discount);
            host.Controls.Add(grid);
            host.Controls.Add(Btn("Seçili sepete devam et", delegate
            {
                if (grid.SelectedRows.Count == 0)
                {
                    Warn("Sepeti seçin.");
                    return;
                }
                string id = ValueText.Of(grid.SelectedRows[0].Cells[0]);
                // First throws if no draft has this id. The grid was filled from this same list
                // while the dialog is modal, so a matching draft is normally present.
                CartDraft d = data.Drafts.First(x => x.Id == id);
                // Removes every entry that is this exact object. The loop walks backwards so that
                // RemoveAt does not shift indexes it has not visited yet. Other drafts that share
                // the id but are different objects stay in the list.
                for (int i = data.Drafts.Count - 1; i >= 0; i--)
                    if (object.ReferenceEquals(data.Drafts[i], d))
                        data.Drafts.RemoveAt(i);
                // The active cart is replaced, not merged: its current lines are dropped before
                // the draft's lines are added.
                data.Cart.Clear();
                data.Cart.AddRange(d.Lines);
                data.CartDiscount = d.Discount;
                // Save is called only after the draft has been removed and the cart replaced, so
                // both changes go through the same call.
                Save();
                dialog.Close();
            }, true));
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Rebuilds the top of the home page. It adds a notice line that can be closed and a
    /// breadcrumb, and it moves the existing heading and context labels into a fixed greeting panel
    /// with the date on the right.
    /// </summary>
    void InstallHomeGreeting(FlowLayoutPanel host, Label heading, Label context)
    {
        // The two labels are taken out of the flow here and added to the greeting panel below,
        // where they get absolute positions instead of flowing.
        host.Controls.Remove(heading);
        host.Controls.Remove(context);
        Panel notice = new Panel { Name = "homeConnectionNotice", Height = 34, Margin = new Padding(5, 0, 5, 12), BackColor = Color.FromArgb(237, 241, 250) };
        // The text depends on whether remote is null: local mode gets the separate trial-area
        // wording, connected mode gets the business name.
        Label message = new Label
        {
            Text = remote == null ? "AYRI DENEME ALANI · Gerçek işletme bağlantısı kullanılmıyor." : "Bağlı işletme: " + business + " · Mevcut kayıtlarınızla çalışmaya devam edin.",
            Dock = DockStyle.Fill,
            Padding = new Padding(12, 8, 30, 0),
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(100, 119, 154)
        };
        notice.Controls.Add(message);
        Label close = new Label
        {
            Text = "×",
            Dock = DockStyle.Right,
            Width = 28,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
            ForeColor = Color.FromArgb(100, 119, 154),
            AccessibleName = "Bilgi satırını kapat"
        };
        notice.Controls.Add(close);
        // dismissed is captured by both the close handler and fit. Once the notice is closed,
        // later resizes cannot make it visible again.
        bool dismissed = false;
        close.Click += delegate { dismissed = true; notice.Hide(); host.PerformLayout(); };
        host.Controls.Add(notice);
        Label breadcrumb = new Label { Text = "BAŞLANGIÇ / ÇALIŞMA ALANINIZ", AutoSize = true, Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(133, 147, 169), Margin = new Padding(5, 0, 5, 6) };
        host.Controls.Add(breadcrumb);
        Panel greeting = new Panel { Name = "homeGreeting", Height = 67, Margin = new Padding(5, 0, 5, 8) };
        heading.AutoSize = false;
        heading.Location = new Point(0, 0);
        heading.Size = new Size(700, 32);
        heading.Margin = Padding.Empty;
        heading.Font = new Font("Segoe UI Semibold", 19F);
        greeting.Controls.Add(heading);
        context.AutoSize = false;
        context.Location = new Point(0, 39);
        context.Size = new Size(700, 20);
        // In local mode the text uses data.Business. In remote mode it uses the business field
        // plus the remote user's name and role.
        context.Text = remote == null ? data.Business + " / Ayrı deneme alanı" : business + " / " + remote.Name + " / " + remote.Role;
        greeting.Controls.Add(context);
        Label date = new Label
        {
            Dock = DockStyle.Right,
            Width = 200,
            Text = DateTime.Today.ToString("dd MMMM yyyy, dddd", CultureInfo.GetCultureInfo("tr-TR")),
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(133, 147, 169)
        };
        greeting.Controls.Add(date);
        host.Controls.Add(greeting);
        // Shows or hides parts by usable width, which is client width minus 12 with a floor of 0.
        // Example: a 700-wide host gives 688, so the breadcrumb, greeting, notice and message
        // show, the greeting is 86 high because 688 is under 760, the labels are min(700, 688) =
        // 688 wide, and the date is hidden.
        Action fit = delegate
        {
            int width = Math.Max(0, host.ClientSize.Width - 12);
            breadcrumb.Visible = greeting.Visible = width >= 240;
            notice.Visible = !dismissed && width >= 360;
            message.Visible = width >= 500;
            greeting.Height = width < 760 ? 86 : 67;
            heading.Width = width < 600 ? width : Math.Min(700, width);
            context.Width = width < 600 ? width : Math.Min(700, width);
            date.Visible = width >= 760;
        };
        // fit runs on resize, on visibility change and once right away, so the first layout is
        // correct before any resize happens.
        host.SizeChanged += delegate { fit(); };
        host.VisibleChanged += delegate { fit(); };
        fit();
    }

    // Shows the exact typed rows, mappings, and disclosed limits before any save.
    bool ShowImportReview(ImportReview review)
    {
        // Fixed minimum size so the four-row layout (summary, grid, notice, buttons) keeps room
        // for the grid.
        using (Form dialog = new Form { Text = "Eklenecek kartları kontrol edin", Size = new Size(1100, 760), MinimumSize = new Size(860, 650), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            dialog.Controls.Add(layout);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            // The summary gives the card count and kind and the number format used for reading:
            // tr-TR counts as Turkish, any other culture as the international format. Above 1000
            // cards it says that only the first 1000 are listed, but that all of them are added on
            // confirm.
            layout.Controls.Add(new TextBox { Name = "importReviewSummary", ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, Text = review.Count + " yeni " + (review.Products ? "ürün/hizmet" : "cari") + " kartı doğrulandı. Henüz kaydedilmedi.\r\nOkuma sayı biçimi: " + (review.Culture == "tr-TR" ? "Türkçe (150,50)" : "Uluslararası / Excel (150.50)") + ". Ekrandaki sayılar Türkçe gösterilir.\r\nBu liste kaynak sütunları değil, eşleştirmeden sonra eklenecek kartları gösterir.\r\n" + (review.Count > 1000 ? "İlk 1000 kart gösteriliyor; toplam " + review.Count + " kart doğrulandı ve onaylanırsa tamamı eklenir." : "Doğrulanan bütün kartlar gösteriliyor.") }, 0, 0);
            string[] columns = review.Products ? new[] { "Ad", "Barkod", "Fiyat TL", "Açılış stok", "KDV %", "KDV dahil", "Birim", "Kategori" } : new[] { "Ad", "Tür", "Telefon", "E-posta", "Vergi no", "Adres" };
            DataGridView grid = Table(columns, 300);
            grid.Name = "importReviewCards";
            grid.Dock = DockStyle.Fill;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // The name column is 220 wide and the others 140. Every column formats with tr-TR,
                // so numbers show Turkish separators whatever culture was used to parse them.
                column.Width = column.Index == 0 ? 220 : 140;
                column.DefaultCellStyle.FormatProvider = CultureInfo.GetCultureInfo("tr-TR");
            }
            if (review.Products)
            {
                // Price uses two fixed decimals, opening stock up to three and the VAT rate up to
                // two.
                grid.Columns[2].DefaultCellStyle.Format = "N2";
                grid.Columns[3].DefaultCellStyle.Format = "0.###";
                grid.Columns[4].DefaultCellStyle.Format = "0.##";
                // Take(1000) matches the limit stated in the summary text.
                foreach (ItemCard item in review.Items.Take(1000))
                    grid.Rows.Add(item.Name, item.Barcode, item.Price, item.Opening, item.VatRate, item.TaxIncluded ? "Evet" : "Hayır", item.Unit, item.Category);
            }
            else
                foreach (PartyCard party in review.Parties.Take(1000))
                    grid.Rows.Add(party.Name, party.Type, party.Phone, party.Email, party.TaxNumber, party.Address);
            layout.Controls.Add(grid, 0, 1);
            layout.Controls.Add(new TextBox { Name = "importReviewNotice", ReadOnly = true, Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = "Mevcut kartlar değiştirilmez veya otomatik birleştirilmez. Bu işlem geçmiş satış/alış/ödeme belgelerini taşımaz. Ürün açılış stoku, seçilen birime göre başlangıç stokudur; yeni mal alışı için alış belgesi kullanılır.\r\nAd, baştaki sıfırlar, fiyat, KDV, birim ve açılış miktarını yatay kaydırarak kontrol edin. Yanlış sayı biçimi yanlış tutar üretebilir. Geri dönerseniz dosya ve eşleştirme korunur; hiçbir kart eklenmez. Kaynak dosyanın yüklenmiş anlık içeriği esas alınır." }, 0, 2);
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button back = new Button { Text = "Eşleştirmeye dön", AutoSize = true, DialogResult = DialogResult.Cancel };
            Button confirm = new Button { Text = "Onayla ve kartları ekle", AutoSize = true, DialogResult = DialogResult.OK };
            buttons.Controls.Add(back);
            buttons.Controls.Add(confirm);
            layout.Controls.Add(buttons, 0, 3);
            // Escape goes to back, and back gets focus when the dialog opens, so pressing Enter
            // steps back instead of confirming. Adding the cards needs an explicit click on
            // confirm.
            dialog.CancelButton = back;
            dialog.Shown += delegate { back.Focus(); };
            // True only when confirm closed the dialog. The window close box and back both give
            // Cancel.
            return dialog.ShowDialog(this) == DialogResult.OK;
        }
    }

    // Remote mode takes an account-scoped snapshot; reread before any write.
    ImportReview ConfirmImport(ImportTable table, Dictionary<string, int> map, bool products, CultureInfo culture)
    {
        // Records the remote instance, the user name, a hash of the encoded profile and the
        // current revision before the review opens. In local mode these stay null or 0.
        BusinessClient account = remote;
        string userSnapshot = account == null ? null : account.Name, profileSnapshot = account == null ? null : WireJson.Hash(WireJson.Encode(account.Profile));
        long revisionSnapshot = account == null ? 0 : account.Current.Revision;
        // With a remote account, a pending-operation file stops the import before anything is
        // prepared.
        if (account != null && File.Exists(pendingFile)) throw new InvalidOperationException("Önce bekleyen işlemi doğrulayın.");
        ImportReview prepared = ImportReview.Prepare(data, table, map, products, culture, CurrentTradeRole);
        // Returns null when the user goes back. Callers must treat null as "no import", not as an
        // error.
        if (!ShowImportReview(prepared)) return null;
        // Once the modal closes, this throws if the remote instance was swapped, or if the name,
        // profile hash or revision changed, or if a pending file appeared, or if prepared.Matches
        // reports drift in data or role. In local mode only the reference check and Matches apply.
        if (!ReferenceEquals(remote, account) || (account != null && (userSnapshot != account.Name || profileSnapshot != WireJson.Hash(WireJson.Encode(account.Profile)) || revisionSnapshot != account.Current.Revision || File.Exists(pendingFile))) || !prepared.Matches(data, CurrentTradeRole)) throw new InvalidOperationException("Aktarım özeti sonrasında kayıtlar veya oturum değişti. Güncel verilerle yeniden inceleyin.");
        return prepared;
    }

    // Blank templates contain no account data or sample business cards.
    void SaveImportTemplate(bool products)
    {
        // The default file name follows the products flag, so product and party templates do not
        // overwrite each other by default.
        using (SaveFileDialog save = new SaveFileDialog { Filter = "UTF-8 CSV şablonu|*.csv", FileName = products ? "Urun-Aktarim-Sablonu.csv" : "Cari-Aktarim-Sablonu.csv" })
        {
            if (save.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark, which lets Excel detect UTF-8
                    // when it opens the CSV. Write failures are shown through ShowOperationProblem
                    // and not rethrown.
                    File.WriteAllText(save.FileName, ImportTemplates.Csv(products), new System.Text.UTF8Encoding(true));
                    MessageBox.Show("Boş başlık şablonu kaydedildi. Başlıkları koruyarak verilerinizi alt satırlara yazın. CSV UTF-8 ve noktalı virgül kullanın. Barkod/telefon/vergi no sütunlarını metin olarak tutun; Excel baştaki sıfırları silebilir. Sayı biçimini aktarım ekranında seçin. Şablon örnek müşteri/ürün eklemez.", "Aktarım şablonu");
                }
                catch (Exception ex) { ShowOperationProblem(ex.Message, "Şablon kaydedilemedi", false); }
            }
        }
    }

    /// <summary>
    /// Reads the chunks under "labels:checked:0", "labels:checked:1" and so on. It stops at the
    /// first missing key or after 100 chunks. At 250 stamps per chunk, 100 chunks hold the 25,000
    /// that SaveLabelStamps allows. Example: 600 stamps are stored as chunks 0, 1 and 2 (250, 250,
    /// 100), and reading stops at 3.
    /// </summary>
    List<LabelPriceStamp> LoadLabelStamps()
    {
        List<LabelPriceStamp> stamps = new List<LabelPriceStamp>();
        for (int i = 0; i < 100; i++)
        {
            List<LabelPriceStamp> chunk = Preferences.Get<List<LabelPriceStamp>>("labels:checked:" + i);
            // A gap ends the read, so any chunk after a missing index is ignored.
            if (chunk == null) break;
            stamps.AddRange(chunk);
        }
        return stamps;
    }

    void SaveLabelStamps(List<LabelPriceStamp> stamps)
    {
        // 25,000 is 100 chunks of 250, the most that LoadLabelStamps reads back.
        if (stamps.Count > 25000) throw new InvalidOperationException("Etiket kontrol listesi 25.000 ürün sınırını aşıyor.");
        Dictionary<string, string> values = Preferences.Snapshot();
        // Removes every existing chunk key first, so a shorter list does not leave old higher
        // chunks that the loader would append. ToArray is needed because removing keys while
        // enumerating Keys would throw.
        foreach (string key in values.Keys.Where(k => k.StartsWith("labels:checked:", StringComparison.Ordinal)).ToArray()) values.Remove(key);
        // The loop runs while index*250 < Count. Example: 501 stamps give chunks 0, 1 and 2
        // holding 250, 250 and 1. An empty list writes no chunk, and loading then returns an empty
        // list.
        for (int index = 0; index * 250 < stamps.Count; index++) values["labels:checked:" + index] = WireJson.Encode(stamps.Skip(index * 250).Take(250).ToList());
        // The whole preference set, with its new chunks, is written back in one call.
        Preferences.ReplaceAll(values);
    }

    /// <summary>
    /// Creates the 30-second timer only once and attaches its tick handler once, then starts it.
    /// Calling this again only restarts the same timer.
    /// </summary>
    void ArmLicenseTimer()
    {
        if (licenseTimer == null)
        {
            licenseTimer = new Timer { Interval = 30000 };
            licenseTimer.Tick += async (s, e) =>
            {
                // Keeps the client seen at tick start, so the later reference check can detect a
                // session switch during the awaits.
                BusinessClient client = remote;
                if (client == null) return;
                bool better;
                // Any failure of this probe skips the tick without telling the user.
                try { better = (await client.RequestAsync(new ApiRequest { Op = "license-info" })).License.CanUse; }
                catch { return; }
                // Goes on only when the server now reports a usable license, the cached license
                // exists with CanUse false, and the same client is still active. A null cached
                // license counts as "not false" and ends the tick.
                if (!better || client.License?.CanUse != false || !ReferenceEquals(client, remote)) return;
                // Fetches the license a second time to store it, then reloads data and rebuilds
                // the shell in the same order that RenewalLicense uses.
                client.License = (await client.RequestAsync(new ApiRequest { Op = "license-info" })).License;
                client.Read();
                data = client.Current.Data;
                business = data.Business;
                SyncItems();
                Shell();
            };
            // The timer is disposed together with the form.
            Disposed += delegate { licenseTimer.Dispose(); };
        }
        licenseTimer.Start();
    }

    void StopLicenseTimer()
    {
        // Only stops the timer. The instance is kept so ArmLicenseTimer can restart it.
        if (licenseTimer != null) licenseTimer.Stop();
    }

    /// <summary>
    /// Stops polling, clears every control and drops tabs and AcceptButton. The page left behind
    /// offers only guidance, renewal, the two exports and logout.
    /// </summary>
    void LicenseLockedPage(LicenseInfo info)
    {
        StopLicenseTimer();
        Controls.Clear();
        tabs = null;
        AcceptButton = null;
        FlowLayoutPanel p = Flow(this, true);
        p.Padding = new Padding(60, 45, 25, 25);
        p.Controls.Add(new BrandWordmark { Name = "licenseBrandWordmark", Width = 400, Height = 68 });
        p.Controls.Add(L("", 23));
        p.Controls.Add(L("Bu lisans " + info.Status.ToLowerInvariant() + ". İşletme ekranları lisans yenilenene kadar kilitlendi.\nLisansı yenilemek için SysaNix destek ekibiyle iletişime geçin: destek@ornek.example\nKayıtlarınız korunur. Şifreli yedek ve bilgisayar taşıma dosyası alabilirsiniz.", 13));
        p.Controls.Add(Btn("Adım adım rehber", GuidedHelp, false));
        Button renew = Btn("Yenileme lisansı yükle", RenewalLicense, true);
        p.Controls.Add(renew);
        p.Controls.Add(Btn("Şifreli işletme yedeği al", LockedBackup, false));
        p.Controls.Add(Btn("Bilgisayar taşıma tam yedeği al", LockedMigration, false));
        p.Controls.Add(Btn("Oturumu kapat", LogoutRemote, false));
    }

    /// <summary>
    /// Installs a signed license file through the remote client, then reads the license state
    /// again. If the license can be used, data and shell are reloaded and polling is re-armed,
    /// since the locked page stopped it. Otherwise the locked page is drawn again with the new
    /// info.
    /// </summary>
    void RenewalLicense()
    {
        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "İmzalı lisans|*.ytlicense" })
        {
        // The try block is the whole body of this if. Any failure, the size check included, is
        // shown in a message and leaves the page as it was.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            try
            {
                // Keep staging bounded and readable before parsing its signature content.
                if (new FileInfo(dialog.FileName).Length > 80000) throw new System.IO.InvalidDataException("Lisans dosyası sınırı aşıldı.");
                // The file is read as UTF-8 text and decoded into the signed license object.
                SignedLicense signed = WireJson.Decode<SignedLicense>(File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8));
                remote.Require(new ApiRequest { Op = "license-install", License = signed });
                // The locked or unlocked choice rests on this fresh info call, not on the response
                // to the install.
                LicenseInfo info = remote.Require(new ApiRequest { Op = "license-info" }).License;
                if (info.CanUse)
                {
                    remote.License = info;
                    remote.Read();
                    data = remote.Current.Data;
                    business = data.Business;
                    SyncItems();
                    Shell();
                    ArmLicenseTimer();
                    MessageBox.Show("Lisans yenilendi; işletme ekranları açıldı.");
                }
                else LicenseLockedPage(info);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Lisans yüklenemedi"); }
        }
    }

    /// <summary>
    /// Asks for a backup password and a target file, sends a "backup" request and writes the
    /// returned text as UTF-8. The save dialog comes first, so cancelling it sends no request.
    /// </summary>
    void LockedBackup()
    {
        using (Form dialog = new Form { Text = "Şifreli işletme yedeği", Size = new Size(540, 280), StartPosition = FormStartPosition.CenterParent, Font = Font })
        {
            FlowLayoutPanel p = Flow(dialog, true);
            TextBox password = Field(p, "Yedek parolası (en az 12 karakter)", "");
            password.UseSystemPasswordChar = true;
            p.Controls.Add(Btn("Yedek oluştur", async delegate
            {
                try
                {
                    using SaveFileDialog save = new SaveFileDialog { Filter = "Şifreli SysaNix yedeği|*.ytbackup", FileName = "SysaNix-Yedek-" + DateTime.Now.ToString("yyyyMMdd") };
                    if (save.ShowDialog(dialog) != DialogResult.OK) return;
                    // The password goes in the request's Export field, and the backup content
                    // comes back in the response's Export field.
                    ApiResponse response = await remote.RequestAsync(new ApiRequest { Op = "backup", Export = password.Text });
                    File.WriteAllText(save.FileName, response.Export, System.Text.Encoding.UTF8);
                    MessageBox.Show("Şifreli işletme yedeği kaydedildi. Dosyayı başka güvenli ortama kopyalayın.", "Yedek alındı");
                    // The dialog closes only after the file was written. On an error it stays open
                    // for another try.
                    dialog.Close();
                }
                catch (Exception ex) { MessageBox.Show(ex.Message, "Yedek alınamadı"); }
            }, true));
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Gathers the admin password, a backup password with its repeat and an optional second-factor
    /// code. All four are sent to "migration-export", and the repeat travels as Confirm. The result
    /// is written like LockedBackup does, after the save location is chosen.
    /// </summary>
    void LockedMigration()
    {
        using (Form dialog = new Form { Text = "Tam bilgisayar taşıma yedeği", Size = new Size(560, 420), StartPosition = FormStartPosition.CenterParent, Font = Font })
        {
            FlowLayoutPanel p = Flow(dialog, true);
            TextBox current = Field(p, "Yönetici parolası (doğrulama için)", "");
            current.UseSystemPasswordChar = true;
            TextBox password = Field(p, "Yedek parolası (en az 12 karakter)", "");
            password.UseSystemPasswordChar = true;
            TextBox again = Field(p, "Yedek parolası tekrar", "");
            again.UseSystemPasswordChar = true;
            TextBox mfa = Field(p, "İki aşamalı kod (etkinse)", "");
            Button create = Btn("Tam taşıma yedeği oluştur", async delegate
            {
                try
                {
                    using SaveFileDialog save = new SaveFileDialog { Filter = "Şifreli SysaNix taşıma yedeği|*.ytmigration", FileName = "SysaNix-Tasima-" + DateTime.Now.ToString("yyyyMMdd") };
                    if (save.ShowDialog(dialog) != DialogResult.OK) return;
                    ApiResponse response = await remote.RequestAsync(new ApiRequest { Op = "migration-export", AdminPassword = current.Text, Export = password.Text, Confirm = again.Text, Code = mfa.Text });
                    File.WriteAllText(save.FileName, response.Export, System.Text.Encoding.UTF8);
                    MessageBox.Show("Tam taşıma yedeği kaydedildi. Günlük çalışma kopyası değildir; bilgileri eski kayıtlarla birleştirmede otomatik kullanılmaz.", "Taşıma yedeği alındı");
                    // As with the backup dialog, this one closes only after a successful write.
                    dialog.Close();
                }
                catch (Exception ex) { ShowOperationProblem(ex.Message, "Taşıma yedeği alınamadı", false); }
            }, true);
            p.Controls.Add(create);
            dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// Loads the license info and renders it as a page. Any failure, including the first info
    /// request, shows a message and builds no page.
    /// </summary>
    void LicensePage()
    {
        try
        {
            LicenseInfo info = remote.Require(new ApiRequest { Op = "license-info" }).License;
            FlowLayoutPanel p = Page("Lisans ve modüller");
            p.Controls.Add(L(info.Mode + " / " + info.Status, 18));
            // EndsUtc is converted to local time for display. A MaxActiveUsers of 0 is shown as
            // "no limit assigned", and null ids fall back to a dash.
            p.Controls.Add(L("Lisans: " + (info.MaskedId ?? "—") + "\nİlgili: " + (info.IssuedTo ?? "—") + "\nBitiş: " + (info.EndsUtc.HasValue ? info.EndsUtc.Value.ToLocalTime().ToString("dd.MM.yyyy") : "Süresiz / tarih atanmadı") + "\nEtkin kullanıcı hakkı: " + (info.MaxActiveUsers == 0 ? "Sınır atanmadı" : info.MaxActiveUsers.ToString()), 11));
            // A null module list is shown as empty instead of failing in string.Join.
            p.Controls.Add(L("Modüller: " + string.Join(", ", info.Modules ?? new List<string>()), 12));
            p.Controls.Add(L("İmza anahtarı: RSA " + info.IssuerKeyBits + " bit / SHA-256\nYayıncı parmak izi: " + (info.IssuerFingerprint ?? "Henüz yapılandırılmadı"), 10));
            p.Controls.Add(L("", 10));
            // The install button appears only when the remote role is "Yönetici".
            if (remote.Role == "Yönetici") p.Controls.Add(Btn("İmzalı lisans yükle", delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "İmzalı lisans|*.ytlicense" })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    try
                    {
                        if (new FileInfo(dialog.FileName).Length > 80000) throw new System.IO.InvalidDataException("Lisans dosyası sınırı aşıldı.");
                        SignedLicense signed = WireJson.Decode<SignedLicense>(File.ReadAllText(dialog.FileName));
                        remote.Require(new ApiRequest { Op = "license-install", License = signed });
                        LicenseInfo next = remote.Require(new ApiRequest { Op = "license-info" }).License;
                        // A usable license reloads data and the shell. Otherwise LicensePage is
                        // called again to show the new state.
                        if (next.CanUse)
                        {
                            remote.License = next;
                            remote.Read();
                            data = remote.Current.Data;
                            business = data.Business;
                            SyncItems();
                            Shell();
                        }
                        else LicensePage();
                        MessageBox.Show("Lisans imzası ve işletme kimliği doğrulandı.");
                    }
                    catch (Exception ex) { MessageBox.Show(ex.Message); }
            }, true));
        }
        catch (Exception ex) { MessageBox.Show(ex.Message); }
    }

    /// <summary>
    /// Builds the scale dialog with the same apply callback and unit, shows it modally and disposes
    /// it when it closes.
    /// </summary>
    void ShowLiveScale(Action<decimal> apply = null, string unit = null)
    {
        using (Form dialog = CreateLiveScaleDialog(apply, unit))
        dialog.ShowDialog(this);
    }
}

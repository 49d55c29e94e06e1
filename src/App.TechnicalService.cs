/*
 * Drives the repair-service screens: a detail page for a service case, and modal editors for
 * device data, status, quotes, customer approval, billing, delivery and photos. It also holds an
 * open-sessions page and startup from an encrypted ticket file. Each editor calls a data method,
 * then Commit, and on success closes and rebuilds the detail page for the same id. The detail page
 * picks the newest case for a card or case id and hides financial tables and most actions from
 * technicians. Ticket startup decrypts a per-user protected file, builds a server client from it
 * and opens the main shell.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;

partial class App : Form
{
    void ServiceDetails(string id)
    {
        // The id may name a case or a card. The newest case by ReceivedUtc is used, and when id is
        // not itself a card id it is replaced by that case's CardId. First throws when no case
        // matches.
        var current = data.ServiceCases.Where(c => c.Id == id || c.CardId == id).OrderByDescending(c => c.ReceivedUtc).First(); if (!data.Services.Any(c => c.Id == id) && current.CardId != null) id = current.CardId;
        var card = data.Services.First(c => c.Id == id);
        var p = Page("Servis / " + id);
        p.Controls.Add(L(card.Device + " / " + card.Status, 18));
        p.Controls.Add(L("Müşteri: " + data.Parties.First(x => x.Id == card.PartyId).Name + "\nSeri: " + card.Serial + " / " + card.Brand + " " + card.Model + "\nAksesuar: " + card.Accessories + " / Fiziksel durum: " + card.BodyCondition + "\nTeknisyen: " + card.Technician + "\nArıza: " + card.Fault, 11));

        var actions = new FlowLayoutPanel { Width = 1050, Height = 200 };
        var respond = Btn("Müşteri takip bağlantısı", () => ServiceTrackingLink());
        // The tracking link can only be used over a server connection with the manager role.
        respond.Enabled = remote != null && remote.Role == "Yönetici";
        actions.Controls.Add(respond);
        actions.Controls.Add(Btn("Cihaz / teknisyen bilgisi", () => ServiceInfoEditor(id)));
        actions.Controls.Add(Btn("Durum değiştir / not ekle", () => ServiceStatusEditor(id)));
        actions.Controls.Add(Btn("Parça / işçilik teklifi", () => ServiceQuoteEditor(id), true));
        actions.Controls.Add(Btn("Müşteri onayını kaydet", () => ServiceConsentEditor(id)));
        actions.Controls.Add(Btn("Onaylı teklifi belgele", () => ServiceBillEditor(id)));
        actions.Controls.Add(Btn("Ödeme / avans eşleştirme", SettlementPage));
        actions.Controls.Add(Btn("Fotoğraf ekle", () => ServicePhotoEditor(id)));
        actions.Controls.Add(Btn("Teslim / garanti", () => ServiceDeliveryEditor(id)));
        var receipt = Btn("Teslim belgesi / yazdır", () => Receipt(document => PrintText(document)));
        // The delivery document can only be printed or saved once the status is delivered.
        receipt.Enabled = card.Status == "Teslim edildi";
        actions.Controls.Add(receipt);
        Button saveReceipt = Btn("Teslim belgesini TXT kaydet", () => Receipt((document, key) => SaveTextDocumentWithRecord(key.PrintNo + ".txt", document, key)));
        saveReceipt.Enabled = card.Status == "Teslim edildi";
        actions.Controls.Add(saveReceipt);
        actions.Controls.Add(Btn("Tekrar kabul", () => ServiceReopen(id)));
        // Teknisyen yalnız durum/not ve kendisine atanan servisin cihaz bilgisini girebilir; yetkisiz işlemleri arayüzde de kapatır.
        if (IsTechnician) foreach (Button b in actions.Controls.OfType<Button>().Where(b => b.Text != "Durum değiştir / not ekle" && b.Text != "Cihaz / teknisyen bilgisi")) b.Enabled = false;
        p.Controls.Add(actions);

        var quotes = Table(new[] { "Sürüm", "Teklif", "Toplam", "Onay", "Müşteri", "Kanal" }, 150);
        // The quotes and documents tables are built for everyone but only added to the page for
        // non-technicians.
        foreach (var q in current.Quotes) quotes.Rows.Add(q.Version, q.Id, q.Lines.Sum(x => x.Total), q.Approved ? "Onaylı" : "Bekliyor", q.CustomerName, q.Channel); if (!IsTechnician) p.Controls.Add(quotes);
        var docs = Table(new[] { "Belge", "Tarih", "Tutar", "Açık tutar", "Durum" }, 150);
        // The case's entries are grouped by document key. A group whose entries are all cancelled
        // shows 0 open amount and a cancelled state instead of asking for its balance.
        foreach (var g in data.Entries.Where(x => x.ServiceCaseId == id).GroupBy(data.DocumentKey)) docs.Rows.Add(g.First().DocumentNo, BusinessData.BusinessDay(g.First().Date).ToString("dd.MM.yyyy"), g.Sum(x => x.Amount), g.All(x => x.Cancelled) ? 0m : data.DocumentBalance(g.Key), g.All(x => x.Cancelled) ? "İptal" : "Kayıtlı"); if (!IsTechnician) p.Controls.Add(docs);
        DataGridView hist = Table(new[] { "Tarih", "İşlem", "Durum", "Not", "Kullanıcı" }, 250);
        foreach (var h in current.History) hist.Rows.Add(h.Utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), h.Kind, h.State, h.Note, h.Actor);
        p.Controls.Add(hist);
        p.Controls.Add(Btn("Geçmişi CSV aktar", ServiceHistory));
        if (current.Photos.Count > 0)
        {
            var panel = new FlowLayoutPanel { Width = 1040, Height = 180, AutoScroll = true, WrapContents = false };
            foreach (var ph in current.Photos)
            {
                // The memory stream stays open because GDI+ needs the source stream for the
                // image's lifetime. The image is disposed together with its picture box.
                Image image = Image.FromStream(new MemoryStream(Convert.FromBase64String(ph.Base64)));
                PictureBox pb = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(180, 150), Margin = new Padding(6) };
                pb.Disposed += (sender, args) => image.Dispose(); panel.Controls.Add(pb);
            }
            p.Controls.Add(panel);
        }
        if (card.Status == "Teslim edildi") p.Controls.Add(L("Teslim alan: " + current.DeliveredTo + " / " + current.DeliveredUtc.ToLocalTime() + " / " + current.WarrantyMonths + " ay garanti kaydı", 11));
    }

    void ServiceInfoEditor(string id)
    {
        var s = data.Services.First(x => x.Id == id);
        using (var d = Editor("Servis cihaz ve görev bilgisi"))
        {
            var f = Flow(d, true);
            TextBox brand = Field(f, "Marka", s.Brand), model = Field(f, "Model", s.Model), access = Field(f, "Teslim alınan aksesuar", s.Accessories), body = Field(f, "Fiziksel durum / hasar", s.BodyCondition), tech = Field(f, "Atanan teknisyen / dış servis", s.Technician);
            // On a server connection, a non-manager must be assigned to the case. The check runs
            // before SetService, so nothing changes on refusal.
            f.Controls.Add(Btn("Kaydet", () => { try { if (remote != null && remote.Role != "Yönetici" && !data.ServiceAssignedTo(id, remote.UserId, remote.Name)) throw new UnauthorizedAccessException("Teknisyen yalnız kendisine atanan servis kasasını düzenleyebilir."); data.SetService(id, brand.Text, model.Text, access.Text, body.Text, tech.Text); if (Commit()) { d.Close(); ServiceDetails(id); } } catch (Exception ex) { MessageBox.Show(ex.Message); } }, true));
            d.ShowDialog(this);
        }
    }

    void ServiceStatusEditor(string id)
    {
        using (var d = Editor("Servis durum / not"))
        {
            var f = Flow(d, true);
            // Delivered is left out of the choices; delivery has its own editor and button.
            var states = Select(f, "Yeni durum", BusinessData.ServiceStates.Where(x => x != "Teslim edildi").ToArray());
            states.SelectedItem = data.Services.First(x => x.Id == id).Status; TextBox note = Field(f, "İşlem açıklaması", "");
            f.Controls.Add(Btn("Durumu kaydet", () => { try { if (ServiceOperation(id, (string)states.SelectedItem, note.Text, false)) { d.Close(); ServiceDetails(id); } } catch (Exception e) { MessageBox.Show(e.Message); } }, true));
            // Adding a note keeps the current status and passes true as the last argument, unlike
            // the status save.
            f.Controls.Add(Btn("Yalnız not ekle", () => { try { if (ServiceOperation(id, data.Services.First(x => x.Id == id).Status, note.Text, true)) { d.Close(); ServiceDetails(id); } } catch (Exception e) { MessageBox.Show(e.Message); } }));
            d.ShowDialog(this);
        }
    }

    void ServiceQuoteEditor(string id)
    {
        using (var d = new Form { Text = "Servis parça / işçilik teklifi", Size = new Size(1200, 800), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = bg })
        {
            var f = Flow(d, true);
            var c = Select(f, "Stoktan parça veya hizmet kartı", data.Items.Select(x => x.Id + " | " + x.Name).ToArray());
            // Columns 0–2 and 8–10 are read-only. Column 7 is replaced by a checkbox column with
            // the same name in the same position.
            var g = Table(new[] { "Kod", "Ürün", "Birim", "Miktar", "Fiyat", "İndirim %", "KDV %", "Dahil?", "Matrah", "KDV", "Toplam" }, 260); g.Width = 1100; g.ReadOnly = false; for (int i = 0; i < 3; i++) g.Columns[i].ReadOnly = true; for (int i = 8; i < 11; i++) g.Columns[i].ReadOnly = true; g.Columns.RemoveAt(7); g.Columns.Insert(7, new DataGridViewCheckBoxColumn { Name = "Dahil?", HeaderText = "Dahil?" });
            f.Controls.Add(Btn("Parça / hizmet satırı ekle", () => AddDocLine(g, data.Items, c.SelectedItem as string)));
            f.Controls.Add(Btn("Seçili parçada seri / lot", () => EditTrace(g)));
            f.Controls.Add(g);
            NumericUpDown labor = Number(f, "Ayrı işçilik ücreti (0: eklenmez)", 0, 0, 100000000), laborVat = Number(f, "İşçilik KDV oranı (%)", 0, 0, 100);
            CheckBox inc = new CheckBox { Text = "İşçilik ücreti KDV dahil", AutoSize = true };
            f.Controls.Add(inc);
            f.Controls.Add(L("", 10));
            f.Controls.Add(Btn("Yeni teklif sürümü kaydet", () => { try { data.AddServiceQuote(id, ReadDocumentLines(g), labor.Value, laborVat.Value, inc.Checked); if (Commit()) { d.Close(); ServiceDetails(id); } } catch (Exception e) { MessageBox.Show(e.Message); } }, true));
            d.ShowDialog(this);
        }
    }

    void ServiceConsentEditor(string id)
    {
        var serviceCase = data.ServiceCases.Where(c => c.Id == id || c.CardId == id).OrderByDescending(c => c.ReceivedUtc).First();
        var q = serviceCase.Quotes.LastOrDefault();
        // Recording an approval needs at least one quote, and the dialog shows the latest one.
        if (q == null) { MessageBox.Show("Önce teklif oluşturun."); return; }
        using (var d = Editor("Müşteri teklif onayı"))
        {
            var f = Flow(d, true);
            f.Controls.Add(L("Teklif " + q.Version + " / " + q.Lines.Sum(x => x.Total).ToString("N2") + " ₺", 18));
            TextBox customer = Field(f, "Onay veren müşteri adı", "");
            ComboBox channel = Select(f, "Onay kanalı", new[] { "Yüz yüze", "Telefon görüşmesi", "Yazılı mesaj", "İmzalı form" });
            TextBox note = Field(f, "Onay açıklaması / belge referansı", "");
            f.Controls.Add(L("", 10));
            f.Controls.Add(Btn("Alınan onayı kaydet", () => { try { data.RecordServiceQuoteApproval(id, channel.SelectedItem as string, customer.Text, note.Text); if (Commit()) { d.Close(); ServiceDetails(id); } } catch (Exception e) { MessageBox.Show(e.Message); } }, true));
            d.ShowDialog(this);
        }
    }

    void ServiceBillEditor(string id)
    {
        using (var d = Editor("Servis satış belgesi"))
        {
            var f = Flow(d, true);
            // The number field is filled with PlanNumber's SRV suggestion and can be overwritten.
            TextBox number = Field(f, "Belge numarası", PlanNumber("SRV")); ComboBox depot = Select(f, "Parça çıkış deposu", DepotOptions());
            f.Controls.Add(L("", 10));
            f.Controls.Add(Btn("Belgeyi oluştur", () => { try { data.CreateServiceBill(id, number.Text, Key(depot)); if (Commit()) { d.Close(); ServiceDetails(id); } }
            catch (Exception e) { MessageBox.Show(e.Message); } }, true));
            d.ShowDialog(this);
        }
    }

    void ServiceDeliveryEditor(string id)
    {
        using (var d = Editor("Servis teslimi ve garanti"))
        {
            var f = Flow(d, true);
            // Warranty is 0 to 36 whole months. The checkbox passes the user's acceptance of any
            // open debt to DeliverService.
            TextBox recipient = Field(f, "Teslim alan adı", ""); NumericUpDown warranty = Number(f, "Kaydedilen garanti süresi (ay)", 0, 0, 36);
            CheckBox credit = new CheckBox { Text = "Varsa açık borçla teslimi kabul ediyorum", AutoSize = true }; f.Controls.Add(credit);
            f.Controls.Add(Btn("Teslimi kaydet", () => { try { data.DeliverService(id, recipient.Text, (int)warranty.Value, credit.Checked); if (Commit()) { d.Close(); ServiceDetails(id); } } catch (Exception e) { MessageBox.Show(e.Message); } }, true));
            d.ShowDialog(this);
        }
    }

    void ServicePhotoEditor(string id)
    {
        using (OpenFileDialog open = new OpenFileDialog { Filter = "Fotoğraf|*.jpg;*.jpeg;*.png" })
            if (open.ShowDialog(this) == DialogResult.OK)
                try
                {
                    // Files over 15,000,000 bytes are refused before decoding.
                    if (new FileInfo(open.FileName).Length > 15_000_000) throw new ArgumentException("Dosya en fazla 15 MB olmalı.");
                    // The longer side is scaled to at most 1280 pixels and never enlarged. A
                    // 4000×3000 photo gets ratio 0.32 and becomes 1280×960. Math.Max keeps very
                    // thin images at least one pixel wide, and the result is encoded as JPEG at
                    // quality 65.
                    byte[] bytes; using (Image source = Image.FromFile(open.FileName)) { double ratio = Math.Min(1, 1280.0 / Math.Max(source.Width, source.Height)); using (Bitmap resized = new Bitmap(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)))) { using (var g = Graphics.FromImage(resized)) g.DrawImage(source, 0, 0, resized.Width, resized.Height); using (MemoryStream stream = new MemoryStream()) { ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(x => x.MimeType == "image/jpeg"); using (EncoderParameters parameters = new EncoderParameters(1)) { parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 65L); resized.Save(stream, jpeg, parameters); } bytes = stream.ToArray(); } } }
                    if (Commit(() => data.AddServicePhoto(id, Convert.ToBase64String(bytes)))) ServiceDetails(id);
                }
                catch (Exception e) { MessageBox.Show(e.Message); }
    }

    void SessionsPage()
    {
        // Oturum listesi canlı olmalı; sorgu hatası da kullanıcı işlemini bozmadan bildirilir.
        try
        {
            // The session list is always requested from the server; any failure is reported and no
            // page is built.
            var sessions = remote.Require(new ApiRequest { Op = "session-list" }).Sessions;
            var p = Page("Açık oturumlar");
            p.Controls.Add(L("", 11));
            DataGridView grid = Table(new[] { "Oturum kimliği", "Kullanıcı", "Rol", "Giriş zamanı", "Bitiş zamanı", "Bu oturum" }, 320);
            foreach (var s in sessions) grid.Rows.Add(s.Id, s.Name, s.Role, s.StartedUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), s.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"), s.Current ? "Evet" : "");
            p.Controls.Add(grid);
            p.Controls.Add(Btn("Yenile", SessionsPage));
            p.Controls.Add(Btn("Seçilen oturumu kapat", () =>
            {
                try
                {
                    DataGridViewRow row = grid.CurrentRow;
                    if (row == null || row.Cells[0].Value == null)
                    {
                        MessageBox.Show("Kapatmak için oturum kimliği olan bir satır seçin.");
                        return;
                    }
                    // The session id in the first column is sent as an integer in Line, so a
                    // non-numeric value throws into the catch.
                    remote.Require(new ApiRequest { Op = "session-revoke", Line = Convert.ToInt32(row.Cells[0].Value) });
                    SessionsPage();
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                    // The page is reloaded after an error too, so it shows the server's current
                    // sessions.
                    SessionsPage();
                }
            }));
            p.Controls.Add(L("", 10));
        }
        catch (Exception e) { MessageBox.Show(e.Message, "Oturum listesi açılamadı"); }
    }

    bool TryResumeTicket()
    {
        // Resume only happens when --resume-ticket is followed by a path argument; otherwise the
        // method returns false.
        string[] args = Environment.GetCommandLineArgs(); int index = Array.IndexOf(args, "--resume-ticket");
        if (index < 0 || index + 1 >= args.Length) return false;
        try
        {
            // Tickets over 20,000 bytes are rejected before reading.
            string ticketPath = Path.GetFullPath(args[index + 1]); if (new FileInfo(ticketPath).Length > 20_000) throw new InvalidDataException("Oturum dosyası geçersiz.");
            // Decryption uses DPAPI with CurrentUser scope, so only the Windows account that
            // protected the file can read it.
            byte[] encrypted = File.ReadAllBytes(ticketPath); byte[] bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            StartupTicket ticket = WireJson.Decode<StartupTicket>(Encoding.UTF8.GetString(bytes));
            // Expired tickets are refused, with the expiry compared in UTC.
            if (ticket.ExpiresUtc < DateTime.UtcNow) throw new InvalidOperationException("Başlangıç oturumu zaman aşımına uğradı.");
            var client = new BusinessClient(ticket.Profile) { Token = ticket.Token, Name = ticket.Name, Role = ticket.Role };
            // The client loads before any app state is replaced. The ticket file is deleted only
            // after loading and syncing succeed; an earlier failure leaves it on disk and returns
            // false.
            client.Read(); remote = client; data = client.Current.Data; business = data.Business; role = "Sunucu bağlantısı"; SyncItems(); File.Delete(ticketPath); Shell(); return true;
        }
        catch (Exception e) { MessageBox.Show("Başlangıç oturumu açılamadı. Normal giriş kullanabilirsiniz.\n" + e.Message); return false; }
    }

}

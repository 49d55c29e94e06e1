/*
 * Builds several pages and dialogs of the main form: a dialog that stores the connection settings
 * and secrets for the business's own portal server, two versions of the home-screen daily summary,
 * the daily overview report page, an Excel/CSV import page with column mapping, and the editors
 * for branches, warehouses and finance accounts. The daily views are tied together by the
 * DailySummaryChanged event. The eye button flips dailySummaryVisible and raises the event, and
 * one-minute timers refresh `today` and raise it. Each view subscribes a redraw delegate and
 * removes it when its panel or page is disposed. Definition editors change data only inside
 * DefinitionSet delegates, and their combo boxes list "Id | Name" strings that ChooseKey selects
 * by id.
 */
using SysaNix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Linq;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceProcess;
partial class App : Form
{
    /// <summary>
    /// Opens a modal editor for the portal URL, admin key, password and MFA code. Its save button
    /// validates the input, checks the license gate, drops a kept key that belongs to another
    /// owner, makes sure an installation id exists, stores secrets and settings, and then starts
    /// syncing.
    /// </summary>
    void ConfigureCustomerPortal()
    {
        using (var d = Editor("Bağımsız portal sunucusu"))
        {
            var p = Flow(d, true);
            p.Controls.Add(L("Bu ayar yalnız sizin işletmenizin Windows Serviste çalışan kendi HTTPS sunucusuna bağlanır; petrolsubesi.com gibi ortak bir adrese veri göndermez. Yerel sunucuda data/portal.auth.json dosyasındaki yönetici anahtarını, kendi parolanızı ve varsa aktif MFA kodunuzu ilk kez girin. Sonraki eşitlemelerde ekran boş kalamadığı için yalnız parola/MFA ile servis kendin hesaba ve istenirse rastgele yönetici anahtarına dönebilir; anahtar bu bilgisayardaki korumalı işletme ayarında saklanır.", 11));
            var url = Field(p, "Portal HTTPS kök adresi (örnek: https://takip.alanadiniz.com/)", "");
            var key = Field(p, "Portalın özel yönetim anahtarı", "");
            key.UseSystemPasswordChar = true; key.MaxLength = 128;
            var password = Field(p, "Kendi yönetici parolanız", "");
            password.UseSystemPasswordChar = true;
            var mfa = Field(p, "Varsa güncel MFA / kurtarma kodu", "");
            mfa.UseSystemPasswordChar = true;
            p.Controls.Add(Btn("Ayarı kaydet", delegate
            {
                // Only the trimmed URL and key are checked: the URL must be non-empty and the key
                // at least 8 characters. Password and MFA have no length rule here.
                if (url.Text.Trim().Length == 0 || key.Text.Trim().Length < 8) { ShowMessage("Portal adresini ve özel yönetici anahtarını girin."); return; }
                string owner = CustomerBinding(), gate = CustomerLicenseGate();
                // A non-null gate text blocks the save before anything is written, so the
                // previously stored key and settings stay as they were.
                if (gate != null)
                {
                    ShowMessage("Portal ayarı kaydedilmedi: " + gate + " Önce yönetici portalındaki özet + yedek gereksinimlerini tamamlayın; eski anahtar silinmedi.");
                    return;
                }
                // portalKept is only valid for the owner recorded in portalKeptOwner. For example,
                // a key kept for binding A while CustomerBinding now returns B gives changed =
                // true. The kept key is then cleared and a new installation id is forced below.
                bool changed = portalKept.Length > 0 && portalKeptOwner != owner;
                if (changed) portalKept = "";
                // With a password typed, PortalPasswordProven runs. Without one, saving continues
                // only while a kept key survives. After an owner change the key was just cleared,
                // so a password becomes mandatory.
                if (password.Text.Length > 0) PortalPasswordProven();
                else if (portalKept.Length == 0) { ShowMessage("Bu sunucu için henüz canlı/kalıcı bir anahtar yok. İlk kullanımda portal parolası gerekir."); return; }
                var existing = RootDictionary(LoadStateText());
                string id = existing["portalInstallationId"] as string;
                // The installation id is created, written to the state document and backed up
                // before secrets and settings are built. This order makes both stores carry the
                // same id that the state file holds.
                if (id == null || changed) { id = NewInstallationId(); existing["portalInstallationId"] = id; SaveStateText(Serializer.Serialize(existing)); BackupNow("portal-oturum"); }
                var secrets = new Dictionary<string, object>();
                // The password is stored exactly as typed, while the key and MFA code are trimmed.
                secrets["customerKey"] = key.Text.Trim(); secrets["portalPassword"] = password.Text; secrets["portalMfa"] = mfa.Text.Trim(); secrets["portalInstallationId"] = id;
                var settings = new Dictionary<string, object>();
                // Flags are stored as the strings "1" and "0", not as booleans.
                settings["url"] = url.Text.Trim(); settings["enabled"] = "1"; settings["autoSync"] = "1"; settings["freeze"] = "0"; settings["binding"] = owner; settings["kind"] = "sunucum"; settings["mode"] = "Normal"; settings["installationId"] = id;
                SaveCustomerSecrets(secrets); SaveCustomerSettings(settings);
                scheduledPortalMessage = "Portal ayarı kaydedildi; 2 dakikalık sessiz eşitleme başlıyor."; NotifyDailySummaryChanged();
                d.Close();
                // The dialog is closed first. The first pulse then runs on a thread-pool task
                // instead of the UI thread. When portalTimer is null, neither the timer nor the
                // pulse is started.
                if (portalTimer != null) { portalTimer.Start(); Task.Factory.StartNew(CustomerPortalPulse); }
            }, true));
            d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Raised whenever daily figures, the visibility flag or the current date may have changed.
    /// Subscribers are the fill or render delegates of the open daily views.
    /// </summary>
    event Action DailySummaryChanged;
    void NotifyDailySummaryChanged()
    {
        // Copying the delegate means handlers added or removed during the loop do not change this
        // round of calls.
        var handlers = DailySummaryChanged;
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            // Each handler is called on its own and its exception is swallowed, so one failing
            // view cannot stop the others from refreshing.
            try { handler(); } catch { }
        }
    }
    /// <summary>
    /// Older home summary with a fixed height of 145 px: a header with the title and eye button,
    /// one value label and a report button. The fill delegate writes the date with every amount
    /// masked, and the size delegate lays out the host's remaining buttons in a grid.
    /// </summary>
    void InstallLegacyDailyHomeSummary(FlowLayoutPanel host)
    {
        if (!DailyOverview.Allowed(CurrentTradeRole)) return;
        var panel = new FlowLayoutPanel { Name = "dailyHomeSummary", Width = 980, Height = 145, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White, Padding = new Padding(10) };
        host.Controls.Add(panel);
        var header = new FlowLayoutPanel { Name = "dailyPrivacyHeader", Width = 940, Height = 44, WrapContents = false, Margin = new Padding(0) };
        header.Controls.Add(new Label { Text = "BUGÜNKÜ DURUM", AutoSize = true, Font = new Font("Segoe UI Semibold", 11), ForeColor = ink, Margin = new Padding(4, 12, 18, 0) });
        var eye = new Button { Text = "Tutarları göster", AutoSize = true, MinimumSize = new Size(180, 40), Padding = new Padding(6), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = ink, Cursor = Cursors.Hand };
        eye.FlatAppearance.BorderColor = Color.FromArgb(218, 224, 236); eye.Name = "dailySummaryEye";
        eye.TextImageRelation = TextImageRelation.ImageBeforeText;
        header.Controls.Add(eye);
        panel.Controls.Add(header);
        var label = new Label { Name = "dailyHomeValues", Width = 940, Height = 34, Font = new Font("Segoe UI", 11), ForeColor = ink, Margin = new Padding(4, 5, 4, 4) };
        panel.Controls.Add(label);
        var open = Btn("Günlük nakit / kart / veresiye raporu", () => DailyOverviewPage(DateTime.Today), false);
        open.Height = 34; panel.Controls.Add(open);
        Action fill = null, size = delegate
        {
            // Button layout starts at host index header.Controls.Count + 1. The header holds two
            // controls, so host controls from index 3 onward are placed.
            int start = header.Controls.Count + 1;
            int available = host.ClientSize.Width - host.Padding.Horizontal;
            // Full report buttons must stay side-by-side once they fit and only wrap
            // when the actual workspace is too narrow.
            int columns = Math.Max(1, Math.Min(4, Math.Max(1, available + 14) / (START_SCREEN_BUTTON_WIDTH + 14)));
            for (int index = start; index < host.Controls.Count; index++)
            {
                var button = host.Controls[index] as Button;
                if (button == null) continue;
                button.MinimumSize = new Size(START_SCREEN_BUTTON_WIDTH, START_SCREEN_BUTTON_HEIGHT);
                button.MaximumSize = Size.Empty;
                button.Width = START_SCREEN_BUTTON_WIDTH;
                button.Height = START_SCREEN_BUTTON_HEIGHT;
                button.Margin = new Padding(14, 10, 14, 10);
                button.TextAlign = ContentAlignment.MiddleLeft;
                int column = (index - start) % columns;
                // Columns are spaced at width + 28 and rows at height + 20, with an extra 8 px
                // from the top padding. With 4 columns, the fifth placed button (offset 4) lands
                // in column 0, row 1.
                button.SetBounds(host.Padding.Left + column * (START_SCREEN_BUTTON_WIDTH + 28), host.Padding.Top + ((index - start) / columns) * (START_SCREEN_BUTTON_HEIGHT + 20) + 8, START_SCREEN_BUTTON_WIDTH, START_SCREEN_BUTTON_HEIGHT);
            }
        };
        fill = delegate { label.Text = "Tarih: " + today.ToString("d MMMM yyyy dddd") + "\nNet satış: ••••\nNakit satış payı: ••••\nKart satış payı: ••••\nKayıtlı kasa bakiyesi: ••••"; };
        // The flag is shared by every daily view, so toggling here redraws all of them through the
        // event.
        eye.Click += delegate { dailySummaryVisible = !dailySummaryVisible; NotifyDailySummaryChanged(); };
        EventHandler resized = delegate { size(); };
        host.SizeChanged += resized;
        DailySummaryChanged += fill;
        var timer = new System.Windows.Forms.Timer { Interval = 60000 };
        // The timer refreshes `today` every minute, so after midnight the displayed date rolls
        // over without user action.
        timer.Tick += delegate { today = DateTime.Today; NotifyDailySummaryChanged(); };
        timer.Start();
        // Disposing the panel stops the timer and detaches the resize and event handlers.
        // Otherwise the form-level event would keep calling into the removed label.
        panel.Disposed += delegate { timer.Stop(); timer.Dispose(); host.SizeChanged -= resized; if (fill != null) DailySummaryChanged -= fill; };
        fill();
    }

    /// <summary>
    /// Returns a new 24×20 bitmap that the caller owns. It shows an eye outline with a pupil, and
    /// when `visible` is false a diagonal slash is added.
    /// </summary>
    static Bitmap DailyEyeImage(bool visible)
    {
        var image = new Bitmap(24, 20);
        using (var g = Graphics.FromImage(image))
        using (var pen = new Pen(Color.FromArgb(30, 40, 61), 1.8f))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A clear open eye and a stylized closed eye: the state is distinguishable
            // without depending on Windows emoji fonts in a WinForms button.
            g.DrawEllipse(pen, 2, 5, 19, 10);
            g.FillEllipse(Brushes.DarkSlateGray, 9, 7, 6, 6);
            if (!visible)
            {
                // The wide white stroke first clears a band through the eye. The thin dark line
                // drawn on top then reads as a slash with a white border.
                using (var mask = new Pen(Color.White, 4))
                    g.DrawLine(mask, 2, 18, 22, 2);
                g.DrawLine(pen, 2, 18, 22, 2);
            }
        }
        return image;
    }

    /// <summary>
    /// Opens the daily report page for `day`. It has a date picker capped at today, a text report,
    /// a per-cash-account grid and print, save and detail buttons, and it re-renders on date
    /// changes and on every DailySummaryChanged.
    /// </summary>
    void DailyOverviewPage(DateTime day)
    {
        // A role without access still gets a page, containing only the access-denied text.
        if (!DailyOverview.Allowed(CurrentTradeRole)) { var denied = Page("Günlük işletme özeti"); denied.Controls.Add(L(OperationAccessDenied, 14)); return; }
        var f = Page("Günlük işletme özeti");
        var dailyTab = tabs.SelectedTab;
        var date = new TurkishDateTimePicker { Name = "dailyReportDay", Value = day.Date, MaxDate = DateTime.Today, Width = 220 };
        WorkspacePage.Ignore(date);
        f.Controls.Add(date);
        var status = L("Sistem tarihi: " + today.ToString("d MMMM yyyy dddd") + " — geçmiş / seçili tarihli rapor", 11);
        f.Controls.Add(status);
        var text = new TextBox { Name = "dailyReportText", Width = 980, Height = 520, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 10) };
        f.Controls.Add(text);
        var grid = Table(new[] { "Kasa", "Devir", "Giriş", "Çıkış", "Kayıtlı bakiye", "Vardiya", "Beklenen nakit", "Sayılan", "Fark" }, 230);
        grid.Name = "dailyCashAccounts"; f.Controls.Add(grid);
        var print = Btn("Günlük raporu yazdır / PDF", delegate { PrintDailyOverview(date.Value.Date); }, false);
        var save = Btn("Günlük raporu kaydet", delegate { SaveDailyOverview(date.Value.Date); }, false);
        f.Controls.Add(print); f.Controls.Add(save);
        f.Controls.Add(Btn("Günün satış / iadelerini incele", delegate { DailyTradeDetails(date.Value.Date); }, false));
        // The report follows the system date until the user deliberately selects a
        // different date.
        Action render = delegate
        {
            today = DateTime.Today;
            DailyOverview o;
            // If Build throws, the message is shown and the previous report text and grid rows
            // stay in place.
            try { o = DailyOverview.Build(data, date.Value.Date); }
            catch (Exception ex) { ShowMessage(ex.Message); return; }
            text.Text = DailyOverview.TurkishReport(o);
            // One grid row per cash account. Amounts go through money() and the shift state is
            // shown as open or closed.
            grid.Rows.Clear(); foreach (var x in o.Cash) grid.Rows.Add(x.Account, money(x.Opening), money(x.CashIn), money(x.CashOut), money(x.Balance), x.Opened ? "Açık" : "Kapalı", money(x.Expected), money(x.Counted), money(x.Difference));
        };
        f.Controls.Add(Btn("Sunucudan / kayıtlardan yenile", delegate { today = DateTime.Today; render(); }, false));
        // The year-end review button is added only for the manager and accounting roles.
        if (CurrentTradeRole == "Yönetici" || CurrentTradeRole == "Muhasebe")
            f.Controls.Add(Btn("Yıl sonu ve zekât", delegate { AnnualReviewPage(); }, false));
        date.ValueChanged += delegate
        {
            // MaxDate already blocks future dates in the picker, but the handler still rejects
            // tomorrow and later. It resets to the opening day, or to today if that day is now in
            // the future. Setting Value fires this handler again, which then renders the reset
            // date.
            if (date.Value.Date == today.AddDays(1)) { ShowMessage("Gelecek gün raporu açılmadı; seçmeli işlem tarihi, sistem tarihinden bir gün sonrası olamaz. Önce güvenli olacak şekilde bugün kapatma yapın; ardından yarın ve sonrası için yeniden deneyin."); date.Value = day.Date <= today ? day.Date : today; return; }
            if (date.Value.Date > today.AddDays(1)) { ShowMessage("Gelecek tarihli rapor açılmadı; en fazla sistem tarihinden bir gün sonrasına işlem girilebilir."); date.Value = day.Date <= today ? day.Date : today; return; }
            bool current = date.Value.Date == today;
            // Three status texts: the current system date, a past date, or a future date.
            status.Text = current ? "Sistem tarihi: " + today.ToString("d MMMM yyyy dddd") + " (otomatik)" : (date.Value.Date < today ? "Geçmiş tarihli rapor — bugüne yazılmaz" : "Gelecek tarihli işlem — sussuz kaydedilmez");
            render();
        };
        // render is detached when the page is disposed, so closed pages stop rebuilding reports.
        DailySummaryChanged += render;
        f.Disposed += delegate { DailySummaryChanged -= render; };
        render();
    }

    /// <summary>
    /// Current dashboard summary: a header table with the title and a fixed-width eye column, four
    /// metric cards, a hidden date label and a footer link to the full report. Cards refill on
    /// DailySummaryChanged and on a one-minute timer, and are re-laid out on host resize or
    /// visibility change.
    /// </summary>
    void InstallDailyHomeSummary(FlowLayoutPanel host)
    {
        if (!DailyOverview.Allowed(CurrentTradeRole)) return;
        var panel = new FlowLayoutPanel { Name = "dailyHomeSummary", Width = 980, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0), Margin = new Padding(0, 0, 0, 6), BackColor = bg };
        host.Controls.Add(panel);

        // Dashboard-only breakpoint: below approximately 980 px, keep cards in two
        // rows instead of cramping four fixed columns.
        const int CompactCardBreakpoint = 980;
        var header = new TableLayoutPanel
        {
            Name = "dailyPrivacyHeader", Height = 38, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
        };
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The absolute column of PrivacyButtonWidth gives the docked eye button its exact width,
        // so the percent column cannot squeeze it.
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DailyOverview.PrivacyButtonWidth));
        header.Controls.Add(new Label { Text = "Bugünkü durum", Dock = DockStyle.Fill, Font = new Font("Segoe UI Semibold", 11), ForeColor = ink, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(5, 0, 0, 0) }, 0, 0);
        // Use the exact same button primitive as the action tiles. The fixed column
        // ensures the toggle is not clipped or auto-positioned by the layout canvas.
        Button eye = Btn("Tutarları göster", delegate { dailySummaryVisible = !dailySummaryVisible; NotifyDailySummaryChanged(); }, false);
        eye.Name = "dailySummaryEye"; eye.Dock = DockStyle.Fill; eye.MinimumSize = Size.Empty; eye.AutoSize = false; eye.Margin = new Padding(2);
        eye.TextImageRelation = TextImageRelation.ImageBeforeText;
        header.Controls.Add(eye, 1, 0);
        panel.Controls.Add(header);

        var cards = new TableLayoutPanel
        {
            Name = "dashboardMetrics",
            ColumnCount = 4,
            RowCount = 1,
            Height = 82,
            Margin = Padding.Empty
        };
        var metrics = new DashboardMetric[4];
        string[] captions = { "Net satış", "Nakit satış payı", "Kart satış payı", "Kayıtlı kasa" };
        string[] details = { "Satışlar − iadeler", "Bugünkü satışa ait nakit pay", "Ödeme türüne göre kayıt", "Devir + giriş − çıkış" };
        for (int i = 0; i < 4; i++)
        {
            // Cards start with masked "••••" text until fill runs. Only the fourth card, the
            // registered cash balance, is accented.
            metrics[i] = new DashboardMetric { Name = "dailyMetric" + i, Caption = captions[i], Detail = details[i], Text = "••••", Accent = i == 3, Dock = DockStyle.Fill };
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            cards.Controls.Add(metrics[i], i, 0);
        }
        panel.Controls.Add(cards);
        // The label stays hidden, but fill still writes the processing date into it.
        var label = new Label { Name = "dailyHomeValues", Width = 940, AutoSize = false, Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(112, 127, 151), Margin = new Padding(0), Visible = false };
        panel.Controls.Add(label);

        Button open = Btn("Günlük nakit / kart / veresiye raporu", delegate { DailyOverviewPage(DateTime.Today); }, false);
        // The button keeps the long caption's action but shows a short text at 135×26, which fits
        // the 140 px footer column.
        open.Text = "Günlük rapor →"; open.Height = 26;
        open.MinimumSize = Size.Empty; open.AutoSize = false; open.Width = 135; open.Margin = Padding.Empty;
        var footer = new TableLayoutPanel
        {
            Height = 28, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var brief = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 8), ForeColor = Color.FromArgb(112, 127, 151), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(5, 0, 0, 0) };
        footer.Controls.Add(brief, 0, 0);
        footer.Controls.Add(open, 1, 0);
        panel.Controls.Add(footer);

        // Starting at -1 forces a card rebuild on the first layout. Later layouts rebuild cells
        // only when the column count changes and otherwise just resize widths.
        int lastColumns = -1;
        Action size = delegate
        {
            // Width never drops below 760 px, even in a narrower host. 2 px are left as slack
            // against the host's edge.
            int usable = Math.Max(760, host.ClientSize.Width - host.Padding.Horizontal - 2);
            int columns = DailyOverview.Columns(usable, CompactCardBreakpoint);
            panel.Width = usable; eye.Width = DailyOverview.PrivacyButtonWidth;
            header.Width = usable; cards.Width = usable;
            footer.Width = usable;
            // The brief label gets the footer width minus the 140 px link column and the padding,
            // floored at 0.
            brief.Width = (int)Math.Max(0, footer.ClientSize.Width - footer.ColumnStyles[1].Width - footer.Padding.Horizontal);
            if (lastColumns != columns)
            {
                lastColumns = columns;
                while (cards.RowStyles.Count < Math.Min(columns, metrics.Length)) cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / Math.Min(columns, metrics.Length)));
                cards.ColumnCount = columns; cards.Height = DailyOverview.CardsHeight(usable, CompactCardBreakpoint);
                // Cards are removed and re-added at column i % columns, row i / columns. With 2
                // columns, metric 2 goes to column 0, row 1 and metric 3 to column 1, row 1.
                var old = cards.GetControlFromPosition(0, 0);
                for (int i = 0; i < metrics.Length; i++) cards.Controls.Remove(metrics[i]);
                for (int i = 0; i < metrics.Length; i++)
                {
                    // When a control still occupies the target cell, the metric becomes that
                    // control's child. When no metric sat at cell (0,0) before, the first metric
                    // is added to the table without a position.
                    Control target = old == null && i == 0 ? cards : cards.Controls.OfType<Control>().FirstOrDefault(c => cards.GetCellPosition(c).Column == i % columns && cards.GetCellPosition(c).Row == i / columns);
                    if (target != null) target.Controls.Add(metrics[i]); else cards.Controls.Add(metrics[i], i % columns, i / columns);
                }
            }
        };
        Action fill = delegate
        {
            today = DateTime.Today;
            // This Build call has no try/catch. Through NotifyDailySummaryChanged an exception is
            // swallowed there, but the direct fill() call at install time is not wrapped.
            DailyOverview o = DailyOverview.Build(data, today);
            // Masking is decided inside ApplyDashboardMetrics from the shared visibility flag.
            ApplyDashboardMetrics(metrics, o, dailySummaryVisible);
            label.Text = "İşlem günü: " + today.ToString("d MMMM yyyy dddd");
        };
        // Layout does not run at install. It first runs when the host is resized or its visibility
        // changes.
        EventHandler resized = delegate { size(); }; host.SizeChanged += resized; host.VisibleChanged += resized;
        DailySummaryChanged += fill;
        var timer = new System.Windows.Forms.Timer { Interval = 60000 }; timer.Tick += delegate { today = DateTime.Today; NotifyDailySummaryChanged(); }; timer.Start();
        panel.Disposed += delegate { timer.Stop(); timer.Dispose(); DailySummaryChanged -= fill; host.SizeChanged -= resized; host.VisibleChanged -= resized; };
        fill();
    }

    /// <summary>
    /// Import page flow: choosing a file loads an ImportTable and relabels the preview headers.
    /// build then adds one column selector per target field, keyed by an internal field name, and
    /// choosing a column previews up to 8 rows. The final button checks column alignment and passes
    /// the normalized table to the account or product saver.
    /// </summary>
    void ImportPage()
    {
        var f = Page("Excel / CSV aktarım");
        f.Controls.Add(L("Excel dosyanızda satırların ilk sütunları ürün/unvan olmalıdır. Her sütunun hangi bilgiyi taşıdığını aşağıda seçin; örnek satırlar karta dönüşmeden önce gerçek sonuçla gösterilir.", 11));
        var kind = Select(f, "Aktarım türü", "Ürünler", "Cari kartlar");
        var separator = Select(f, "CSV ayıracı", "Noktalı virgül (;) ", "Virgül (,)", "Sekme");
        var culture = Select(f, "Sayı biçimi", "Türkçe: 150,50", "Uluslararası / Excel: 150.50");
        var mapping = new FlowLayoutPanel { Width = 1000, Height = 270, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var preview = Table(new[] { "Satır", "İlk alan", "İkinci alan", "Üçüncü alan" }, 210);
        var info = L("", 10);
        f.Controls.Add(info);
        ImportTable loaded = null;
        var selectors = new Dictionary<string, ComboBox>();
        Action build = delegate
        {
            // Culture index 1 marks the loaded table as American number format. This runs on each
            // rebuild, so it follows the selection at the time of the rebuild.
            mapping.Controls.Clear(); selectors.Clear(); if (loaded != null) loaded.American = culture.SelectedIndex == 1;
            // These labels and the internal keys on the selector line are parallel arrays matched
            // by index: 11 product fields and 6 account fields. Changing one list requires the
            // same change in the other.
            string[] products = { "Ataç numarası", "Model", "Birim", "Satış fiyatı", "Etiket fiyatı", "KDV", "Alış / maliyet", "Mevcut maliyet", "Barkod", "Marka", "Ment / teşhir" };
            string[] cards = { "Hesap kodu", "Ünvan", "Telefon", "Adres", "İlçe", "İl" };
            string[] targets = kind.SelectedItem.ToString() == "Cari kartlar" ? cards : products;
            for (int i = 0; i < targets.Length; i++)
            {
                var row = new FlowLayoutPanel { Width = 950 }; row.Controls.Add(L(targets[i] + " hangi alanda?", 10));
                // Offers one option per file column, or 4 placeholder options before a file is
                // loaded.
                var options = Enumerable.Range(0, loaded != null && loaded.Columns > 0 ? loaded.Columns : 4).Select(c => "Dosya " + (c + 1) + " numaralı alan").ToArray();
                var selector = Select(row, null, options); selectors[kind.SelectedItem.ToString() == "Cari kartlar" ? new[] { "code", "name", "phone", "address", "district", "town" }[i] : new[] { "code", "model", "unit", "sale", "print", "vat", "purchase", "cost", "barcode", "brand", "shelf" }[i]] = selector;
                var sample = L("", 9); sample.Width = 280; row.Controls.Add(sample); selector.SelectedIndexChanged += delegate
                {
                    preview.Rows.Clear(); int column = selector.SelectedIndex;
                    // Previews at most 8 rows. Rows shorter than the chosen column show the "field
                    // missing" text, and nothing is shown when the table is marked Broken.
                    if (loaded != null && column >= 0 && !loaded.Broken) for (int r = 0; r < Math.Min(8, loaded.Rows.Count); r++) preview.Rows.Add("Satır " + (r + 1), (column < loaded.Rows[r].Count ? loaded.Rows[r][column] : "(bu alan yok)"), sample.Text, "—");
                };
                mapping.Controls.Add(row);
            }
            info.Text = "Eşleşmeyen alanları 'Dosya N numaralı alan' olarak bırakabilirsiniz; siz seçmediğiniz bilgi karta yazılmaz. Bir alanı seçince ilk örnekler gösterilir.";
        };
        // Preview column c > 0 is titled with file column min(Columns − 1, c − 1). With 2 file
        // columns, preview columns 2 and 3 both show file column 2's name. With 0 columns the
        // index is -1, and the resulting exception is shown by the catch.
        f.Controls.Add(Btn("Excel / CSV dosyası seç", delegate { if (!CanImportData()) { DataWriteDenied(); return; } try { loaded = ImportTable.Open(); var names = new List<string>(); for (int i = 0; i < loaded.Columns; i++) names.Add("Dosya " + (i + 1) + " numaralı alan — " + (loaded.Header.Count > i ? loaded.Header[i] : "(üst satır yok)")); for (int c = 0; c < preview.Columns.Count; c++) preview.Columns[c].HeaderText = c == 0 ? "Satır" : names[Math.Min(loaded.Columns - 1, c - 1)]; build(); } catch (Exception ex) { ShowMessage(ex.Message); } }, true));
        // The template holds only the header row of the selected kind, separated by semicolons.
        f.Controls.Add(Btn("Seçili tür için boş CSV şablonu kaydet", delegate { if (!CanImportData()) { DataWriteDenied(); return; } string[] products = { "Ataç numarası", "Model", "Birim", "Satış fiyatı", "Etiket fiyatı", "KDV", "Alış / maliyet", "Mevcut maliyet", "Barkod", "Marka", "Ment / teşhir" }, cards = { "Hesap kodu", "Ünvan", "Telefon", "Adres", "İlçe", "İl" }, headers = kind.SelectedItem.ToString() == "Cari kartlar" ? cards : products; using (var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = kind.SelectedItem.ToString() == "Cari kartlar" ? "cari-aktarim" : "urun-aktarim" }) if (d.ShowDialog(this) == DialogResult.OK) { CsvTable.Write(d.FileName, ";", new[] { headers }); ShowMessage("Excel ile uyumlu CSV şablonu kaydedildi."); } }, false));
        // Changing the kind drops the loaded file, so a file must be picked again. Validation
        // needs Columns to equal the widest row, taken as 1 when there are no rows. For example, a
        // 5-column header with one 6-cell row is rejected. ImportPage is passed as a callback to
        // the saver.
        f.Controls.Add(preview); f.Controls.Add(mapping); kind.SelectedIndexChanged += delegate { preview.Rows.Clear(); selectors.Clear(); mapping.Controls.Clear(); loaded = null; }; f.Controls.Add(Btn("Doğrula ve kartları ekle", delegate { if (!CanImportData()) { DataWriteDenied(); return; } try { if (loaded == null) throw new Exception("Önce Excel / CSV dosyası seçin."); var max = loaded.Rows.Count == 0 ? 1 : loaded.Rows.Max(r => r.Count); if (loaded.Columns != max) throw new Exception("Başlıktan fazla veri alanı var. Başlık ve veri hizasını kontrol edin."); if (kind.SelectedItem.ToString() == "Cari kartlar" ? !SaveAccounts(DispatchTable.Normalize(loaded), false, delegate { ImportPage(); }) : !SaveInventoryProducts(DispatchTable.Normalize(loaded), false, delegate { ImportPage(); })) ShowMessage("Aktarım onaylanmadı ya da ilerlemedi."); } catch (Exception ex) { ShowMessage(ex.Message); } }, true));
    }

    /// <summary>
    /// The setup entry simply opens the definitions page.
    /// </summary>
    void LiveSetup() { DefinitionsPage(); }
    /// <summary>
    /// Lists warehouses in the "Id | Name" form that ChooseKey matches.
    /// </summary>
    string[] DepotOptions() { return data.Warehouses.Select(x => x.Id + " | " + x.Name).ToArray(); }
    /// <summary>
    /// "Tahsilat" accepts Kasa, Banka, POS and Papara accounts, and "Nakit/banka" accepts Kasa and
    /// Banka. Any other value must match the card kind exactly.
    /// </summary>
    string[] FinanceOptions(string kind) { return data.FinanceCards.Where(x => kind == "Tahsilat" ? x.Kind == "Kasa" || x.Kind == "Banka" || x.Kind == "POS" || x.Kind == "Papara" : kind == "Nakit/banka" ? x.Kind == "Kasa" || x.Kind == "Banka" : x.Kind == kind).Select(x => x.Id + " | " + x.Name).ToArray(); }
    /// <summary>
    /// Matching on the id plus " | " keeps "BR-1" from selecting "BR-10 | …". With no match, the
    /// current selection is left unchanged.
    /// </summary>
    void ChooseKey(ComboBox box, string id) { foreach (string item in box.Items) if (item.StartsWith(id + " | ")) { box.SelectedItem = item; break; } }
    /// <summary>
    /// Builds the business tab and the branch, warehouse and finance tabs. The business save
    /// requires CanCloseData and a non-empty name, and writes every field inside one DefinitionSet
    /// delegate.
    /// </summary>
    void DefinitionsPage()
    {
        var f = Page("İşletme ve hesap tanımları");
        f.Controls.Add(L("Yuvarlak işaretli hesaplar satışın öneri hesabıdır; satırda sonradan nakit, P-Market veya kart tahsilatı seçilebilir. Şube / depo / POS sayısı sınırlandırılmaz, kayıtlı tanımlar GitHub / Drive yedeklerinden geri alınır.", 11));
        var tabs = new TabControl { Width = 1000, Height = 530, Padding = new Point(20, 10) };
        f.Controls.Add(tabs);
        var business = CardTab(tabs, "İşletme / varsayılanlar"); var name = CardText(business, "İşletme adı *", data.Business); var address = CardText(business, "Adres", data.Address); var office = CardText(business, "Vergi dairesi (bilgi)", data.TaxOffice); var tax = CardText(business, "Vergi / kimlik no (bilgi)", data.TaxNumber); var cash = CardChoice(business, "Varsayılan satış kasası", FinanceOptions("Kasa"), null); ChooseKey(cash, data.DefaultCash); var bank = CardChoice(business, "Varsayılan banka", FinanceOptions("Banka"), null); ChooseKey(bank, data.DefaultBank); var pos = CardChoice(business, "Varsayılan kart tahsilat hesabı", FinanceOptions("POS"), null); ChooseKey(pos, data.DefaultPos); Cell(business, "İşletme ayarları", Btn("Ayarları kaydet", delegate { if (!CanCloseData()) { DataWriteDenied(); return; } if (name.Text.Trim().Length == 0) { ShowMessage("İşletme adı zorunludur."); return; } DefinitionSet(() => { data.Business = name.Text.Trim(); data.Address = address.Text.Trim(); data.TaxOffice = office.Text.Trim(); data.TaxNumber = tax.Text.Trim(); data.DefaultCash = Key(cash); data.DefaultBank = Key(bank); data.DefaultPos = Key(pos); }, "İşletme ayarları kaydedildi."); }, true), false);
        DefinitionTable(tabs, "Şubeler", new[] { "Kod", "Şube adı" }, data.Branches.Select(x => new object[] { x.Id, x.Name }).ToArray(), () => BranchEditor(null), id => BranchEditor(id));
        // First throws InvalidOperationException when a warehouse refers to a branch id missing
        // from data.Branches. That stops the whole page from building.
        DefinitionTable(tabs, "Depolar", new[] { "Kod", "Depo adı", "Şube" }, data.Warehouses.Select(x => new object[] { x.Id, x.Name, data.Branches.First(b => b.Id == x.Branch).Name }).ToArray(), () => WarehouseEditor(null), id => WarehouseEditor(id));
        // The balance column uses CardBalance(x.Id) formatted with two decimals, not the card's
        // stored Balance field.
        DefinitionTable(tabs, "Kasa / banka / POS", new[] { "Kod", "Hesap adı", "Tür", "Bakiye / alacak" }, data.FinanceCards.Select(x => new object[] { x.Id, x.Name, x.Kind, data.CardBalance(x.Id).ToString("N2") }).ToArray(), () => FinanceEditor(null), id => FinanceEditor(id));
        f.Controls.Add(Btn("Depolara göre stoklar", WarehouseInventory, false));
        f.Controls.Add(Btn("Hesap hareketleri", FinanceLedger, false));
        f.Controls.Add(L("Hesap kodları manuel düzenlenmez. Münferit hesapları düzenleyip 'documents/hesap-hareketleri.csv' dosyasına dışa aktarabilirsiniz.", 10));
    }
    /// <summary>
    /// Adds a tab whose grid is filled once from a row snapshot. Editing needs exactly one selected
    /// row and passes its first cell, the code column, as the id.
    /// </summary>
    void DefinitionTable(TabControl tabs, string name, string[] columns, object[][] rows, Action create, Action<string> edit)
    {
        var page = new TabPage(name) { BackColor = bg, Padding = new Padding(12) }; tabs.TabPages.Add(page);
        var grid = Table(columns, 250); grid.Dock = DockStyle.Fill; foreach (var row in rows) grid.Rows.Add(row);
        var action = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 65 };
        action.Controls.Add(Btn("Yeni tanım", create, true)); action.Controls.Add(Btn("Adı / bilgileri düzenle", delegate
        {
            if (grid.SelectedRows.Count != 1) ShowMessage("Düzenlemek için bir kart seçin.");
            else edit(grid.SelectedRows[0].Cells[0].Value as string);
        }, false));
        page.Controls.Add(grid); page.Controls.Add(action);
    }
    /// <summary>
    /// With a null or unknown id a new branch is prepared, coded "BR-" plus the first 6 hex digits
    /// of a new GUID. Existing branches only get their name changed, and the code is never
    /// editable.
    /// </summary>
    void BranchEditor(string id)
    {
        using (var d = Editor("Şube tanımı"))
        {
            var f = Flow(d, true); var original = data.Branches.FirstOrDefault(x => x.Id == id);
            var code = Field(f, "Şube kodu", original == null ? "BR-" + Guid.NewGuid().ToString("N").Substring(0, 6) : original.Id); code.ReadOnly = true; var name = Field(f, "Şube adı *", original == null ? "" : original.Name);
            f.Controls.Add(Btn("Kaydet", delegate { if (name.Text.Trim().Length == 0) { ShowMessage("Şube adı zorunludur."); return; } DefinitionSet(() => { if (original == null) data.Branches.Add(new BranchCard { Id = code.Text, Name = name.Text.Trim() }); else original.Name = name.Text.Trim(); }, "Şube tanımı kaydedildi."); d.Close(); }, true)); d.ShowDialog(this);
        }
    }
    /// <summary>
    /// New warehouses must choose a branch. For existing ones the branch is shown but locked, and
    /// only the name is updated.
    /// </summary>
    void WarehouseEditor(string id)
    {
        using (var d = Editor("Depo tanımı"))
        {
            var f = Flow(d, true); var original = data.Warehouses.FirstOrDefault(x => x.Id == id);
            var code = Field(f, "Depo kodu", original == null ? "DP-" + Guid.NewGuid().ToString("N").Substring(0, 6) : original.Id); code.ReadOnly = true; var name = Field(f, "Depo adı *", original == null ? "" : original.Name); var branch = Select(f, "Şube", data.Branches.Select(x => x.Id + " | " + x.Name).ToArray()); if (original != null) { ChooseKey(branch, original.Branch); branch.Enabled = false; }
            f.Controls.Add(Btn("Kaydet", delegate { string chosen = Key(branch); if (name.Text.Trim().Length == 0 || chosen == null) { ShowMessage("Depo adı ve şube seçimi zorunludur."); return; } DefinitionSet(() => { if (original == null) data.Warehouses.Add(new WarehouseCard { Id = code.Text, Name = name.Text.Trim(), Branch = chosen }); else original.Name = name.Text.Trim(); }, "Depo tanımı kaydedildi."); d.Close(); }, true)); d.ShowDialog(this);
        }
    }
    /// <summary>
    /// The account kind is fixed after creation. New accounts start with Balance 0, and edits
    /// change only the name and detail text.
    /// </summary>
    void FinanceEditor(string id)
    {
        using (var d = Editor("Finans hesabı tanımı"))
        {
            var f = Flow(d, true); var original = data.FinanceCards.FirstOrDefault(x => x.Id == id);
            var code = Field(f, "Hesap kodu", original == null ? "FN-" + Guid.NewGuid().ToString("N").Substring(0, 6) : original.Id); code.ReadOnly = true; var name = Field(f, "Hesap adı *", original == null ? "" : original.Name); var kind = Select(f, "Hesap türü", new[] { "Kasa", "Banka", "POS" }); if (original != null) { kind.SelectedItem = original.Kind; kind.Enabled = false; } var detail = Field(f, "Hesap bilgisi / not (isteğe bağlı)", original == null ? "" : original.Detail);
            f.Controls.Add(L("Hesap kodu elle düzenlenmez; bakiye ve kullanılmış kayıtlar otomatik korunur.", 10));
            f.Controls.Add(Btn("Kaydet", delegate { if (name.Text.Trim().Length == 0) { ShowMessage("Hesap adı zorunludur."); return; } DefinitionSet(() => { if (original == null) data.FinanceCards.Add(new FinanceCard { Id = code.Text, Name = name.Text.Trim(), Kind = kind.SelectedItem.ToString(), Balance = 0, Detail = detail.Text.Trim() }); else { original.Name = name.Text.Trim(); original.Detail = detail.Text.Trim(); } }, "Finans hesabı kaydedildi."); d.Close(); }, true)); d.ShowDialog(this);
        }
    }
    /// <summary>
    /// Shows stock per warehouse for the selected depot, refilling on every depot change, with
    /// quantities shown to three decimals. CSV export writes the grid's current contents through
    /// SafeCsv.
    /// </summary>
    void WarehouseInventory()
    {
        var f = Page("Depolara göre stok"); var depot = Select(f, "Depo", DepotOptions()); var g = Table(new[] { "Ürün kodu", "Ürün", "Birim", "Miktar" }, 340);
        Action fill = delegate { g.Rows.Clear(); var key = Key(depot); if (key == null) return; foreach (InventorySummaryRow row in data.InventorySummaryRows(key)) g.Rows.Add(row.Id, row.Name, row.Unit, row.Quantity.ToString("N3")); };
        depot.SelectedIndexChanged += delegate { fill(); }; fill(); f.Controls.Add(g);
        f.Controls.Add(Btn("CSV dışa aktar", delegate { using (SaveFileDialog d = new SaveFileDialog { FileName = "depo-stok.csv", Filter = "CSV (*.csv)|*.csv" }) if (d.ShowDialog(this) == DialogResult.OK) { SafeCsv.Write(d.FileName, GridCsv(g)); ShowMessage("CSV kaydedildi."); } }, false));
    }
}

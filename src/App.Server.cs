using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>The client's side of the server: sign-in helpers, first set-up, recovery and migration pages' state.</summary>
internal partial class App
{
    /// <summary>
    /// Runs a user action; a failure is shown to the user instead of closing the program. A bare
    /// InvalidOperationException only stops the action: the code that threw it has told the user.
    /// </summary>
    void SafeAction(Action action, bool wait = false)
    {
        Cursor old = Cursor.Current; if (wait) Cursor.Current = Cursors.WaitCursor;
        try { action(); }
        catch (Exception ex) { if (!(ex.GetType() == typeof(InvalidOperationException) && ex.Message == new InvalidOperationException().Message)) MessageBox.Show(this, ex.Message, "İşlem tamamlanmadı"); }
        finally { if (wait) Cursor.Current = old; }
    }
    T ShowBusy<T>(string text, Func<T> job)
    {
        string caption = Text; Cursor old = Cursor.Current; Text = text; Cursor.Current = Cursors.WaitCursor;
        try { return job(); } finally { Text = caption; Cursor.Current = old; }
    }
    T DoJobWithWait<T>(Func<T> job, Form owner)
    {
        Cursor old = Cursor.Current; Cursor.Current = Cursors.WaitCursor;
        try { return job(); } finally { Cursor.Current = old; }
    }
    void CsvExport(string file, string[] headers, IEnumerable<string[]> rows)
    {
        using (var d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = file })
            if (d.ShowDialog(this) == DialogResult.OK) SafeCsv.Write(d.FileName, CSV.Write(headers, rows));
    }
    /// <summary>Shows a text document with a print button that goes through the recorded printer of kind.</summary>
    void DocumentWindow(string text, string kind)
    {
        using (var d = new Form { Text = "Belge", Size = new Size(820, 760), StartPosition = FormStartPosition.CenterParent })
        {
            var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10f), Text = text ?? "", WordWrap = false };
            var print = new Button { Text = "Yazdır", Dock = DockStyle.Bottom, Height = 40 };
            print.Click += delegate { new PrintAction { request = new PrintRequest { owner = this, text = text, kind = kind ?? "A4 belge" }, dialog = d }.Run(); };
            d.Controls.Add(box); d.Controls.Add(print); d.ShowDialog(this);
        }
    }
    string ServerErrorMessage(ApiResponse r)
    {
        if (r == null) return "Sunucu yanıtı alınamadı.";
        if (!string.IsNullOrEmpty(r.Error)) return r.Error;
        return r.Code == "CREDENTIALS" ? "Kullanıcı adı veya parola hatalı." : "Sunucu isteği reddetti (" + r.Code + ").";
    }
    void ClearRememberedAccess() { RememberStore.Clear(); }
    /// <summary>The client's own storage folder, beside its connection profile.</summary>
    string StorageRoot { get { return Path.GetDirectoryName(profileFile); } }
    /// <summary>Appends a dated note of a move of the server environment to the client's own log.</summary>
    void RecordMigrationCarrier(string root, string title, string text)
    {
        Directory.CreateDirectory(root);
        File.AppendAllText(Path.Combine(root, "tasima-kayitlari.txt"), DateTime.Now.ToString("dd.MM.yyyy HH:mm") + " · " + title + Environment.NewLine + text + Environment.NewLine + Environment.NewLine, new UTF8Encoding(true));
    }
    void DoPasswordRecovery(TextBox host, NumericUpDown port, TextBox tenant, TextBox pin)
    {
        SafeAction(delegate { AccountRecoveryDialog(new ConnectionProfile { Host = host.Text.Trim(), Port = (int)port.Value, Tenant = tenant.Text.Trim(), Fingerprint = pin.Text.Trim() }, ""); });
    }
    void CreateLoginFromConnectionProfile(string file, TextBox host, NumericUpDown port, TextBox tenant, TextBox pin)
    {
        SafeAction(delegate
        {
            if (new FileInfo(file).Length > 20000) throw new InvalidDataException("Bağlantı profili çok büyük.");
            var p = WireJson.Decode<ConnectionProfile>(File.ReadAllText(file, Encoding.UTF8));
            new BusinessClient(p);
            host.Text = p.Host; port.Value = p.Port; tenant.Text = p.Tenant; pin.Text = p.Fingerprint;
        });
    }
    /// <summary>Opens a migration file with its password and shows what it holds; nothing is sent or changed.</summary>
    void InspectMigrationBackup()
    {
        using (var d = Editor("Taşıma yedeğini incele"))
        {
            var f = Flow(d, true);
            var password = Field(f, "Taşıma dosyası parolası", ""); password.UseSystemPasswordChar = true;
            var check = new MigrationCheck { host = new MigrationDialog { dialog = d }, password = password };
            f.Controls.Add(Btn("Dosyayı seç ve doğrula", check.Verify, true));
            d.ShowDialog(this);
        }
    }

    /// <summary>The sign-in screen's connection: connects with a profile, keeps and forgets it.</summary>
    ServerConnector ServerClient { get { return new ServerConnector { owner = this }; } }
    sealed class ServerConnector
    {
        public App owner;
        /// <summary>Signs in; on success the response carries the signed-in client in Client.</summary>
        public ApiResponse Connect(ServerInput input, ApiRequest request)
        {
            var client = new BusinessClient(input.Profile);
            var r = client.Call(request);
            if (!r.Ok) return r;
            client.Accept(r); r.Client = client;
            // "Oturumumu açık tut": the server's remembered sign-in is kept for 30 days, encrypted for this Windows user.
            if (request.RememberLogin && r.License != null && r.License.CanUse)
            {
                var remembered = client.Require(new ApiRequest { Op = "remember-create" });
                owner.RememberStore.Save(new RememberedLoginFile { Profile = input.Profile, Name = client.Name, Token = remembered.Token, ExpiresUtc = DateTime.UtcNow.AddDays(30) });
            }
            else if (!request.RememberLogin) owner.RememberStore.Clear();
            return r;
        }
        public void Remember(ServerInput input)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(owner.profileFile));
            File.WriteAllText(owner.profileFile, WireJson.Encode(input.Profile), Encoding.UTF8);
        }
        public void Forget(ServerInput input)
        {
            owner.RememberStore.Clear();
            if (File.Exists(owner.profileFile)) File.Delete(owner.profileFile);
        }
    }
    sealed class ServerInput
    {
        public readonly ConnectionProfile Profile;
        public ServerInput(string host, int port, string tenant, string fingerprint) { Profile = new ConnectionProfile { Host = host, Port = port, Tenant = tenant, Fingerprint = fingerprint }; }
    }
    private sealed partial class ServerSetup { public string Root; public int Port; public bool LanEnabled; }
    /// <summary>The first set-up from the client: ServiceProvision on this computer.</summary>
    static class ServerAdminClient
    {
        public static ApiResponse Setup(ApiRequest q, ServerSetup setup)
        {
            try
            {
                var p = ServiceProvision.Create(setup.Root, q.Tenant, q.Name, q.User, q.Pin, setup.Port, setup.LanEnabled);
                return new ApiResponse { Ok = true, Setup = new ServerSetupResult { Root = Path.GetFullPath(setup.Root), Tenant = p.Tenant, Host = p.Host, Port = p.Port, Fingerprint = p.Fingerprint, ConnectionProfile = Path.Combine(Path.GetFullPath(setup.Root), BusinessServer.ProfileFile) } };
            }
            catch (Exception ex) { return new ApiResponse { Ok = false, Code = "SETUP", Error = ex.Message }; }
        }
    }

    /// <summary>The signed-in operator's name, as the service case records its technician.</summary>
    string CurrentOperator { get { return CurrentUser; } }
    /// <summary>Refreshes the current tab once the pending window messages are handled.</summary>
    void RefreshCurrentTabWhenIdle()
    {
        EventHandler once = null;
        once = delegate { Application.Idle -= once; if (!IsDisposed) RefreshCurrent(); };
        Application.Idle += once;
    }
    /// <summary>Shows a short result of the quick sale under the basket's tax lines until the basket changes.</summary>
    void SetQuickSaleStatus(string text)
    {
        if (saleTaxBreakdown == null || saleTaxBreakdown.IsDisposed) return;
        RefreshSaleTaxBreakdown(); saleTaxBreakdown.Text += "\n" + text;
    }
    sealed class RetailSettingsState
    {
        public App Owner; public Form dialog;
        // Each editor replaces this dialog, so unsaved ticks here are dropped.
        public void EditQuickKeys() { dialog.Close(); Owner.QuickProductsEditor(); }
        public void OpenCustomerDisplay() { dialog.Close(); Owner.OpenCustomerDisplay(); }
        public void EditReceiptTexts() { dialog.Close(); Owner.RetailReceiptEditor(); }
    }
    sealed class RetailSettingsSaveState
    {
        public RetailSettingsState Settings; public CheckBox warn, auto;
        /// <summary>The dialog closes only after the preferences are stored; a missing receipt printer keeps it open with the message.</summary>
        public void Save()
        {
            try { Settings.Owner.SaveRetailCheckoutPreferences(warn.Checked, auto.Checked); Settings.dialog.Close(); }
            catch (Exception ex) { MessageBox.Show(Settings.dialog, ex.Message, "Kasa ayarları"); }
        }
    }
    /// <summary>Finds the driver paper that a "Sürücü: NAME" print profile names.</summary>
    sealed class DriverPaperState { public string paper; public bool Matches(System.Drawing.Printing.PaperSize size) { return size.PaperName == paper; } }

    private sealed partial class SaleNavigationWatch { public App owner; public TabControl ownerTabs; public EventHandler listener; public Action adjust; }

    sealed class MigrationPageState
    {
        public App Owner; public TextBox current, mfa, password, repeat; public CheckBox synced; public Label status; public Button save, load;
        MigrationActions Actions() { return new MigrationActions { owner = Owner, current = current, mfa = mfa, password = password, repeat = repeat, synced = synced, status = status, save = save, load = load }; }
        public void SaveClicked(object s, EventArgs e) { Actions().SaveBackup(s, e); }
        public void LoadClicked(object s, EventArgs e) { Actions().LoadBackup(s, e); }
    }
    sealed class AccountRecoveryProfile { public ConnectionProfile profile; }
    sealed class AccountRecoveryDialogState { public Form dialog; }
    sealed class AccountRecoveryState
    {
        public AccountRecoveryDialogState Host; public AccountRecoveryProfile Target; public TextBox user, next, again; public Label info;
        RecoveryActions Actions() { return new RecoveryActions { host = new RecoveryDialog { dialog = Host.dialog }, connection = new RecoveryProfile { profile = Target.profile }, user = user, next = next, again = again, info = info }; }
        public void CreateRequest() { Actions().RequestRecovery(); }
        public void LoadPermit() { Actions().CompleteRecovery(); }
    }
    sealed class RememberedResumeState
    {
        public App Owner; public ConnectionProfile profile; public RememberedLoginFile saved; public EventHandler start;
        public void OnShown(object s, EventArgs e) { Resume(); }
        public void Resume() { new RememberedLogin { owner = Owner, profile = profile, saved = saved, start = start }.Resume(Owner, EventArgs.Empty); }
    }
    sealed class RestoreReviewState
    {
        public CheckBox ack; public Button back, save;
        /// <summary>The restore button is usable only while the acknowledgement is ticked.</summary>
        public void AcknowledgeChanged(object s, EventArgs e) { save.Enabled = ack.Checked; }
        public void OnShown(object s, EventArgs e) { back.Focus(); }
    }
}

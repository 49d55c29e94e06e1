/*
 * Small state-holding classes behind App's dialogs. Some are id predicates. Others drive printing
 * with a saved printer, restoring reviewed data, full-business migration export and import,
 * account recovery through request and permission files, and resuming a remembered login when the
 * form is shown. Every handler reads only public fields, so those fields must be assigned before
 * the method runs. The migration and remembered-login handlers make their server calls on
 * Task.Run. They disable their button for the duration and re-enable it in a finally block unless
 * the control has been disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal partial class App : Form {
    private sealed partial class RecordedDocumentPrint {
        /// <summary>
        /// Predicates that match records by id: the selected grid row, the party of entry, or the
        /// item of entry.
        /// </summary>
        internal sealed class RowLookup {
            public App.RecordedDocumentPrint outer;
            public Entry entry;

            public bool MatchesSelectedRow(Entry x) {
                // Reads the first cell of the grid's current row on each call. If there is no
                // current row this throws, and a non-string cell value fails the cast; a null cell
                // matches only a null Id.
                return x.Id == (string)this.outer.g.CurrentRow.Cells[0].Value;
            }

            public bool MatchesParty(PartyCard x) {
                return x.Id == this.entry.Party;
            }

            public bool MatchesItem(ItemCard x) {
                return x.Id == this.entry.Item;
            }
        }
    }
    /// <summary>
    /// Carries the text to print and the kind key handed to ApplyRecordedPrinter when choosing
    /// saved printer settings.
    /// </summary>
    private sealed class PrintRequest {
        public App owner;
        public string text;
        public string kind;
    }
    private sealed class PrintAction {
        public App.PrintRequest request;
        public Form dialog;

        /// <summary>
        /// A failure to apply the saved printer is not fatal: a message is shown and the Windows
        /// dialog opens with the document's default settings. Cancelling that dialog returns before
        /// any text is attached; otherwise the chosen settings stay on the document and the text is
        /// shown in a preview dialog.
        /// </summary>
        public void Run() {
            using (PrintDocument document = new PrintDocument())
            using (PrintDialog printDialog = new PrintDialog()) {
                Exception error;
                try {
                    this.request.owner.ApplyRecordedPrinter(document, this.request.kind);
                }
                catch (Exception ex) {
                    error = ex;
                    MessageBox.Show("Kayıtlı yazıcı ayarı uygulanamadı; Windows penceresinden seçin: " + error.Message);
                }
                printDialog.Document = document;
                // Requests the newer Windows print dialog style.
                printDialog.UseEXDialog = true;
                if (printDialog.ShowDialog(this.dialog) != DialogResult.OK) return;
                // Attaching happens only after the user confirms, so a cancelled dialog leaves the
                // document without print content.
                RecordedTextPrinting.Attach(document, this.request.text);
                using (PrintPreviewDialog preview = new PrintPreviewDialog{Document = document, Width = 950, Height = 800}) {
                    // Preview errors are reported, not rethrown, so the using blocks still dispose
                    // the preview, dialog and document.
                    try { preview.ShowDialog(this.dialog); }
                    catch (Exception ex) { error = ex; MessageBox.Show("Yazdırma önizlemesi açılamadı: " + error.Message); }
                }
            }
        }
    }
    private sealed class RestoreAction {
        public RestoreReview review;
        public App owner;

        /// <summary>
        /// Replaces the whole in-memory business data with the result of WireJson.Clone on the
        /// reviewed candidate; nothing is written to disk here.
        /// </summary>
        public void Apply() {
            this.owner.data = WireJson.Clone<BusinessData>(this.review.Candidate);
        }
    }
    /// <summary>
    /// ServiceMatch, JobMatch and PartyMatch are single-id predicates using ordinal string
    /// equality; a null id matches only a null Id.
    /// </summary>
    private sealed class ServiceMatch {
        public string id;

        public bool Matches(ServiceCard x) {
            return x.Id == this.id;
        }
    }
    private sealed class JobMatch {
        public string id;

        public bool Matches(ProductionJob x) {
            return x.Id == this.id;
        }
    }
    private sealed class PartyMatch {
        public string id;

        public bool Matches(PartyCard x) {
            return x.Id == this.id;
        }
    }
    private sealed class MigrationDialog {
        public Form dialog;
    }
    private sealed class MigrationCheck {
        public App.MigrationDialog host;
        public TextBox password;

        /// <summary>
        /// Read-only check: decrypts the chosen file with the typed password and shows its
        /// business, tenant id, user names, counts and content hash. A wrong password or damaged
        /// file only produces an error box.
        /// </summary>
        public void Verify() {
            using (OpenFileDialog dialog = new OpenFileDialog{Filter = "Tam işletme taşıma yedeği|*.ytmove"}) {
                if (dialog.ShowDialog(this.host.dialog) != DialogResult.OK) return;
                try {
                    var migration = MigrationCrypto.Read(ArchiveFile.ReadFile(dialog.FileName), this.password.Text);
                    MessageBox.Show("İşletme: " + migration.Tenant.Data.Business + "\nİşletme kodu: " + migration.Tenant.Id + "\nKullanıcılar: " + string.Join(", ", migration.Users.Select(x => x.Name)) + "\nÜrün: " + migration.Tenant.Data.Items.Count + " / cari: " + migration.Tenant.Data.Parties.Count + " / hareket: " + migration.Tenant.Data.Entries.Count + "\nİçerik özeti: " + migration.BusinessHash, "Yedek doğrulandı");
                } catch (Exception ex) { MessageBox.Show(ex.Message, "Yedek açılamadı"); }
            }
        }
    }
    private sealed class MigrationActions {
        public TextBox current;
        public TextBox mfa;
        public TextBox password;
        public TextBox repeat;
        public CheckBox synced;
        public Label status;
        public Button save;
        public Button load;
        public App owner;

        /// <summary>
        /// Preconditions are checked in order: terminals synced, passwords equal, no pending
        /// transaction. The server then exports with the current password, MFA code, archive
        /// password and a snapshot of client preferences. The blob is decrypted locally and its
        /// hash compared before anything is written, so no file is saved that cannot be read back
        /// with the entered password.
        /// </summary>
        public async void SaveBackup(object s, EventArgs e) {
            if (!this.synced.Checked) {
                this.status.Text = "Önce tüm terminallerin işlemlerini eşitleyin.";
                return;
            }
            // Only equality is checked, so two empty boxes pass this step.
            if (this.password.Text != this.repeat.Text) {
                this.status.Text = "Taşıma parolaları eşleşmiyor.";
                return;
            }
            // An existing pending file means an unverified transaction, and export is refused
            // until it is resolved.
            if (File.Exists(this.owner.pendingFile)) {
                this.status.Text = "Önce İşlemi doğrula üzerinden bekleyen kaydı çözün.";
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog()) {
                dialog.Filter = "Tam işletme taşıma yedeği|*.ytmove";
                dialog.FileName = "SysaNix-Tam-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".ytmove";
                if (dialog.ShowDialog(this.owner) != DialogResult.OK) return;
                // Disabling the button blocks a second export while the await is in progress.
                this.save.Enabled = false;
                try {
                    try {
                        Dictionary<string, string> preferences = this.owner.Preferences.Snapshot();
                        ApiRequest request = new ApiRequest();
                        request.Op = "migration-export";
                        request.Password = this.current.Text;
                        request.MfaCode = this.mfa.Text.Trim();
                        request.ArchivePassword = this.password.Text;
                        request.ClientPreferences = preferences;
                        BusinessClient client = this.owner.remote;
                        // The client is copied to a local first, so a later change to owner.remote
                        // does not affect this call.
                        ApiResponse response = await Task.Run(() => client.Require(request));
                        // Bad or missing base64 throws here and lands in the catch below as a
                        // status message.
                        byte[] blob = Convert.FromBase64String(response.MigrationBlob);
                        BusinessMigration migration = MigrationCrypto.Read(blob, this.password.Text);
                        if (migration.BusinessHash != response.MigrationSummary.BusinessHash) throw new InvalidDataException("İçerik karşılaştırması başarısız.");
                        // The file is written only after the round-trip hash check has passed.
                        ArchiveFile.AtomicWrite(dialog.FileName, blob);
                        this.status.Text = "Tam yedek yazıldı, yeniden okundu ve doğrulandı. Dosyayı ve parolayı formatlanacak diskin dışında koruyun.";
                    }
                    catch (Exception ex) {
                        this.status.Text = "Tam yedek tamamlanamadı: " + ex.Message;
                    }
                }
                finally {
                    if (!this.save.IsDisposed) this.save.Enabled = true;
                }
            }
        }

        /// <summary>
        /// The file is decrypted locally first, so the confirmation can show what will be imported.
        /// A No answer returns, and the finally block still re-enables the button. After a
        /// successful server import, the preferences are written, and the current session is
        /// dropped for a fresh login.
        /// </summary>
        public async void LoadBackup(object s, EventArgs e) {
            if (File.Exists(this.owner.pendingFile)) {
                this.status.Text = "Önce bekleyen işlemi doğrulayın.";
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog()) {
                dialog.Filter = "Tam işletme taşıma yedeği|*.ytmove";
                if (dialog.ShowDialog(this.owner) != DialogResult.OK) return;
                this.load.Enabled = false;
                try {
                    try {
                        byte[] blob = ArchiveFile.ReadFile(dialog.FileName);
                        BusinessMigration migration = MigrationCrypto.Read(blob, this.password.Text);
                        if (MessageBox.Show("Yalnız yeni/boş işletmede devam edilir.\nİşletme: " + migration.Tenant.Data.Business + " / kod: " + migration.Tenant.Id + "\nKullanıcılar eski ad/parolalarıyla geri gelir. Bu geçici kurulum hesabından çıkış yapılır.\nWindows yazıcıları ve yeni bağlantı profili ayrıca kontrol edilir.\nİçerik: " + migration.BusinessHash + "\nDevam?", "Tam yedeği yükle", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                        ApiRequest request = new ApiRequest();
                        request.Op = "migration-import";
                        request.Password = this.current.Text;
                        request.MfaCode = this.mfa.Text.Trim();
                        request.ArchivePassword = this.password.Text;
                        request.MigrationBlob = Convert.ToBase64String(blob);
                        BusinessClient client = this.owner.remote;
                        ApiResponse response = await Task.Run(() => client.Require(request));
                        // The preference file name is a hash of the profile fingerprint, tenant
                        // and exporting user. The user name is upper-cased, so different casings
                        // of the same name map to the same file.
                        string preferenceFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Client012", "Tercihler", App.HashPreference(client.Profile.Fingerprint + "|" + client.Profile.Tenant + "|" + response.MigrationSummary.ExportUser.ToUpperInvariant()) + ".bin");
                        string preferenceError = null;
                        // A preference write failure does not abort, because the server import has
                        // already succeeded; the error is appended to the final message.
                        try {
                            new PreferenceStore(preferenceFile).ReplaceAll(response.MigrationSummary.Preferences);
                        }
                        catch (Exception ex) {
                            preferenceError = ex.Message;
                        }
                        // The remote client is cleared before the tabs and login screen are
                        // rebuilt, and the final message asks the user to log in with their
                        // earlier name and password.
                        this.owner.remote = null;
                        this.owner.ClearRemoteTabs();
                        this.owner.SecureLogin();
                        MessageBox.Show("İşletme içeriği, hesaplar ve lisans yüklendi. Eski kullanıcı adınız ve parolanızla giriş yapın.\nİçerik: " + response.MigrationSummary.BusinessHash + (preferenceError == null ? "" : "\nKayıtlar yüklendi; yerel tercihler uygulanamadı: " + preferenceError), "Taşıma tamamlandı");
                    }
                    catch (Exception ex) {
                        this.status.Text = "Yükleme tamamlanamadı: " + ex.Message;
                    }
                }
                finally {
                    if (!this.load.IsDisposed) this.load.Enabled = true;
                }
            }
        }
    }
    private sealed class RecoveryProfile {
        public ConnectionProfile profile;
    }
    private sealed class RecoveryDialog {
        public Form dialog;
    }
    private sealed class RecoveryActions {
        public App.RecoveryDialog host;
        public App.RecoveryProfile connection;
        public TextBox user;
        public TextBox next;
        public TextBox again;
        public Label info;

        /// <summary>
        /// The server begin call happens before the save dialog. Cancelling the dialog therefore
        /// leaves the request started on the server with no file saved. The challenge is written as
        /// UTF-8 JSON, and the new password goes only into the request.
        /// </summary>
        public void RequestRecovery() {
            if (this.next.Text != this.again.Text) { this.info.Text = "Yeni parolalar eşleşmiyor."; return; }
            try {
                var response = new BusinessClient(this.connection.profile).Require(new ApiRequest { Op = "account-recovery-begin", Name = this.user.Text.Trim(), Password = this.next.Text });
                using (var dialog = new SaveFileDialog { Filter = "Yetkili kurtarma talebi|*.ytreq", FileName = "hesap-kurtarma.ytreq" }) if (dialog.ShowDialog(this.host.dialog) == DialogResult.OK) { ArchiveFile.AtomicWrite(dialog.FileName, System.Text.Encoding.UTF8.GetBytes(WireJson.Encode(response.RecoveryChallenge))); this.info.Text = "Talep kaydedildi. Yetkili destek sahibi imzaladıktan sonra izin dosyasını burada yükleyin. Yeni parolanız dosyaya yazılmadı."; }
            } catch (Exception ex) { this.info.Text = ex.Message; }
        }

        /// <summary>
        /// Cancelling the open dialog does nothing; any failure from the size check, decoding or
        /// the server call is shown in the info label. On success the host dialog closes.
        /// </summary>
        public void CompleteRecovery() {
            using (var dialog = new OpenFileDialog { Filter = "İmzalı kurtarma izni|*.ytreset" })
            if (dialog.ShowDialog(this.host.dialog) == DialogResult.OK) try {
                // The limit is checked before reading, so for example a 12001-byte file is
                // rejected without being loaded.
                if (new FileInfo(dialog.FileName).Length > 12000) throw new InvalidDataException("İzin dosyası çok büyük.");
                var authorization = BackupCompatibility.Decode<RecoveryAuthorization>(File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8));
                new BusinessClient(this.connection.profile).Require(new ApiRequest { Op = "account-recovery-complete", Name = this.user.Text.Trim(), RecoveryAuthorization = authorization });
                MessageBox.Show("Parola yenilendi. İşletme verileri ve rolünüz korundu. Seçtiğiniz yeni parolayla giriş yapın; MFA açıksa kodunuz yine gerekir.");
                this.host.dialog.Close();
            } catch (Exception ex) { this.info.Text = ex.Message; }
        }
    }
    private sealed class RememberedLogin {
        public ConnectionProfile profile;
        public RememberedLoginFile saved;
        public EventHandler start;
        public App owner;

        public async void Resume(object s, EventArgs e) {
            // The handler unsubscribes itself first, so even an early return cannot let it run
            // again on a later Shown.
            this.owner.Shown -= this.start;
            if (this.owner.networkBusy || this.owner.IsDisposed) return;
            // Controls are found by name, and the button by its caption. If any of the three is
            // missing, nothing happens, so renaming them turns off automatic resume.
            Control[] controls = this.owner.LoginControls(this.owner).ToArray();
            CheckBox remember = controls.OfType<CheckBox>().FirstOrDefault(x => x.Name == "rememberLogin");
            TextBox username = controls.OfType<TextBox>().FirstOrDefault(x => x.Name == "loginUsername");
            Button login = controls.OfType<Button>().FirstOrDefault(x => x.Text == "Giriş yap");
            if (remember == null || username == null || login == null) return;
            username.Text = this.saved.Name;
            remember.Checked = true;
            // networkBusy also makes another Resume return at its first check; the finally block
            // clears it.
            this.owner.networkBusy = true;
            login.Enabled = false;
            try {
                try {
                    BusinessClient client = new BusinessClient(this.profile);
                    ApiResponse response = await Task.Run(() => client.Call(new ApiRequest {
                        Op = "remember-resume",
                        Token = this.saved.Token
                    }));
                    if (!response.Ok) {
                        // Only AUTH and UPDATE clear the saved token and untick the box; other
                        // failures keep it for a later attempt.
                        if (response.Code == "AUTH" || response.Code == "UPDATE") { this.owner.RememberStore.Clear(); remember.Checked = false; }
                        return;
                    }
                    client.Token = response.Token;
                    client.Name = response.Name;
                    client.Role = response.Role;
                    client.Current = response.Snapshot;
                    client.License = response.License;
                    // The user may untick the box during the await; in that case the new session
                    // is logged out and not used.
                    if (!remember.Checked) {
                        await Task.Run(() => client.Logout());
                        return;
                    }
                    this.owner.remote = client;
                    this.owner.role = "Sunucu bağlantısı";
                    // With a locked license, the client is kept but the lock page is shown instead
                    // of the shell.
                    if (client.License != null && !client.License.CanUse) { this.owner.LicenseLockedPage(client.License); return; }
                    this.owner.data = client.Current.Data;
                    this.owner.business = this.owner.data.Business;
                    // The basket and retained discount are reset before SyncItems and Shell, so
                    // the resumed session starts with no carried-over sale.
                    this.owner.basket.Clear();
                    this.owner.retainedDiscount = 0m;
                    this.owner.SyncItems();
                    this.owner.Shell();
                    this.owner.ArmLicenseTimer();
                    if (File.Exists(this.owner.pendingFile)) MessageBox.Show("Önceki işlem korunuyor. Yeni kayıt göndermeden önce İşlemi doğrula kullanın.", "İşlem doğrulaması");
                }
                catch {
                    // Any error is swallowed and focus moves to the user name field for a manual
                    // login.
                    if (!username.IsDisposed) username.Focus();
                }
            }
            finally {
                this.owner.networkBusy = false;
                if (!login.IsDisposed) login.Enabled = true;
            }
        }

        public void Restart() {
            // Invokes the stored start handler directly with the owner as sender, outside the
            // Shown event.
            this.start(this.owner, EventArgs.Empty);
        }
    }
}

/*
 * Runs a Windows Forms wizard that installs or updates the program from a zip embedded in its own
 * executable. When started with --update-existing, it instead hands the whole job to
 * InstalledUpdateHost.RunEmbedded and exits with its result. The form picks a main or client role
 * and a target folder, both prefilled from any install it finds. Clicking install checks the
 * folder, copies the embedded zip to a temp file, extracts it to a temp stage and applies it
 * through InstallUpdate. It then restarts or installs the background service, completes the update
 * and creates shortcuts. On failure, flags set along the way decide what to undo, and the finally
 * block deletes the temp zip and stage folder on every path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO.Compression;

internal static class SetupInstaller
{
    [STAThread]
    static void Main()
    {
        // The flag is matched as an exact argument anywhere in the list; when it is present no
        // window is shown and the process exit code is whatever RunEmbedded returns.
        if (Array.IndexOf(Environment.GetCommandLineArgs(), "--update-existing") >= 0)
            Environment.Exit(InstalledUpdateHost.RunEmbedded(System.Reflection.Assembly.GetExecutingAssembly(), false));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
    /// <summary>
    /// Quote wraps a value in double quotes and doubles any inner quotes, so a"b becomes "a""b".
    /// </summary>
    static string Quote(string value) { return "\"" + value.Replace("\"", "\"\"") + "\""; }

    private sealed class SetupForm : Form
    {
        private readonly TextBox folder = new TextBox();
        private readonly RadioButton main = new RadioButton();
        private readonly RadioButton client = new RadioButton();
        /// <summary>
        /// Disabled while Install runs and re-enabled only on failure, because success closes the
        /// form.
        /// </summary>
        private readonly Button install = new SetupMotionButton();
        /// <summary>
        /// Shows the last failure message, including any rollback notes appended in the catch
        /// block.
        /// </summary>
        private readonly Label status = new Label();

        public SetupForm()
        {
            Text = "SysaNix 0.43.19 Kurulum";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            ClientSize = new Size(540, 650);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); ClientSize = new Size(540, 650);
            BackColor = Color.FromArgb(248, 248, 247);
            var header = new Panel { Left = 0, Top = 0, Width = 540, Height = 83, BackColor = Color.FromArgb(30, 40, 61) };
            Controls.Add(header);
            header.Controls.Add(new BrandWordmark { Name = "setupBrandWordmark", Left = 23, Top = 12, Width = 300, Height = 43 });
            header.Controls.Add(new Label { Left = 25, Top = 60, Width = 450, Height = 18, Text = "RALVOTO / KURULUM ASİSTANI", Font = new Font("Segoe UI", 8F), ForeColor = Color.FromArgb(156, 174, 211) });
            Controls.Add(new Label { Left = 24, Top = 102, Width = 485, Height = 20, Text = "WINDOWS 10 / 11  ·  SÜRÜM 0.43.19", Font = new Font("Segoe UI Semibold", 9F), ForeColor = Color.FromArgb(64, 92, 172) });
            Controls.Add(new Label { Left = 24, Top = 132, Width = 490, Height = 34, Text = "SysaNix’yi kurun.", Font = new Font("Segoe UI Semibold", 20F), ForeColor = Color.FromArgb(30, 40, 61) });
            Controls.Add(new Label { Left = 26, Top = 176, Width = 490, Height = 24, Text = "Bilgisayar türünü ve kurulum konumunu seçin.", ForeColor = Color.FromArgb(105, 120, 148), Font = new Font("Segoe UI", 10F) });

            var types = new Panel { Left = 24, Top = 214, Width = 492, Height = 94, BackColor = Color.White, Padding = new Padding(12) };
            Controls.Add(types);
            // Main is checked by default; the two radio buttons share the panel, so checking one
            // clears the other.
            main.SetBounds(12, 10, 225, 72); main.Text = "Ana bilgisayar\nKayıtları tutar; tek bilgisayar için de seçin."; main.Checked = true; main.Font = new Font("Segoe UI", 10F); main.ForeColor = Color.FromArgb(30, 40, 61); types.Controls.Add(main);
            client.SetBounds(255, 10, 225, 72); client.Text = "İstemci bilgisayar\nMevcut ana bilgisayara bağlanır."; client.Font = main.Font; client.ForeColor = main.ForeColor; types.Controls.Add(client);

            Controls.Add(new Label { Left = 25, Top = 325, Width = 450, Height = 23, Text = "Kurulum konumu", ForeColor = Color.FromArgb(77, 95, 127), Font = new Font("Segoe UI Semibold", 10F) });
            // This default path is replaced below when an existing install is found.
            folder.SetBounds(24, 354, 389, 29); folder.Font = new Font("Segoe UI", 10F); folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SysaNix", "0.43.19"); Controls.Add(folder);
            var browse = new Button { Left = 424, Top = 351, Width = 92, Height = 34, Text = "Değiştir", FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(64, 92, 172) };
            browse.FlatAppearance.BorderColor = Color.FromArgb(215, 224, 239); browse.Click += delegate {
                // The dialog opens at the current folder text only if that folder exists,
                // otherwise at Program Files; cancelling leaves the text unchanged.
                using (var dialog = new FolderBrowserDialog { Description = "SysaNix kurulum klasörünü seçin", SelectedPath = Directory.Exists(folder.Text) ? folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), ShowNewFolderButton = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            Controls.Add(browse);
            string existing = InstalledUpdateHost.Find(false);
            // An existing install sets the folder, and the role becomes main only when a service
            // folder is reported, so a client install is offered as client again; the user can
            // still change both.
            if (existing!=null) { folder.Text=existing; main.Checked=InstalledUpdateHost.ServiceFolder()!=null; client.Checked=!main.Checked; }
            Controls.Add(new Label { Left = 24, Top = 399, Width = 492, Height = 60, Padding = new Padding(10), Text = "Mevcut kayıtlarınız korunur.\nİşletme verileri, lisans ve bağlantı ayarları korunur. Deneme süresi yeniden başlamaz.", BackColor = Color.FromArgb(237, 241, 250), ForeColor = Color.FromArgb(65, 83, 121), Font = new Font("Segoe UI", 9F) });
            status.SetBounds(24, 465, 492, 32); status.Font = new Font("Segoe UI", 9F); status.ForeColor = Color.FromArgb(135, 65, 74); Controls.Add(status);
            Controls.Add(new Label { Left = 24, Top = 501, Width = 282, Height = 42, Text = "İlk kurulumda 3 ay ücretsiz.\nSonrasında yıllık lisans gerekir.", Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(100, 115, 144) });
            install.SetBounds(336, 501, 180, 42); install.Text = "Kurulumu başlat  →"; install.Font = new Font("Segoe UI Semibold", 10F); install.Click += Install; Controls.Add(install);
            var phone = new LinkLabel { Left = 24, Top = 555, Width = 492, Height = 26, Text = "SysaNix  ·  Kurulum ve lisans: 0500 000 00 00", Font = new Font("Segoe UI Semibold", 9F), LinkColor = Color.FromArgb(64, 92, 172) };
            phone.LinkClicked += (s,e) => Process.Start(new ProcessStartInfo("tel:05000000000") { UseShellExecute = true }); Controls.Add(phone);
            Controls.Add(new Label { Left = 24, Top = 588, Width = 492, Height = 52, Text = "© Valvitor İletişim · Valvitor Syvodor. Tüm hakları saklıdır.\nİzinsiz kopyalanamaz, düzenlenemez veya internette yayımlanamaz.", Font = new Font("Segoe UI", 9F), ForeColor = Color.FromArgb(57, 74, 105) });
        }

        /// <summary>
        /// The bool flags record how far the sequence got, and the catch block reads them to choose
        /// between rollback, keeping files and restarting the service. Any new step that changes
        /// files or the service needs matching flags, or a failure will undo the wrong things.
        /// </summary>
        private void Install(object sender, EventArgs e)
        {
            install.Enabled = false; Cursor = Cursors.WaitCursor;
            InstallUpdate update = null;
            bool serviceStopped = false, serviceQuiescent = false, updateExisting = false, finished = false, serverUpdate = false;
            string stage = null, packagePath = null;
            try
            {
                // GetFullPath turns relative input into an absolute path and throws on an empty or
                // invalid one, which the catch shows as a message. RequireClosed runs before
                // anything is written. updateExisting is captured before extraction, so it
                // reflects the folder as it was before this run.
                string target = Path.GetFullPath(folder.Text.Trim()); InstalledUpdateHost.RequireClosed(target); updateExisting=InstallUpdate.Recognized(target,false); string existingService=InstalledUpdateHost.ServiceFolder();
                bool serviceExists = existingService != null;
                // Trailing backslashes are trimmed and case is ignored, so "C:\SysaNix\" and
                // "c:\sysanix" count as the same folder.
                bool serviceAlreadyInThisFolder = serviceExists && string.Equals(Path.GetFullPath(existingService).TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                serverUpdate = serviceAlreadyInThisFolder;
                // With a service installed, the main role must target the service's own folder;
                // for example, service in C:\A with main chosen and C:\B picked stops here, and a
                // client install aimed at the service folder is refused on the next line.
                if (serviceExists && main.Checked && !serviceAlreadyInThisFolder) throw new InvalidOperationException("Ana bilgisayar hizmeti başka klasörde kurulu: " + existingService + ". Güncellemek için bu klasörü seçin.");
                if (serviceAlreadyInThisFolder && !main.Checked) throw new InvalidOperationException("Seçilen klasör ana bilgisayar hizmetine ait. Ana bilgisayar seçeneğini işaretleyin.");
                // A fresh GUID keeps each run's stage separate, and the zip path is the stage path
                // plus .zip so the finally block can delete both.
                stage = Path.Combine(Path.GetTempPath(), "SysaNixStage-" + Guid.NewGuid().ToString("N"));
                packagePath = stage + ".zip";
                using (var resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("CustomerPackage.zip"))
                {
                    // A null stream means no resource with exactly this name is embedded.
                    if (resource == null) throw new InvalidDataException("Kurulum dosyaları bulunamadı.");
                    using (var fileStream = File.Create(packagePath))
                        resource.CopyTo(fileStream);
                }
                InstallUpdate.Extract(packagePath, stage, false);
                // Both executables must be present in the stage, so an incomplete package fails
                // before the target folder is touched.
                if (!File.Exists(Path.Combine(stage, "SysaNix-0.23.exe")) || !File.Exists(Path.Combine(stage, "SysaNix-Sunucu.exe"))) throw new InvalidDataException("Program dosyası eksik.");
                update = new InstallUpdate(target, false);
                // Updating the service in place keeps its current data root; otherwise a fixed
                // folder under ProgramData is used. This path is later passed to the app as
                // --server-root for the main role.
                string serverRoot = serviceAlreadyInThisFolder ? InstalledUpdateHost.ServiceData() : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SysaNix", "Server012");
                if (serverUpdate)
                {
                    // The service is stopped before its data is saved and files are replaced;
                    // serviceStopped records whether Stop reported stopping it, which later
                    // decides whether Start is called again.
                    serviceStopped = InstalledUpdateHost.Stop();
                    serviceQuiescent = true;
                    update.SaveData(serverRoot);
                }
                // After Apply, the service is restarted only if this run stopped it. A fresh main
                // install with no service runs install-service.ps1 from the target through
                // PowerShell, with both paths wrapped by Quote.
                update.Apply(stage, null); if (serverUpdate && serviceStopped) { InstalledUpdateHost.Start(); serviceQuiescent=false; } else if (main.Checked && !serviceExists) {
                    string installer=Path.Combine(target,"install-service.ps1"); var service=new ProcessStartInfo("powershell.exe","-NoProfile -ExecutionPolicy Bypass -File "+Quote(installer)+" -InstallRoot "+Quote(target)+" -AllowPrivateLAN"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
                    // WaitForExit blocks the UI thread until the script ends; a nonzero exit
                    // throws before Complete, so the catch keeps the installed files.
                    using(var proc=Process.Start(service)){proc.WaitForExit(); if(proc.ExitCode!=0) throw new InvalidOperationException("Ana bilgisayar hizmeti kurulamadı. Program dosyaları korunuyor; hizmet kurulumunu kontrol edin.");}
                }
                // finished is set right after Complete, so later failures in shortcuts, messages
                // or launching never trigger a rollback.
                update.Complete(); finished=true;
                string app=Path.Combine(target,"SysaNix-0.23.exe");
                // Shortcut errors are reported but do not fail the install; only the client role
                // gets an app shortcut, while both roles get the guide shortcut.
                try{if(!main.Checked) CreateClientShortcut(target,app); CreateGuideShortcut(target);}catch(Exception shortcutError){MessageBox.Show(this,"Güncelleme tamamlandı; kısayol yenilenemedi: "+shortcutError.Message);}
                MessageBox.Show(this,updateExisting?"Güncelleme tamamlandı. Mevcut işletme, lisans ve bağlantı bilgileri korundu. Deneme süresi yeniden başlamaz.\r\nGeri dönüş yedeği: "+update.Backup:"Kurulum tamamlandı. Ana bilgisayarda ilk işletme kurulumu sırasında 3 aylık deneme başlar.","SysaNix",MessageBoxButtons.OK,MessageBoxIcon.Information);
                // The main role launches with --server-root and the chosen data path, the client
                // role with no arguments; a launch failure only shows a message.
                try{Process.Start(new ProcessStartInfo(app,main.Checked?"--server-root "+Quote(serverRoot):""){UseShellExecute=true});}catch(Exception opening){MessageBox.Show(this,"Kurulum tamamlandı. Programı kısayolundan açabilirsiniz: "+opening.Message);}
                Close();
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                // Rollback is considered only once an InstallUpdate exists and Complete was not
                // reached; earlier failures happen before update is created.
                if (update!=null && !finished)
                {
                    try
                    {
                        // For a service update the service is stopped again so rollback does not
                        // replace files under a running service.
                        if (serverUpdate) { InstalledUpdateHost.Stop(); serviceQuiescent=true; }
                        // An existing install is rolled back and the service restarted if this run
                        // had stopped it. A fresh client install is rolled back, but a fresh main
                        // install keeps its files and reports the backup path.
                        if (updateExisting)
                        {
                            update.Rollback();
                            if (serviceStopped) { InstalledUpdateHost.Start(); serviceQuiescent=false; }
                            message += " Önceki sürüm ve veri yedeği geri yüklendi.";
                        }
                        else if (!main.Checked) update.Rollback();
                        else message += " Dosyalar ve yedek korundu: "+update.Backup;
                    }
                    catch (Exception rollbackError) { message += " Otomatik geri dönüş tamamlanamadı: "+rollbackError.Message+" Yedek: "+update.Backup; }
                }
                else if (serviceStopped&&serviceQuiescent) { try{InstalledUpdateHost.Start();}catch{} }
                status.Text = message;
                MessageBox.Show(this, message, "Kurulum / güncelleme", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                install.Enabled = true;
            }
            finally { Cursor = Cursors.Default; try { if (packagePath!=null && File.Exists(packagePath)) File.Delete(packagePath); } catch {} try { if (stage!=null && Directory.Exists(stage)) Directory.Delete(stage, true); } catch { } }
        }

        /// <summary>
        /// Returns without a shortcut when the guide file is missing. It builds the link through
        /// the WScript.Shell COM object via dynamic and releases both COM objects afterwards;
        /// exceptions reach the caller's try block.
        /// </summary>
        private static void CreateGuideShortcut(string target)
        {
            string guide = Path.Combine(target, "KULLANIM-KILAVUZU.html"); if(!File.Exists(guide)) return;
            object shellObject = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shell = shellObject;
            dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SysaNix Kullanım Kılavuzu.lnk"));
            link.TargetPath = guide; link.WorkingDirectory = target; link.IconLocation = Path.Combine(target, "logo.ico") + ",0"; link.Description = "SysaNix A’dan Z’ye Türkçe kullanım kılavuzu"; link.Save();
            Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shellObject);
        }

        /// <summary>
        /// Puts a desktop link to the app executable, using icon index 0 of logo.ico in the target
        /// folder, through the same WScript.Shell steps as the guide shortcut.
        /// </summary>
        private static void CreateClientShortcut(string target, string app)
        {
            object shellObject = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shell = shellObject;
            dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SysaNix.lnk"));
            link.TargetPath = app; link.WorkingDirectory = target; link.IconLocation = Path.Combine(target, "logo.ico") + ",0"; link.Description = "SysaNix istemci"; link.Save();
            Marshal.FinalReleaseComObject(link);
            Marshal.FinalReleaseComObject(shellObject);
        }
    }
}

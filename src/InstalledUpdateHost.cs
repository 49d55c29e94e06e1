using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

/// <summary>
/// What the set-up knows of an existing install: its folder, the service SysaNix (its program
/// folder and data folder from the service's registry entry), whether a program of the folder runs,
/// and the windowless update (--update-existing) that it runs from its embedded package.
/// </summary>
public static class InstalledUpdateHost
{
    public const string ServiceName = "SysaNix", ServerProgram = "SysaNix-Sunucu.exe";
    static string RecordFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SysaNix", "kurulum-klasoru.txt"); } }
    internal static void Record(string folder) { Directory.CreateDirectory(Path.GetDirectoryName(RecordFile)); File.WriteAllText(RecordFile, folder); }

    /// <summary>The folder of the last completed install, else the service's; null when neither holds an install.</summary>
    public static string Find(bool dryRun)
    {
        string recorded = File.Exists(RecordFile) ? File.ReadAllText(RecordFile).Trim() : null;
        if (!string.IsNullOrEmpty(recorded) && InstallUpdate.Recognized(recorded, dryRun)) return recorded;
        string service = ServiceFolder();
        return service != null && InstallUpdate.Recognized(service, dryRun) ? service : null;
    }

    /// <summary>The service's command line as Windows keeps it: "…\SysaNix-Sunucu.exe" --server-root "…".</summary>
    static string ImagePath()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName))
            return key == null ? null : key.GetValue("ImagePath") as string;
    }
    static string[] Words(string line)
    {
        var words = new System.Collections.Generic.List<string>(); var w = new System.Text.StringBuilder(); bool quoted = false, any = false;
        foreach (char c in line + " ") { if (c == '"') { quoted = !quoted; any = true; } else if (c == ' ' && !quoted) { if (any) words.Add(w.ToString()); w.Clear(); any = false; } else { w.Append(c); any = true; } }
        return words.ToArray();
    }
    public static string ServiceFolder() { string line = ImagePath(); return string.IsNullOrWhiteSpace(line) ? null : Path.GetDirectoryName(Path.GetFullPath(Words(line)[0])); }
    public static string ServiceData()
    {
        string line = ImagePath(); if (string.IsNullOrWhiteSpace(line)) return null;
        var w = Words(line); int i = Array.IndexOf(w, "--server-root");
        return i >= 0 && i + 1 < w.Length ? Path.GetFullPath(w[i + 1]) : null;
    }
    /// <summary>True when it stopped a running service.</summary>
    public static bool Stop() { string line = ImagePath(); return line != null && ServiceControlStandIn.Stop(ServiceName, Words(line)[0]); }
    public static void Start() { string line = ImagePath(); if (line == null) throw new InvalidOperationException("SysaNix hizmeti kayıtlı değil."); ServiceControlStandIn.Start(ServiceName, Words(line)); }

    /// <summary>Refuses a folder from which one of its programs runs; the registered service is not counted, since the update stops and starts it itself.</summary>
    public static void RequireClosed(string folder)
    {
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int self = Process.GetCurrentProcess().Id; string line = ImagePath(), service = line == null ? null : SafeFull(Words(line)[0]);
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                if (p.Id == self) continue;
                string path = null, command = null;
                try { path = p.MainModule.FileName; } catch (Exception) { }
                // Under Mono a program's process is mono itself; its command line names the program.
                try { var f = "/proc/" + p.Id + "/cmdline"; if (File.Exists(f)) command = File.ReadAllText(f).Replace('\0', ' '); } catch (Exception) { }
                Func<string, bool> inFolder = x => x.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(x, service, StringComparison.OrdinalIgnoreCase);
                bool runs = path != null && inFolder(path) || command != null && Words(command).Any(w => w.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && inFolder(SafeFull(w)));
                if (runs) throw new InvalidOperationException("SysaNix bu klasörde açık (" + p.ProcessName + "). Programı kapatıp yeniden deneyin.");
            }
    }
    static string SafeFull(string path) { try { return Path.GetFullPath(path); } catch (Exception) { return ""; } }

    /// <summary>The update of the existing install with the package embedded in this set-up, without a window: 0 done, 1 refused or rolled back, 2 no install found, 3 rollback incomplete.</summary>
    public static int RunEmbedded(Assembly setup, bool dryRun)
    {
        string target = Find(dryRun);
        if (target == null) { Console.Error.WriteLine("Güncellenecek SysaNix kurulumu bulunamadı."); return 2; }
        string stage = Path.Combine(Path.GetTempPath(), "SysaNixStage-" + Guid.NewGuid().ToString("N")), package = stage + ".zip";
        InstallUpdate update = null; bool stopped = false, server = false;
        try
        {
            RequireClosed(target);
            using (var resource = setup.GetManifestResourceStream("CustomerPackage.zip"))
            {
                if (resource == null) throw new InvalidDataException("Kurulum dosyaları bulunamadı.");
                using (var file = File.Create(package)) resource.CopyTo(file);
            }
            InstallUpdate.Extract(package, stage, dryRun);
            if (!dryRun && (!File.Exists(Path.Combine(stage, InstallUpdate.Program)) || !File.Exists(Path.Combine(stage, ServerProgram)))) throw new InvalidDataException("Program dosyası eksik.");
            update = new InstallUpdate(target, dryRun);
            string service = ServiceFolder();
            server = service != null && string.Equals(Path.GetFullPath(service).TrimEnd('\\', '/'), target.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            if (server && !dryRun) { stopped = Stop(); update.SaveData(ServiceData()); }
            update.Apply(stage, null);
            if (stopped) Start();
            update.Complete();
            Console.WriteLine("Güncelleme tamamlandı: " + target + (dryRun ? "" : "\nGeri dönüş yedeği: " + update.Backup));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            if (update == null) return 1;
            try { if (server) Stop(); update.Rollback(); if (stopped) Start(); Console.Error.WriteLine("Önceki sürüm ve veri yedeği geri yüklendi."); return 1; }
            catch (Exception back) { Console.Error.WriteLine("Otomatik geri dönüş tamamlanamadı: " + back.Message + " Yedek: " + update.Backup); return 3; }
        }
        finally { try { if (File.Exists(package)) File.Delete(package); } catch (Exception) { } try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (Exception) { } }
    }
}

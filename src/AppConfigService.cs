using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

/// <summary>
/// This computer's device settings (the scale found by the COM search and the like), kept apart
/// from the business data in one JSON file per Windows user; a write goes through a temp file.
/// </summary>
public static class AppConfigService
{
    static readonly object gate = new object();
    static string SettingsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SysaNix", "Client012", "cihaz-ayarlari.json"); } }
    public static void Set(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Ayar adı boş olamaz.");
        lock (gate)
        {
            string path = SettingsFile;
            var all = File.Exists(path) ? WireJson.Decode<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();
            all[key] = value ?? "";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            try { File.WriteAllText(tmp, WireJson.Encode(all)); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}

/// <summary>The shell's colours for code outside App: Primary is the accent of buttons and good news.</summary>
public static class AppColors
{
    public static readonly Color Primary = Color.FromArgb(64, 92, 172);
}

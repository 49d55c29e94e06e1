using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Where the automatic backup keeps its second copy and how many verified backups it keeps (0 = none deleted).</summary>
public class BackupStorageSettings { public string ExternalRoot; public int KeepCount; }

/// <summary>The state of the server's automatic backup as the Otomatik yedek page shows it.</summary>
public class AutomaticBackupInfo
{
    public bool Enabled, SameVolume;
    public DateTime LastUtc, LastMirrorUtc;
    public string Folder, LastFile, LastError, ExternalRoot, LastMirrorError, KeyCode;
    public int KeepCount;
    /// <summary>Filled only for a verified administrator: "Key" holds the backup key in Base64.</summary>
    public Dictionary<string, object> Settings;
}

public static class BackupStorage
{
    /// <summary>0 keeps every backup; otherwise at least 3 and at most 365 verified copies are kept.</summary>
    public static void ValidateCount(int count)
    {
        if (count != 0 && (count < 3 || count > 365)) throw new ArgumentException("Saklanacak yedek adedi 0 (silme yok) ya da 3–365 olmalı.");
    }
    /// <summary>True when both folders sit on the same drive, so the second copy is no separate disk.</summary>
    public static bool SameVolume(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The plain content of a password backup.</summary>
public class BackupContent { public string Tenant; public DateTime CreatedUtc; public long Revision; public BusinessData Data; }

/// <summary>The automatic backup as the server keeps it; Key is the recovery key protected for this machine.</summary>
public class AutomaticBackupState { public bool Enabled; public string Key, LastFile, LastError, ExternalRoot, LastMirrorError; public DateTime LastUtc, LastMirrorUtc; public int KeepCount; }

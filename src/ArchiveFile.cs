using System;
using System.IO;

/// <summary>File access for archives, keys and signed files: whole reads, and writes that never leave a half-written file.</summary>
public static class ArchiveFile
{
    public static byte[] ReadFile(string path) { return File.ReadAllBytes(path); }

    /// <summary>Writes beside the target under a .tmp name, flushes it to disk, then moves it into place.</summary>
    public static void AtomicWrite(string path, byte[] data)
    {
        string full = Path.GetFullPath(path), temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { s.Write(data, 0, data.Length); s.Flush(true); }
            if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

using System;
using System.IO;

public static class PathSecurity
{
    /// <summary>The full path of a file named relative to a folder; refused when it would lead outside that folder.</summary>
    public static string ConfinedFullPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative)) throw new ArgumentException("Klasör ve dosya adı gerekli.");
        var folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(folder, relative));
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Dosya yolu yedek klasörünün dışına çıkıyor.");
        return full;
    }
}

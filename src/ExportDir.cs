using System;
using System.IO;

/// <summary>The folder that exports are offered in: "SysaNix dışa aktarım" under the user's documents, created when missing.</summary>
public static class ExportDir
{
    public static string FullName
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            var dir = Path.Combine(root, "SysaNix dışa aktarım");
            Directory.CreateDirectory(dir); return dir;
        }
    }
}

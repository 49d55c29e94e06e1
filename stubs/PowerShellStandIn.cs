// Stand-in for Windows PowerShell running the installer's install-service.ps1 (there is no
// PowerShell and no service manager here): built as powershell.exe for the installer's PATH, it does
// what that script does on Windows: registers the service SysaNix, whose entry Windows keeps in the
// registry (Mono emulates it), for SysaNix-Sunucu.exe of -InstallRoot and the set-up's data folder.
// Nothing is started: the first business set-up from the program starts the server.
using System;
using System.IO;
using Microsoft.Win32;

public static class PowerShellStandIn
{
    public static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "-InstallRoot");
        if (Array.IndexOf(args, "-File") < 0 || !args[Array.IndexOf(args, "-File") + 1].EndsWith("install-service.ps1", StringComparison.OrdinalIgnoreCase) || i < 0 || i + 1 >= args.Length) { Console.Error.WriteLine("Yalnız install-service.ps1 -InstallRoot KLASÖR yerine geçer."); return 2; }
        string server = Path.Combine(Path.GetFullPath(args[i + 1]), "SysaNix-Sunucu.exe"), data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SysaNix", "Server012");
        if (!File.Exists(server)) { Console.Error.WriteLine("Sunucu programı yok: " + server); return 1; }
        Directory.CreateDirectory(data);
        using (var existing = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SysaNix")) if (existing != null) { Console.Error.WriteLine("SysaNix hizmeti zaten kayıtlı."); return 1; }
        using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\SysaNix")) { key.SetValue("ImagePath", "\"" + server + "\" --server-root \"" + data + "\""); key.SetValue("Start", 2); key.SetValue("DisplayName", "SysaNix"); }
        return 0;
    }
}

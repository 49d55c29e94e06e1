// Stand-in for the Windows service manager: on Windows the set-up registers and starts the service
// named SysaNix for the server root. Here there is no service manager, so this starts the server
// program (SysaNix-Sunucu.exe --server-root ROOT) as a plain process on this machine instead.
using System;
using System.IO;

public static class SysaNixService
{
    public const string Name = "SysaNix";

    /// <summary>Starts the server for root; false when no server program was found beside this one (then start it by the README's command).</summary>
    public static bool Start(string root)
    {
        string exe = Find();
        if (exe == null) return false;
        ServiceControlStandIn.Start(Name, new[] { exe, "--server-root", root });
        return true;
    }
    static string Find()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        foreach (var candidate in new[] { Path.Combine(here, "SysaNix-Sunucu.exe"), Path.Combine(here, "..", "..", "..", "server", "bin", "Debug", "SysaNix-Sunucu.exe"), Path.Combine(here, "..", "..", "..", "server", "bin", "Release", "SysaNix-Sunucu.exe") })
            if (File.Exists(candidate)) return Path.GetFullPath(candidate);
        return null;
    }
}

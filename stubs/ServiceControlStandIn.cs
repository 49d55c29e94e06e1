// Stand-in for the Windows service manager's start and stop of an installed service (Mono has no
// ServiceController): the service runs as a plain process of its registered program, started with
// mono and its registered arguments, and stopping it ends the processes that run that program.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

public static class ServiceControlStandIn
{
    static bool Mono { get { return Type.GetType("Mono.Runtime") != null; } }

    /// <summary>True when a process of the program ran and was ended.</summary>
    public static bool Stop(string name, string program)
    {
        string exe = Path.GetFullPath(program); bool any = false;
        foreach (var dir in Directory.Exists("/proc") ? Directory.GetDirectories("/proc") : new string[0])
        {
            int id; if (!int.TryParse(Path.GetFileName(dir), out id) || id == Process.GetCurrentProcess().Id) continue;
            string command; try { command = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch (Exception) { continue; }
            if (!command.Split('\0').Any(w => w.Length > 0 && SameFile(w, exe))) continue;
            try { using (var p = Process.GetProcessById(id)) { p.Kill(); p.WaitForExit(10000); any = true; } } catch (Exception) { }
        }
        return any;
    }
    static bool SameFile(string a, string b) { try { return string.Equals(Path.GetFullPath(a), b, StringComparison.Ordinal); } catch (Exception) { return false; } }

    public static void Start(string name, string[] command)
    {
        string args = string.Join(" ", command.Skip(1).Select(w => "\"" + w + "\""));
        Process.Start(new ProcessStartInfo { FileName = Mono ? "mono" : command[0], Arguments = Mono ? "\"" + command[0] + "\" " + args : args, UseShellExecute = false, CreateNoWindow = true });
    }
}

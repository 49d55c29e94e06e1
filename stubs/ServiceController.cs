// Stand-in for System.ServiceProcess.ServiceController.GetServices, which Mono does not implement
// (it throws NotImplementedException): there is no Windows service manager here, so the service
// SysaNix is listed while a server program (SysaNix-Sunucu.exe, started by SysaNixService) runs on
// this machine. Only the members that the code reads are given.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public ServiceController(string name) { ServiceName = name; }
        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            bool running = false;
            foreach (var dir in Directory.Exists("/proc") ? Directory.GetDirectories("/proc") : new string[0])
            {
                string command; try { command = File.ReadAllText(Path.Combine(dir, "cmdline")); } catch (Exception) { continue; }
                if (command.Split('\0').Any(w => w.EndsWith("SysaNix-Sunucu.exe", StringComparison.OrdinalIgnoreCase))) { running = true; break; }
            }
            return running ? new[] { new ServiceController("SysaNix") } : new ServiceController[0];
        }
    }
}

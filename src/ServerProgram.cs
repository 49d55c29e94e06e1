using System;
using System.IO;
using System.Threading;

/// <summary>
/// The server's start: SysaNix-Sunucu.exe --server-root DIR serves the server root DIR (made by the
/// first set-up) until it is stopped. On Windows the service SysaNix runs the same.
/// </summary>
public static class ServerProgram
{
    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--server-root");
        if (at < 0 || at + 1 >= args.Length) { Console.Error.WriteLine("Kullanım: SysaNix-Sunucu.exe --server-root KLASÖR"); return 2; }
        try
        {
            using (var server = new BusinessServer(args[at + 1]))
            {
                server.DeliveryProviders.Add(new EDeliveryIntegratorStandIn(Path.Combine(server.Root, "test-entegrator")));
                server.Start();
                Console.WriteLine("SysaNix sunucusu hazır: " + server.Root + " · bağlantı noktası " + server.Port + " · sunucu kimliği " + server.Fingerprint);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
                stop.WaitOne();
            }
            return 0;
        }
        catch (Exception ex) { Console.Error.WriteLine("Sunucu başlatılamadı: " + ex.Message); return 1; }
    }
}

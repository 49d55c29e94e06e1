// Stand-in for a weighing scale on its "TCP" transport (no scale is attached to this machine):
// listens on 127.0.0.1 at a free port and sends the readings it is given as ASCII lines (CR LF),
// over and over, to whoever connects, as a scale in continuous output mode does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public sealed class ScaleStreamStub : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly string[] readings;
    readonly int interval;
    volatile bool stopped;

    public int Port { get; private set; }

    public ScaleStreamStub(IEnumerable<string> readings, int intervalMs = 100)
    {
        this.readings = readings.ToArray();
        if (this.readings.Length == 0) throw new ArgumentException("En az bir ölçüm gerekli.");
        interval = Math.Max(1, intervalMs);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (!stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); } catch { return; }
            new Thread(() => Send(client)) { IsBackground = true }.Start();
        }
    }

    void Send(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
            try
            {
                for (int i = 0; !stopped; i = (i + 1) % readings.Length)
                {
                    byte[] line = Encoding.ASCII.GetBytes(readings[i] + "\r\n");
                    stream.Write(line, 0, line.Length);
                    Thread.Sleep(interval);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
    }

    public void Dispose() { stopped = true; listener.Stop(); }
}

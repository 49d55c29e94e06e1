/*
 * Reads a scale's continuous stream on a background thread over either a serial port or a TCP
 * connection, without sending anything. Bytes are assembled into printable ASCII lines that end at
 * CR or LF, and each line is parsed by LiveScaleParser with the configured profile. The result is
 * stored in latest under gate and raised through Reading. Current hands out that reading only
 * while it is stable and fresh. Start may run once per instance, and Dispose stops the loop by
 * setting stopped and disposing the open port or client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>Listens to a scale's continuous ASCII stream and keeps the latest stable reading.</summary>
public sealed partial class LiveScaleConnection : IDisposable
{
    /// <summary>
    /// Read by the worker loop without taking the lock, so it is volatile and the loop sees
    /// Dispose's write.
    /// </summary>
    volatile bool stopped;
    Thread worker;
    /// <summary>
    /// Holds the open SerialPort or TcpClient, guarded by gate. Whichever of Run's finally or
    /// Dispose gets it first disposes it and nulls it, so it is disposed only once.
    /// </summary>
    IDisposable resource;
    LiveScaleReading latest;
    readonly object gate = new object();

    public event Action<string> Status;
    public event Action<LiveScaleReading> Reading;

    void Message(string s)
    {
        Action<string> handler = Status;
        if (handler != null) handler(s);
    }

    void Invalidate()
    {
        lock (gate) latest = null;
    }

    /// <summary>
    /// Converts the Stopwatch tick difference to seconds; a difference equal to Stopwatch.Frequency
    /// gives 1.0.
    /// </summary>
    static double SecondsSince(long timestamp)
    {
        return (double)(Stopwatch.GetTimestamp() - timestamp) / Stopwatch.Frequency;
    }

    public LiveScaleReading Current()
    {
        lock (gate)
        {
            // Rejects a reading if the connection is stopped, nothing is stored, the reading is
            // unstable, or its timestamp is more than 3 seconds old.
            if (stopped || latest == null || !latest.Stable || SecondsSince(latest.Timestamp) > 3d) throw new InvalidOperationException("Son 3 saniyede kararlı ölçüm yok. Yeniden tartın.");
            return latest;
        }
    }

    public void Start(LiveScaleSettings settings)
    {
        settings.Validate();
        LiveScaleSettings copy = WireJson.Clone<LiveScaleSettings>(settings);
        // One worker per instance; validation and cloning run before this check, so a second call
        // still validates before it throws.
        if (worker != null) throw new InvalidOperationException("Yeni bağlantı nesnesi gerekli.");
        worker = new Thread(delegate () { Run(copy); }) { IsBackground = true };
        worker.Start();
    }

    /// <summary>
    /// If Dispose already ran, the new resource is disposed at once, and the
    /// OperationCanceledException ends Run quietly because stopped is true.
    /// </summary>
    void Assign(IDisposable value)
    {
        lock (gate)
        {
            if (stopped)
            {
                value.Dispose();
                throw new OperationCanceledException();
            }
            resource = value;
        }
    }

    void Run(LiveScaleSettings settings)
    {
        try
        {
            Func<int> readByte;
            if (settings.Transport == "COM")
            {
                // Parity and StopBits are parsed from their enum names, so a bad name throws and
                // is reported by the outer catch. The 500 ms timeouts let the loop recheck
                // stopped.
                SerialPort port = new SerialPort(settings.ComPort, settings.Baud, (Parity)Enum.Parse(typeof(Parity), settings.Parity), settings.DataBits, (StopBits)Enum.Parse(typeof(StopBits), settings.StopBits)) { ReadTimeout = 500, WriteTimeout = 500, DtrEnable = false, RtsEnable = false };
                Assign(port);
                port.Open();
                readByte = port.ReadByte;
            }
            else
            {
                TcpClient client = new TcpClient();
                Assign(client);
                // Waits at most 3 seconds for the connect; a timeout leaves the loop unstarted and
                // is reported as a stopped connection.
                IAsyncResult pending = client.BeginConnect(IPAddress.Parse(settings.Address), settings.TcpPort, null, null);
                try
                {
                    if (!pending.AsyncWaitHandle.WaitOne(3000)) throw new TimeoutException("IP bağlantısı zaman aşımı.");
                    client.EndConnect(pending);
                }
                finally { pending.AsyncWaitHandle.Close(); }
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 500;
                readByte = stream.ReadByte;
            }
            Message("Bağlandı; sürekli ASCII verisi bekleniyor (komut gönderilmez).");
            StringBuilder line = new StringBuilder();
            bool discarding = false;
            long lastByte = Stopwatch.GetTimestamp();
            while (!stopped)
            {
                int b;
                try
                {
                    b = readByte();
                }
                catch (TimeoutException)
                {
                    // Each 500 ms timeout after 3 seconds of silence clears the reading again and
                    // repeats the message.
                    if (SecondsSince(lastByte) > 3d) { Invalidate(); Message("Veri gelmiyor; ölçüm kullanım dışı."); }
                    continue;
                }
                catch (IOException ex)
                {
                    // A network read timeout arrives as an IOException wrapping a TimedOut
                    // SocketException, and it is handled like the serial TimeoutException.
                    SocketException socket = ex.InnerException as SocketException;
                    if (socket != null && socket.SocketErrorCode == SocketError.TimedOut)
                    {
                        if (SecondsSince(lastByte) > 3d) { Invalidate(); Message("Veri gelmiyor; ölçüm kullanım dışı."); }
                        continue;
                    }
                    throw;
                }
                // -1 means the peer closed the stream.
                if (b < 0) throw new IOException("Terazi bağlantısı kapandı.");
                lastByte = Stopwatch.GetTimestamp();
                // A CR LF pair ends a line at CR; the empty line at LF is skipped by the length
                // check.
                if (b == 13 || b == 10)
                {
                    // A terminator ends discard mode without parsing the partial line.
                    if (discarding) { discarding = false; line.Clear(); continue; }
                    if (line.Length == 0) continue;
                    string text = line.ToString();
                    line.Clear();
                    try
                    {
                        // Parser ArgumentExceptions only clear the reading, but other exceptions
                        // end the connection. The Reading handlers run on this worker thread.
                        LiveScaleReading reading = LiveScaleParser.Parse(text, settings.Profile);
                        lock (gate) latest = reading;
                        Action<LiveScaleReading> handler = Reading;
                        if (handler != null) handler(reading);
                    }
                    catch (ArgumentException ex)
                    {
                        Invalidate();
                        Message(ex.Message);
                    }
                }
                else if (b < 32 || b > 126 || line.Length >= 256)
                {
                    discarding = true;
                    line.Clear();
                    Invalidate();
                }
                else if (!discarding) line.Append((char)b);
            }
        }
        catch (Exception ex)
        {
            if (!stopped) Message("Bağlantı durdu: " + ex.Message);
        }
        finally
        {
            Invalidate();
            lock (gate)
            {
                if (resource != null)
                {
                    resource.Dispose();
                    resource = null;
                }
            }
        }
    }

    public void Dispose()
    {
        // Setting stopped before disposing makes Assign refuse late resources. Disposing the
        // resource also ends a blocked read. The thread is not joined.
        stopped = true;
        Invalidate();
        lock (gate)
        {
            if (resource != null)
            {
                try { resource.Dispose(); } catch { }
                resource = null;
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// The connection between BusinessClient and BusinessServer: one TLS 1.2 stream per call, each way
/// one frame of a 4-byte big-endian length and the WireJson text. The client trusts the server only
/// by the certificate fingerprint pinned in its ConnectionProfile.
/// </summary>
public static class ServerWire
{
    /// <summary>Largest frame either side reads (a whole business with its documents and a backup).</summary>
    public const int MaxFrame = 256 * 1024 * 1024;
    public const SslProtocols Protocols = SslProtocols.Tls12;

    public static void Write(Stream s, object value)
    {
        var body = Encoding.UTF8.GetBytes(WireJson.Encode(value));
        var head = new byte[] { (byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length };
        s.Write(head, 0, 4); s.Write(body, 0, body.Length); s.Flush();
    }
    public static T Read<T>(Stream s)
    {
        var head = Exactly(s, 4); int length = (head[0] << 24) | (head[1] << 16) | (head[2] << 8) | head[3];
        if (length < 0 || length > MaxFrame) throw new InvalidDataException("Sunucu iletisi sınırı aşıldı.");
        return WireJson.Decode<T>(Encoding.UTF8.GetString(Exactly(s, length)));
    }
    static byte[] Exactly(Stream s, int count)
    {
        var b = new byte[count]; int read = 0;
        while (read < count) { int n = s.Read(b, read, count - read); if (n <= 0) throw new EndOfStreamException("Bağlantı yarıda kapandı."); read += n; }
        return b;
    }
    /// <summary>SHA-256 of the certificate's DER bytes, 64 upper-case hex digits.</summary>
    public static string Fingerprint(X509Certificate certificate)
    {
        using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(certificate.GetRawCertData()).Select(b => b.ToString("X2")));
    }
    public static bool SameFingerprint(string a, string b) { return a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase); }
}

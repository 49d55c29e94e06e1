using System;
using System.Linq;

/// <summary>
/// Where a client finds its server: host, port, tenant (işletme kodu) and the SHA-256 fingerprint of
/// the server's TLS certificate, which the client pins. It holds no password or key, so it may be
/// copied to every client as connection.json.
/// </summary>
public class ConnectionProfile
{
    public string Host, Tenant, Fingerprint;
    public int Port;

    /// <summary>Throws with a Turkish message when a field cannot be used for a connection.</summary>
    public void Check()
    {
        if (string.IsNullOrWhiteSpace(Host)) throw new ArgumentException("Ana bilgisayar adı / IP gerekli.");
        if (Port < 1 || Port > 65535) throw new ArgumentException("Bağlantı noktası 1–65535 olmalı.");
        if (string.IsNullOrWhiteSpace(Tenant)) throw new ArgumentException("İşletme kodu gerekli.");
        if (!IsFingerprint(Fingerprint)) throw new ArgumentException("Sunucu kimliği 64 haneli onaltılık değer olmalı.");
    }
    public static bool IsFingerprint(string value) { return value != null && value.Length == 64 && value.All(Uri.IsHexDigit); }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A copy of the local data written to a file with an HMAC-SHA256 signature keyed to the server profile (its certificate
/// fingerprint and tenant), so a later reader can tell the copy is whole and belongs to that server.
/// </summary>
public sealed class SignedBackup : IDisposable
{
    public string Path, Digest, Signature;
    public long Version;
    sealed class Envelope { public int Format = 1; public string Tenant, Fingerprint, Digest, Signature; public long Version; public DateTime CreatedUtc; public BusinessData Data; }
    static string Sign(ConnectionProfile profile, string digest)
    {
        using (var sha = SHA256.Create())
        using (var h = new HMACSHA256(sha.ComputeHash(Encoding.UTF8.GetBytes((profile.Fingerprint ?? "") + "|" + (profile.Tenant ?? "")))))
            return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(digest)));
    }
    public static SignedBackup Save(string path, BusinessData data, ConnectionProfile profile)
    {
        if (data == null || profile == null) throw new ArgumentException("Yedek için veri ve sunucu profili gerekli.");
        var digest = data.Digest(); var e = new Envelope { Tenant = profile.Tenant, Fingerprint = profile.Fingerprint, Digest = digest, Signature = Sign(profile, digest), Version = data.Version, CreatedUtc = DateTime.UtcNow, Data = data };
        path = System.IO.Path.GetFullPath(path); Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        var temp = path + ".tmp"; File.WriteAllText(temp, WireJson.Encode(e), new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        return new SignedBackup { Path = path, Digest = digest, Signature = e.Signature, Version = data.Version };
    }
    /// <summary>Reads a signed copy back; refused when the signature or the digest does not match.</summary>
    public static BusinessData Read(string path, ConnectionProfile profile)
    {
        var e = WireJson.Decode<Envelope>(File.ReadAllText(path, Encoding.UTF8));
        if (e == null || e.Data == null || e.Signature != Sign(profile, e.Digest ?? "") || e.Data.Digest() != e.Digest) throw new InvalidDataException("Yedek dosyasının imzası bu sunucu profiline uymuyor veya dosya değişmiş.");
        return e.Data;
    }
    public void Dispose() { Signature = null; }
}
/// <summary>Refreshes a signed-in client after a local copy of its data was kept in a signed backup.</summary>
public static class DataClient
{
    public static BusinessClient ExportToFile(BusinessClient client, string digest, long version, SignedBackup backup)
    {
        if (client == null) throw new InvalidOperationException("Doğrulanmış sunucu oturumu gerekli.");
        if (backup == null || backup.Digest != digest || backup.Version != version || !File.Exists(backup.Path)) throw new InvalidOperationException("Yerel yedek yazılamadı; sunucu verisi alınmadı.");
        client.Read(); return client;
    }
}

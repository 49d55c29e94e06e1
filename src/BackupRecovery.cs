using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>What a backup's embedded recovery entry holds: the business JSON, and whether its restore issued a new protection code.</summary>
public sealed class BackupRecoveryPackage { public string Json; public bool NewProtectionCode; }

/// <summary>
/// Opens an automatic backup with its recovery key (32 bytes, Base64). A backup is a zip archive; its entries are sealed
/// as IV (16 bytes) | AES-256-CBC cipher text | HMAC-SHA256 of IV and cipher text (32 bytes, keyed with
/// HMAC-SHA256(key, "SysaNix.Backup.Mac")). "business.sealed" holds the business JSON, and "sysanix-recovery.json",
/// where present, a BackupRecoveryPackage as JSON. A wrong key fails the HMAC check, before any decryption.
/// </summary>
public static class BackupRecovery
{
    public const string DataEntry = "business.sealed", RecoveryEntry = "sysanix-recovery.json";

    public static byte[] KeyFromBackupBase64(string base64)
    {
        byte[] key;
        try { key = Convert.FromBase64String((base64 ?? "").Trim()); } catch (FormatException) { throw new ArgumentException("Yedek anahtarı okunamadı."); }
        if (key.Length != 32) throw new ArgumentException("Yedek anahtarı geçersiz.");
        return key;
    }
    public static byte[] Decrypt(string archive, byte[] key) { return Open(ReadEntry(archive, DataEntry), key); }
    public static BackupRecoveryPackage ReadEmbeddedKeyPackage(string archive, byte[] key)
    {
        return BackupCompatibility.Decode<BackupRecoveryPackage>(Encoding.UTF8.GetString(Open(ReadEntry(archive, RecoveryEntry), key)));
    }

    static byte[] ReadEntry(string archive, string name)
    {
        using (var zip = ZipFile.OpenRead(archive))
        {
            var entry = zip.GetEntry(name);
            if (entry == null) throw new InvalidDataException("Yedek dosyasında " + name + " yok.");
            using (var s = entry.Open()) using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
    static byte[] Open(byte[] sealedData, byte[] key)
    {
        if (key == null || key.Length != 32) throw new ArgumentException("Yedek anahtarı geçersiz.");
        if (sealedData.Length < 16 + 16 + 32) throw new InvalidDataException("Yedek dosyası bozuk.");
        byte[] macKey; using (var h = new HMACSHA256(key)) macKey = h.ComputeHash(Encoding.ASCII.GetBytes("SysaNix.Backup.Mac"));
        int body = sealedData.Length - 32; byte[] expected; using (var h = new HMACSHA256(macKey)) expected = h.ComputeHash(sealedData, 0, body);
        int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ sealedData[body + i];
        if (diff != 0) throw new CryptographicException("Yedek anahtarı bu yedekle eşleşmiyor veya dosya değiştirilmiş.");
        using (var aes = Aes.Create())
        {
            aes.Key = key; aes.IV = sealedData.Take(16).ToArray(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            using (var d = aes.CreateDecryptor()) return d.TransformFinalBlock(sealedData, 16, body - 16);
        }
    }
}

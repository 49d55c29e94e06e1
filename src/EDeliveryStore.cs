/*
 * Persists one delivery queue per business, provider and environment. The constructor builds a
 * scope string that is used both as the default encryption entropy and, hashed, as the subfolder
 * name, so different scopes never share files. Records are read from records.json on first access
 * and then cached; every Save rewrites the whole list. The credential, each payload and each
 * archive are separate files passed through protect or unprotect. A custom protect and unprotect
 * pair must exactly invert each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The delivery queue of one business, provider and environment (test or live) in its own folder:
/// the records as JSON, and the provider credential, the unsigned payloads and the archived
/// originals encrypted. By default the encryption is the current Windows user's (DPAPI), bound to
/// business + provider + environment, so neither the credential nor an archive can be read elsewhere.
/// </summary>
public sealed class EDeliveryStore
{
    public readonly string Folder, Tenant, ProviderId; public readonly bool Sandbox;
    readonly Func<byte[], byte[]> protect, unprotect;
    List<EDeliveryRecord> records;

    public EDeliveryStore(string folder, string tenant, string providerId, bool sandbox, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(tenant) || string.IsNullOrWhiteSpace(providerId)) throw EDeliveryServiceException.Of("Gönderim kasası için işletme ve sağlayıcı gerekli.");
        Tenant = tenant; ProviderId = providerId; Sandbox = sandbox;
        // For example, tenant "A", provider "P" and sandbox true give
        // "SysaNix.EDelivery.v1|A|P|test".
        byte[] scope = Encoding.UTF8.GetBytes("SysaNix.EDelivery.v1|" + tenant + "|" + providerId + "|" + (sandbox ? "test" : "live"));
        // The default uses DPAPI in CurrentUser scope with the scope bytes as entropy. Reading
        // back therefore needs the same Windows user and the same business, provider and
        // environment.
        this.protect = protect ?? (b => ProtectedData.Protect(b, scope, DataProtectionScope.CurrentUser));
        this.unprotect = unprotect ?? (b => ProtectedData.Unprotect(b, scope, DataProtectionScope.CurrentUser));
        // The folder name is the first 24 characters of the scope's hash, so switching between
        // test and live moves to a different folder.
        Folder = Path.Combine(folder, WireJson.Hash(Encoding.UTF8.GetString(scope)).Substring(0, 24));
        Directory.CreateDirectory(Folder);
    }

    string FilePath(string name) { return Path.Combine(Folder, name); }
    /// <summary>
    /// Ids may contain only letters, digits and hyphens, so they cannot bring separators or dots
    /// into a file name. Null or empty ids throw.
    /// </summary>
    static string Safe(string id) { if (string.IsNullOrEmpty(id) || id.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw EDeliveryServiceException.Of("Kuyruk kimliği geçersiz."); return id; }

    /// <summary>
    /// This only checks that the file exists, not that it decrypts.
    /// </summary>
    public bool HasCredential { get { return File.Exists(FilePath("credential.bin")); } }
    public void SetCredential(string secret)
    {
        // The secret is limited to 4000 characters. It is written atomically and replaces any
        // earlier credential.
        if (string.IsNullOrWhiteSpace(secret) || secret.Length > 4000) throw EDeliveryServiceException.Of("Sağlayıcı erişim bilgisi boş veya çok uzun.");
        ArchiveFile.AtomicWrite(FilePath("credential.bin"), protect(Encoding.UTF8.GetBytes(secret)));
    }
    public string Credential()
    {
        if (!HasCredential) throw EDeliveryServiceException.Of("Bu sağlayıcı için erişim bilgisi kaydedilmedi.");
        return Encoding.UTF8.GetString(unprotect(ArchiveFile.ReadFile(FilePath("credential.bin"))));
    }

    public IReadOnlyList<EDeliveryRecord> Records
    {
        // Loaded once per instance, so later changes to the file by other writers are not seen. A
        // missing file or a null decode gives an empty list.
        get { if (records == null) records = File.Exists(FilePath("records.json")) ? WireJson.Decode<List<EDeliveryRecord>>(Encoding.UTF8.GetString(ArchiveFile.ReadFile(FilePath("records.json")))) ?? new List<EDeliveryRecord>() : new List<EDeliveryRecord>(); return records; }
    }
    /// <summary>
    /// Throws instead of returning null when no record matches.
    /// </summary>
    public EDeliveryRecord Find(string id) { var r = Records.FirstOrDefault(x => x.Id == id); if (r == null) throw EDeliveryServiceException.Of("Kuyruk kaydı bulunamadı."); return r; }
    public void Save(EDeliveryRecord record)
    {
        // Records always holds a List, so this cast succeeds. The record is stamped and changed in
        // the cached list before the file write, so the cache holds the change even if the write
        // throws.
        var list = Records as List<EDeliveryRecord>;
        record.UpdatedUtc = DateTime.UtcNow;
        // Matching is by Id: an existing entry is replaced, otherwise the record is appended.
        int i = list.FindIndex(x => x.Id == record.Id); if (i < 0) list.Add(record); else list[i] = record;
        ArchiveFile.AtomicWrite(FilePath("records.json"), Encoding.UTF8.GetBytes(WireJson.Encode(list)));
    }

    public void SavePayload(string id, string xml) { ArchiveFile.AtomicWrite(FilePath("payload-" + Safe(id) + ".bin"), protect(Encoding.UTF8.GetBytes(xml))); }
    public string Payload(string id) { return Encoding.UTF8.GetString(unprotect(ArchiveFile.ReadFile(FilePath("payload-" + Safe(id) + ".bin")))); }

    /// <summary>Keeps a provider's original encrypted and answers its SHA-256, which Original checks on every read.</summary>
    public string SaveArchive(string id, byte[] original)
    {
        // A null or empty original is rejected before anything is written.
        if (original == null || original.Length == 0) throw EDeliveryServiceException.Of("Sağlayıcı özgün dosya vermedi.");
        ArchiveFile.AtomicWrite(FilePath("archive-" + Safe(id) + ".bin"), protect(original));
        return Sha256(original);
    }
    public byte[] Original(EDeliveryRecord record)
    {
        // The decrypted bytes are hashed and compared with record.ArchiveHash. The caller must
        // therefore store SaveArchive's return value in the record and Save it before calling
        // this.
        var bytes = unprotect(ArchiveFile.ReadFile(FilePath("archive-" + Safe(record.Id) + ".bin")));
        if (Sha256(bytes) != record.ArchiveHash) throw EDeliveryServiceException.Of("Arşiv dosyası bütünlük kontrolünden geçmedi.");
        return bytes;
    }
    /// <summary>
    /// Returns 64 lowercase hex characters, the same form SaveArchive returns.
    /// </summary>
    static string Sha256(byte[] data) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2"))); }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

/// <summary>One sale kept while the server could not be reached: Bekliyor, Eşitlendi, İncelenecek or Vazgeçildi.</summary>
public class OfflineQueueRecord { public OfflineSale Sale; public string State = "Bekliyor", Error; public DateTime? SentUtc; }

/// <summary>
/// The offline sale queue of one Windows user, server, tenant and account, kept encrypted for the
/// Windows user. A sale is sent under its own id, which the server applies once, so a resend after a
/// lost answer never makes a second sale.
/// </summary>
public sealed class OfflineQueueStore
{
    readonly string path, identity;
    public OfflineQueueStore(string path, string identity) { this.path = path; this.identity = identity; }

    public static string Identity(string fingerprint, string tenant, string user) { return (fingerprint ?? "").Trim().ToUpperInvariant() + "|" + (tenant ?? "") + "|" + (user ?? "").Trim().ToUpperInvariant(); }

    public List<OfflineQueueRecord> List()
    {
        if (!File.Exists(path)) return new List<OfflineQueueRecord>();
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(), DataProtectionScope.CurrentUser);
        return WireJson.Decode<List<OfflineQueueRecord>>(Encoding.UTF8.GetString(plain)) ?? new List<OfflineQueueRecord>();
    }
    public void Enqueue(OfflineSale sale)
    {
        if (sale == null || string.IsNullOrEmpty(sale.Id)) throw new ArgumentException("Kuyruk kaydı eksik.");
        var rows = List();
        if (rows.Any(x => x.Sale.Id == sale.Id)) throw new InvalidOperationException("Bu satış zaten kuyrukta: " + sale.Id);
        rows.Add(new OfflineQueueRecord { Sale = sale }); Write(rows);
    }
    /// <summary>Marks an unsent sale as given up; a synced one needs its own cancellation on the server.</summary>
    public void Cancel(string id)
    {
        var rows = List(); var r = Find(rows, id);
        if (r.State == "Eşitlendi") throw new InvalidOperationException("Eşitlenmiş kayıt yerelden iptal edilemez; sunucuda iptal işlemi yapın.");
        r.State = "Vazgeçildi"; Write(rows);
    }
    public void Remove(string id) { var rows = List(); rows.Remove(Find(rows, id)); Write(rows); }

    /// <summary>Sends one sale through call and records the result; a transport failure leaves it waiting for a resend.</summary>
    public OfflineQueueRecord Send(string id, Func<ApiRequest, ApiResponse> call)
    {
        var rows = List(); var r = Find(rows, id);
        if (r.State == "Eşitlendi" || r.State == "Vazgeçildi") return r;
        try
        {
            var answer = call(new ApiRequest { Op = "offline-sale", Sale = r.Sale, RequestId = r.Sale.Id });
            if (answer.Ok) { r.State = "Eşitlendi"; r.Error = null; r.SentUtc = DateTime.UtcNow; }
            else if (answer.Code == "AUTH" || answer.Code == "CONFLICT") { r.State = "Bekliyor"; r.Error = answer.Error; }
            else { r.State = "İncelenecek"; r.Error = answer.Error; }
        }
        catch (Exception ex) { r.State = "Bekliyor"; r.Error = "Sunucuya ulaşılamadı: " + ex.Message; }
        Write(rows);
        return r;
    }

    /// <summary>
    /// Sends the given sales in order through the session signed in to profile, stopping at a
    /// transport fault: applied now, found already applied, left unknown, and what stays open.
    /// </summary>
    public Task<OfflineSyncSummary> SyncAsync(ConnectionProfile profile, IEnumerable<string> ids, string digest)
    {
        var client = BusinessClient.SignedIn(profile);
        if (client == null) throw new InvalidOperationException("Kuyruğu eşitlemek için bu sunucuda oturum açın.");
        var list = ids.ToList();
        return Task.Run(() =>
        {
            var summary = new OfflineSyncSummary();
            foreach (var id in list)
            {
                string code = null; bool called = false;
                var r = Send(id, q => { called = true; var a = client.Call(q); code = a.Code; return a; });
                // A sale that was already synchronised isn't sent again, so it counts as nothing.
                if (r.State == "Eşitlendi") { if (code == "APPLIED") summary.VerifiedApplied++; else if (called) summary.Applied++; }
                else if (code == null && r.State == "Bekliyor") { summary.Indeterminate++; break; }
            }
            summary.Remaining = List().Count(x => x.State == "Bekliyor" || x.State == "İncelenecek");
            summary.Changed = summary.Applied > 0 || client.Current != null && client.Current.Data != null && WireJson.Hash(WireJson.Encode(client.Current.Data)) != digest;
            return summary;
        });
    }

    static OfflineQueueRecord Find(List<OfflineQueueRecord> rows, string id)
    {
        var r = rows.FirstOrDefault(x => x.Sale.Id == id);
        if (r == null) throw new ArgumentException("Kuyrukta böyle bir kayıt yok: " + id);
        return r;
    }
    byte[] Entropy() { return Encoding.UTF8.GetBytes("SysaNix.OfflineQueue.v1|" + identity); }
    void Write(List<OfflineQueueRecord> rows)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        ArchiveFile.AtomicWrite(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(rows)), Entropy(), DataProtectionScope.CurrentUser));
    }
}

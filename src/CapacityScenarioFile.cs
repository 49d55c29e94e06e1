using System;
using System.IO;
using System.Linq;

/// <summary>
/// A saved capacity scenario: the request (estimates and calendar exceptions) with the business it
/// was made for. It opens only for the same business (scope) and only the jobs that still exist
/// keep their minutes. Not a backup and not a confirmed work order.
/// </summary>
public static class CapacityScenarioFile
{
    const string Format = "SysaNix.Kapasite.v1";
    sealed class Content { public string Format, Scope, Business; public DateTime SavedUtc; public CapacityRequest Request; }

    public static void Authorize(string role)
    {
        if (role != "Yönetici" && role != "İşlem görevlisi" && role != "Salt okunur" && role != "Muhasebe") throw new UnauthorizedAccessException("Kapasite senaryosu için üretim planı yetkisi gerekli.");
    }
    public static void Save(string path, BusinessData data, CapacityRequest request, string scope, string role)
    {
        Authorize(role);
        if (request == null) throw new ArgumentException("Kaydedilecek kapasite senaryosu yok.");
        string text = WireJson.Encode(new Content { Format = Format, Scope = scope, Business = data.Business, SavedUtc = DateTime.UtcNow, Request = request });
        string full = Path.GetFullPath(path), tmp = full + ".tmp";
        try { File.WriteAllText(tmp, text); if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    public static CapacityRequest Read(string path, BusinessData data, string scope, string role)
    {
        Authorize(role);
        if (new FileInfo(path).Length > 5L * 1024 * 1024) throw new InvalidDataException("Kapasite senaryosu 5 MB sınırını aşıyor.");
        Content c;
        try { c = WireJson.Decode<Content>(File.ReadAllText(path)); } catch (Exception ex) { throw new InvalidDataException("Kapasite senaryosu okunamadı: " + ex.Message); }
        if (c == null || c.Format != Format || c.Request == null) throw new InvalidDataException("Bu dosya bir kapasite senaryosu değil.");
        if (c.Scope != scope) throw new InvalidOperationException("Bu senaryo başka bir işletme / sunucu için kaydedilmiş; açılmadı.");
        var jobs = data.ProductionJobs.Select(j => j.Id).ToList();
        c.Request.Estimates.RemoveAll(e => !jobs.Contains(e.Job));
        foreach (var key in c.Request.JobMinutes.Keys.Where(k => !jobs.Contains(k)).ToList()) c.Request.JobMinutes.Remove(key);
        return c.Request;
    }
}

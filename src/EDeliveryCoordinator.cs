using System;
using System.Linq;
using SysaNix;

/// <summary>
/// Runs the delivery of ready drafts through one provider: queue (one idempotency key per
/// document), send, query an open or uncertain result, archive the accepted original. Every step is
/// written to the store before and after the provider is called, so an interrupted send is queried,
/// never sent twice. Each step answers a copy of the record as that step left it.
/// </summary>
public sealed class EDeliveryCoordinator
{
    readonly EDeliveryStore store; readonly IEDeliveryProvider provider;
    static readonly string[] Open = { "Sending", "Unknown", "Pending" };
    static readonly string[] Known = { "Sending", "Unknown", "Pending", "Accepted", "Rejected" };

    /// <summary>A live coordinator takes only a live provider and a test one only a test provider; the local demo provider only the demo area's own tenant.</summary>
    public EDeliveryCoordinator(EDeliveryStore store, string tenant, IEDeliveryProvider provider, bool live)
    {
        if (store == null || provider == null) throw EDeliveryServiceException.Of("Gönderim kasası ve sağlayıcı gerekli.");
        if (store.Tenant != tenant || store.ProviderId != provider.Id || store.Sandbox != provider.Sandbox) throw EDeliveryServiceException.Of("Gönderim kasası bu işletme, sağlayıcı veya ortam için değil.");
        if (live == provider.Sandbox) throw EDeliveryServiceException.Of(live ? "Test sağlayıcısı canlı gönderimde kullanılamaz." : "Canlı sağlayıcı test akışında kullanılamaz.");
        if (provider is EDeliveryLocalDemo && tenant != EDeliveryLocalDemo.Tenant) throw EDeliveryServiceException.Of("Yerel simülasyon yalnız ayrı --demo alanında kullanılabilir.");
        this.store = store; this.provider = provider;
    }

    public EDeliveryRecord Prepare(EDocumentRecord draft, string xml)
    {
        if (draft == null || draft.State != "Hazır") throw EDeliveryServiceException.Of("Önce hazırlık merkezinden bir belgeyi Hazır olarak işaretleyin.");
        provider.ValidatePayload(draft.Kind, xml);
        var existing = store.Records.FirstOrDefault(x => x.DraftId == draft.Id && x.State != "Withdrawn" && x.State != "Rejected");
        if (existing != null) return WireJson.Clone(existing);
        var r = new EDeliveryRecord { Id = Guid.NewGuid().ToString("N"), DraftId = draft.Id, Kind = draft.Kind, Provider = provider.Id, IdempotencyKey = Guid.NewGuid().ToString("N"), UnsignedHash = WireJson.Hash(xml), CreatedUtc = DateTime.UtcNow };
        store.SavePayload(r.Id, xml);
        store.Save(r);
        return WireJson.Clone(r);
    }

    public EDeliveryRecord Send(string id)
    {
        var r = store.Find(id);
        if (r.State != "Queued") throw EDeliveryServiceException.Of("Yalnız kuyruktaki belge gönderilebilir.");
        string credential = store.Credential(), xml = store.Payload(id);
        r.State = "Sending"; store.Save(r);
        EDeliveryResult result;
        try { result = provider.Submit(r.IdempotencyKey, r.Kind, xml, credential); }
        catch (Exception ex) { r.State = "Unknown"; r.Message = ex.Message; store.Save(r); throw EDeliveryServiceException.Of("Gönderim sonucu belirsiz; durumu sorgulayın. " + ex.Message); }
        return Apply(r, result);
    }

    public EDeliveryRecord Query(string id)
    {
        var r = store.Find(id);
        if (!Open.Contains(r.State)) return WireJson.Clone(r);
        return Apply(r, provider.Query(r.IdempotencyKey, r.RemoteId, store.Credential()));
    }

    public EDeliveryRecord Archive(string id)
    {
        var r = store.Find(id);
        if (r.State != "Accepted") throw EDeliveryServiceException.Of("Yalnız kabul edilmiş belgenin özgün dosyası arşive alınır.");
        r.ArchiveHash = store.SaveArchive(r.Id, provider.DownloadOriginal(r.RemoteId, store.Credential()));
        store.Save(r);
        return WireJson.Clone(r);
    }

    EDeliveryRecord Apply(EDeliveryRecord r, EDeliveryResult result)
    {
        r.State = result != null && Known.Contains(result.State) ? result.State : "Unknown";
        if (result != null) { if (!string.IsNullOrEmpty(result.RemoteId)) r.RemoteId = result.RemoteId; r.Message = result.Message; }
        store.Save(r);
        return WireJson.Clone(r);
    }
}

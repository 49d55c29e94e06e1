/*
 * Runs each tenant's e-document delivery queue for each configured provider from the admin-only
 * queue page. EDocumentOp works out the provider, the queue record and the op, then hands send,
 * query and archive to an EDeliveryCoordinator and handles withdraw, local export and cancellation
 * against the provider itself. Every record it returns goes through Delivered, which audits it and
 * saves the server state. CancelResult is the single place that turns a provider's cancellation
 * answer into the record's CancelState. Refusals of the delivery flow come back as EDOC failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using SysaNix;

/// <summary>
/// The server's e-document delivery: each tenant's queue per provider (an EDeliveryStore under
/// Root\EDelivery, its secrets protected like the server's others) run by an EDeliveryCoordinator,
/// live for a live provider and in test mode for a sandbox one.
/// </summary>
public partial class BusinessServer
{
    /// <summary>The providers that this server delivers through; the server's start adds them before Start.</summary>
    public readonly List<IEDeliveryProvider> DeliveryProviders = new List<IEDeliveryProvider>();
    /// <summary>
    /// States in which a send or a cancellation is still open at the provider, so its outcome can
    /// still be asked for with a query.
    /// </summary>
    static readonly string[] OpenDelivery = { "Sending", "Unknown", "Pending" };
    /// <summary>The record that an op takes when the page names none: the oldest one that the op applies to.</summary>
    static readonly Dictionary<string, Func<EDeliveryRecord, bool>> DeliveryFits = new Dictionary<string, Func<EDeliveryRecord, bool>>
    {
        { "edoc-send", x => x.State == "Queued" }, { "edoc-withdraw", x => x.State == "Queued" }, { "edoc-query", x => OpenDelivery.Contains(x.State) },
        { "edoc-cancel", x => x.State == "Accepted" && x.CancelState == "None" }, { "edoc-cancel-query", x => OpenDelivery.Contains(x.CancelState) },
        { "edoc-archive", x => x.State == "Accepted" && x.ArchiveHash == null }, { "edoc-local-export", x => x.ArchiveHash != null }
    };

    /// <summary>
    /// A fresh store is built on every call, one per tenant and provider, under Root\EDelivery. Its
    /// secrets go through DPAPI with LocalMachine scope, which ties them to this machine rather
    /// than to one account.
    /// </summary>
    EDeliveryStore DeliveryStore(TenantRecord tenant, IEDeliveryProvider p)
    {
        return new EDeliveryStore(Path.Combine(Root, "EDelivery"), tenant.Id, p.Id, p.Sandbox, b => ProtectedData.Protect(b, null, DataProtectionScope.LocalMachine), b => ProtectedData.Unprotect(b, null, DataProtectionScope.LocalMachine));
    }
    /// <summary>
    /// Concatenates the records of every provider's store for the tenant. With no providers the
    /// array is empty.
    /// </summary>
    EDeliveryRecord[] Deliveries(TenantRecord tenant) { return DeliveryProviders.SelectMany(p => DeliveryStore(tenant, p).Records).ToArray(); }

    /// <summary>The ops of the delivery queue page; a refusal of the delivery flow answers EDOC with its message.</summary>
    ApiResponse EDocumentOp(ServerCall c)
    {
        var q = c.Request; c.RequireAdmin();
        // The note is null when at least one live provider exists. It differs when there are no
        // providers at all and when every provider is a sandbox one.
        if (q.Op == "edoc-info") return Ok(r => r.DeliveryInfo = new EDeliveryServiceInfo { Providers = DeliveryProviders.Select(p => p.Id).ToArray(), Records = Deliveries(c.Tenant), Note = DeliveryProviders.Count == 0 ? "\n\nBu sunucuda resmî e-belge sağlayıcı adaptörü yok; gerçek gönderim kapalı." : DeliveryProviders.All(p => p.Sandbox) ? "\n\nYalnız test sağlayıcısı var; resmî gönderim yapılmaz." : null });
        // Only edoc-prepare carries a payload; for every other op the empty Payload leaves its
        // fields null, so the provider id falls through to the request fields.
        var payload = q.Op == "edoc-prepare" && q.Payload != null ? WireJson.Decode<Payload>(q.Payload) : new Payload();
        // The provider is taken, in order, from the payload, then EDProvider, then DraftId;
        // failing those, it is the provider of the existing record whose Id equals EDJob (or
        // TaxNumber), searched across all providers.
        string id = payload.DeliveryProvider ?? q.EDProvider ?? q.DraftId ?? Deliveries(c.Tenant).Where(x => x.Id == (q.EDJob ?? q.TaxNumber)).Select(x => x.Provider).FirstOrDefault();
        var provider = DeliveryProviders.FirstOrDefault(p => p.Id == id);
        if (provider == null) return Fail("EDOC_PROVIDER", "Bu sunucuda yapılandırılmış e-belge sağlayıcısı yok; resmî gönderim yapılmaz.");
        try
        {
            var store = DeliveryStore(c.Tenant, provider);
            // Storing a credential demands a fresh password and second-factor proof and is done
            // before the licence check, so it works even while the licence is locked.
            if (q.Op == "edoc-credential") { RequireProof(c, q.Password, q.MfaCode); store.SetCredential(q.EDSecret); AddAudit(c, q.Op, provider.Id + ": erişim bilgisi kaydedildi"); Save(); return Ok(); }
            RequireLicense(c);
            // A test provider needs no real credential: like the local flow of the demo area, it gets a random one.
            if (provider.Sandbox && !store.HasCredential) store.SetCredential(WireJson.Random());
            // The last argument is true only for a live provider.
            var coordinator = new EDeliveryCoordinator(store, c.Tenant.Id, provider, !provider.Sandbox);
            // Prepare gets the tenant's draft whose Id matches DeliveryDraftId, or null when none
            // matches.
            if (q.Op == "edoc-prepare") return Delivered(c, coordinator.Prepare(c.Tenant.Data.EDocuments.FirstOrDefault(d => d.Id == payload.DeliveryDraftId), payload.DeliveryXml), null);
            Func<EDeliveryRecord, bool> fits;
            // DeliveryFits doubles as the list of ops handled below; any other op stops here.
            if (!DeliveryFits.TryGetValue(q.Op, out fits)) return Fail("UNKNOWN_OP", "Sunucu bu işlemi tanımıyor: " + q.Op + ". Ana sunucuyu da güncelleyin.");
            // With no job named, this picks the oldest record (by CreatedUtc) that the op applies
            // to; for example, edoc-send takes the oldest Queued record.
            string job = q.EDJob ?? q.TaxNumber ?? store.Records.Where(fits).OrderBy(x => x.CreatedUtc).Select(x => x.Id).FirstOrDefault();
            if (job == null) throw EDeliveryServiceException.Of("Bu işleme uygun kuyruk kaydı yok.");
            var record = store.Find(job);
            switch (q.Op)
            {
                case "edoc-send": return Delivered(c, coordinator.Send(job), null);
                case "edoc-query": return Delivered(c, coordinator.Query(job), null);
                case "edoc-archive": return Delivered(c, coordinator.Archive(job), null);
                case "edoc-local-export":
                    // A named job skips the automatic choice, so the op's own rule is checked
                    // again here.
                    if (!fits(record)) throw EDeliveryServiceException.Of("Önce özgün belgeyi arşive alın.");
                    return Delivered(c, record, store.Original(record));
                case "edoc-withdraw":
                    if (!fits(record)) throw EDeliveryServiceException.Of("Yalnız gönderilmemiş belge geri çekilebilir.");
                    // Withdrawing only changes the local record to Withdrawn; the provider is not
                    // called.
                    record.State = "Withdrawn"; store.Save(record); return Delivered(c, record, null);
            }
            // Only edoc-cancel and edoc-cancel-query get past the switch; both need the stored
            // credential.
            string credential = store.Credential();
            if (q.Op == "edoc-cancel")
            {
                if (!fits(record) || !provider.CanCancel(record.RemoteId, credential)) throw EDeliveryServiceException.Of("Bu belge için iptal talebi yapılamaz.");
                // The new key and the Sending state are saved before the provider is called, so an
                // interrupted call still leaves an open cancellation that edoc-cancel-query can
                // follow up.
                record.CancellationKey = Guid.NewGuid().ToString("N"); record.CancelState = "Sending"; store.Save(record);
                try { return CancelResult(c, store, record, provider.Cancel(record.CancellationKey, record.RemoteId, q.EDReason, credential)); }
                catch (Exception ex) { record.CancelState = "Unknown"; record.Message = ex.Message; store.Save(record); throw EDeliveryServiceException.Of("İptal sonucu belirsiz; durumu sorgulayın. " + ex.Message); }
            }
            // edoc-cancel-query asks the provider only while CancelState is open; otherwise it
            // returns the record unchanged.
            return fits(record) ? CancelResult(c, store, record, provider.QueryCancellation(record.CancellationKey, record.RemoteId, credential)) : Delivered(c, record, null);
        }
        catch (EDeliveryServiceException ex) { return Fail("EDOC", ex.Message); }
    }
    ApiResponse CancelResult(ServerCall c, EDeliveryStore store, EDeliveryRecord record, EDeliveryResult result)
    {
        // Any state outside this list, or no result at all, becomes Unknown. Unknown is still
        // open, so the cancellation can be queried again.
        record.CancelState = result != null && new[] { "Sending", "Unknown", "Pending", "Cancelled", "Rejected", "None" }.Contains(result.State) ? result.State : "Unknown";
        if (result != null) record.Message = result.Message;
        store.Save(record);
        return Delivered(c, record, null);
    }
    ApiResponse Delivered(ServerCall c, EDeliveryRecord record, byte[] file)
    {
        // Save persists the server state carrying this audit line; the record itself has already
        // been written through the store.
        AddAudit(c, c.Request.Op, record.Provider + " / " + record.DraftId + " / " + record.State + (record.CancelState == "None" ? "" : " / iptal " + record.CancelState)); Save();
        // The response carries what WireJson.Clone returns for the record, not the store's own
        // instance.
        var copy = WireJson.Clone(record);
        return Ok(r => { r.DeliveryRecord = copy; r.File = file; });
    }
}

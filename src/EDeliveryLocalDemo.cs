/*
 * Simulates a delivery provider entirely in memory. Submitted payloads are kept by idempotency
 * key, and cancellations by remote id. The remote id is derived from a hash of the key, so each
 * method maps between the two by recomputing Remote rather than storing the pair. Query, Cancel
 * and DownloadOriginal only find what an earlier Submit on the same instance stored, and
 * QueryCancellation reports Cancelled only after Cancel. All state is lost with the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SysaNix;

/// <summary>
/// The project's own local provider for the separate --demo area: it runs the delivery steps in
/// memory and contacts nothing. Nothing it answers is an official result.
/// </summary>
public sealed class EDeliveryLocalDemo : IEDeliveryProvider
{
    /// <summary>The only tenant that a coordinator lets use this provider.</summary>
    public const string Tenant = "__LOCAL_DEMO_ONLY__";
    readonly Dictionary<string, string> submitted = new Dictionary<string, string>();
    readonly HashSet<string> cancelled = new HashSet<string>();
    public string Id { get { return "LOCAL-DEMO"; } }
    public bool Sandbox { get { return true; } }
    /// <summary>
    /// Deterministic: the same key always yields the same id, namely the fixed prefix plus the
    /// first 16 characters of the hash.
    /// </summary>
    static string Remote(string key) { return "LOCAL-DEMO-" + WireJson.Hash(key).Substring(0, 16); }

    /// <summary>
    /// A null document Id or Kind becomes an empty attribute value.
    /// </summary>
    public string BuildPayload(EDocumentRecord document) { return new XElement("LOCAL-DEMO-NOT-OFFICIAL", new XAttribute("document", document.Id ?? ""), new XAttribute("kind", document.Kind ?? "")).ToString(); }
    public void ValidatePayload(string kind, string xml)
    {
        if (!BusinessData.EDocumentKinds.Contains(kind)) throw EDeliveryServiceException.Of("Belge türü tanınmıyor.");
        // The limit is 2,000,000 characters. Parsing only checks that the XML is well formed; any
        // parse error is rethrown as a service exception.
        if (string.IsNullOrWhiteSpace(xml) || xml.Length > 2000000) throw EDeliveryServiceException.Of("XML boş veya boyut sınırını aşıyor.");
        try { XDocument.Parse(xml); } catch (Exception) { throw EDeliveryServiceException.Of("XML okunamadı."); }
    }
    public EDeliveryResult Submit(string idempotencyKey, string kind, string xml, string credential)
    {
        // Only Submit checks the credential, and only for being non-empty.
        if (string.IsNullOrEmpty(credential)) throw EDeliveryServiceException.Of("Erişim bilgisi yok.");
        // A repeated Submit with the same key keeps the first XML and returns the same RemoteId.
        // Its state is still Pending.
        if (!submitted.ContainsKey(idempotencyKey)) submitted[idempotencyKey] = xml;
        return new EDeliveryResult { State = "Pending", RemoteId = Remote(idempotencyKey), Message = "Yerel simülasyon: alındı" };
    }
    public EDeliveryResult Query(string idempotencyKey, string remoteId, string credential)
    {
        // Accepted requires both a known key and a remoteId equal to that key's hash. Any other
        // combination answers Unknown instead of throwing.
        return submitted.ContainsKey(idempotencyKey) && Remote(idempotencyKey) == remoteId ? new EDeliveryResult { State = "Accepted", RemoteId = remoteId, Message = "Yerel simülasyon: kabul" } : new EDeliveryResult { State = "Unknown", RemoteId = remoteId, Message = "Yerel simülasyonda kayıt yok" };
    }
    /// <summary>
    /// Scans every stored key, recomputing each key's remote id. The result is true until that id
    /// has been cancelled once.
    /// </summary>
    public bool CanCancel(string remoteId, string credential) { return submitted.Keys.Any(k => Remote(k) == remoteId) && !cancelled.Contains(remoteId); }
    public EDeliveryResult Cancel(string cancellationKey, string remoteId, string reason, string credential)
    {
        // A second Cancel on the same id throws, because CanCancel has become false.
        if (!CanCancel(remoteId, credential)) throw EDeliveryServiceException.Of("Bu belge için iptal talebi yapılamaz.");
        cancelled.Add(remoteId); return new EDeliveryResult { State = "Pending", RemoteId = remoteId, Message = "Yerel simülasyon: iptal talebi alındı" };
    }
    public EDeliveryResult QueryCancellation(string cancellationKey, string remoteId, string credential) { return new EDeliveryResult { State = cancelled.Contains(remoteId) ? "Cancelled" : "None", RemoteId = remoteId }; }
    public byte[] DownloadOriginal(string remoteId, string credential)
    {
        var key = submitted.Keys.FirstOrDefault(k => Remote(k) == remoteId);
        if (key == null) throw EDeliveryServiceException.Of("Yerel simülasyonda özgün dosya yok.");
        // Returns the XML from the first Submit for that key, encoded as UTF-8.
        return Encoding.UTF8.GetBytes(submitted[key]);
    }
}

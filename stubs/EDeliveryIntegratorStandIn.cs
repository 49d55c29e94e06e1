// Stand-in for an e-document integrator's service (the outside provider that takes e-invoices to
// the tax authority), which can't be had here. It is NOT official and sends nothing anywhere: it
// keeps each submission in the folder it is given, answers Pending on submit and Accepted on query,
// takes cancellations and gives back the submitted XML as the original. Sandbox only.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using SysaNix;

public sealed class EDeliveryIntegratorStandIn : IEDeliveryProvider
{
    readonly string folder;
    public EDeliveryIntegratorStandIn(string folder) { this.folder = folder; Directory.CreateDirectory(folder); }
    public string Id { get { return "TEST-ENTEGRATOR"; } }
    public bool Sandbox { get { return true; } }
    static string Remote(string key) { return "TEST-" + WireJson.Hash(key).Substring(0, 16); }
    string Sent(string remoteId) { return Path.Combine(folder, WireJson.Hash(remoteId) + ".xml"); }
    string Cancelled(string remoteId) { return Sent(remoteId) + ".iptal"; }

    public string BuildPayload(EDocumentRecord document) { throw EDeliveryServiceException.Of("Bu sağlayıcı imzasız XML'i hazırlık merkezinden alır."); }
    public void ValidatePayload(string kind, string xml)
    {
        if (!BusinessData.EDocumentKinds.Contains(kind)) throw EDeliveryServiceException.Of("Belge türü tanınmıyor.");
        if (string.IsNullOrWhiteSpace(xml)) throw EDeliveryServiceException.Of("XML boş.");
        try { XDocument.Parse(xml); } catch (Exception) { throw EDeliveryServiceException.Of("XML okunamadı."); }
    }
    public EDeliveryResult Submit(string idempotencyKey, string kind, string xml, string credential)
    {
        if (string.IsNullOrEmpty(credential)) throw EDeliveryServiceException.Of("Erişim bilgisi yok.");
        string remote = Remote(idempotencyKey);
        if (!File.Exists(Sent(remote))) File.WriteAllBytes(Sent(remote), Encoding.UTF8.GetBytes(xml));
        return new EDeliveryResult { State = "Pending", RemoteId = remote, Message = "Test entegratörü: alındı" };
    }
    public EDeliveryResult Query(string idempotencyKey, string remoteId, string credential)
    {
        string remote = remoteId ?? Remote(idempotencyKey);
        return File.Exists(Sent(remote)) ? new EDeliveryResult { State = "Accepted", RemoteId = remote, Message = "Test entegratörü: kabul" } : new EDeliveryResult { State = "Unknown", RemoteId = remote, Message = "Test entegratöründe kayıt yok" };
    }
    public bool CanCancel(string remoteId, string credential) { return File.Exists(Sent(remoteId)) && !File.Exists(Cancelled(remoteId)); }
    public EDeliveryResult Cancel(string cancellationKey, string remoteId, string reason, string credential)
    {
        if (!CanCancel(remoteId, credential)) throw EDeliveryServiceException.Of("Bu belge için iptal talebi yapılamaz.");
        File.WriteAllBytes(Cancelled(remoteId), Encoding.UTF8.GetBytes(cancellationKey + "\n" + reason));
        return new EDeliveryResult { State = "Pending", RemoteId = remoteId, Message = "Test entegratörü: iptal talebi alındı" };
    }
    public EDeliveryResult QueryCancellation(string cancellationKey, string remoteId, string credential) { return new EDeliveryResult { State = File.Exists(Cancelled(remoteId)) ? "Cancelled" : "None", RemoteId = remoteId }; }
    public byte[] DownloadOriginal(string remoteId, string credential)
    {
        if (!File.Exists(Sent(remoteId))) throw EDeliveryServiceException.Of("Test entegratöründe özgün dosya yok.");
        return File.ReadAllBytes(Sent(remoteId));
    }
}

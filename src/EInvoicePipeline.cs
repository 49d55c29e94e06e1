/*
 * Signs an unsigned e-document XML through a caller-supplied adapter and returns the result only
 * after the same adapter verifies it. SignAndVerify checks the adapter, its support for the
 * document kind, the certificate's private key, validity window and digital-signature key usage,
 * and the input size before calling Sign, so any failed check throws before signing. The classes
 * below are plain records for issuer settings, parties, documents and document events, with
 * strings defaulting to empty or to initial state labels.
 */
using SysaNix;
using System;
using System.Security.Cryptography.X509Certificates;

/// <summary>Provider and format adapters sign outside this class. The pipeline never fabricates signatures and blocks before GİB submission when evidence is missing.</summary>
public static class EInvoiceSigningPipeline
{
    /// <summary>
    /// Throws InvalidOperationException or ArgumentException at the first failed check, so a caller
    /// gets either a non-blank verified string of at most 4,000,000 characters or an exception,
    /// never a partial result.
    /// </summary>
    public static string SignAndVerify(IEInvoiceSignatureAdapter adapter, string documentKind, string immutableUnsignedXml, X509Certificate2 certificate)
    {
        if (adapter == null) throw new InvalidOperationException("Sağlayıcıya ve GİB belge türüne özel imza adaptörü bağlı değil.");
        if (string.IsNullOrWhiteSpace(adapter.Id) || !adapter.Supports(documentKind)) throw new InvalidOperationException("İmza adaptörü bu belge türünü desteklemiyor.");
        if (certificate == null || !certificate.HasPrivateKey) throw new InvalidOperationException("Bu Windows hesabında özel anahtar erişimi olan sertifika seçilmedi.");
        // Both bounds are inclusive: a certificate is accepted at exactly NotBefore or NotAfter
        // and rejected a tick outside either one.
        if (DateTime.Now < certificate.NotBefore || DateTime.Now > certificate.NotAfter) throw new InvalidOperationException("Sertifikanın geçerlilik süresi uygun değil.");
        bool digitalSignature = false;
        // Any KeyUsage extension with the DigitalSignature bit sets the flag, so a certificate
        // with no KeyUsage extension at all is rejected.
        foreach (var x in certificate.Extensions) { var k = x as X509KeyUsageExtension; if (k != null && (k.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0) digitalSignature = true; }
        if (!digitalSignature) throw new InvalidOperationException("Sertifika dijital imza kullanım amacı taşımıyor.");
        // Input is capped at 2,000,000 characters and the signed output at 4,000,000.
        if (string.IsNullOrWhiteSpace(immutableUnsignedXml) || immutableUnsignedXml.Length > 2000000) throw new ArgumentException("İmzalanacak XML boş veya boyut sınırını aşıyor.");
        var signed = adapter.Sign(documentKind, immutableUnsignedXml, certificate);
        // Verification uses the same adapter that signed, and a blank, oversized or unverified
        // result throws instead of being returned.
        if (string.IsNullOrWhiteSpace(signed) || signed.Length > 4000000 || !adapter.Verify(documentKind, signed)) throw new InvalidOperationException("İmza çıktısı doğrulanamadı; belge gönderime açılmadı.");
        return signed;
    }
}

public sealed class EDocumentSettings { public string GivenName = "", FamilyName = "", LegalName = "", TaxNumber = "", TaxOffice = "", Address = "", City = "", District = "", ProviderName = ""; }
public sealed class EDocumentParty { public string Name, TaxNumber, TaxOffice, Address, City, District; }
/// <summary>
/// State starts as the draft label and SourceType as the sales label, while Id, Kind and the
/// snapshot strings stay null until assigned.
/// </summary>
public sealed class EDocumentRecord
{
    public string Id, Kind, Source, Snapshot, PartySnapshot, SettingsSnapshot;
    public string SourceType = "Satış", BuyerGivenName = "", BuyerFamilyName = "";
    public string State = "Taslak", Note = "", ShipmentAddress = "", Vehicle = "", Driver = "";
    public string ZeroTaxCode = "", ZeroTaxReason = "";
    public DateTime CreatedUtc, ShipmentUtc, ReadyUtc;
    public UblDraftMetadata Ubl = new UblDraftMetadata();
}
public sealed class EDocumentEvent { public string Id, Document, Action, Actor; public DateTime Utc; }

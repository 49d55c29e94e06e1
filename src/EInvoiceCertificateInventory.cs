using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

/// <summary>A certificate in the current Windows user's personal store, as the certificate check lists it.</summary>
public sealed class EInvoiceCertificateCandidate
{
    public string Subject, Issuer, Thumbprint, Readiness;
    public DateTime NotBefore, NotAfter;
    public bool HasPrivateKey, AllowsDigitalSignature;
}

/// <summary>Reads the current user's personal certificate store, read only: no key, PIN or file is copied.</summary>
public static class EInvoiceCertificateInventory
{
    public static EInvoiceCertificateCandidate[] CurrentUserCandidates()
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        try
        {
            return store.Certificates.Cast<X509Certificate2>().Select(c =>
            {
                // The same rule as the signing pipeline: any KeyUsage extension with DigitalSignature.
                bool sign = c.Extensions.OfType<X509KeyUsageExtension>().Any(k => (k.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0);
                bool valid = DateTime.Now >= c.NotBefore && DateTime.Now <= c.NotAfter;
                return new EInvoiceCertificateCandidate
                {
                    Subject = c.Subject, Issuer = c.Issuer, Thumbprint = c.Thumbprint, NotBefore = c.NotBefore, NotAfter = c.NotAfter, HasPrivateKey = c.HasPrivateKey, AllowsDigitalSignature = sign,
                    Readiness = !valid ? "Geçerlilik süresi dışında" : !c.HasPrivateKey ? "Özel anahtar erişimi yok" : !sign ? "Dijital imza kullanım amacı yok" : "Aday (sağlayıcı testi gerekli)"
                };
            }).OrderByDescending(x => x.NotAfter).ToArray();
        }
        finally { store.Close(); }
    }
}

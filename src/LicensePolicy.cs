using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Signed licences (.ytlicense): the owner tool signs a LicenseGrant with its RSA key, the server
/// verifies it against the issuer's public key (issuer-public.xml). RSA / SHA-256 / PKCS#1.
/// </summary>
public static class LicensePolicy
{
    /// <summary>Prefixed to the signed bytes, so a licence signature can pass for no other data signed with the same key.</summary>
    const string Domain = "SysaNix.License.v1\n";
    /// <summary>The modules a licence can enable: the groups of the client's navigation tree.</summary>
    public static readonly IReadOnlyList<string> Modules = new[] { "Günlük işlemler", "Ticari işlemler", "Finans ve muhasebe", "Operasyon", "Yönetim" };

    public static void Validate(LicenseGrant g)
    {
        if (g == null || string.IsNullOrWhiteSpace(g.Id) || string.IsNullOrWhiteSpace(g.Tenant) || g.Tenant.Length > 60 || string.IsNullOrWhiteSpace(g.IssuedTo) || g.IssuedTo.Length > 200 || g.Modules == null || g.Modules.Count == 0)
            throw new InvalidDataException("İşletme kodu, müşteri adı ve en az bir modül girin.");
        if (g.MaxActiveUsers < 0) throw new InvalidDataException("Kullanıcı hakkı negatif olamaz.");
        if (g.Modules.Any(m => !Modules.Contains(m)) || g.Modules.Distinct().Count() != g.Modules.Count) throw new InvalidDataException("Lisansta tanınmayan modül var.");
        if (g.EndsUtc.HasValue && g.EndsUtc.Value.ToUniversalTime() <= g.StartsUtc.ToUniversalTime()) throw new InvalidDataException("Lisans bitişi başlangıçtan sonra olmalı.");
    }

    public static SignedLicense Sign(LicenseGrant grant, RSA key)
    {
        Validate(grant);
        if (key == null || key.KeySize < 2048) throw new ArgumentException("İmza anahtarı en az 2048 bit RSA olmalı.");
        string json = WireJson.Encode(grant);
        return new SignedLicense { Payload = json, Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Domain + json), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
    }

    /// <summary>Checks the signature against the issuer's public key and only then decodes and checks the grant.</summary>
    public static LicenseGrant Verify(SignedLicense signed, string issuerPublicKey)
    {
        if (signed == null || signed.Payload == null || signed.Payload.Length > 60000 || signed.Signature == null || signed.Signature.Length > 2000)
            throw new InvalidDataException("Lisans dosyası geçersiz.");
        using (RSA key = RSA.Create())
        {
            key.FromXmlString(NormalizePublicKey(issuerPublicKey));
            byte[] sig;
            try { sig = Convert.FromBase64String(signed.Signature); } catch (FormatException) { throw new InvalidDataException("Lisans imzası doğrulanamadı."); }
            if (sig.Length != key.KeySize / 8 || !key.VerifyData(Encoding.UTF8.GetBytes(Domain + signed.Payload), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new InvalidDataException("Lisans imzası doğrulanamadı.");
        }
        var grant = BackupCompatibility.Decode<LicenseGrant>(signed.Payload);
        Validate(grant);
        return grant;
    }

    /// <summary>
    /// The public half only, in the one XML form that RSA writes: private parts and whitespace are
    /// dropped, so the same key always gives the same text and fingerprint.
    /// </summary>
    public static string NormalizePublicKey(string publicKey)
    {
        if (string.IsNullOrWhiteSpace(publicKey) || publicKey.Length > 20000) throw new InvalidDataException("Yayıncı anahtarı geçersiz.");
        using (RSA key = RSA.Create())
        {
            try { key.FromXmlString(publicKey.Trim()); } catch (Exception) { throw new InvalidDataException("Yayıncı anahtarı geçersiz."); }
            if (key.KeySize < 2048) throw new InvalidDataException("Yayıncı anahtarı en az 2048 bit olmalı.");
            return key.ToXmlString(false);
        }
    }

    /// <summary>SHA-256 of the normalized public key: 64 hex digits.</summary>
    public static string Fingerprint(string publicKey) { return WireJson.Hash(NormalizePublicKey(publicKey)); }
}

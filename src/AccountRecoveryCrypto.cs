/*
 * Issues and checks RSA-signed account recovery authorizations. Sign validates a challenge,
 * rejects it if expired or bound to a different issuer key fingerprint, serializes it to JSON and
 * signs the domain prefix plus that JSON with SHA-256 and PKCS#1 v1.5 padding. Verify checks the
 * signature against a public key before decoding the payload and validating it again. Validate is
 * the shared rule set for both directions.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public class RecoveryChallenge
{
    public int Version;
    public string Tenant;
    public string Account;
    public string Nonce;
    public string Instance;
    public string IssuerFingerprint;
    public string CredentialDigest;
    public string UserState;
    public DateTime ExpiresUtc;
}

public class RecoveryPending
{
    public RecoveryChallenge Challenge;
    public string Salt;
    public string Hash;
}

public class RecoveryAuthorization
{
    public string Payload;
    public string Signature;
}

public static class RecoverySignatures
{
    /// <summary>
    /// Prepended to the JSON both when signing and when verifying; both sides need the identical
    /// prefix, trailing newline included, or verification fails.
    /// </summary>
    const string Domain = "SysaNix.AccountRecovery.v1\n";
    public static void Validate(RecoveryChallenge c)
    {
        // Requires version 1, a non-blank tenant and account of at most 60 characters, a nonce of
        // exactly 64 hex digits, an instance of at most 100 characters, a set expiry, a
        // 64-character issuer fingerprint, and a non-blank digest and user state; any miss throws.
        if (c == null || c.Version != 1 || string.IsNullOrWhiteSpace(c.Tenant) ||
            c.Tenant.Length > 60 || string.IsNullOrWhiteSpace(c.Account) ||
            c.Account.Length > 60 || c.Nonce == null || c.Nonce.Length != 64 ||
            c.Nonce.Any(x => !Uri.IsHexDigit(x)) || string.IsNullOrWhiteSpace(c.Instance) ||
            c.Instance.Length > 100 || c.ExpiresUtc == default(DateTime) ||
            c.IssuerFingerprint == null || c.IssuerFingerprint.Length != 64 ||
            string.IsNullOrWhiteSpace(c.CredentialDigest) || string.IsNullOrWhiteSpace(c.UserState))
            throw new InvalidDataException("Kurtarma talebi geçersiz.");
    }

    public static RecoveryAuthorization Sign(RecoveryChallenge c, RSA key)
    {
        Validate(c);
        if (c.ExpiresUtc.ToUniversalTime() < DateTime.UtcNow)
            throw new ArgumentException("Kurtarma talebi süresi doldu; müşteri yeni talep oluşturmalı.");
        // The fingerprint is taken from the public half of the signing key, so only the issuer
        // named in the challenge can sign it.
        if (LicensePolicy.Fingerprint(key.ToXmlString(false)) != c.IssuerFingerprint)
            throw new ArgumentException("Bu talep başka bir yayıncının kurtarma anahtarını gerektiriyor.");
        // Payload carries this exact JSON, and verifiers hash it unchanged.
        string json = WireJson.Encode(c);
        byte[] data = Encoding.UTF8.GetBytes(Domain + json);
        return new RecoveryAuthorization
        {
            Payload = json,
            Signature = Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        };
    }

    public static RecoveryChallenge Verify(RecoveryAuthorization token, string publicKey)
    {
        // Size caps are checked before any base64 decoding or RSA work.
        if (token == null || token.Payload == null || token.Payload.Length > 4000 ||
            token.Signature == null || token.Signature.Length > 2000)
            throw new ArgumentException("Kurtarma izni geçersiz.");
        using (RSA key = RSA.Create())
        {
            key.FromXmlString(LicensePolicy.NormalizePublicKey(publicKey));
            byte[] sig = Convert.FromBase64String(token.Signature);
            // The signature length must equal the modulus size, for example 256 bytes for a
            // 2048-bit key.
            if (sig.Length != key.KeySize / 8 || !key.VerifyData(
                Encoding.UTF8.GetBytes(Domain + token.Payload), sig,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                throw new ArgumentException("Yetkili kurtarma imzası doğrulanamadı.");
        }
        // Decoding runs only after the signature has been verified.
        RecoveryChallenge c = BackupCompatibility.Decode<RecoveryChallenge>(token.Payload);
        Validate(c);
        return c;
    }
}

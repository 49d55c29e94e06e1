using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The owner's private signing key: signing-key.bin in the key folder, protected for the current
/// Windows user, created once and reused. issuer-public.xml beside it is the public half given to customers.
/// </summary>
public static class OwnerSigningKey
{
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SysaNix.OwnerSigningKey.v1");
    public static RSA OpenOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "signing-key.bin"), issuer = Path.Combine(folder, "issuer-public.xml");
        var key = new RSACryptoServiceProvider(3072);
        key.PersistKeyInCsp = false;
        try
        {
            if (File.Exists(file))
            {
                byte[] plain;
                try { plain = ProtectedData.Unprotect(ArchiveFile.ReadFile(file), Entropy, DataProtectionScope.CurrentUser); }
                catch (CryptographicException) { throw new InvalidDataException("İmza anahtarı bu Windows kullanıcısında açılamadı: " + file); }
                key.FromXmlString(Encoding.UTF8.GetString(plain));
                if (key.PublicOnly) throw new InvalidDataException("İmza anahtarı dosyası özel anahtar içermiyor: " + file);
            }
            else ArchiveFile.AtomicWrite(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.ToXmlString(true)), Entropy, DataProtectionScope.CurrentUser));
            if (!File.Exists(issuer)) ArchiveFile.AtomicWrite(issuer, Encoding.UTF8.GetBytes(key.ToXmlString(false)));
            return key;
        }
        catch { key.Dispose(); throw; }
    }
}

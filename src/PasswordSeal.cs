/*
 * Seal and Open are exact inverses, and both use Keys to get the two keys from the password, the
 * salt and the round count. Seal draws a new random salt and IV on every call, so sealing the same
 * bytes twice gives different text. Open takes the salt and the round count from the envelope, not
 * from the constant, within fixed limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Sealing with a password: PBKDF2-SHA256 (210000 rounds) gives an AES-256 key and an HMAC key; the
/// text form is JSON of the format name, salt and IV | AES-256-CBC | HMAC-SHA256. A wrong password
/// or a changed file fails the HMAC check before any decryption.
/// </summary>
public static class PasswordSeal
{
    const int Rounds = 210000;
    sealed class Envelope { public string Format, Salt, Sealed; public int Rounds; }
    public static string Seal(byte[] plain, string password, string format)
    {
        // A new 16-byte salt for each seal means the same password gives new keys for every file.
        var salt = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        byte[] enc, mac; Keys(password, salt, Rounds, out enc, out mac);
        using (var aes = Aes.Create())
        {
            aes.Key = enc; aes.GenerateIV(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            byte[] cipher; using (var e = aes.CreateEncryptor()) cipher = e.TransformFinalBlock(plain, 0, plain.Length);
            // The tag covers the UTF-8 format name followed by the IV and the ciphertext. A file
            // sealed under another format name therefore fails the check in Open even if the bytes
            // are otherwise intact.
            var body = aes.IV.Concat(cipher).ToArray(); byte[] tag; using (var h = new HMACSHA256(mac)) tag = h.ComputeHash(Encoding.UTF8.GetBytes(format).Concat(body).ToArray());
            return WireJson.Encode(new Envelope { Format = format, Rounds = Rounds, Salt = Convert.ToBase64String(salt), Sealed = Convert.ToBase64String(body.Concat(tag).ToArray()) });
        }
    }
    public static byte[] Open(string text, string password, string format)
    {
        if (text == null || text.Length > ServerWire.MaxFrame) throw new InvalidDataException("Dosya okunamadı.");
        var env = BackupCompatibility.Decode<Envelope>(text);
        // The round count read from the file must be between 100000 and 5000000. A malformed
        // base64 Salt or Sealed value throws FormatException in the lines that follow.
        if (env.Format != format || env.Rounds < 100000 || env.Rounds > 5000000 || env.Salt == null || env.Sealed == null) throw new InvalidDataException("Dosya bu türde değil veya bozuk.");
        byte[] data = Convert.FromBase64String(env.Sealed), enc, mac;
        // The minimum is a 16-byte IV, one 16-byte AES block and a 32-byte tag.
        if (data.Length < 16 + 16 + 32) throw new InvalidDataException("Dosya bozuk.");
        Keys(password ?? "", Convert.FromBase64String(env.Salt), env.Rounds, out enc, out mac);
        int body = data.Length - 32; byte[] expected; using (var h = new HMACSHA256(mac)) expected = h.ComputeHash(Encoding.UTF8.GetBytes(format).Concat(data.Take(body)).ToArray());
        // All 32 tag bytes are always compared; differences are ORed together rather than returned
        // at the first mismatch.
        int diff = 0; for (int i = 0; i < 32; i++) diff |= expected[i] ^ data[body + i];
        if (diff != 0) throw new CryptographicException("Parola hatalı veya dosya değiştirilmiş.");
        using (var aes = Aes.Create())
        {
            aes.Key = enc; aes.IV = data.Take(16).ToArray(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            // Only the bytes between the IV and the tag are decrypted: offset 16, length body
            // minus 16.
            using (var d = aes.CreateDecryptor()) return d.TransformFinalBlock(data, 16, body - 16);
        }
    }
    static void Keys(string password, byte[] salt, int rounds, out byte[] enc, out byte[] mac)
    {
        // 64 derived bytes are split in two: the first 32 are the AES key and the last 32 are the
        // HMAC key. A null password is treated as empty.
        using (var kdf = new Rfc2898DeriveBytes(password ?? "", salt, rounds, HashAlgorithmName.SHA256)) { var k = kdf.GetBytes(64); enc = k.Take(32).ToArray(); mac = k.Skip(32).ToArray(); }
    }
}

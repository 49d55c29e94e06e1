using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

/// <summary>
/// The server's own TLS certificate: a self-signed RSA 2048 / SHA-256 X.509 v3 certificate written
/// here in DER, because no certificate authority is involved — clients trust it by the fingerprint
/// that connection.json pins. Kept in the server root as PKCS#12 protected for this machine.
/// </summary>
public static class ServerCertificate
{
    public const string FileName = "tls-certificate.bin";

    public static X509Certificate2 Create(string subject)
    {
        // Under Mono about one new key in seventy loses its private half on the way into PKCS#12; such a key is made again.
        X509Certificate2 made;
        do made = WithNewKey(subject); while (!made.HasPrivateKey);
        return made;
    }
    static X509Certificate2 WithNewKey(string subject)
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            var p = rsa.ExportParameters(false);
            var algorithm = Der(0x30, Oid(0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 1, 1, 11), new byte[] { 5, 0 });
            var name = Der(0x30, Der(0x31, Der(0x30, Oid(0x55, 4, 3), Der(0x0c, Encoding.UTF8.GetBytes(subject)))));
            var serial = new byte[16]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial); serial[0] &= 0x7f; serial[0] |= 0x01;
            var key = Der(0x30, Der(0x30, Oid(0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 1, 1, 1), new byte[] { 5, 0 }), Der(3, new byte[] { 0 }, Der(0x30, Integer(p.Modulus), Integer(p.Exponent))));
            var validity = Der(0x30, Time(DateTime.UtcNow.AddDays(-1)), Time(DateTime.UtcNow.AddYears(20)));
            var body = Der(0x30, Der(0xa0, Integer(new byte[] { 2 })), Integer(serial), algorithm, name, validity, name, key);
            var signature = rsa.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = new X509Certificate2(Der(0x30, body, algorithm, Der(3, new byte[] { 0 }, signature)));
            using (var withKey = certificate.CopyWithPrivateKey(rsa)) return new X509Certificate2(withKey.Export(X509ContentType.Pkcs12, ""), "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
        }
    }
    public static void Save(X509Certificate2 certificate, string root)
    {
        var bytes = ProtectedData.Protect(certificate.Export(X509ContentType.Pkcs12, ""), null, DataProtectionScope.LocalMachine);
        Directory.CreateDirectory(root); ArchiveFile.AtomicWrite(Path.Combine(root, FileName), bytes);
    }
    public static X509Certificate2 Load(string root)
    {
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(root, FileName)), null, DataProtectionScope.LocalMachine);
        return new X509Certificate2(bytes, "", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
    }

    static byte[] Der(byte tag, params byte[][] parts)
    {
        var content = new MemoryStream(); foreach (var part in parts) content.Write(part, 0, part.Length);
        var b = content.ToArray(); var o = new MemoryStream(); o.WriteByte(tag);
        if (b.Length < 128) o.WriteByte((byte)b.Length);
        else { var length = new List<byte>(); for (int n = b.Length; n > 0; n >>= 8) length.Insert(0, (byte)(n & 0xff)); o.WriteByte((byte)(0x80 | length.Count)); o.Write(length.ToArray(), 0, length.Count); }
        o.Write(b, 0, b.Length); return o.ToArray();
    }
    static byte[] Oid(params byte[] encoded) { return Der(6, encoded); }
    /// <summary>A positive DER INTEGER from big-endian bytes: leading zeros dropped, one added when the top bit is set.</summary>
    static byte[] Integer(byte[] value)
    {
        int i = 0; while (i < value.Length - 1 && value[i] == 0) i++;
        var v = new byte[value.Length - i + ((value[i] & 0x80) != 0 ? 1 : 0)];
        Array.Copy(value, i, v, v.Length - (value.Length - i), value.Length - i);
        return Der(2, v);
    }
    static byte[] Time(DateTime utc) { return utc.Year < 2050 ? Der(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "Z")) : Der(0x18, Encoding.ASCII.GetBytes(utc.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "Z")); }
}

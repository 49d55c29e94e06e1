/*
 * Turns a BusinessMigration into a password-sealed file and back. Write encodes it as JSON, seals
 * the UTF-8 bytes under the fixed format name and returns the envelope text as UTF-8. Read undoes
 * each step, and rejects an empty blob and any FormatVersion other than 1.
 */
using System.IO;
using System.Text;

/// <summary>The full migration file (.ytmove): a BusinessMigration sealed with the migration password.</summary>
public static class MigrationCrypto
{
    const string Format = "SysaNix.Migration.v1";
    public static byte[] Write(BusinessMigration migration, string password) { return Encoding.UTF8.GetBytes(PasswordSeal.Seal(Encoding.UTF8.GetBytes(WireJson.Encode(migration)), password, Format)); }
    public static BusinessMigration Read(byte[] blob, string password)
    {
        if (blob == null || blob.Length == 0) throw new InvalidDataException("Taşıma dosyası boş.");
        var m = BackupCompatibility.Decode<BusinessMigration>(Encoding.UTF8.GetString(PasswordSeal.Open(Encoding.UTF8.GetString(blob), password, Format)));
        if (m.FormatVersion != 1) throw new InvalidDataException("Taşıma dosyasının sürümü desteklenmiyor.");
        return m;
    }
}

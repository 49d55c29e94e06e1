using System;
using System.IO;

/// <summary>Reads JSON files that other versions wrote (requests, permits, backups): a leading byte-order mark and surrounding blanks are ignored, an empty result is refused.</summary>
public static class BackupCompatibility
{
    public static T Decode<T>(string json) where T : class
    {
        if (json == null) throw new InvalidDataException("Dosya boş.");
        T value = WireJson.Decode<T>(json.Trim().TrimStart('\uFEFF'));
        if (value == null) throw new InvalidDataException("Dosya okunamadı.");
        return value;
    }
}

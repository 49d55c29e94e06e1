using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// The one JSON form of the program: what is sent to the server, saved in the trial area's file, hashed and copied.
/// Dates keep their kind on the way back, so a business day stays the same day after a copy.
/// </summary>
public static class WireJson
{
    static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind, NullValueHandling = NullValueHandling.Include, ObjectCreationHandling = ObjectCreationHandling.Replace, MaxDepth = 64 };
    public static string Encode(object value) { return JsonConvert.SerializeObject(value, Formatting.None, Settings); }
    public static T Decode<T>(string json) { if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Boş veri okunamaz."); return JsonConvert.DeserializeObject<T>(json, Settings); }
    public static T Clone<T>(T value) { return value == null ? default(T) : Decode<T>(Encode(value)); }
    /// <summary>SHA-256 of the text, as 64 lower-case hex digits.</summary>
    public static string Hash(string text) { using (var sha = SHA256.Create()) { var b = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")); var s = new StringBuilder(64); foreach (var x in b) s.Append(x.ToString("x2")); return s.ToString(); } }
    /// <summary>32 random bytes in Base64: ids, salts and nonces.</summary>
    public static string Random() { var b = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return Convert.ToBase64String(b); }
}

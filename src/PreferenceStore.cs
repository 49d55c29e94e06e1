using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
/// <summary>A remembered date range of a page (its "range:" preference).</summary>
public sealed class RangePreference { public DateTime From, To; }
/// <summary>
/// One user's choices on this computer (filters, printers and paper, grid layouts, retail options):
/// each key holds its value as WireJson, the whole set protected for the current user in one file.
/// A failed write leaves the previous file and is told by LastError.
/// </summary>
public sealed class PreferenceStore {
 static readonly byte[] entropy = Encoding.UTF8.GetBytes("SysaNix.Preferences.v1");
 readonly string path;
 public string LastError { get; private set; }
 /// <summary>The last read set, kept while the file's time and length stay the same (decrypting on every read is slow).</summary>
 Dictionary<string, string> cache; DateTime cacheTime; long cacheLength = -1;
 public PreferenceStore(string file) { path = file; }
 /// <summary>All keys and their JSON; an unreadable file reads as empty.</summary>
 public Dictionary<string, string> Snapshot() {
  try {
   var info = new FileInfo(path);
   if (!info.Exists) return new Dictionary<string, string>();
   if (cache == null || info.LastWriteTimeUtc != cacheTime || info.Length != cacheLength) {
    cache = WireJson.Decode<Dictionary<string, string>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser))) ?? new Dictionary<string, string>();
    cacheTime = info.LastWriteTimeUtc; cacheLength = info.Length;
   }
   return new Dictionary<string, string>(cache);
  } catch (Exception ex) { LastError = ex.Message; cache = null; return new Dictionary<string, string>(); }
 }
 public T Get<T>(string key) {
  string json;
  if (!Snapshot().TryGetValue(key, out json) || json == null) return default(T);
  try { return WireJson.Decode<T>(json); } catch (Exception ex) { LastError = ex.Message; return default(T); }
 }
 public bool Set<T>(string key, T value) {
  try { var all = Snapshot(); all[key] = WireJson.Encode(value); ReplaceAll(all); return true; }
  catch (Exception ex) { LastError = ex.Message; return false; }
 }
 /// <summary>Kept on this computer only, like every value of this store.</summary>
 public bool SetLocal<T>(string key, T value) { return Set(key, value); }
 /// <summary>Set that throws where it can't write.</summary>
 public void Put<T>(string key, T value) { if (!Set(key, value)) throw new IOException(LastError); }
 /// <summary>Writes the whole set in place of the file's.</summary>
 public void ReplaceAll(Dictionary<string, string> values) {
  byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(values ?? new Dictionary<string, string>())), entropy, DataProtectionScope.CurrentUser);
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  string tmp = path + ".tmp";
  try { File.WriteAllBytes(tmp, data); if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); LastError = null; cache = null; }
  finally { if (File.Exists(tmp)) File.Delete(tmp); }
 }
}

/*
 * Keeps a remembered login in one file encrypted with Windows DPAPI for the current user. Save
 * writes a temporary file and then swaps it into place. Load returns the login only if it
 * decrypts, has not expired, and was saved for the same connection profile; any other outcome
 * deletes the file.
 */
using System; using System.IO; using System.Security.Cryptography; using System.Text;

public sealed class RememberedAccess { public string Id, Hash, User; public int Version; public DateTime StartedUtc, ExpiresUtc; }
public sealed class RememberedLoginFile { public ConnectionProfile Profile; public string Token, Name; public DateTime ExpiresUtc; }

public sealed class RememberedLoginStore {
 /// <summary>
 /// The same bytes must be passed to both Protect and Unprotect, otherwise unprotecting fails and
 /// Load clears the file.
 /// </summary>
 static readonly byte[] entropy = Encoding.UTF8.GetBytes("SysaNix.RememberedLogin.v1");
 readonly string path;
 public RememberedLoginStore(string file) { path=file; }
 public void Save(RememberedLoginFile value) {
  byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(WireJson.Encode(value)),entropy,DataProtectionScope.CurrentUser);
  Directory.CreateDirectory(Path.GetDirectoryName(path));
  // Replacing an existing file, or moving into an empty path, avoids leaving a half-written login
  // behind. The finally block removes the temp file if writing or swapping fails.
  string tmp=path+".tmp"; try { File.WriteAllBytes(tmp,data); if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path); }
  finally { if(File.Exists(tmp)) File.Delete(tmp); }
 }
 public RememberedLoginFile Load(ConnectionProfile profile) {
  if(!File.Exists(path)) return null;
  try {
   // Files over 20000 bytes are treated as invalid before decryption, so the catch below deletes
   // them.
   if(new FileInfo(path).Length>20000L) throw new InvalidDataException();
   var v=WireJson.Decode<RememberedLoginFile>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),entropy,DataProtectionScope.CurrentUser)));
   // Expiry is compared in UTC. A null token, a token longer than 200 characters, or a different
   // profile all lead to the catch block, which clears the file.
   if(v==null||v.Profile==null||v.ExpiresUtc<=DateTime.UtcNow||v.Token==null||v.Token.Length>200||!Same(v.Profile,profile)) throw new InvalidDataException();
   return v;
  } catch { Clear(); return null; }
 }
 /// <summary>
 /// Host and fingerprint are compared case-insensitively, while port and tenant must match exactly.
 /// A null b never matches.
 /// </summary>
 static bool Same(ConnectionProfile a, ConnectionProfile b) { return b!=null&&string.Equals(a.Host,b.Host,StringComparison.OrdinalIgnoreCase)&&a.Port==b.Port&&a.Tenant==b.Tenant&&string.Equals(a.Fingerprint,b.Fingerprint,StringComparison.OrdinalIgnoreCase); }
 public void Clear() { if(File.Exists(path)) File.Delete(path); }
 /// <summary>True when compromised-fingerprints.txt beside the stored login lists this server identity, one a line.</summary>
 public bool IsFingerprintCompromised(string fingerprint) { string f=Path.Combine(Path.GetDirectoryName(path),"compromised-fingerprints.txt"); return fingerprint!=null&&File.Exists(f)&&Array.Exists(File.ReadAllLines(f),x=>string.Equals(x.Trim(),fingerprint,StringComparison.OrdinalIgnoreCase)); }
}

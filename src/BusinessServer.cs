/*
 * Hosts the shared business server over TLS: it accepts connections on a background thread and
 * serves one request per connection on the thread pool, and Handle runs every request under a
 * single lock. Handle finds the tenant, lets the sign-in ops through without a session, checks the
 * session and the user's access, then Dispatch sends the op on. All tenants, users, sessions,
 * remembered sign-ins, applied request ids and the audit live in one ServerState, which Save
 * writes whole to server-state.json after each change. A user's Version ties sessions and
 * remembered sign-ins to the password and role they were opened with. Pending two-step set-ups are
 * kept only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

/// <summary>
/// The shared business server: it keeps the tenants, their users and sessions in its root folder and
/// answers each ApiRequest over TLS with its own certificate. On Windows it runs as the service
/// SysaNix; ServerProgram starts it for a server root.
/// </summary>
public partial class BusinessServer : IDisposable
{
    public const string StateFile = "server-state.json", ConfigFile = "server.json", ProfileFile = "connection.json", IssuerFile = "issuer-public.xml", LicenseFile = "license.ytlicense";
    /// <summary>
    /// A session lasts 12 hours, a remembered sign-in 30 days, and a lockout 15 minutes.
    /// </summary>
    static readonly TimeSpan SessionLife = TimeSpan.FromHours(12), RememberLife = TimeSpan.FromDays(30), LockTime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Five failures lock an account; the audit keeps its newest 20000 entries across all tenants.
    /// </summary>
    const int MaxFailures = 5, AuditKept = 20000;

    public readonly string Root;
    /// <summary>
    /// Handle takes this lock for every request, so requests never run on the state at the same
    /// time.
    /// </summary>
    readonly object gate = new object();
    readonly ServerState state;
    readonly ServerConfig config;
    readonly X509Certificate2 certificate;
    /// <summary>
    /// Two-step set-ups in progress, keyed by user id; they are never saved, so a restart drops
    /// them.
    /// </summary>
    readonly Dictionary<string, PendingMfa> pendingMfa = new Dictionary<string, PendingMfa>();
    readonly Dictionary<string, List<string>> pendingRecoveryCodes = new Dictionary<string, List<string>>();
    TcpListener listener;
    Thread acceptor;
    Timer backupTimer;
    /// <summary>
    /// Set by Stop and read by the accept thread.
    /// </summary>
    volatile bool stopping;

    public BusinessServer(string root)
    {
        Root = Path.GetFullPath(root);
        // A root counts as set up only once server.json exists; CreateRoot writes that file last.
        if (!File.Exists(Path.Combine(Root, ConfigFile))) throw new FileNotFoundException("Sunucu kurulumu bulunamadı: " + Root);
        config = WireJson.Decode<ServerConfig>(File.ReadAllText(Path.Combine(Root, ConfigFile), Encoding.UTF8));
        state = WireJson.Decode<ServerState>(File.ReadAllText(Path.Combine(Root, StateFile), Encoding.UTF8));
        certificate = ServerCertificate.Load(Root);
        // The certificate must match the fingerprint recorded at set-up, or the server refuses to
        // start.
        if (!ServerWire.SameFingerprint(ServerWire.Fingerprint(certificate), config.Fingerprint)) throw new InvalidDataException("Sunucu sertifikası kurulumdaki kimlikle aynı değil.");
    }

    public string Fingerprint { get { return config.Fingerprint; } }
    /// <summary>The port it listens on: the configured one, or the one the system gave for port 0.</summary>
    public int Port { get { return listener == null ? config.Port : ((IPEndPoint)listener.LocalEndpoint).Port; } }

    /// <summary>Listens on 127.0.0.1, or on all interfaces where the set-up chose the network.</summary>
    public void Start()
    {
        listener = new TcpListener(config.Network ? IPAddress.Any : IPAddress.Loopback, config.Port);
        // On Unix a restart must not wait for the closed connections of the last run to time out.
        if (Environment.OSVersion.Platform == PlatformID.Unix) listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        // A background thread, so it does not keep the process alive on its own.
        acceptor = new Thread(AcceptLoop) { IsBackground = true, Name = "SysaNix sunucu" };
        acceptor.Start();
        // AutomaticBackupTick first runs one minute after start and then hourly.
        backupTimer = new Timer(AutomaticBackupTick, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
    }
    /// <summary>
    /// stopping is set before the listener stops, so the exception this causes in AcceptTcpClient
    /// makes AcceptLoop return instead of looping. Other errors from AcceptTcpClient just retry.
    /// </summary>
    public void Stop() { stopping = true; if (backupTimer != null) backupTimer.Dispose(); try { if (listener != null) listener.Stop(); } catch { } }
    public void Dispose() { Stop(); }

    void AcceptLoop()
    {
        while (!stopping)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); } catch { if (stopping) return; continue; }
            // Each connection is served on the thread pool; the loop goes straight back to
            // accepting.
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }
    void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // Both timeouts are two minutes, in milliseconds.
                client.ReceiveTimeout = 120000; client.SendTimeout = 120000;
                using (var tls = new SslStream(client.GetStream(), false))
                {
                    // No client certificate is asked for and no revocation check is made; clients
                    // are authenticated by the request's token.
                    tls.AuthenticateAsServer(certificate, false, ServerWire.Protocols, false);
                    ApiRequest q;
                    // Exactly one request is read per connection; an unreadable one still gets a
                    // BAD_REQUEST answer.
                    try { q = ServerWire.Read<ApiRequest>(tls); }
                    catch (Exception) { ServerWire.Write(tls, Fail("BAD_REQUEST", "İstek okunamadı.")); return; }
                    ServerWire.Write(tls, Handle(q));
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Answers one request. Every refusal is an ApiResponse with Ok false; nothing throws to the caller.</summary>
    public ApiResponse Handle(ApiRequest q)
    {
        if (q == null || string.IsNullOrEmpty(q.Op)) return Fail("BAD_REQUEST", "İşlem belirtilmedi.");
        try
        {
            lock (gate)
            {
                var tenant = state.Tenants.FirstOrDefault(t => t.Id == q.Tenant);
                // An unknown tenant gets the same CREDENTIALS code as a wrong password.
                if (tenant == null) return Fail("CREDENTIALS", "İşletme kodu bu sunucuda yok.");
                // These four ops create or recover a sign-in, so they run without a session.
                switch (q.Op)
                {
                    case "login": return Login(tenant, q);
                    case "remember-resume": return RememberResume(tenant, q);
                    case "account-recovery-begin": return RecoveryBegin(tenant, q);
                    case "account-recovery-complete": return RecoveryComplete(tenant, q);
                }
                var session = FindSession(tenant, q.Token);
                if (session == null) return Fail("AUTH", "Oturum süresi doldu veya kapatıldı. Yeniden giriş yapın.");
                // First cannot fail here, because FindSession has already dropped sessions whose
                // user is gone.
                var user = state.Users.First(u => u.Id == session.User);
                var denied = AccessProblem(tenant, user);
                // A user who lost access has all sessions and remembered sign-ins ended before the
                // refusal is returned.
                if (denied != null) { EndSessions(user, null); Save(); return denied; }
                var call = new ServerCall { Tenant = tenant, User = user, Session = session, Request = q };
                return Dispatch(call);
            }
        }
        catch (UnauthorizedAccessException ex) { return Fail("FORBIDDEN", ex.Message); }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException || ex is FormatException || ex is CryptographicException) { return Fail("INVALID", ex.Message); }
        catch (Exception ex) { return Fail("SERVER", "Sunucu işlemi tamamlayamadı: " + ex.Message); }
    }

    /// <summary>What one authenticated request works on.</summary>
    sealed class ServerCall
    {
        public TenantRecord Tenant; public ServerUser User; public SessionRecord Session; public ApiRequest Request;
        /// <summary>
        /// Only the role named exactly as here counts as administrator.
        /// </summary>
        public bool Admin { get { return User.Role == "Yönetici"; } }
        public void RequireAdmin() { if (!Admin) throw new UnauthorizedAccessException("Bu işlem yönetici gerektirir."); }
    }

    ApiResponse Dispatch(ServerCall c)
    {
        var q = c.Request;
        switch (q.Op)
        {
            // Logout drops only this session and writes no audit line.
            case "logout": state.Sessions.Remove(c.Session); Save(); return Ok();
            case "read": RequireLicense(c); return Ok(r => r.Snapshot = Snapshot(c.Tenant));
            case "commit": RequireLicense(c); return Commit(c, q.Data, "commit", "Kayıt");
            case "operation-status":
                {
                    RequireLicense(c);
                    // Lets a client whose commit reply was lost learn whether that RequestId was
                    // applied, along with fresh data.
                    var applied = state.Applied.FirstOrDefault(a => a.Tenant == c.Tenant.Id && a.RequestId == q.RequestId);
                    return Ok(r => { r.Code = applied == null ? "NOT_APPLIED" : "APPLIED"; r.Snapshot = Snapshot(c.Tenant); });
                }
            case "users": c.RequireAdmin(); return Ok(r => r.Users = TenantUsers(c.Tenant).Select(u => u.Public()).ToList());
            case "user-create": c.RequireAdmin(); return CreateUser(c);
            case "user-update": c.RequireAdmin(); return UpdateUser(c);
            case "change-password": return ChangePassword(c);
            case "session-list":
                c.RequireAdmin();
                // Lists the tenant's unexpired sessions; a session whose user record is gone shows
                // the user id as its name and an empty role.
                return Ok(r => r.Sessions = state.Sessions.Where(s => s.Tenant == c.Tenant.Id && s.ExpiresUtc > DateTime.UtcNow).Select(s =>
                {
                    var u = state.Users.FirstOrDefault(x => x.Id == s.User);
                    return new SessionInfo { Id = s.Line, Name = u == null ? s.User : u.Name, Role = u == null ? "" : u.Role, StartedUtc = s.StartedUtc, ExpiresUtc = s.ExpiresUtc, Current = s == c.Session };
                }).ToList());
            case "session-revoke":
                {
                    c.RequireAdmin();
                    var s = state.Sessions.FirstOrDefault(x => x.Tenant == c.Tenant.Id && x.Line == q.Line);
                    if (s == null) throw new ArgumentException("Oturum bulunamadı.");
                    state.Sessions.Remove(s); AddAudit(c, "session-revoke", "Oturum kapatıldı: " + s.Line); Save(); return Ok();
                }
            // Newest first, at most 2000 entries of this tenant.
            case "audit": c.RequireAdmin(); return Ok(r => r.Audit = state.Audit.Where(a => a.Tenant == c.Tenant.Id).Reverse().Take(2000).ToList());
            case "mfa-info": return Ok(r => r.MfaEnabled = c.User.MfaSecret != null);
            case "mfa-begin":
            // Both op names start the same set-up.
            case "mfa-start": return MfaStart(c);
            case "mfa-enable": return MfaEnable(c);
            case "mfa-disable": return MfaDisable(c);
            case "remember-create": return RememberCreate(c);
            case "license-info": return Ok(r => r.License = License(c.Tenant));
            case "license-install": c.RequireAdmin(); return InstallLicense(c);
        }
        ApiResponse answer;
        // Ops not named above go to AdminOp; only when it does not take them is the op unknown.
        if (AdminOp(c, out answer)) return answer;
        return Fail("UNKNOWN_OP", "Sunucu bu işlemi tanımıyor: " + q.Op + ". Ana sunucuyu da güncelleyin.");
    }

    // ----- sign-in, sessions, remembered sign-in -----

    ApiResponse Login(TenantRecord tenant, ApiRequest q)
    {
        // Names match after trimming and ignoring case; Pin wins over Password when both are sent.
        var user = TenantUsers(tenant).FirstOrDefault(u => string.Equals(u.Name, (q.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        string password = q.Pin ?? q.Password;
        // An unknown name still runs one password check against a random hash, so it costs about
        // the same work as a wrong password and gets the same answer.
        if (user == null) { new ServerUser { Salt = WireJson.Random(), Hash = WireJson.Random() }.Verify(password ?? ""); return Fail("CREDENTIALS", "Kullanıcı adı veya parola hatalı."); }
        // While locked, the password is not even tested.
        if (user.LockedUntil > DateTime.UtcNow) return Fail("LOCKED", "Çok sayıda hatalı deneme. Hesap " + user.LockedUntil.ToLocalTime().ToString("HH:mm") + " saatine kadar kilitli.");
        if (!user.Verify(password)) { CountFailure(tenant, user, "Hatalı parola"); return Fail("CREDENTIALS", "Kullanıcı adı veya parola hatalı."); }
        // Access is checked only after the password, so a caller without the right password never
        // learns whether the business or user is disabled.
        var denied = AccessProblem(tenant, user);
        if (denied != null) return denied;
        if (user.MfaSecret != null)
        {
            // A missing code is not counted as a failure; the client is told to ask for one.
            if (string.IsNullOrWhiteSpace(q.MfaCode)) return Fail("MFA_REQUIRED", "İki aşamalı doğrulama kodu gerekli.");
            if (!CheckSecondFactor(user, q.MfaCode)) { CountFailure(tenant, user, "Hatalı doğrulama kodu"); return Fail("MFA", "Doğrulama kodu hatalı veya kullanılmış."); }
        }
        // Success clears the failure count and any lock.
        user.Failures = 0; user.LockedUntil = DateTime.MinValue;
        return OpenSession(tenant, user, "login", "Giriş");
    }
    void CountFailure(TenantRecord tenant, ServerUser user, string what)
    {
        user.Failures++;
        // The fifth failure sets a 15-minute lock and resets the count, so after the lock ends
        // another five tries are allowed; failures do not expire with time.
        if (user.Failures >= MaxFailures) { user.LockedUntil = DateTime.UtcNow + LockTime; user.Failures = 0; }
        state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = tenant.Id, User = user.Id, Action = "login-failed", Detail = what, Revision = tenant.Revision });
        Save();
    }
    /// <summary>Null when the user may work now; else the refusal that the client shows.</summary>
    ApiResponse AccessProblem(TenantRecord tenant, ServerUser user)
    {
        if (tenant.Disabled) return Fail("BUSINESS_DISABLED", "İşletme devre dışı.");
        if (!user.Active) return Fail("INACTIVE_USER", "Kullanıcı devre dışı.");
        if (user.AccessUntilUtc.HasValue && user.AccessUntilUtc.Value <= DateTime.UtcNow) return Fail("ACCESS_EXPIRED", "Kullanıcı erişim süresi doldu.");
        return null;
    }
    ApiResponse OpenSession(TenantRecord tenant, ServerUser user, string action, string detail)
    {
        var now = DateTime.UtcNow;
        // Expired sessions are pruned only here, whenever a session opens.
        state.Sessions.RemoveAll(s => s.ExpiresUtc <= now);
        string token = Token();
        // Only the token's hash is stored; the raw token exists only in the reply. UserVersion
        // records the user's Version so later password or role changes end the session.
        var session = new SessionRecord { Line = state.NextSession++, TokenHash = WireJson.Hash(token), Tenant = tenant.Id, User = user.Id, UserVersion = user.Version, StartedUtc = now, ExpiresUtc = now + SessionLife };
        state.Sessions.Add(session);
        state.Audit.Add(new AuditRecord { Utc = now, Tenant = tenant.Id, User = user.Id, Action = action, Detail = detail, Revision = tenant.Revision });
        Save();
        var license = License(tenant);
        // Without a usable licence the client gets the revision and fingerprint but no data.
        // BranchId is the first branch's id, or null when there are none.
        return Ok(r => { r.Token = token; r.Name = user.Name; r.Role = user.Role; r.UserId = user.Id; r.BranchId = tenant.Data.Branches.Select(b => b.Id).FirstOrDefault(); r.License = license; r.Snapshot = license.CanUse ? Snapshot(tenant) : new ServerSnapshot { Revision = tenant.Revision, ProfileFingerprint = Fingerprint }; });
    }
    SessionRecord FindSession(TenantRecord tenant, string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        string hash = WireJson.Hash(token);
        var s = state.Sessions.FirstOrDefault(x => x.Tenant == tenant.Id && x.TokenHash == hash);
        if (s == null || s.ExpiresUtc <= DateTime.UtcNow) return null;
        var user = state.Users.FirstOrDefault(u => u.Id == s.User);
        // A password set since sign-in ends the session.
        if (user == null || user.Version != s.UserVersion) { state.Sessions.Remove(s); return null; }
        return s;
    }
    void EndSessions(ServerUser user, SessionRecord keep)
    {
        state.Sessions.RemoveAll(s => s.User == user.Id && s != keep);
        // Every remembered sign-in of the user goes, whichever session is kept.
        state.Remembered.RemoveAll(r => r.User == user.Id);
    }
    ApiResponse RememberCreate(ServerCall c)
    {
        string id = Guid.NewGuid().ToString("N"), secret = Token();
        state.Remembered.RemoveAll(r => r.ExpiresUtc <= DateTime.UtcNow);
        state.Remembered.Add(new RememberedAccess { Id = id, Hash = WireJson.Hash(secret), User = c.User.Id, Version = c.User.Version, StartedUtc = DateTime.UtcNow, ExpiresUtc = DateTime.UtcNow + RememberLife });
        AddAudit(c, "remember-create", "Oturum bu bilgisayarda açık tutuldu"); Save();
        // The token is the id, a dot and the secret; only the secret's hash is kept.
        return Ok(r => r.Token = id + "." + secret);
    }
    ApiResponse RememberResume(TenantRecord tenant, ApiRequest q)
    {
        // Neither the Guid's "N" form nor Token() contains a dot, so a valid token always splits
        // into exactly two parts.
        var parts = (q.Token ?? "").Split('.');
        var access = parts.Length == 2 ? state.Remembered.FirstOrDefault(r => r.Id == parts[0]) : null;
        var user = access == null ? null : state.Users.FirstOrDefault(u => u.Id == access.User && u.Tenant == tenant.Id);
        // Any mismatch (user of another tenant, wrong secret, expiry, or a Version changed since)
        // deletes the entry it named, so a guessed or stale token cannot be retried.
        if (access == null || user == null || access.Hash != WireJson.Hash(parts[1]) || access.ExpiresUtc <= DateTime.UtcNow || access.Version != user.Version)
        {
            if (access != null) { state.Remembered.Remove(access); Save(); }
            return Fail("AUTH", "Açık tutulan oturum artık geçerli değil.");
        }
        var denied = AccessProblem(tenant, user);
        // The entry is deleted and the reply is AUTH, carrying the access refusal's message.
        if (denied != null) { state.Remembered.Remove(access); Save(); return Fail("AUTH", denied.Error); }
        return OpenSession(tenant, user, "remember-resume", "Açık tutulan oturumla giriş");
    }

    // ----- users and passwords -----

    IEnumerable<ServerUser> TenantUsers(TenantRecord tenant) { return state.Users.Where(u => u.Tenant == tenant.Id); }
    static string CheckRole(string role)
    {
        // Roles must be one of ServerUser.Roles; the check is exact and case-sensitive.
        if (!ServerUser.Roles.Contains(role)) throw new ArgumentException("Rol listeden seçilmeli.");
        return role;
    }
    ApiResponse CreateUser(ServerCall c)
    {
        var q = c.Request; string name = (q.Name ?? "").Trim();
        if (name.Length == 0 || name.Length > 60) throw new ArgumentException("Kullanıcı adı 1–60 karakter olmalı.");
        if (TenantUsers(c.Tenant).Any(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu kullanıcı adı zaten var.");
        // Only a user created active takes a licence seat.
        if (q.Active) RequireUserRight(c.Tenant);
        // The id is the first 12 hex digits of a new Guid.
        var user = new ServerUser { Id = Guid.NewGuid().ToString("N").Substring(0, 12), Tenant = c.Tenant.Id, Name = name, Role = CheckRole(q.Kind), Active = q.Active, AccessUntilUtc = Utc(q.ExpiresUtc) };
        user.SetPassword(q.Pin ?? q.Password);
        state.Users.Add(user);
        AddAudit(c, "user-create", user.Name + " / " + user.Role); Save();
        return Ok(r => r.Notify = "Kullanıcı oluşturuldu: " + user.Name);
    }
    ApiResponse UpdateUser(ServerCall c)
    {
        var q = c.Request;
        var user = TenantUsers(c.Tenant).FirstOrDefault(u => u.Id == q.Id);
        if (user == null) throw new ArgumentException("Kullanıcı bulunamadı.");
        string name = (q.Name ?? "").Trim(), role = CheckRole(q.Kind);
        if (name.Length == 0 || name.Length > 60) throw new ArgumentException("Kullanıcı adı 1–60 karakter olmalı.");
        if (TenantUsers(c.Tenant).Any(u => u != user && string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("Bu kullanıcı adı zaten var.");
        // The user stays an administrator only if the new role is administrator, the user is
        // active and the expiry is absent or in the future. Otherwise another administrator who
        // passes AccessProblem must exist; for example, the only administrator setting their own
        // expiry in the past is refused.
        bool staysAdmin = role == "Yönetici" && q.Active && (!q.ExpiresUtc.HasValue || Utc(q.ExpiresUtc) > DateTime.UtcNow);
        if (!staysAdmin && !TenantUsers(c.Tenant).Any(u => u != user && u.Role == "Yönetici" && u.Active && AccessProblem(c.Tenant, u) == null))
            throw new InvalidOperationException("İşletmede en az bir etkin yönetici kalmalı.");
        // Reactivating an inactive user needs a free seat; an already active user does not.
        if (q.Active && !user.Active) RequireUserRight(c.Tenant);
        // Deactivation, a role change or a new password raises Version, which ends the user's
        // sessions and remembered sign-ins. An expiry change does not, since AccessProblem runs on
        // every request.
        bool revoke = !q.Active || role != user.Role || !string.IsNullOrEmpty(q.Pin);
        user.Name = name; user.Role = role; user.Active = q.Active; user.AccessUntilUtc = Utc(q.ExpiresUtc);
        if (!string.IsNullOrEmpty(q.Pin)) user.SetPassword(q.Pin);
        if (revoke) { user.Version++; EndSessions(user, null); }
        AddAudit(c, "user-update", user.Name + " / " + user.Role + (user.Active ? "" : " / kapalı")); Save();
        return Ok(r => r.Notify = "Kullanıcı güncellendi: " + user.Name);
    }
    /// <summary>Refuses one more active user where the licence allows no more.</summary>
    void RequireUserRight(TenantRecord tenant)
    {
        var license = License(tenant);
        // MaxActiveUsers 0 means no limit; with a limit of 3 and 3 active users, a fourth is
        // refused.
        if (license.MaxActiveUsers > 0 && TenantUsers(tenant).Count(u => u.Active) >= license.MaxActiveUsers) throw new InvalidOperationException("Lisanstaki etkin kullanıcı hakkı dolu (" + license.MaxActiveUsers + ").");
    }
    ApiResponse ChangePassword(ServerCall c)
    {
        var q = c.Request;
        // A wrong current password counts toward the lockout like a failed sign-in.
        if (!c.User.Verify(q.Pin ?? q.Password)) { CountFailure(c.Tenant, c.User, "Parola değiştirme: hatalı parola"); return Fail("CREDENTIALS", "Mevcut parola hatalı."); }
        if (q.Pin2 != null && q.Pin2 != q.Confirm) throw new ArgumentException("Parola tekrarı aynı değil.");
        c.User.SetPassword(q.Confirm);
        // This session takes the user's Version as it stands after SetPassword, so it stays valid
        // while every other session and remembered sign-in of the user ends.
        c.Session.UserVersion = c.User.Version; EndSessions(c.User, c.Session);
        AddAudit(c, "change-password", "Parola değiştirildi"); Save();
        return Ok(r => r.Notify = "Parola değiştirildi. Diğer oturumlar kapatıldı.");
    }

    // ----- two-step verification -----

    bool CheckSecondFactor(ServerUser user, string code) { bool recovery; return CheckSecondFactor(user, code, out recovery); }
    /// <summary>A current code of the authenticator, or one of the one-time recovery codes (then used up: recovery is true).</summary>
    bool CheckSecondFactor(ServerUser user, string code, out bool usedRecovery)
    {
        usedRecovery = false;
        // Spaces are dropped for both kinds of code; the recovery form also drops dashes and is
        // upper-cased, matching how MfaEnable hashed the codes.
        code = (code ?? "").Trim().Replace(" ", "");
        string recovery = code.Replace("-", "").ToUpperInvariant();
        if (user.MfaSecret != null)
        {
            var step = Totp.Verify(Convert.FromBase64String(user.MfaSecret), code, DateTime.UtcNow, user.MfaLastCounter);
            // The accepted step becomes MfaLastCounter and is passed into the next check.
            if (step.HasValue) { user.MfaLastCounter = step.Value; return true; }
        }
        // Removing the hash is what makes a recovery code one-time; Remove is false when no code
        // matches.
        if (user.RecoveryHashes.Remove(WireJson.Hash(recovery))) { usedRecovery = true; return true; }
        return false;
    }
    ApiResponse MfaStart(ServerCall c)
    {
        if (!c.User.Verify(c.Request.Password ?? c.Request.Pin)) { CountFailure(c.Tenant, c.User, "Doğrulama kurulumu: hatalı parola"); return Fail("CREDENTIALS", "Parola hatalı."); }
        if (c.User.MfaSecret != null) throw new InvalidOperationException("İki aşamalı doğrulama zaten açık.");
        // A 20-byte random secret for the authenticator.
        var secret = new byte[20]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(secret);
        // A new start replaces any earlier pending set-up of the user and lasts 10 minutes.
        pendingMfa[c.User.Id] = new PendingMfa { Secret = secret, Expires = DateTime.UtcNow.AddMinutes(10) };
        var codes = RecoveryCodes(); pendingRecoveryCodes[c.User.Id] = codes;
        string key = Totp.Base32(secret);
        // The same Base32 key goes out in two fields and inside the otpauth URI, which carries the
        // escaped user name.
        return Ok(r => { r.MfaSecret = key; r.MfaSetupSecret = key; r.MfaRecoveryCodes = codes; r.MfaUri = "otpauth://totp/SysaNix:" + Uri.EscapeDataString(c.User.Name) + "?secret=" + key + "&issuer=SysaNix"; });
    }
    ApiResponse MfaEnable(ServerCall c)
    {
        var q = c.Request; PendingMfa pending;
        // An absent or expired set-up is discarded and has to be started again.
        if (!pendingMfa.TryGetValue(c.User.Id, out pending) || pending.Expires <= DateTime.UtcNow) { pendingMfa.Remove(c.User.Id); throw new InvalidOperationException("Kurulum süresi doldu; yeniden başlatın."); }
        // The password and the setup key below are checked only when the client sends them.
        if (q.Password != null && !c.User.Verify(q.Password)) { CountFailure(c.Tenant, c.User, "Doğrulama kurulumu: hatalı parola"); return Fail("CREDENTIALS", "Parola hatalı."); }
        if (q.MfaSecret != null && q.MfaSecret != Totp.Base32(pending.Secret)) throw new InvalidOperationException("Kurulum anahtarı bu kuruluma ait değil.");
        // -1 means no step has been used yet, so any step that Totp.Verify accepts is taken.
        var step = Totp.Verify(pending.Secret, (q.Code ?? q.MfaCode ?? "").Trim(), DateTime.UtcNow, -1);
        if (!step.HasValue)
        {
            // The fifth wrong code discards the pending set-up.
            if (++pending.Failures >= MaxFailures) pendingMfa.Remove(c.User.Id);
            return Fail("MFA", "Doğrulama kodu hatalı.");
        }
        // MfaStart fills both pending dictionaries together, so the codes exist whenever the
        // pending secret does.
        var codes = pendingRecoveryCodes[c.User.Id];
        c.User.MfaSecret = Convert.ToBase64String(pending.Secret); c.User.MfaLastCounter = step.Value;
        // The codes are stored as hashes in the same normalised form that CheckSecondFactor
        // hashes.
        c.User.RecoveryHashes = codes.Select(x => WireJson.Hash(x.Replace("-", "").ToUpperInvariant())).ToList();
        pendingMfa.Remove(c.User.Id); pendingRecoveryCodes.Remove(c.User.Id);
        // A sign-in remembered before the second step was switched on would pass it by.
        state.Remembered.RemoveAll(r => r.User == c.User.Id);
        AddAudit(c, "mfa-enable", "İki aşamalı doğrulama açıldı"); Save();
        return Ok(r => r.RecoveryCodes = codes);
    }
    ApiResponse MfaDisable(ServerCall c)
    {
        var q = c.Request;
        if (!c.User.Verify(q.Password ?? q.Pin)) { CountFailure(c.Tenant, c.User, "Doğrulama kapatma: hatalı parola"); return Fail("CREDENTIALS", "Parola hatalı."); }
        if (c.User.MfaSecret == null) throw new InvalidOperationException("İki aşamalı doğrulama kapalı.");
        // A recovery code is accepted here too, and is used up by the check.
        if (!CheckSecondFactor(c.User, q.Code ?? q.MfaCode)) { CountFailure(c.Tenant, c.User, "Doğrulama kapatma: hatalı kod"); return Fail("MFA", "Doğrulama kodu hatalı veya kullanılmış."); }
        c.User.MfaSecret = null; c.User.MfaLastCounter = -1; c.User.RecoveryHashes.Clear();
        AddAudit(c, "mfa-disable", "İki aşamalı doğrulama kapatıldı"); Save();
        return Ok();
    }
    static List<string> RecoveryCodes()
    {
        // 32 symbols without I, O, 0 or 1; because 32 divides 256, x % 32 spreads the bytes
        // evenly.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var codes = new List<string>(); var b = new byte[10];
        using (var random = RandomNumberGenerator.Create())
            for (int i = 0; i < 10; i++) { random.GetBytes(b); var s = new string(b.Select(x => alphabet[x % alphabet.Length]).ToArray()); codes.Add(s.Substring(0, 5) + "-" + s.Substring(5)); }
        return codes;
    }

    // ----- data -----

    ServerSnapshot Snapshot(TenantRecord tenant)
    {
        // Data is cloned, while EDocuments is the tenant's list itself; EDeliveries is read fresh
        // from the delivery stores.
        return new ServerSnapshot { Revision = tenant.Revision, Data = WireJson.Clone(tenant.Data), ProfileFingerprint = Fingerprint, PreparationSchema = 1, EDocuments = tenant.Data.EDocuments, EDeliveries = Deliveries(tenant) };
    }
    /// <summary>
    /// Keeps a whole new data for the tenant: checked with ValidateChange for the caller's role,
    /// only at the revision that the caller read, and once per RequestId.
    /// </summary>
    ApiResponse Commit(ServerCall c, BusinessData next, string op, string detail)
    {
        var q = c.Request;
        // A RequestId already applied for this tenant is answered APPLIED with current data and
        // not applied again, even if the revision has moved on.
        if (!string.IsNullOrEmpty(q.RequestId) && state.Applied.Any(a => a.Tenant == c.Tenant.Id && a.RequestId == q.RequestId))
            return Ok(r => { r.Code = "APPLIED"; r.Snapshot = Snapshot(c.Tenant); });
        // Optimistic concurrency: the caller must send the revision it last read.
        if (q.Revision != c.Tenant.Revision) return Fail("CONFLICT", "Kayıtlar başka bir terminalde değişti. Güncel kayıtlar alındı; işlemi yeniden yapın.");
        ValidateChange(c.Tenant.Data, next, c.User.Role);
        Keep(c, next, op, detail);
        return Ok(r => r.Snapshot = Snapshot(c.Tenant));
    }
    void Keep(ServerCall c, BusinessData next, string op, string detail)
    {
        c.Tenant.Data = WireJson.Clone(next); c.Tenant.Revision++;
        if (!string.IsNullOrEmpty(c.Request.RequestId)) state.Applied.Add(new AppliedRequest { Tenant = c.Tenant.Id, RequestId = c.Request.RequestId, Op = op, User = c.User.Id, Revision = c.Tenant.Revision, Utc = DateTime.UtcNow });
        // Only the newest 5000 applied ids are kept; with 5001, the oldest one is dropped.
        if (state.Applied.Count > 5000) state.Applied.RemoveRange(0, state.Applied.Count - 5000);
        AddAudit(c, op, detail); Save();
    }

    /// <summary>
    /// The role rules of a change: read-only users change nothing, technicians only the technical
    /// service records, only an administrator changes the business's own details or removes a
    /// recorded movement (others cancel it); the result must pass the data's own validation.
    /// </summary>
    public static void ValidateChange(BusinessData current, BusinessData next, string role)
    {
        if (next == null) throw new ArgumentException("Kaydedilecek veri yok.");
        // The role checks come before Validate, so a refused role never reaches the data's own
        // validation.
        if (!ServerUser.Roles.Contains(role)) throw new UnauthorizedAccessException("Tanınmayan rol kayıt değiştiremez.");
        if (role == "Salt okunur") throw new UnauthorizedAccessException("Salt okunur kullanıcı kayıt değiştiremez.");
        next.Validate();
        // The first data for a tenant can be saved only by an administrator.
        if (current == null) { if (role != "Yönetici") throw new UnauthorizedAccessException("İlk kayıt yönetici gerektirir."); return; }
        if (role == "Yönetici") return;
        if (next.Business != current.Business || next.Address != current.Address) throw new UnauthorizedAccessException("İşletme bilgilerini yalnız yönetici değiştirebilir.");
        // A technician's change is compared as encoded JSON with both service lists emptied, so
        // any difference outside them is refused.
        if (role == "Teknisyen" && WireJson.Encode(WithoutService(current)) != WireJson.Encode(WithoutService(next)))
            throw new UnauthorizedAccessException("Teknisyen yalnız teknik servis kayıtlarını değiştirebilir.");
        // Non-administrators may add entries but not drop any by Id; they have to cancel a
        // movement instead.
        var kept = new HashSet<string>(next.Entries.Select(e => e.Id));
        if (current.Entries.Any(e => !kept.Contains(e.Id))) throw new UnauthorizedAccessException("Kayıtlı hareketleri yalnız yönetici silebilir; hareketi iptal edin.");
    }
    static BusinessData WithoutService(BusinessData d)
    {
        var copy = WireJson.Clone(d); copy.ServiceCases.Clear(); copy.Services.Clear(); return copy;
    }

    void RequireLicense(ServerCall c)
    {
        var license = License(c.Tenant);
        // The message includes the licence Status in lower case.
        if (!license.CanUse) throw new UnauthorizedAccessException("Lisans " + license.Status.ToLowerInvariant() + ". İşletme kayıtları lisans yenilenene kadar kilitli.");
    }

    // ----- helpers -----

    void AddAudit(ServerCall c, string action, string detail)
    {
        state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = c.Tenant.Id, User = c.User.Id, Action = action, Detail = detail, Revision = c.Tenant.Revision });
        // All tenants share the 20000-entry limit; the oldest entries go first.
        if (state.Audit.Count > AuditKept) state.Audit.RemoveRange(0, state.Audit.Count - AuditKept);
    }
    /// <summary>
    /// The whole state is written atomically after every change.
    /// </summary>
    void Save() { ArchiveFile.AtomicWrite(Path.Combine(Root, StateFile), Encoding.UTF8.GetBytes(WireJson.Encode(state))); }
    /// <summary>
    /// A value whose Kind is Unspecified is treated as local time by ToUniversalTime.
    /// </summary>
    static DateTime? Utc(DateTime? value) { return value.HasValue ? value.Value.ToUniversalTime() : (DateTime?)null; }
    /// <summary>
    /// URL-safe Base64 without padding.
    /// </summary>
    static string Token() { return WireJson.Random().Replace('+', '-').Replace('/', '_').TrimEnd('='); }
    static ApiResponse Ok(Action<ApiResponse> fill = null) { var r = new ApiResponse { Ok = true }; if (fill != null) fill(r); return r; }
    static ApiResponse Fail(string code, string error) { return new ApiResponse { Ok = false, Code = code, Error = error }; }

    /// <summary>Writes a new server root: state with the tenant and its first administrator, config and certificate.</summary>
    public static ServerConfig CreateRoot(string root, string tenant, BusinessData data, ServerUser admin, int port, bool network)
    {
        var certificate = ServerCertificate.Create("SysaNix " + tenant);
        // The certificate's fingerprint goes into the config, which the constructor later checks
        // the loaded certificate against.
        var config = new ServerConfig { Port = port, Network = network, Fingerprint = ServerWire.Fingerprint(certificate), Tenant = tenant, CreatedUtc = DateTime.UtcNow };
        var s = new ServerState();
        s.Tenants.Add(new TenantRecord { Id = tenant, Data = data, Revision = 1, CreatedUtc = DateTime.UtcNow });
        s.Users.Add(admin);
        s.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = tenant, User = admin.Id, Action = "setup", Detail = "Sunucu kuruldu", Revision = 1 });
        Directory.CreateDirectory(root);
        ServerCertificate.Save(certificate, root);
        ArchiveFile.AtomicWrite(Path.Combine(root, StateFile), Encoding.UTF8.GetBytes(WireJson.Encode(s)));
        // The config is written after the certificate and state, so a root is recognised only once
        // everything else is in place.
        ArchiveFile.AtomicWrite(Path.Combine(root, ConfigFile), Encoding.UTF8.GetBytes(WireJson.Encode(config)));
        return config;
    }
}

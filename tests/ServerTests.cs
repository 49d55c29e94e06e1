/*
 * Drives the business server end to end: sign-in with passwords, two-step codes and remembered
 * tokens, locking and expiry, role limits on saves, repeat-safe commits, licences, backups,
 * migration between roots, signed account recovery, the offline sale queue, technician rights,
 * e-document delivery and the service portal. Each test builds a Site, which creates a root,
 * writes the issuer public key and optionally a signed licence, and starts the server; tests then
 * sign in through BusinessClient, send ApiRequest operations and check Ok and the result codes. A
 * few call static validators directly, and two drive the App form against a running site.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// The server and its client over a real TLS connection on 127.0.0.1: each test makes its own server
/// root in a temporary folder, starts the server on a free port and talks to it as the client does.
/// Licences and recovery answers are signed with an issuer key that the test makes for itself.
/// </summary>
public class ServerTests
{
    /// <summary>
    /// Owns one test's server root and running server; Dispose stops the server, disposes the
    /// issuer key and deletes the folder, ignoring delete failures.
    /// </summary>
    internal sealed class Site : IDisposable
    {
        /// <summary>
        /// Issuer holds the private key that signs licences and recovery answers; only its public
        /// part is written into the root.
        /// </summary>
        public string Root; public ConnectionProfile Profile; public BusinessServer Server; public RSA Issuer;
        public Site(bool licensed = true, string tenant = "deneme", BusinessData data = null)
        {
            Root = Path.Combine(Path.GetTempPath(), "sysanix-server-test-" + Guid.NewGuid().ToString("N"));
            // The first administrator, whose password is set before the root is created.
            var admin = new ServerUser { Id = "admin1", Tenant = tenant, Name = "yonetici", Role = "Yönetici" }; admin.SetPassword("yonetici-parola");
            // Creates the root for the tenant with the given data, or an empty base business, on a
            // free port; the config returns the port and the certificate fingerprint the client
            // pins.
            var config = BusinessServer.CreateRoot(Root, tenant, data ?? BusinessData.Base("Deneme Ltd"), admin, FreePort(), false);
            Profile = new ConnectionProfile { Host = "127.0.0.1", Port = config.Port, Tenant = tenant, Fingerprint = config.Fingerprint };
            Issuer = new RSACryptoServiceProvider(2048);
            // Only the public XML of the fresh 2048-bit key goes into the issuer file.
            File.WriteAllText(Path.Combine(Root, BusinessServer.IssuerFile), Issuer.ToXmlString(false));
            // Without this file the server runs unlicensed, which the licence tests rely on.
            if (licensed) File.WriteAllText(Path.Combine(Root, BusinessServer.LicenseFile), WireJson.Encode(License(tenant)));
            Start();
        }
        /// <summary>
        /// Also called after the server was disposed, to reopen the same root.
        /// </summary>
        public void Start() { Server = new BusinessServer(Root); Server.Start(); }
        /// <summary>
        /// Grants every module for the tenant from yesterday to thirty days ahead, signed with this
        /// site's issuer key.
        /// </summary>
        public SignedLicense License(string tenant) { return LicensePolicy.Sign(new LicenseGrant { Id = Guid.NewGuid().ToString("N"), Tenant = tenant, IssuedTo = "Deneme Ltd", StartsUtc = DateTime.UtcNow.AddDays(-1), EndsUtc = DateTime.UtcNow.AddDays(30), Modules = LicensePolicy.Modules.ToList() }, Issuer); }
        public BusinessClient SignIn(string user, string password, string code = "") { var c = new BusinessClient(Profile); c.Login(user, password, code); return c; }
        public void Dispose() { Server.Dispose(); Issuer.Dispose(); try { Directory.Delete(Root, true); } catch { } }
    }
    /// <summary>
    /// Binds port 0 so the system picks a free port, then releases it for the server.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
    /// <summary>
    /// Decodes Base32 of the standard alphabet five bits per character, emitting a byte whenever
    /// eight bits are buffered and dropping the leftover bits: "MY" gives 12 &lt;&lt; 5 | 24 = 408
    /// in ten bits, and 408 &gt;&gt; 2 = 102, one byte.
    /// </summary>
    static byte[] Base32(string s)
    {
        const string a = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"; var o = new List<byte>(); int buffer = 0, bits = 0;
        foreach (char ch in s) { buffer = (buffer << 5) | a.IndexOf(ch); bits += 5; if (bits >= 8) { bits -= 8; o.Add((byte)((buffer >> bits) & 255)); } }
        return o.ToArray();
    }

    [Fact]
    public void SignInWithTwoStepCodeOverTls()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            Assert.Equal("Yönetici", admin.Role); Assert.True(admin.License.CanUse); Assert.Equal(site.Profile.Fingerprint, admin.Current.ProfileFingerprint);
            // A fresh base business has the main depot as branch, a warehouse in it, a Kasa
            // finance card and no items.
            Assert.Equal(BusinessData.MainDepot, admin.BranchId); Assert.Contains(admin.Warehouses(), w => w.Branch == admin.BranchId); Assert.Contains(admin.Data.FinanceCards, f => f.Kind == "Kasa"); Assert.Empty(admin.Data.Items);
            // A remembered sign-in token taken before two-step sign-in is turned on.
            var remembered = admin.Require(new ApiRequest { Op = "remember-create" }).Token;
            // mfa-start returns the Base32 secret and the recovery codes.
            var start = admin.Require(new ApiRequest { Op = "mfa-start", Password = "yonetici-parola" });
            var secret = Base32(start.MfaSecret);
            // Enabling needs the password and a code for the current time step made from the
            // decoded secret.
            admin.Require(new ApiRequest { Op = "mfa-enable", Password = "yonetici-parola", Code = Totp.Code(secret, Totp.Counter(DateTime.UtcNow)), MfaSecret = start.MfaSecret });

            var second = new BusinessClient(site.Profile);
            // The token taken before two-step sign-in was enabled now fails with AUTH.
            Assert.Equal("AUTH", second.Call(new ApiRequest { Op = "remember-resume", Token = remembered }).Code);
            Assert.Equal("MFA_REQUIRED", second.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yonetici-parola" }).Code);
            // The password alone gets MFA_REQUIRED; a wrong code gets MFA.
            Assert.Equal("MFA", second.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yonetici-parola", MfaCode = "000000" }).Code);
            // A recovery code is accepted once in place of a code.
            var recovery = second.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yonetici-parola", MfaCode = start.MfaRecoveryCodes[0] });
            Assert.True(recovery.Ok);
            // Reusing the same recovery code fails.
            Assert.Equal("MFA", second.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yonetici-parola", MfaCode = start.MfaRecoveryCodes[0] }).Code);
            // The wrong code is recorded in the audit as a failed login.
            Assert.Contains(admin.Require(new ApiRequest { Op = "audit" }).Audit, a => a.Action == "login-failed" && a.Detail == "Hatalı doğrulama kodu");
        }
    }

    [Fact]
    public void ClientRefusesAServerWhoseCertificateIsNotPinned()
    {
        using (var site = new Site(false))
        {
            // A pin of 64 zeros differs from the server's certificate, so the TLS sign-in fails
            // with AuthenticationException.
            var other = new BusinessClient(new ConnectionProfile { Host = "127.0.0.1", Port = site.Profile.Port, Tenant = site.Profile.Tenant, Fingerprint = new string('0', 64) });
            Assert.Throws<System.Security.Authentication.AuthenticationException>(() => other.Login("yonetici", "yonetici-parola", ""));
            // A fingerprint that is not in the expected form is refused as soon as the client is
            // built.
            Assert.Throws<ArgumentException>(() => new BusinessClient(new ConnectionProfile { Host = "127.0.0.1", Port = 1, Tenant = "x", Fingerprint = "kısa" }));
        }
    }

    [Fact]
    public void WrongPasswordsLockTheAccountAfterFiveTries()
    {
        using (var site = new Site(false))
        {
            var c = new BusinessClient(site.Profile);
            // Five wrong passwords each report CREDENTIALS; this works on an unlicensed site.
            for (int i = 0; i < 5; i++) Assert.Equal("CREDENTIALS", c.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yanlis-parola" }).Code);
            // The sixth try is locked even with the right password.
            Assert.Equal("LOCKED", c.Call(new ApiRequest { Op = "login", Name = "yonetici", Pin = "yonetici-parola" }).Code);
        }
    }

    [Fact]
    public void RolesSeeAndAreRefusedWhatTheCodeSays()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            admin.Require(new ApiRequest { Op = "user-create", Name = "okur", Kind = "Salt okunur", Pin = "okur-parola", Active = true });
            admin.Require(new ApiRequest { Op = "user-create", Name = "kasiyer", Kind = "İşlem görevlisi", Pin = "kasiyer-parola", Active = true });
            var reader = site.SignIn("okur", "okur-parola");
            var clerk = site.SignIn("kasiyer", "kasiyer-parola");

            // The clerk adds a party to a copy of its data and saves it.
            var data = WireJson.Clone(clerk.Data); data.Parties.Add(new PartyCard { Id = "CR-T1", Name = "Yeni Cari", Type = "Müşteri" });
            Assert.True(clerk.Save(data), clerk.Error);
            // The reader's fresh read shows the clerk's party.
            Assert.Contains(reader.Read().Data.Parties, p => p.Id == "CR-T1");

            var refused = WireJson.Clone(reader.Data); refused.Parties.Clear();
            // A read-only user's save is refused, naming the role.
            Assert.False(reader.Save(refused)); Assert.Contains("Salt okunur", reader.Error);
            Assert.Equal("FORBIDDEN", clerk.Call(new ApiRequest { Op = "users" }).Code);
            // Read first so the copy is current; the refusal then comes from changing the business
            // name, not from a stale revision.
            var renamed = WireJson.Clone(clerk.Read().Data); renamed.Business = "Başka Ad";
            Assert.False(clerk.Save(renamed));
            // admin.Data predates the clerk's save, so saving it is refused as changed on another
            // terminal.
            var stale = WireJson.Clone(admin.Data); Assert.False(admin.Save(stale)); Assert.Contains("başka bir terminalde", admin.Error);
        }
    }

    [Fact]
    public void TemporaryAccessEndsAndEndsTheSessions()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            admin.Require(new ApiRequest { Op = "user-create", Name = "gecici", Kind = "İşlem görevlisi", Pin = "gecici-parola", Active = true, ExpiresUtc = DateTime.UtcNow.AddHours(1) });
            var temp = site.SignIn("gecici", "gecici-parola");
            var id = admin.Require(new ApiRequest { Op = "users" }).Users.Single(u => u.Name == "gecici").Id;
            // Moving the expiry into the past ends the open session: its next read gets
            // ACCESS_EXPIRED.
            admin.Require(new ApiRequest { Op = "user-update", Id = id, Name = "gecici", Kind = "İşlem görevlisi", Active = true, ExpiresUtc = DateTime.UtcNow.AddMinutes(-1) });
            Assert.Equal("ACCESS_EXPIRED", temp.Call(new ApiRequest { Op = "read" }).Code);
            // A new sign-in by the expired user is refused the same way.
            Assert.Equal("ACCESS_EXPIRED", new BusinessClient(site.Profile).Call(new ApiRequest { Op = "login", Name = "gecici", Pin = "gecici-parola" }).Code);
            // The administrator cannot demote itself to read-only; the update is INVALID.
            Assert.Equal("INVALID", admin.Call(new ApiRequest { Op = "user-update", Id = "admin1", Name = "yonetici", Kind = "Salt okunur", Active = true }).Code);
        }
    }

    [Fact]
    public void RememberedSignInResumesUntilThePasswordChanges()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            var token = admin.Require(new ApiRequest { Op = "remember-create" }).Token;
            // A fresh client resumes as the remembered user with the token alone.
            var resumed = new BusinessClient(site.Profile).Call(new ApiRequest { Op = "remember-resume", Token = token });
            Assert.True(resumed.Ok); Assert.Equal("yonetici", resumed.Name);
            // Changing the password takes the old one in Pin and the new one in both Confirm and
            // Pin2.
            admin.Require(new ApiRequest { Op = "change-password", Pin = "yonetici-parola", Confirm = "yeni-parola-1", Pin2 = "yeni-parola-1" });
            // After the change the old token no longer resumes.
            Assert.Equal("AUTH", new BusinessClient(site.Profile).Call(new ApiRequest { Op = "remember-resume", Token = token }).Code);
            // The session that changed the password keeps working.
            Assert.True(admin.Call(new ApiRequest { Op = "read" }).Ok);
        }
    }

    [Fact]
    public void CommitIsAppliedOnceAndOperationStatusTellsIt()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            var data = WireJson.Clone(admin.Data); data.Parties.Add(new PartyCard { Id = "CR-T2", Name = "Tek", Type = "Müşteri" });
            // The commit carries the new data, a request id and the revision it was based on.
            var q = new ApiRequest { Op = "commit", Data = data, RequestId = "istek-1", Revision = admin.Current.Revision };
            Assert.True(admin.Call(q).Ok);
            var again = admin.Call(q);
            // Sending the same request again reports APPLIED with the current snapshot, in which
            // the party appears once.
            Assert.True(again.Ok); Assert.Equal("APPLIED", again.Code); Assert.Equal(1, again.Snapshot.Data.Parties.Count(p => p.Id == "CR-T2"));
            Assert.Equal("APPLIED", admin.Require(new ApiRequest { Op = "operation-status", RequestId = "istek-1" }).Code);
            // An id the server never saw is NOT_APPLIED.
            Assert.Equal("NOT_APPLIED", admin.Require(new ApiRequest { Op = "operation-status", RequestId = "istek-2" }).Code);
        }
    }

    [Fact]
    public void LicenceInstallsOnlyFromThisInstallsIssuerAndForThisTenant()
    {
        using (var site = new Site(false))
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            // Sign-in works unlicensed, but the licence cannot be used and reads are FORBIDDEN.
            Assert.False(admin.License.CanUse); Assert.Equal("FORBIDDEN", admin.Call(new ApiRequest { Op = "read" }).Code);
            var status = admin.Call(new ApiRequest { Op = "operation-status", RequestId = "istek-1" });
            // Unlicensed, even operation-status is refused and carries no snapshot.
            Assert.Equal("FORBIDDEN", status.Code); Assert.Null(status.Snapshot);
            using (var stranger = new RSACryptoServiceProvider(2048))
            {
                var foreign = LicensePolicy.Sign(new LicenseGrant { Id = "yabanci-lisans-1", Tenant = "deneme", IssuedTo = "X", StartsUtc = DateTime.UtcNow.AddDays(-1), Modules = LicensePolicy.Modules.ToList() }, stranger);
                // A licence for the right tenant signed by another key is refused.
                Assert.False(admin.Call(new ApiRequest { Op = "license-install", License = foreign }).Ok);
            }
            // A licence from this issuer for another tenant is refused.
            Assert.False(admin.Call(new ApiRequest { Op = "license-install", License = site.License("baska-isletme") }).Ok);
            var info = admin.Require(new ApiRequest { Op = "license-install", License = site.License("deneme") }).License;
            // The installed licence reports the fingerprint of this site's issuer public key.
            Assert.True(info.CanUse); Assert.Equal(LicensePolicy.Fingerprint(site.Issuer.ToXmlString(false)), info.IssuerFingerprint);
            Assert.True(admin.Call(new ApiRequest { Op = "read" }).Ok);
            // Licensed, the status answer carries a snapshot of the data.
            Assert.NotNull(admin.Require(new ApiRequest { Op = "operation-status", RequestId = "istek-1" }).Snapshot.Data);
        }
    }

    [Fact]
    public void BackupRestoresTheDataAndRecoverUndoesIt()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            var data = WireJson.Clone(admin.Data); data.Parties.Add(new PartyCard { Id = "CR-B1", Name = "Yedekte", Type = "Müşteri" }); Assert.True(admin.Save(data));
            // The party is saved first so the backup holds it; the backup has its own password.
            var file = admin.Require(new ApiRequest { Op = "backup", Pin = "uzun-yedek-parolasi" }).File;
            // Clearing all parties makes the restore's effect visible.
            data = WireJson.Clone(admin.Data); data.Parties.Clear(); Assert.True(admin.Save(data));
            // Preview with the wrong backup password fails.
            Assert.False(admin.Call(new ApiRequest { Op = "restore-preview", Pin = "yanlis-yedek-parolasi", File = file }).Ok);
            // Preview opens the backup without applying it.
            var review = admin.Require(new ApiRequest { Op = "restore-preview", Pin = "uzun-yedek-parolasi", File = file });
            Assert.Contains(review.Data.Parties, p => p.Id == "CR-B1");
            // Restore takes the sealed backup and key from the preview, the current revision and a
            // request id.
            var restored = admin.Require(new ApiRequest { Op = "restore", File = review.SealedBackup, Confirm = review.BackupKey, Revision = admin.Current.Revision, RequestId = "geri-1" });
            Assert.Contains(restored.Snapshot.Data.Parties, p => p.Id == "CR-B1");
            // recover at the restore's revision brings back the state before it, with no parties.
            var undone = admin.Require(new ApiRequest { Op = "recover", Revision = restored.Snapshot.Revision });
            Assert.Empty(undone.Snapshot.Data.Parties);
        }
    }

    [Fact]
    public void AutomaticBackupOpensWithItsRecoveryKey()
    {
        using (var site = new Site())
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            // Enabling automatic backup needs the password and returns a recovery key.
            var key = admin.Require(new ApiRequest { Op = "auto-backup-enable", Password = "yonetici-parola" }).BackupRecoveryKey;
            var info = admin.Require(new ApiRequest { Op = "auto-backup-now" }).BackupInfo;
            Assert.True(info.Enabled); Assert.Null(info.LastError); Assert.Null(info.KeyCode);
            // The recovery key alone decrypts the newest backup file to the business JSON.
            var plain = BackupRecovery.Decrypt(Path.Combine(info.Folder, info.LastFile), BackupRecovery.KeyFromBackupBase64(key));
            Assert.Equal("Deneme Ltd", WireJson.Decode<BusinessData>(Encoding.UTF8.GetString(plain)).Business);
            // Backup info with a wrong administrator password is FORBIDDEN.
            Assert.Equal("FORBIDDEN", admin.Call(new ApiRequest { Op = "auto-backup-info", AdminPassword = "yanlis-parola" }).Code);
        }
    }

    [Fact]
    public void MigrationExportImportsIntoASecondServerRoot()
    {
        using (var first = new Site())
        using (var second = new Site(true, "yeni"))
        {
            var admin = first.SignIn("yonetici", "yonetici-parola");
            var data = WireJson.Clone(admin.Data); data.Parties.Add(new PartyCard { Id = "CR-M1", Name = "Taşınan", Type = "Müşteri" }); Assert.True(admin.Save(data));
            admin.Require(new ApiRequest { Op = "user-create", Name = "kasiyer", Kind = "İşlem görevlisi", Pin = "kasiyer-parola", Active = true });
            // The export needs the account password and seals the data under a separate archive
            // password.
            var export = admin.Require(new ApiRequest { Op = "migration-export", Password = "yonetici-parola", ArchivePassword = "cok-uzun-tasima-parolasi" });
            var migration = MigrationCrypto.Read(Convert.FromBase64String(export.MigrationBlob), "cok-uzun-tasima-parolasi");
            // Reading the blob back with that password gives the same business hash the summary
            // reports.
            Assert.Equal(export.MigrationSummary.BusinessHash, migration.BusinessHash);

            var setup = second.SignIn("yonetici", "yonetici-parola");
            var imported = setup.Require(new ApiRequest { Op = "migration-import", Password = "yonetici-parola", ArchivePassword = "cok-uzun-tasima-parolasi", MigrationBlob = export.MigrationBlob });
            // Two users come across: the administrator and the clerk.
            Assert.Equal(2, imported.MigrationSummary.Users);
            var clerk = second.SignIn("kasiyer", "kasiyer-parola");
            // The clerk from the first root signs in to the second with the same password and sees
            // the moved party.
            Assert.Contains(clerk.Data.Parties, p => p.Id == "CR-M1");
        }
    }

    [Fact]
    public void SignedRecoveryAnswerRestoresTheAdministratorsAccess()
    {
        using (var site = new Site())
        {
            var anonymous = new BusinessClient(site.Profile);
            // Recovery starts without a sign-in, naming the account and the new password, and
            // returns a challenge to sign.
            var challenge = anonymous.Require(new ApiRequest { Op = "account-recovery-begin", Name = "yonetici", Password = "kurtarilan-yeni-parola" }).RecoveryChallenge;
            using (var stranger = new RSACryptoServiceProvider(2048))
            {
                // Signs the same tagged challenge text with an unrelated key, so only the key
                // differs from a real answer.
                var forged = new RecoveryAuthorization { Payload = WireJson.Encode(challenge), Signature = Convert.ToBase64String(stranger.SignData(Encoding.UTF8.GetBytes("SysaNix.AccountRecovery.v1\n" + WireJson.Encode(challenge)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) };
                Assert.False(anonymous.Call(new ApiRequest { Op = "account-recovery-complete", Name = "yonetici", RecoveryAuthorization = forged }).Ok);
            }
            // Signing with the issuer key gives an accepted answer, after which the new password
            // works.
            var permit = RecoverySignatures.Sign(challenge, site.Issuer);
            anonymous.Require(new ApiRequest { Op = "account-recovery-complete", Name = "yonetici", RecoveryAuthorization = permit });
            Assert.Equal("Yönetici", site.SignIn("yonetici", "kurtarilan-yeni-parola").Role);
            // The same answer cannot be used twice.
            Assert.False(anonymous.Call(new ApiRequest { Op = "account-recovery-complete", Name = "yonetici", RecoveryAuthorization = permit }).Ok);
        }
    }

    [Fact]
    public void QueuedSaleIsSentOnceWhenTheServerIsBack()
    {
        using (var site = new Site(true, "deneme", BusinessData.Seed()))
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            // Any seed item that is not service-only, has a price and has at least one unit in
            // stock.
            var item = admin.Data.Items.First(i => !i.ServiceOnly && i.Price > 0 && admin.Data.CurrentStock(i.Id) >= 1);
            var line = new CartLine { Item = item.Id, Qty = 1, Price = item.Price, VatRate = item.VatRate, TaxIncluded = item.TaxIncluded };
            // Paid in cash at the gross price with no discount, as TaxMath computes it.
            var sale = new OfflineSale { Id = "OFF-T1", CapturedUtc = DateTime.UtcNow, Cash = TaxMath.Calculate(item.Price, 0, item.VatRate, item.TaxIncluded).Gross, Lines = new List<CartLine> { line } };
            // The queue file sits in the site root and is tied to the server fingerprint, tenant
            // and user.
            var queue = new OfflineQueueStore(Path.Combine(site.Root, "kuyruk.bin"), OfflineQueueStore.Identity(site.Profile.Fingerprint, site.Profile.Tenant, admin.Name));
            queue.Enqueue(sale);
            site.Server.Dispose();
            // With the server stopped, sending leaves the sale as Bekliyor.
            Assert.Equal("Bekliyor", queue.Send("OFF-T1", q => admin.Call(q)).State);
            site.Start();
            // After restart, syncing the queued id applies it once.
            Assert.Equal(1, queue.SyncAsync(site.Profile, new[] { "OFF-T1" }, null).Result.Applied);
            var again = queue.SyncAsync(site.Profile, new[] { "OFF-T1" }, null).Result;
            // A second sync finds nothing to apply or verify.
            Assert.Equal(0, again.Applied + again.VerifiedApplied);
            // The sale id is known as a request id, so posting it directly reports APPLIED.
            Assert.Equal("APPLIED", admin.Require(new ApiRequest { Op = "offline-sale", Sale = sale, RequestId = sale.Id }).Code);
            // Only one sale entry exists for the group.
            Assert.Single(admin.Read().Data.Entries, e => e.Group == "OFF-T1" && e.Type == "Satış");
        }
    }

    [Fact]
    public void TechnicianMayChangeOnlyServiceRecords()
    {
        var current = new BusinessData { Business = "Deneme Ltd" };
        var service = WireJson.Clone(current); service.ServiceCases.Add(new ServiceCase { CardId = "S1" });
        // A change only to service cases passes for Teknisyen.
        BusinessServer.ValidateChange(current, service, "Teknisyen");
        var parties = WireJson.Clone(current); parties.Parties.Add(new PartyCard { Id = "CR-X", Name = "X" });
        // Adding a party is outside the technician's rights.
        Assert.Throws<UnauthorizedAccessException>(() => BusinessServer.ValidateChange(current, parties, "Teknisyen"));
        // The same service change is refused for a read-only role.
        Assert.Throws<UnauthorizedAccessException>(() => BusinessServer.ValidateChange(current, service, "Salt okunur"));
    }

    [Fact]
    public void TechnicianUpdatesOnlyTheServiceAssignedToThemAndIsNamedInItsHistory()
    {
        var data = BusinessData.Base("Deneme Ltd");
        data.Services.Add(new ServiceCard { Id = "SRV-1", Party = BusinessData.RetailParty, Device = "Dizüstü", Status = "Kabul edildi", Technician = "tek1" });
        data.Services.Add(new ServiceCard { Id = "SRV-2", Party = BusinessData.RetailParty, Device = "Yazıcı", Status = "Kabul edildi" });
        // SRV-1's card names tek1; SRV-2's case names tek2.
        data.ServiceCases.Add(new ServiceCase { CardId = "SRV-2", Technician = "tek2" });
        using (var site = new Site(data: data))
        {
            site.SignIn("yonetici", "yonetici-parola").Require(new ApiRequest { Op = "user-create", Name = "tek2", Kind = "Teknisyen", Pin = "tek2-parola", Active = true });
            var tech = site.SignIn("tek2", "tek2-parola");
            var refused = tech.Call(new ApiRequest { Op = "service-update", ServiceId = "SRV-1", ServiceAction = "Durum", ServiceState = "Onarımda", ServiceNote = "" });
            // tek2 is refused on SRV-1, with the error naming assignment.
            Assert.False(refused.Ok); Assert.Contains("kendisine atanan", refused.Error);
            var saved = tech.Require(new ApiRequest { Op = "service-update", ServiceId = "SRV-2", ServiceAction = "Durum", ServiceState = "Onarımda", ServiceNote = "Kafa temizlendi" }).Snapshot.Data;
            Assert.Equal("Kabul edildi", saved.Services.Single(x => x.Id == "SRV-1").Status); Assert.Equal("Onarımda", saved.Services.Single(x => x.Id == "SRV-2").Status);
            // The saved status changes only on SRV-2, and its last history entry names tek2.
            Assert.Equal("tek2", saved.ServiceCases.Single(x => x.CardId == "SRV-2").History.Last().Actor);
        }
    }

    // Stok kartı signed in as a clerk: a sale price typed for a used item becomes its used price, and saving keeps the purchase cost the clerk cannot see.
    [Fact]
    public void ClerksProductCardPricesTheChosenConditionAndKeepsThePurchaseCost()
    {
        // ST-001's purchase cost is marked tax-included at 20 % before the site starts.
        var seed = BusinessData.Seed(); var card = seed.Items.Single(x => x.Id == "ST-001"); card.PurchaseTaxIncluded = true; card.PurchaseVatRate = 20;
        using (var site = new Site(data: seed))
        {
            var admin = site.SignIn("yonetici", "yonetici-parola");
            admin.Require(new ApiRequest { Op = "user-create", Name = "kasiyer", Kind = "İşlem görevlisi", Pin = "kasiyer-parola", Active = true });
            Type kind; var app = RetailTests.Program(out kind); var clerk = site.SignIn("kasiyer", "kasiyer-parola");
            // The signed-out form is pointed at the clerk's remote client, its data and a
            // connection profile file inside the site root.
            kind.GetField("remote", RetailTests.Own).SetValue(app, clerk); kind.GetField("data", RetailTests.Own).SetValue(app, clerk.Data); kind.GetField("profileFile", RetailTests.Own).SetValue(app, Path.Combine(site.Root, "istemci", "connection.json"));
            // When the stock card opens, this picks the used condition, types 120 as the sale
            // price and saves.
            RetailTests.Answer(f => f.Text == "Stok kartı / " + card.Name, f =>
            {
                var all = RetailTests.All(f).ToList(); all.OfType<System.Windows.Forms.ComboBox>().Single(c => c.Items.Contains("İkinci el")).SelectedItem = "İkinci el";
                all.OfType<System.Windows.Forms.Label>().First(l => l.Text.StartsWith("Satış fiyatı")).Parent.Controls.OfType<System.Windows.Forms.NumericUpDown>().Single().Value = 120;
                all.OfType<System.Windows.Forms.Button>().Single(x => x.Text == "Kaydet").PerformClick();
            });
            // Opens the editor for ST-001; the call returns once the dialog has been saved and
            // closed.
            kind.GetMethod("ItemEditor", RetailTests.Own).Invoke(app, new object[] { clerk.Data.Items.Single(x => x.Id == "ST-001"), false });
            var item = admin.Read().Data.Items.Single(x => x.Id == "ST-001");
            // Price and used price become 120 and the new price stays 150, while the purchase
            // price 90 with its tax-included flag and 20 % rate survives the clerk's save.
            Assert.Equal(new object[] { 120m, 150m, 120m, 90m, true, true, 20m }, new object[] { item.Price, item.NewPrice, item.UsedPrice, item.PurchasePrice, item.PurchaseCostEntered, item.PurchaseTaxIncluded, item.PurchaseVatRate });
            app.Dispose();
        }
    }

    [Fact]
    public void ProvisionRefusesASecondSetupInTheSameFolder()
    {
        using (var site = new Site(false))
        {
            // Setting up again in a root that already exists throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ServiceProvision.Create(site.Root, "deneme", "Deneme Ltd", "yonetici", "yonetici-parola", FreePort(), false));
            // A tenant name containing a space is refused.
            Assert.Throws<ArgumentException>(() => ServiceProvision.Create(Path.Combine(site.Root, "yeni"), "a b", "Deneme Ltd", "yonetici", "yonetici-parola", FreePort(), false));
        }
    }

    [Fact]
    public void ReadyEDocumentIsSentAcceptedArchivedAndExportedThroughTheTestProvider()
    {
        var d = BusinessData.Base("Deneme Ltd");
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Market", Type = "Müşteri", TaxNumber = "1234567890", TaxOffice = "Kadıköy", Address = "Moda Cd. 1", City = "İstanbul", District = "Kadıköy" });
        d.Items.Add(new ItemCard { Id = "I1", Name = "Kablo", Unit = "Adet", Price = 100, Opening = 50, VatRate = 20 });
        // One customer with tax details, an item with 50 opening stock and a sale of two.
        d.Post(new Entry { Group = "S1", Type = "Satış", Party = "C1", Item = "I1", Qty = 2, Price = 100, VatRate = 20 });
        d.SaveEDocumentSettings("Deneme Ltd", "9876543210", "Beşiktaş", "Barbaros Blv. 2", "İstanbul", "Beşiktaş", "", "", "");
        // Seller settings, then an e-Fatura draft from sale S1.
        d.CreateEDocumentDraft("Satış / S1", "e-Fatura"); var draft = d.EDocuments.Single();
        // The draft's XML is read into memory and its file deleted.
        string path = d.ExportEDocumentXml(draft.Id), xml = File.ReadAllText(path); File.Delete(path);
        using (var site = new Site(data: d))
        {
            site.Server.DeliveryProviders.Add(new EDeliveryIntegratorStandIn(Path.Combine(site.Root, "test-entegrator")));
            var admin = site.SignIn("yonetici", "yonetici-parola");
            Assert.Equal(new[] { "TEST-ENTEGRATOR" }, admin.Require(new ApiRequest { Op = "edoc-info" }).DeliveryInfo.Providers);
            var prepare = new ApiRequest { Op = "edoc-prepare", Payload = WireJson.Encode(new Payload { DeliveryDraftId = draft.Id, DeliveryProvider = "TEST-ENTEGRATOR", DeliveryXml = xml }) };
            // The draft is not yet Hazır, so preparing it is refused with EDOC.
            Assert.Equal("EDOC", admin.Call(prepare).Code);
            var ready = WireJson.Clone(admin.Data); ready.SetEDocumentState(draft.Id, "Hazır"); Assert.True(admin.Save(ready), admin.Error);
            // Once the draft is Hazır and saved, preparing queues it.
            Assert.Equal("Queued", admin.Require(prepare).DeliveryRecord.State);
            // These operations name the provider in DraftId.
            Func<string, EDeliveryRecord> run = op => admin.Require(new ApiRequest { Op = op, DraftId = "TEST-ENTEGRATOR" }).DeliveryRecord;
            Assert.Equal("Pending", run("edoc-send").State);
            Assert.Equal("Accepted", run("edoc-query").State);
            // Send, query and archive move the record through Pending and Accepted; the archive
            // hash is 64 characters.
            Assert.Equal(64, run("edoc-archive").ArchiveHash.Length);
            var record = admin.Read().EDeliveries.Single();
            // Exporting by the record id returns the prepared XML byte for byte, read up to 1 MiB.
            Assert.Equal(xml, Encoding.UTF8.GetString(admin.Bytes(new ApiRequest { Op = "edoc-local-export", TaxNumber = record.Id }, 1024 * 1024)));
            Assert.Contains(admin.Require(new ApiRequest { Op = "audit" }).Audit, a => a.Action == "edoc-send");
        }
    }

    // Gönderim kuyruğu: "Gönderimi planla" sends the record selected in the grid (the newest), not the oldest queued one.
    [Fact]
    public void EDocumentQueueSendsTheSelectedRecord()
    {
        var d = BusinessData.Base("Deneme Ltd");
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Market", Type = "Müşteri", TaxNumber = "1234567890", TaxOffice = "Kadıköy", Address = "Moda Cd. 1", City = "İstanbul", District = "Kadıköy" });
        d.Items.Add(new ItemCard { Id = "I1", Name = "Kablo", Unit = "Adet", Price = 100, Opening = 50, VatRate = 20 });
        d.SaveEDocumentSettings("Deneme Ltd", "9876543210", "Beşiktaş", "Barbaros Blv. 2", "İstanbul", "Beşiktaş", "", "", "");
        // Two sales, each with an e-Fatura draft set to Hazır.
        foreach (var g in new[] { "S1", "S2" }) { d.Post(new Entry { Group = g, Type = "Satış", Party = "C1", Item = "I1", Qty = 1, Price = 100, VatRate = 20 }); d.CreateEDocumentDraft("Satış / " + g, "e-Fatura"); d.SetEDocumentState(d.EDocuments.Last().Id, "Hazır"); }
        using (var site = new Site(data: d))
        {
            site.Server.DeliveryProviders.Add(new EDeliveryIntegratorStandIn(Path.Combine(site.Root, "test-entegrator")));
            var admin = site.SignIn("yonetici", "yonetici-parola");
            // Each draft is prepared in turn, 20 ms apart, so their creation times order them.
            foreach (var draft in d.EDocuments) { string path = d.ExportEDocumentXml(draft.Id); admin.Require(new ApiRequest { Op = "edoc-prepare", Payload = WireJson.Encode(new Payload { DeliveryDraftId = draft.Id, DeliveryProvider = "TEST-ENTEGRATOR", DeliveryXml = File.ReadAllText(path) }) }); File.Delete(path); System.Threading.Thread.Sleep(20); }
            Type kind; var app = TradeTests.SignedIn(site, out kind); kind.GetMethod("EDeliveryServerPage", RetailTests.Own).Invoke(app, null);
            // Any message box the page raises is closed as soon as it appears.
            RetailTests.Answer(m => RetailTests.Said(m) != null, m => m.Close());
            RetailTests.All(app).OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Gönderimi planla").PerformClick();
            var records = admin.Read().EDeliveries.OrderBy(x => x.CreatedUtc).Select(x => x.State);
            // Ordered oldest first, only the newest record was sent.
            Assert.Equal(new[] { "Queued", "Pending" }, records);
            app.Dispose();
        }
    }

    [Fact]
    public void ServiceCaseLinkIsPublishedToTheConfiguredPortal()
    {
        var data = BusinessData.Base("Deneme Ltd");
        data.Services.Add(new ServiceCard { Id = "SRV-1", Party = BusinessData.RetailParty, Device = "Telefon", Status = "Kabul edildi" });
        using (var site = new Site(data: data))
        using (var portal = new HttpListener())
        {
            // A local HTTP listener plays the portal.
            string url = "http://127.0.0.1:" + FreePort() + "/"; portal.Prefixes.Add(url); portal.Start();
            var admin = site.SignIn("yonetici", "yonetici-parola");
            // Without a configured portal, creating a link fails.
            Assert.Throws<InvalidOperationException>(() => admin.Require(new ApiRequest { Op = "portal-create", ServiceId = "SRV-1", Password = "yonetici-parola", Portal = new PortalCommand { Hours = 24 } }));
            admin.Require(new ApiRequest { Op = "portal-configure", Password = "yonetici-parola", Portal = new PortalCommand { Url = url, ApiKey = "portal-anahtar-1" } });
            // Captures the first request: the X-Api-Key header and the body, joined by a bar.
            var posted = System.Threading.Tasks.Task.Run(() => { var x = portal.GetContext(); string body = new StreamReader(x.Request.InputStream).ReadToEnd(), key = x.Request.Headers["X-Api-Key"]; x.Response.Close(); return key + "|" + body; });
            var link = admin.Require(new ApiRequest { Op = "portal-create", ServiceId = "SRV-1", Password = "yonetici-parola", Portal = new PortalCommand { Hours = 24, Note = "Parça bekleniyor" } }).Portal;
            // The link is the portal URL followed by s/ and the token.
            string token = link.Link.Substring((url + "s/").Length);
            Assert.StartsWith("portal-anahtar-1|", posted.Result);
            Assert.Contains("\"token\":\"" + token + "\"", posted.Result); Assert.Contains("Parça bekleniyor", posted.Result);
            // The body also carries a hash of the token and PIN joined by a bar.
            Assert.Contains(WireJson.Hash(token + "|" + link.Pin), posted.Result);
        }
    }
}

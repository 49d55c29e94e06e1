/*
 * Carries out a business server's administrative work for one tenant. It checks and installs an
 * issuer-signed licence and routes administration and computing ops. It also covers password
 * backups with a preview-then-confirm restore and a one-step undo, encrypted daily automatic
 * backups, full migration export and import, issuer-signed account recovery, reserved e-document
 * numbers and a customer portal. Changes to business data follow one path: clone the tenant's
 * data, change the clone, check it with ValidateChange against the current data and the user's
 * role, then pass it to Keep. Shared server state and the in-memory pending restores carry work
 * between calls, and most changes end with AddAudit and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>The server's administration: licence, backups and restore, migration, account recovery, portal and the computing ops.</summary>
public partial class BusinessServer
{
    /// <summary>
    /// Roles allowed to read documents, document history, production plans and capacity in AdminOp.
    /// A role outside this list, such as "Teknisyen", is refused those ops by RequireRole.
    /// </summary>
    static readonly string[] Readers = { "Yönetici", "İşlem görevlisi", "Salt okunur", "Muhasebe" };
    /// <summary>
    /// Previews waiting for confirmation, keyed by the token RestorePreview hands out. They are
    /// held in this object rather than in state. Each entry lasts 30 minutes, and expired entries
    /// are cleared whenever a new preview is made.
    /// </summary>
    readonly Dictionary<string, PendingRestore> pendingRestores = new Dictionary<string, PendingRestore>();
    /// <summary>
    /// FileHash ties a confirmation to the exact backup text that was previewed. Data is the
    /// already-validated business data that Restore will apply.
    /// </summary>
    sealed class PendingRestore { public string Tenant, FileHash; public BusinessData Data; public DateTime Expires; }

    /// <summary>
    /// The licence as the server sees it now. Only a licence signed by the issuer whose public key
    /// this install holds (issuer-public.xml), for this tenant and inside its dates, lets the
    /// business be used.
    /// </summary>
    LicenseInfo License(TenantRecord tenant)
    {
        // The starting answer, returned unchanged when no issuer key exists. CanUse stays false on
        // every early return, so only the final branch makes the business usable.
        var info = new LicenseInfo { Mode = "Lisans yok", Status = "Yapılandırılmadı", Modules = new List<string>() };
        string issuer = Issuer(), licensePath = Path.Combine(Root, LicenseFile);
        if (issuer == null) return info;
        // Reading the key size proves the issuer key parses as an RSA key. Any failure here is
        // reported as an invalid issuer key instead of surfacing as an error.
        try { info.IssuerFingerprint = LicensePolicy.Fingerprint(issuer); using (var key = RSA.Create()) { key.FromXmlString(LicensePolicy.NormalizePublicKey(issuer)); info.IssuerKeyBits = key.KeySize; } }
        catch (Exception) { info.Status = "Yayıncı anahtarı geçersiz"; return info; }
        if (!File.Exists(licensePath)) { info.Status = "Yüklenmedi"; return info; }
        LicenseGrant grant;
        // Anything Verify or the JSON decode throws ends in status "Geçersiz", so a damaged
        // licence file never stops the caller.
        try { grant = LicensePolicy.Verify(WireJson.Decode<SignedLicense>(File.ReadAllText(licensePath, Encoding.UTF8)), issuer); }
        catch (Exception) { info.Status = "Geçersiz"; return info; }
        info.Mode = grant.EndsUtc.HasValue ? "Süreli lisans" : "Süresiz lisans";
        info.IssuedTo = grant.IssuedTo; info.EndsUtc = grant.EndsUtc; info.MaxActiveUsers = grant.MaxActiveUsers; info.Modules = grant.Modules.ToList();
        // A licence id of 8 characters or fewer is hidden completely. Longer ids keep their first
        // and last four characters: for example "ABCD1234EF" becomes "ABCD…34EF".
        info.MaskedId = grant.Id.Length <= 8 ? "****" : grant.Id.Substring(0, 4) + "…" + grant.Id.Substring(grant.Id.Length - 4);
        var now = DateTime.UtcNow;
        // The checks run in order and the first failure wins, so a licence for another tenant
        // reports that even when it has also expired. A start equal to now counts as started, and
        // an end equal to now counts as expired. A user limit of 0 means no limit. With a limit of
        // 5, six active users exceed it and five do not.
        if (grant.Tenant != tenant.Id) info.Status = "Başka işletmeye ait";
        else if (grant.StartsUtc.ToUniversalTime() > now) info.Status = "Henüz başlamadı";
        else if (grant.EndsUtc.HasValue && grant.EndsUtc.Value.ToUniversalTime() <= now) info.Status = "Süresi doldu";
        else if (grant.MaxActiveUsers > 0 && TenantUsers(tenant).Count(u => u.Active) > grant.MaxActiveUsers) info.Status = "Kullanıcı hakkı aşıldı";
        else { info.Status = "Geçerli"; info.CanUse = true; }
        return info;
    }
    /// <summary>The issuer's public key of this install, or null while none is configured.</summary>
    string Issuer() { string path = Path.Combine(Root, IssuerFile); return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null; }
    /// <summary>
    /// Verifies before anything is written, so a licence that fails any check never replaces the
    /// stored one.
    /// </summary>
    ApiResponse InstallLicense(ServerCall c)
    {
        string issuer = Issuer();
        if (issuer == null) throw new InvalidOperationException("Bu kurulumda yayıncı anahtarı yapılandırılmadı; lisans doğrulanamaz.");
        var grant = LicensePolicy.Verify(c.Request.License, issuer);
        // Install refuses only a licence for another tenant or an expired one. A licence not yet
        // started, or one exceeding its user limit, is stored and then reported through License's
        // status.
        if (grant.Tenant != c.Tenant.Id) throw new InvalidDataException("Lisans bu işletme koduna ait değil.");
        if (grant.EndsUtc.HasValue && grant.EndsUtc.Value.ToUniversalTime() <= DateTime.UtcNow) throw new InvalidDataException("Lisansın süresi dolmuş.");
        // Stores the signed licence as sent, not the verified grant, so License verifies the
        // signature again on every read.
        ArchiveFile.AtomicWrite(Path.Combine(Root, LicenseFile), Encoding.UTF8.GetBytes(WireJson.Encode(c.Request.License)));
        AddAudit(c, "license-install", grant.IssuedTo); Save();
        // The answer's licence status comes from a fresh License call on the file just written.
        return Ok(r => r.License = License(c.Tenant));
    }

    /// <summary>The ops of administration and of computing on the server's data; false when Op is none of them.</summary>
    bool AdminOp(ServerCall c, out ApiResponse answer)
    {
        // answer stays null whenever the method returns false.
        var q = c.Request; var data = c.Tenant.Data; answer = null;
        switch (q.Op)
        {
            // Ops that compute on the server's data, refused where the client's pages refuse them.
            case "list": RequireLicense(c); RequireRole(c, "Yönetici", "Muhasebe"); answer = Ok(r => r.Export = WireJson.Encode(List(data, q))); return true;
            // A missing term or missing dates mean no filter on that side. The result is cut to
            // the first 750 entries FindDocumentHistory returns.
            case "document-list": RequireLicense(c); RequireRole(c, Readers); answer = Ok(r => r.Documents = data.FindDocumentHistory(q.Term ?? "", q.FromDate ?? DateTime.MinValue, q.ToDate ?? DateTime.MaxValue, q.IncludeCancelled).Take(750).ToList()); return true;
            case "document-history": RequireLicense(c); RequireRole(c, Readers); answer = Ok(r => r.History = data.GetDocumentHistory(q.HistoryKey)); return true;
            case "production-plan": RequireLicense(c); RequireRole(c, Readers); answer = Ok(r => r.MaterialPlanning = data.MultiLevelPlan(q.ProductionJobKey)); return true;
            case "production-capacity": RequireLicense(c); RequireRole(c, Readers); answer = Ok(r => r.Capacity = data.PlanCapacity(q.CapacityRequest)); return true;
            // Each book row on the Goods account is wrapped as the Tag of its own ItemizedRow;
            // nothing is changed.
            case "annual-review-stocks": RequireLicense(c); RequireRole(c, "Yönetici", "Muhasebe"); answer = Ok(r => r.ItemizedRows = data.BookRows().Where(x => x.Account == BusinessData.Goods).Select(x => new ItemizedRow { Tag = x }).ToList()); return true;
            // Only answers "BELOW_COST" or "OK"; a null cart is checked as an empty one.
            case "retail-cost-warning": RequireLicense(c); RequireRole(c, "Yönetici", "İşlem görevlisi"); answer = Ok(r => r.Code = RetailCheckout.BelowCost(data, q.RetailLines ?? new List<CartLine>(), q.RetailDiscount) ? "BELOW_COST" : "OK"); return true;
            case "save-document":
                {
                    // There is no RequireRole here; the user's role reaches only ValidateChange.
                    RequireLicense(c);
                    // Working on a clone means a throw from SaveDocument or ValidateChange leaves
                    // the tenant's data as it was.
                    var next = WireJson.Clone(data); var saved = next.SaveDocument(q.Record);
                    ValidateChange(data, next, c.User.Role); Keep(c, next, "save-document", (q.DocumentType ?? "") + " " + saved.Number);
                    answer = Ok(r => { r.Document = saved; r.Snapshot = Snapshot(c.Tenant); }); return true;
                }
            case "service-update":
                {
                    RequireLicense(c);
                    // A technician may update only a service that ServiceAssignedTo links to their
                    // id or name. Other roles pass this check.
                    if (c.User.Role == "Teknisyen" && !data.ServiceAssignedTo(q.ServiceId, c.User.Id, c.User.Name))
                        throw new UnauthorizedAccessException("Teknisyen yalnız kendisine atanan servisi güncelleyebilir.");
                    // A RequestId already in state.Applied for this tenant is answered "APPLIED"
                    // with the current snapshot, and the update is not applied a second time.
                    if (!string.IsNullOrEmpty(q.RequestId) && state.Applied.Any(a => a.Tenant == c.Tenant.Id && a.RequestId == q.RequestId)) { answer = Ok(r => { r.Code = "APPLIED"; r.Snapshot = Snapshot(c.Tenant); }); return true; }
                    // For the "Not" action the text goes in as the fourth argument with null as
                    // the third; for any other action it is the other way round.
                    var next = WireJson.Clone(data); bool noteOnly = q.ServiceAction == "Not";
                    next.UpdateService(q.ServiceId, q.ServiceState, noteOnly ? null : q.ServiceNote, noteOnly ? q.ServiceNote : null, c.User.Name);
                    ValidateChange(data, next, c.User.Role); Keep(c, next, "service-update", q.ServiceId + " / " + (noteOnly ? "Not" : q.ServiceState));
                    answer = Ok(r => r.Snapshot = Snapshot(c.Tenant)); return true;
                }
            // Role checks and the duplicate check happen inside OfflineSale.
            case "offline-sale": RequireLicense(c); answer = OfflineSale(c); return true;
            // Backups and restore.
            case "backup": c.RequireAdmin(); answer = Backup(c); return true;
            case "restore-preview": c.RequireAdmin(); answer = RestorePreview(c); return true;
            case "restore": c.RequireAdmin(); answer = Restore(c); return true;
            case "recover": c.RequireAdmin(); answer = Recover(c); return true;
            case "auto-backup-info": c.RequireAdmin(); answer = AutoBackupInfo(c); return true;
            case "auto-backup-enable":
            // Both ops share one handler. It makes a new key for "auto-backup-key", and for
            // "auto-backup-enable" only when no key exists yet.
            case "auto-backup-key": c.RequireAdmin(); answer = AutoBackupKey(c); return true;
            case "auto-backup-settings":
            // Both op names share one handler.
            case "auto-backup-storage": c.RequireAdmin(); answer = AutoBackupStorage(c); return true;
            // Backs up only the calling tenant. The answer fails when RunAutomaticBackup recorded
            // an error. The audit detail is that error or the new file's name.
            case "auto-backup-now": c.RequireAdmin(); RunAutomaticBackup(c.Tenant); AddAudit(c, "auto-backup-now", auto.LastError ?? auto.LastFile); Save(); answer = auto.LastError == null ? Ok(r => r.BackupInfo = AutoInfo(false)) : Fail("BACKUP", auto.LastError); return true;
            // The key is kept, so enabling again reuses it and earlier automatic backups stay
            // readable with it.
            case "auto-backup-disable": c.RequireAdmin(); auto.Enabled = false; AddAudit(c, "auto-backup-disable", "Otomatik yedek kapatıldı"); Save(); answer = Ok(r => r.BackupInfo = AutoInfo(false)); return true;
            // Migration.
            case "migration-export": c.RequireAdmin(); answer = MigrationExport(c); return true;
            case "migration-import": c.RequireAdmin(); answer = MigrationImport(c); return true;
            // Customer portal of a service case.
            case "portal-info": c.RequireAdmin(); answer = Ok(r => r.Portal = new PortalResult { Configured = state.Portal != null, Url = state.Portal == null ? null : state.Portal.Url }); return true;
            case "portal-configure": c.RequireAdmin(); answer = PortalConfigure(c); return true;
            case "portal-create":
            case "portal-update":
            // Create, update and revoke share PortalLink, which picks its branch from Op.
            case "portal-revoke": c.RequireAdmin(); RequireLicense(c); answer = PortalLink(c); return true;
            case "ubl-reserve-number": c.RequireAdmin(); RequireLicense(c); answer = ReserveUblNumber(c); return true;
        }
        // E-documents: the delivery queue through the providers this server has (BusinessServer.EDocuments.cs).
        if (q.Op.StartsWith("edoc-", StringComparison.Ordinal)) { answer = EDocumentOp(c); return true; }
        // False tells the caller this method did not handle the op.
        return false;
    }
    /// <summary>
    /// The rows of a listing as the annual review reads them (JSON in Export): "varlik" the fixed
    /// assets acquired by the period's end, "alacak" what each party owes the business.
    /// </summary>
    static List<Dictionary<string, object>> List(BusinessData data, ApiRequest q)
    {
        DateTime until;
        // A missing Items or a To that is not exactly "yyyy-MM-dd" removes the cut-off.
        // DateTime.MaxValue.Date then lets every asset through.
        if (q.Items == null || !DateTime.TryParseExact(q.Items.To, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out until)) until = DateTime.MaxValue.Date;
        // Each asset becomes one unit. Its useful life in months is given as a decimal and its
        // cancelled flag is carried along. An asset counts when its business day falls on or
        // before the cut-off.
        if (q.Module == "varlik")
            return data.Assets.Where(a => BusinessData.BusinessDay(a.Acquired) <= until).Select(a => new Dictionary<string, object> { { "Id", a.Id }, { "Kod", a.Id }, { "Amac", a.Name }, { "BirimSinif", "Adet" }, { "Miktar", 1m }, { "FaydalıOmur", (decimal)a.Months }, { "Maliyet", a.Cost }, { "Iptal", a.Cancelled } }).ToList();
        // Only parties with a positive balance are listed. The date cut-off is not applied here,
        // and the class defaults to Commercial when the request gives none.
        if (q.Module == "alacak")
            return data.Parties.Select(p => new { p, owed = data.Balance(p.Id) }).Where(x => x.owed > 0).Select(x => new Dictionary<string, object> { { "Id", x.p.Id }, { "Cari", x.p.Name }, { "Sinif", q.ReceivableClass ?? ReceivableClass.Commercial.ToString() }, { "Tutar", x.owed }, { "Iptal", false } }).ToList();
        // Any module other than "varlik" or "alacak" is refused.
        throw new ArgumentException("Tanınmayan liste: " + q.Module);
    }
    static void RequireRole(ServerCall c, params string[] roles)
    {
        // The role must equal one of the names exactly, with an ordinal comparison.
        if (!roles.Contains(c.User.Role)) throw new UnauthorizedAccessException("Bu işlem " + c.User.Role + " rolüne açık değil.");
    }
    /// <summary>The administrator's password and, where two-step verification is on, a current code: both counted as sign-in failures.</summary>
    void RequireProof(ServerCall c, string password, string code)
    {
        // A wrong password is counted as a sign-in failure before the refusal. The code is checked
        // only when the account has an MFA secret.
        if (!c.User.Verify(password)) { CountFailure(c.Tenant, c.User, c.Request.Op + ": hatalı parola"); throw new UnauthorizedAccessException("Yönetici parolası hatalı."); }
        if (c.User.MfaSecret != null && !CheckSecondFactor(c.User, code)) { CountFailure(c.Tenant, c.User, c.Request.Op + ": hatalı doğrulama kodu"); throw new UnauthorizedAccessException("İki aşamalı doğrulama kodu hatalı veya kullanılmış."); }
    }

    /// <summary>
    /// The next e-document number of a series in a year (series + year + nine digits), kept on the
    /// server so two terminals never give the same number; a draft asking again keeps its number.
    /// </summary>
    ApiResponse ReserveUblNumber(ServerCall c)
    {
        // The series is trimmed and upper-cased, so " ab1 " becomes "AB1". A null series becomes
        // empty and then fails the pattern.
        var q = c.Request; string series = (q.Series ?? "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(series, "^[A-Z0-9]{3}$")) throw new ArgumentException("Seri 3 harf veya rakam olmalı.");
        if (q.Year < 2010 || q.Year > 2100) throw new ArgumentException("Yıl geçersiz.");
        // The draft must already exist among the tenant's e-documents, so no number is reserved
        // for an unknown draft.
        if (string.IsNullOrEmpty(q.DraftId) || !c.Tenant.Data.EDocuments.Any(d => d.Id == q.DraftId)) throw new ArgumentException("E-belge taslağı bulunamadı.");
        // draftKey ties one number to one draft of one tenant. counterKey keeps a separate count
        // per tenant, series and year.
        string draftKey = c.Tenant.Id + "|" + q.DraftId, counterKey = c.Tenant.Id + "|" + series + "|" + q.Year, number;
        // A draft keeps its earlier number only while it starts with the same series and year.
        // Asking under another series or year gives a new number, and the old one stays used.
        if (!state.UblReserved.TryGetValue(draftKey, out number) || !number.StartsWith(series + q.Year, StringComparison.Ordinal))
        {
            // TryGetValue leaves 0 when the counter is absent, so the first number is 1. For
            // series "ABC" that gives "ABC", then the year, then "000000001".
            long next; state.UblCounters.TryGetValue(counterKey, out next); next++;
            // Nine digits allow at most 999,999,999 numbers per series and year.
            if (next > 999999999) throw new InvalidOperationException("Bu seride yıl için numara kalmadı.");
            state.UblCounters[counterKey] = next; number = series + q.Year + next.ToString("D9");
            state.UblReserved[draftKey] = number;
            // Audit and Save run only when a new number is reserved, so repeated requests from the
            // same draft write nothing.
            AddAudit(c, "ubl-reserve-number", q.DraftId + " / " + number); Save();
        }
        return Ok(r => r.Code = number);
    }

    // ----- offline sales: applied once by their own id -----

    ApiResponse OfflineSale(ServerCall c)
    {
        var sale = c.Request.Sale;
        RequireRole(c, "Yönetici", "İşlem görevlisi");
        if (sale == null || string.IsNullOrEmpty(sale.Id)) throw new ArgumentException("Kuyruk kaydı eksik.");
        // The sale's own id serves as the key against double application. A queued sale sent again
        // is answered "APPLIED" without a second sale.
        if (state.Applied.Any(a => a.Tenant == c.Tenant.Id && a.RequestId == sale.Id)) return Ok(r => { r.Code = "APPLIED"; r.Snapshot = Snapshot(c.Tenant); });
        // The role "İşlem görevlisi" may queue only undiscounted sales; the role "Yönetici" may
        // apply a discount.
        if (c.User.Role == "İşlem görevlisi" && sale.Discount != 0) throw new UnauthorizedAccessException("Görevli kuyrukta indirim uygulayamaz.");
        var next = WireJson.Clone(c.Tenant.Data);
        next.RetailSale(sale.Id, sale.Party, sale.Lines, sale.Discount, sale.Cash, 0m, sale.Tender, sale.AllowCredit);
        ValidateChange(c.Tenant.Data, next, c.User.Role);
        // Keep receives the sale's id as the request id, the same id the check above looks for in
        // state.Applied.
        c.Request.RequestId = sale.Id;
        Keep(c, next, "offline-sale", sale.Id);
        return Ok(r => r.Snapshot = Snapshot(c.Tenant));
    }

    // ----- backups with a password, and restore -----

    /// <summary>A password backup of the tenant's data: the business JSON sealed with a key derived from the password.</summary>
    ApiResponse Backup(ServerCall c)
    {
        // The password is taken from Export, then Pin, then Password. The first non-null one is
        // used even if it then fails the length check.
        string password = c.Request.Export ?? c.Request.Pin ?? c.Request.Password;
        if (password == null || password.Length < 12) throw new ArgumentException("Yedek parolası en az 12 karakter olmalı.");
        // The sealed content carries the tenant id, creation time, revision and data. It is sealed
        // under the same context label that RestorePreview opens it with.
        var text = PasswordSeal.Seal(Encoding.UTF8.GetBytes(WireJson.Encode(new BackupContent { Tenant = c.Tenant.Id, CreatedUtc = DateTime.UtcNow, Revision = c.Tenant.Revision, Data = c.Tenant.Data })), password, "SysaNix.Backup.v1");
        AddAudit(c, "backup", "Şifreli yedek alındı"); Save();
        return Ok(r => { r.Export = text; r.File = Encoding.UTF8.GetBytes(text); });
    }
    ApiResponse RestorePreview(ServerCall c)
    {
        // The order differs from Backup: Pin, then Password, then Export.
        var q = c.Request; string password = q.Pin ?? q.Password ?? q.Export;
        // File wins over Payload when both are present.
        string text = q.File != null ? Encoding.UTF8.GetString(q.File) : q.Payload;
        if (text == null) throw new ArgumentException("Yedek dosyası gönderilmedi.");
        var content = BackupCompatibility.Decode<BackupContent>(Encoding.UTF8.GetString(PasswordSeal.Open(text, password, "SysaNix.Backup.v1")));
        if (content.Data == null) throw new InvalidDataException("Yedekte işletme verisi yok.");
        // Validate runs before anything is held, so an invalid backup never gets a confirmation
        // key.
        content.Data.Validate();
        string key = Token();
        // The expired keys are copied to a list first, because removing from a dictionary while
        // enumerating its Keys would throw.
        pendingRestores.Keys.Where(k => pendingRestores[k].Expires <= DateTime.UtcNow).ToList().ForEach(k => pendingRestores.Remove(k));
        pendingRestores[key] = new PendingRestore { Tenant = c.Tenant.Id, FileHash = WireJson.Hash(text), Data = content.Data, Expires = DateTime.UtcNow.AddMinutes(30) };
        // The sealed text goes back with the key, so the client can send the same bytes as File
        // together with the key in Confirm.
        return Ok(r => { r.Data = content.Data; r.BackupAt = content.CreatedUtc; r.SealedBackup = Encoding.UTF8.GetBytes(text); r.BackupKey = key; });
    }
    /// <summary>Replaces the tenant's data with a previewed backup (File and its key) or with checked data, keeping the data before it for recover.</summary>
    ApiResponse Restore(ServerCall c)
    {
        var q = c.Request; BusinessData next;
        // A request id already applied for this tenant is answered "APPLIED" and restores nothing.
        if (!string.IsNullOrEmpty(q.RequestId) && state.Applied.Any(a => a.Tenant == c.Tenant.Id && a.RequestId == q.RequestId)) return Ok(r => { r.Code = "APPLIED"; r.Snapshot = Snapshot(c.Tenant); });
        if (q.File != null)
        {
            PendingRestore pending;
            // The confirmation must exist, belong to this tenant, be unexpired, and carry exactly
            // the bytes that were previewed, compared by hash.
            if (q.Confirm == null || !pendingRestores.TryGetValue(q.Confirm, out pending) || pending.Tenant != c.Tenant.Id || pending.Expires <= DateTime.UtcNow || pending.FileHash != WireJson.Hash(Encoding.UTF8.GetString(q.File)))
                throw new InvalidOperationException("Yedek önizlemesi bulunamadı veya süresi doldu; yedeği yeniden inceleyin.");
            // The key is removed before the revision check, so it works once. A CONFLICT below
            // therefore means a new preview is needed.
            pendingRestores.Remove(q.Confirm); next = pending.Data;
        }
        else next = q.Data;
        // The request's revision must equal the tenant's current one. Any change since the client
        // read the data makes this a CONFLICT.
        if (q.Revision != c.Tenant.Revision) return Fail("CONFLICT", "Kayıtlar önizlemeden sonra değişti. Yedeği yeniden inceleyin.");
        ValidateChange(c.Tenant.Data, next, c.User.Role);
        // The data before the restore is saved only once ValidateChange has passed. Only one level
        // is kept: a second restore overwrites it.
        state.BeforeRestore[c.Tenant.Id] = WireJson.Clone(c.Tenant.Data);
        Keep(c, next, "restore", "Yedek geri yüklendi");
        return Ok(r => r.Snapshot = Snapshot(c.Tenant));
    }
    ApiResponse Recover(ServerCall c)
    {
        BusinessData before;
        if (!state.BeforeRestore.TryGetValue(c.Tenant.Id, out before)) throw new InvalidOperationException("Geri alınacak bir geri yükleme kaydı yok.");
        // Like Restore, the undo needs the caller's revision to match the current one.
        if (c.Request.Revision != c.Tenant.Revision) return Fail("CONFLICT", "Kayıtlar değişti. Güncel kayıtlarla yeniden deneyin.");
        ValidateChange(c.Tenant.Data, before, c.User.Role);
        // Removed before Keep, so one restore can be undone only once.
        state.BeforeRestore.Remove(c.Tenant.Id);
        Keep(c, before, "recover", "Son geri yükleme geri alındı");
        return Ok(r => r.Snapshot = Snapshot(c.Tenant));
    }

    // ----- automatic backup -----

    AutomaticBackupState auto { get { return state.AutomaticBackup ?? (state.AutomaticBackup = new AutomaticBackupState()); } }
    /// <summary>
    /// Automatic backups are written under Root in the "Yedekler" folder.
    /// </summary>
    string BackupFolder { get { return Path.Combine(Root, "Yedekler"); } }
    AutomaticBackupInfo AutoInfo(bool withKey)
    {
        var a = auto;
        // SameVolume reports whether the second location shares a volume with Root.
        var info = new AutomaticBackupInfo { Enabled = a.Enabled, LastUtc = a.LastUtc, LastFile = a.LastFile, LastError = a.LastError, ExternalRoot = a.ExternalRoot, LastMirrorUtc = a.LastMirrorUtc, LastMirrorError = a.LastMirrorError, KeepCount = a.KeepCount, Folder = BackupFolder, SameVolume = BackupStorage.SameVolume(Root, a.ExternalRoot) };
        // The key is included only when the caller asked for it and a key exists. It appears both
        // as KeyCode and as "Key" in Settings.
        if (withKey && a.Key != null) { string key = Convert.ToBase64String(AutoKey()); info.KeyCode = key; info.Settings = new Dictionary<string, object> { { "Key", key } }; }
        return info;
    }
    /// <summary>
    /// The key is stored under LocalMachine DPAPI protection, so only this machine can unprotect
    /// it. A copy of the state taken to another computer cannot recover the key there.
    /// </summary>
    byte[] AutoKey() { return ProtectedData.Unprotect(Convert.FromBase64String(auto.Key), null, DataProtectionScope.LocalMachine); }
    /// <summary>The key is shown only to an administrator who proves the password (and code), or a current two-step code.</summary>
    ApiResponse AutoBackupInfo(ServerCall c)
    {
        var q = c.Request; bool proven = false, usedRecovery = false;
        // With an administrator password, RequireProof checks the password and, if MFA is on, the
        // code too.
        if (q.AdminPassword != null) { RequireProof(c, q.AdminPassword, q.VerificationCode ?? q.MfaCode); proven = true; }
        else if (q.VerificationCode != null)
        {
            // A code alone proves nothing on an account without two-step verification.
            if (c.User.MfaSecret == null) throw new UnauthorizedAccessException("Yönetici parolası gerekli: bu hesapta iki aşamalı doğrulama kapalı.");
            // usedRecovery is set when CheckSecondFactor accepted a recovery code rather than a
            // current code.
            if (!CheckSecondFactor(c.User, q.VerificationCode, out usedRecovery)) { CountFailure(c.Tenant, c.User, "auto-backup-info: hatalı kod"); throw new UnauthorizedAccessException("Doğrulama kodu hatalı veya kullanılmış."); }
            // Saves after the code is accepted, so whatever CheckSecondFactor changed on the user
            // is kept.
            proven = true; Save();
        }
        // A used recovery code is gone: the client tells the user to set up new codes.
        return Ok(r => { r.BackupInfo = AutoInfo(proven); r.ProtectionCodeNew = usedRecovery; });
    }
    ApiResponse AutoBackupKey(ServerCall c)
    {
        // Both ops demand the password and, where MFA is on, a code before any key is made or
        // shown.
        var q = c.Request; RequireProof(c, q.Password ?? q.AdminPassword, q.MfaCode ?? q.Code);
        var a = auto;
        // A new 32-byte random key is made when none exists or a regeneration is asked for.
        // Backups sealed with the previous key need that previous key to open.
        if (a.Key == null || q.Op == "auto-backup-key") { var key = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(key); a.Key = Convert.ToBase64String(ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine)); }
        // Both ops leave automatic backup switched on.
        a.Enabled = true;
        AddAudit(c, q.Op, q.Op == "auto-backup-key" ? "Yedek anahtarı yenilendi" : "Otomatik yedek açıldı"); Save();
        // The key is shown only after Save, once it is stored.
        string shown = Convert.ToBase64String(AutoKey());
        return Ok(r => { r.BackupRecoveryKey = shown; r.BackupInfo = AutoInfo(false); });
    }
    ApiResponse AutoBackupStorage(ServerCall c)
    {
        var q = c.Request;
        RequireProof(c, q.AdminPassword ?? q.Password, q.VerificationCode ?? q.MfaCode);
        // Settings come from BackupStorage, or else from the request's Folder and KeepCount.
        var s = q.BackupStorage ?? new BackupStorageSettings { ExternalRoot = q.Folder, KeepCount = q.KeepCount };
        BackupStorage.ValidateCount(s.KeepCount);
        // A blank location means no second copy; otherwise it becomes a full, trimmed path.
        string external = string.IsNullOrWhiteSpace(s.ExternalRoot) ? null : Path.GetFullPath(s.ExternalRoot.Trim());
        // The second location may not lie under Root, compared without regard to case.
        if (external != null && (external.StartsWith(Root, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("İkinci konum sunucu veri klasörünün dışında olmalı.");
        auto.ExternalRoot = external; auto.KeepCount = s.KeepCount;
        AddAudit(c, q.Op, (external ?? "İkinci kopya kapalı") + " / " + s.KeepCount); Save();
        return Ok(r => r.BackupInfo = AutoInfo(false));
    }
    /// <summary>
    /// Writes an automatic backup that BackupRecovery opens with the recovery key: a zip whose
    /// business.sealed entry is IV | AES-256-CBC | HMAC-SHA256. It is read back before it counts,
    /// copied to the second folder, and the oldest beyond KeepCount are removed.
    /// </summary>
    void RunAutomaticBackup(TenantRecord tenant)
    {
        var a = auto;
        try
        {
            // Thrown inside the try, so it ends up in LastError instead of reaching the caller.
            if (a.Key == null) throw new InvalidOperationException("Otomatik yedek henüz açılmadı; önce anahtarı oluşturun.");
            Directory.CreateDirectory(BackupFolder);
            // The name carries the tenant and a UTC stamp to the second, so names sort in time
            // order, which Prune relies on.
            string name = "otomatik-" + tenant.Id + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".yticari", file = Path.Combine(BackupFolder, name);
            byte[] key = AutoKey(), json = Encoding.UTF8.GetBytes(WireJson.Encode(tenant.Data));
            // The zip is written to a ".tmp" name first, so a half-written backup never carries
            // the final name.
            using (var zip = ZipFile.Open(file + ".tmp", ZipArchiveMode.Create))
            using (var s = zip.CreateEntry(BackupRecovery.DataEntry).Open()) { var sealedData = AutoSeal(json, key); s.Write(sealedData, 0, sealedData.Length); }
            // The archive is read back with the same key and must give back the exact JSON bytes.
            // A mismatch throws, and the temporary file is removed in finally.
            if (!BackupRecovery.Decrypt(file + ".tmp", key).SequenceEqual(json)) throw new InvalidDataException("Yedek doğrulanamadı.");
            // Only a verified archive gets its final name.
            File.Move(file + ".tmp", file);
            // These are set only on success, so LastUtc always marks the last backup that worked.
            a.LastUtc = DateTime.UtcNow; a.LastFile = name; a.LastError = null;
            // Pruning runs after the new file exists, so it always counts among those kept.
            Prune(BackupFolder, a.KeepCount);
            if (a.ExternalRoot != null)
            {
                // A failure writing the second copy is kept in LastMirrorError and does not mark
                // the backup itself as failed.
                try { Directory.CreateDirectory(a.ExternalRoot); File.Copy(file, Path.Combine(a.ExternalRoot, name), true); a.LastMirrorUtc = DateTime.UtcNow; a.LastMirrorError = null; Prune(a.ExternalRoot, a.KeepCount); }
                catch (Exception ex) { a.LastMirrorError = "İkinci konuma yazılamadı: " + ex.Message; }
            }
        }
        catch (Exception ex) { a.LastError = "Son otomatik yedek başarısız: " + ex.Message; }
        finally { foreach (var left in Directory.Exists(BackupFolder) ? Directory.GetFiles(BackupFolder, "*.tmp") : new string[0]) File.Delete(left); }
    }
    static void Prune(string folder, int keep)
    {
        // A keep of zero or less keeps every file.
        if (keep <= 0) return;
        // Newest names come first and everything after the first keep is deleted. With keep 3 and
        // five files, the two oldest go. The pattern has no tenant id, so the count covers every
        // tenant's files in the folder.
        foreach (var old in new DirectoryInfo(folder).GetFiles("otomatik-*.yticari").OrderByDescending(f => f.Name).Skip(keep)) old.Delete();
    }
    static byte[] AutoSeal(byte[] plain, byte[] key)
    {
        // The MAC key is an HMAC of a fixed label under the backup key, so encryption and
        // authentication use different keys.
        byte[] macKey; using (var h = new HMACSHA256(key)) macKey = h.ComputeHash(Encoding.ASCII.GetBytes("SysaNix.Backup.Mac"));
        using (var aes = Aes.Create())
        {
            // The 32-byte key selects AES-256, and each backup gets a fresh random IV.
            aes.Key = key; aes.GenerateIV(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            byte[] cipher; using (var e = aes.CreateEncryptor()) cipher = e.TransformFinalBlock(plain, 0, plain.Length);
            // The MAC covers the IV and ciphertext together. The output is IV (16 bytes),
            // ciphertext, then MAC (32 bytes). A 20-byte input pads to 32 bytes of ciphertext,
            // giving 80 bytes in all.
            var body = aes.IV.Concat(cipher).ToArray(); byte[] mac; using (var h = new HMACSHA256(macKey)) mac = h.ComputeHash(body);
            return body.Concat(mac).ToArray();
        }
    }
    /// <summary>Runs the automatic backup of each tenant whose last one is a day old, while it is on.</summary>
    void AutomaticBackupTick(object ignored)
    {
        // Runs under gate, so a timed backup never overlaps other work holding the same lock.
        lock (gate)
        {
            // One shared LastUtc decides for all tenants. It moves only on success, so after a
            // failure every tick tries again.
            if (stopping || !auto.Enabled || auto.Key == null || DateTime.UtcNow - auto.LastUtc < TimeSpan.FromHours(24)) return;
            foreach (var tenant in state.Tenants) RunAutomaticBackup(tenant);
            Save();
        }
    }

    // ----- migration to another computer -----

    ApiResponse MigrationExport(ServerCall c)
    {
        var q = c.Request;
        // The archive password comes from ArchivePassword or else from Export.
        string archive = q.ArchivePassword ?? q.Export;
        RequireProof(c, q.Password ?? q.AdminPassword, q.MfaCode ?? q.Code);
        if (archive == null || archive.Length < 12) throw new ArgumentException("Taşıma parolası en az 12 karakter olmalı.");
        // The confirmation is compared only when the password came from Export.
        if (q.ArchivePassword == null && q.Confirm != null && q.Confirm != archive) throw new ArgumentException("Taşıma parolaları eşleşmiyor.");
        // The archive holds the issuer key, a hash of the business JSON, cloned tenant and users,
        // this tenant's audit, and the client's preferences.
        var m = new BusinessMigration
        {
            FormatVersion = 1, DataSchemaVersion = 1, ProducerVersion = "SysaNix sunucu", IssuerPublic = Issuer(), ExportUser = c.User.Name,
            BusinessHash = WireJson.Hash(WireJson.Encode(c.Tenant.Data)), CreatedUtc = DateTime.UtcNow, Tenant = WireJson.Clone(c.Tenant),
            Users = TenantUsers(c.Tenant).Select(WireJson.Clone).ToList(), Audit = state.Audit.Where(a => a.Tenant == c.Tenant.Id).ToList(),
            Preferences = q.ClientPreferences ?? new Dictionary<string, string>()
        };
        // MigrationCrypto.Write seals the whole migration under the archive password.
        byte[] blob = MigrationCrypto.Write(m, archive);
        AddAudit(c, "migration-export", "Tam taşıma yedeği alındı"); Save();
        var summary = Summary(m);
        // The same archive is returned both as base64 and as UTF-8 text.
        return Ok(r => { r.MigrationBlob = Convert.ToBase64String(blob); r.Export = Encoding.UTF8.GetString(blob); r.MigrationSummary = summary; });
    }
    /// <summary>Only into a new, empty business whose one user is the set-up account: data, users and their audit come back under this tenant code.</summary>
    ApiResponse MigrationImport(ServerCall c)
    {
        var q = c.Request;
        RequireProof(c, q.Password ?? q.AdminPassword, q.MfaCode ?? q.Code);
        var d = c.Tenant.Data;
        // The target must have no items, no party but the retail party, no entries and at most one
        // user. Otherwise the import is refused before the archive is even opened.
        if (d.Items.Count > 0 || d.Parties.Any(p => p.Id != BusinessData.RetailParty) || d.Entries.Count > 0 || TenantUsers(c.Tenant).Count() > 1)
            throw new InvalidOperationException("Tam taşıma yedeği yalnız yeni ve boş bir kuruluma yüklenir.");
        // A missing blob is decoded as empty. Opening it needs the archive password from
        // ArchivePassword or Export.
        var m = MigrationCrypto.Read(Convert.FromBase64String(q.MigrationBlob ?? ""), q.ArchivePassword ?? q.Export);
        if (m.Tenant == null || m.Tenant.Data == null || m.Users.Count == 0) throw new InvalidDataException("Taşıma yedeğinde işletme veya kullanıcı yok.");
        // The data's hash must equal the hash written at export, so data altered after export is
        // rejected.
        if (WireJson.Hash(WireJson.Encode(m.Tenant.Data)) != m.BusinessHash) throw new InvalidDataException("Taşıma yedeğinin içerik özeti tutmuyor.");
        m.Tenant.Data.Validate();
        // Imported users are rebound to this tenant code, and their failure counts and lockouts
        // are cleared.
        foreach (var u in m.Users) { u.Tenant = c.Tenant.Id; u.Failures = 0; u.LockedUntil = DateTime.MinValue; }
        // A user id that already belongs to another tenant on this server stops the import before
        // anything is replaced.
        if (m.Users.Any(u => state.Users.Any(x => x.Id == u.Id && x.Tenant != c.Tenant.Id))) throw new InvalidDataException("Taşıma yedeğindeki kullanıcı kimlikleri bu sunucuda başka işletmede var.");
        // All of this tenant's users, including the caller's set-up account, and all its sessions
        // are dropped. Everyone must then sign in with an imported account.
        state.Users.RemoveAll(u => u.Tenant == c.Tenant.Id);
        state.Sessions.RemoveAll(s => s.Tenant == c.Tenant.Id);
        state.Users.AddRange(m.Users);
        // Imported audit records are moved under this tenant code.
        foreach (var a in m.Audit) { a.Tenant = c.Tenant.Id; state.Audit.Add(a); }
        // The revision moves on, so clients holding the old revision get CONFLICT on Restore or
        // Recover.
        c.Tenant.Data = m.Tenant.Data; c.Tenant.Revision++;
        state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = c.Tenant.Id, User = c.User.Id, Action = "migration-import", Detail = "Tam taşıma yedeği yüklendi: " + m.BusinessHash, Revision = c.Tenant.Revision });
        Save();
        var summary = Summary(m);
        return Ok(r => r.MigrationSummary = summary);
    }
    static MigrationSummary Summary(BusinessMigration m)
    {
        // LoginRequired is always true, matching the sessions dropped on import.
        return new MigrationSummary { Business = m.Tenant.Data.Business, Tenant = m.Tenant.Id, BusinessHash = m.BusinessHash, ExportUser = m.ExportUser, Users = m.Users.Count, Items = m.Tenant.Data.Items.Count, Parties = m.Tenant.Data.Parties.Count, Entries = m.Tenant.Data.Entries.Count, LoginRequired = true, Preferences = m.Preferences };
    }

    // ----- account recovery signed by the issuer -----

    /// <summary>
    /// Starts a recovery: the new password is kept only as a salted hash beside a challenge that
    /// names this server, the account's current credential and the issuer who must sign it.
    /// </summary>
    ApiResponse RecoveryBegin(TenantRecord tenant, ApiRequest q)
    {
        string issuer = Issuer();
        if (issuer == null) return Fail("RECOVERY", "Bu kurulumda yayıncı anahtarı yapılandırılmadı; yetkili kurtarma yapılamaz.");
        // The account name is trimmed and matched without regard to case.
        var user = TenantUsers(tenant).FirstOrDefault(u => string.Equals(u.Name, (q.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        if (user == null) return Fail("CREDENTIALS", "Bu işletmede böyle bir kullanıcı yok.");
        string password = q.Password ?? q.Pin;
        if (password == null || password.Length < 12) return Fail("INVALID", "Yeni parola en az 12 karakter olmalı.");
        // A throwaway ServerUser computes the salt and hash, so the new password itself is never
        // stored.
        var holder = new ServerUser(); holder.SetPassword(password);
        // Thirty-two random bytes written as hex give a 64-character nonce.
        var nonce = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
        // CredentialDigest and UserState capture the account's current password and version. Any
        // change before completion makes the challenge fail. It expires after 7 days.
        var challenge = new RecoveryChallenge { Version = 1, Tenant = tenant.Id, Account = user.Name, Nonce = string.Concat(nonce.Select(b => b.ToString("x2"))), Instance = Fingerprint, IssuerFingerprint = LicensePolicy.Fingerprint(issuer), CredentialDigest = WireJson.Hash(user.Salt + "|" + user.Hash), UserState = user.Id + "|" + user.Version, ExpiresUtc = DateTime.UtcNow.AddDays(7) };
        // Because && binds before ||, this removes any earlier request for the same account and
        // any expired request of any tenant.
        state.Recoveries.RemoveAll(p => p.Challenge.Tenant == tenant.Id && p.Challenge.Account == user.Name || p.Challenge.ExpiresUtc <= DateTime.UtcNow);
        state.Recoveries.Add(new RecoveryPending { Challenge = challenge, Salt = holder.Salt, Hash = holder.Hash });
        state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = tenant.Id, User = user.Id, Action = "account-recovery-begin", Detail = "Yetkili kurtarma talebi oluşturuldu", Revision = tenant.Revision });
        Save();
        return Ok(r => r.RecoveryChallenge = challenge);
    }
    /// <summary>Accepts the issuer's signature over a pending challenge of this server while the account is as it was: the password chosen at the start takes effect.</summary>
    ApiResponse RecoveryComplete(TenantRecord tenant, ApiRequest q)
    {
        string issuer = Issuer();
        if (issuer == null) return Fail("RECOVERY", "Bu kurulumda yayıncı anahtarı yapılandırılmadı; yetkili kurtarma yapılamaz.");
        var signed = RecoverySignatures.Verify(q.RecoveryAuthorization, issuer);
        // The pending challenge is found by nonce within this tenant.
        var pending = state.Recoveries.FirstOrDefault(p => p.Challenge.Nonce == signed.Nonce && p.Challenge.Tenant == tenant.Id);
        var user = TenantUsers(tenant).FirstOrDefault(u => string.Equals(u.Name, (q.Name ?? signed.Account).Trim(), StringComparison.OrdinalIgnoreCase));
        // The stored challenge and the signed one must encode to identical JSON, so every field
        // must match. The request must also be for this server and name the same account.
        if (pending == null || WireJson.Encode(pending.Challenge) != WireJson.Encode(signed) || signed.Instance != Fingerprint || user == null || user.Name != signed.Account)
            return Fail("RECOVERY", "Kurtarma izni bu sunucudaki bekleyen talebe ait değil.");
        if (signed.ExpiresUtc <= DateTime.UtcNow) return Fail("RECOVERY", "Kurtarma talebinin süresi doldu; yeni talep oluşturun.");
        // Completion is refused if the password or version changed after the request began.
        if (signed.CredentialDigest != WireJson.Hash(user.Salt + "|" + user.Hash) || signed.UserState != user.Id + "|" + user.Version)
            return Fail("RECOVERY", "Hesap talepten sonra değişti; yeni talep oluşturun.");
        // The password chosen at the start takes effect. Version is raised, so the same signature
        // cannot pass the UserState check again.
        user.Salt = pending.Salt; user.Hash = pending.Hash; user.Version++; user.Failures = 0; user.LockedUntil = DateTime.MinValue;
        // The request is used up and the account's sessions are ended.
        state.Recoveries.Remove(pending); EndSessions(user, null);
        state.Audit.Add(new AuditRecord { Utc = DateTime.UtcNow, Tenant = tenant.Id, User = user.Id, Action = "account-recovery-complete", Detail = "Yetkili kurtarma ile parola yenilendi", Revision = tenant.Revision });
        Save();
        return Ok();
    }

    // ----- customer portal -----

    ApiResponse PortalConfigure(ServerCall c)
    {
        var q = c.Request; RequireProof(c, q.Password, q.MfaCode);
        var p = q.Portal;
        // An empty or missing URL switches the portal off instead of failing.
        if (p == null || string.IsNullOrWhiteSpace(p.Url)) { state.Portal = null; AddAudit(c, "portal-configure", "Portal kapatıldı"); Save(); return Ok(r => r.Portal = new PortalResult { Configured = false }); }
        Uri url;
        // The address must be absolute and either https or a loopback address.
        if (!Uri.TryCreate(p.Url.Trim(), UriKind.Absolute, out url) || (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)) throw new ArgumentException("Portal adresi https ile başlamalı.");
        if (string.IsNullOrWhiteSpace(p.ApiKey)) throw new ArgumentException("Portal API anahtarı gerekli.");
        // The API key is kept only under LocalMachine DPAPI protection.
        state.Portal = new PortalState { Url = url.ToString(), ApiKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(p.ApiKey.Trim()), null, DataProtectionScope.LocalMachine)) };
        AddAudit(c, "portal-configure", url.Host); Save();
        return Ok(r => r.Portal = new PortalResult { Configured = true, Url = state.Portal.Url });
    }
    /// <summary>
    /// Publishes a service case's open state to the configured portal: a new link with a separate
    /// PIN (create), the current state and note (update), or the link's end (revoke).
    /// </summary>
    ApiResponse PortalLink(ServerCall c)
    {
        var q = c.Request; RequireProof(c, q.Password, q.MfaCode);
        if (state.Portal == null) throw new InvalidOperationException("Müşteri portalı yapılandırılmadı.");
        var card = c.Tenant.Data.Services.FirstOrDefault(s => s.Id == q.ServiceId);
        if (card == null) throw new ArgumentException("Servis kaydı bulunamadı.");
        var cmd = q.Portal ?? new PortalCommand();
        var link = state.PortalLinks.FirstOrDefault(l => l.Tenant == c.Tenant.Id && l.Service == card.Id);
        var result = new PortalResult { Configured = true, Url = state.Portal.Url };
        string pin = null;
        if (q.Op == "portal-create")
        {
            // The link lasts from 1 hour to 2160 hours (90 days).
            if (cmd.Hours < 1 || cmd.Hours > 24 * 90) throw new ArgumentException("Bağlantı süresi 1 saat – 90 gün olmalı.");
            // Creating a link replaces any earlier link for the same service.
            state.PortalLinks.RemoveAll(l => l.Tenant == c.Tenant.Id && l.Service == card.Id);
            var b = new byte[4]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(b);
            // Four random bytes reduced modulo 1,000,000 give a six-digit PIN with leading zeros:
            // the value 1234 becomes "001234".
            pin = (BitConverter.ToUInt32(b, 0) % 1000000).ToString("D6");
            link = new PortalLinkState { Tenant = c.Tenant.Id, Service = card.Id, Token = Token(), ExpiresUtc = DateTime.UtcNow.AddHours(cmd.Hours) };
            state.PortalLinks.Add(link);
        }
        else if (link == null || link.ExpiresUtc <= DateTime.UtcNow) throw new InvalidOperationException("Bu servis için etkin müşteri bağlantısı yok.");
        var message = new Dictionary<string, object> { { "op", q.Op }, { "token", link.Token }, { "expiresUtc", link.ExpiresUtc }, { "service", card.Id }, { "device", card.Device }, { "status", card.Status }, { "note", cmd.Note } };
        // The portal receives only a hash of token and PIN. The PIN itself reaches only the
        // caller, and only on create.
        if (pin != null) message["pinHash"] = WireJson.Hash(link.Token + "|" + pin);
        // Publishing comes before any local change. If Publish throws, a revoke keeps its link and
        // nothing is audited.
        PortalPublisher.Publish(state.Portal.Url, Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.Portal.ApiKey), null, DataProtectionScope.LocalMachine)), WireJson.Encode(message));
        // A revoked link is dropped only after the portal has been told.
        if (q.Op == "portal-revoke") state.PortalLinks.Remove(link);
        AddAudit(c, q.Op, card.Id); Save();
        // The link is built from the portal URL and the token. Pin stays null except on create.
        result.Link = state.Portal.Url.TrimEnd('/') + "/s/" + link.Token; result.Pin = pin; result.ExpiresUtc = link.ExpiresUtc;
        return Ok(r => r.Portal = result);
    }
}

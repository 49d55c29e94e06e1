using System;
using System.Collections.Generic;

/// <summary>One business on the server: its code (Id), its data and the revision that each commit raises.</summary>
public class TenantRecord
{
    public string Id;
    public BusinessData Data;
    public long Revision;
    public bool Disabled;
    public DateTime CreatedUtc;
}

/// <summary>An open session. The token itself is never stored, only its hash.</summary>
public class SessionRecord { public int Line; public string TokenHash, Tenant, User; public int UserVersion; public DateTime StartedUtc, ExpiresUtc; }

/// <summary>A write that the server applied, so a repeated RequestId is answered without a second write.</summary>
public class AppliedRequest { public string Tenant, RequestId, Op, User; public long Revision; public DateTime Utc; }

/// <summary>Everything the server keeps in its root besides the certificate, saved whole after each change.</summary>
public class ServerState
{
    public int Schema = 1;
    public List<TenantRecord> Tenants = new List<TenantRecord>();
    public List<ServerUser> Users = new List<ServerUser>();
    public List<AuditRecord> Audit = new List<AuditRecord>();
    public List<SessionRecord> Sessions = new List<SessionRecord>();
    public List<RememberedAccess> Remembered = new List<RememberedAccess>();
    public List<AppliedRequest> Applied = new List<AppliedRequest>();
    public Dictionary<string, BusinessData> BeforeRestore = new Dictionary<string, BusinessData>();
    public List<RecoveryPending> Recoveries = new List<RecoveryPending>();
    public AutomaticBackupState AutomaticBackup;
    public PortalState Portal;
    public List<PortalLinkState> PortalLinks = new List<PortalLinkState>();
    public Dictionary<string, long> UblCounters = new Dictionary<string, long>();
    public Dictionary<string, string> UblReserved = new Dictionary<string, string>();
    public int NextSession = 1;
}

/// <summary>How the server root was set up: the port, whether it listens beyond this machine, and its certificate fingerprint.</summary>
public class ServerConfig { public int Port; public bool Network; public string Fingerprint, Tenant; public DateTime CreatedUtc; }

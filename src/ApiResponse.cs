using System;
using System.Collections.Generic;

/// <summary>
/// The server's answer to one ApiRequest. Ok is false with a Code and a Turkish Error when the
/// request was refused; the other fields are filled by the operations that return them.
/// </summary>
public class ApiResponse
{
    public bool Ok;
    public string Code, Error, Notify, Token, Name, Role, UserId, BranchId;
    public ServerSnapshot Snapshot;
    public LicenseInfo License;
    public List<UserInfo> Users;
    public List<AuditRecord> Audit;
    public List<SessionInfo> Sessions;
    public string MfaSecret, MfaSetupSecret, MfaUri;
    public List<string> MfaRecoveryCodes;
    public bool MfaEnabled;
    public List<string> RecoveryCodes;
    public byte[] File;
    public string Export, MigrationBlob, BackupRecoveryKey;
    public MigrationSummary MigrationSummary;
    public BusinessData Data;
    public DateTime? BackupAt;
    public byte[] SealedBackup;
    public string BackupKey;
    public RecoveryChallenge RecoveryChallenge;
    public PortalResult Portal;
    public AutomaticBackupInfo BackupInfo;
    /// <summary>True when the verification used up a one-time recovery code.</summary>
    public bool ProtectionCodeNew;
    public ServerSetupResult Setup;
    public MultiLevelMaterialPlan MaterialPlanning;
    public CapacityPlan Capacity;
    public DocumentRecord Document;
    public List<DocumentListItem> Documents;
    public DocumentHistoryResult History;
    public List<ItemizedRow> ItemizedRows;
    public EDeliveryServiceInfo DeliveryInfo;
    public EDeliveryRecord DeliveryRecord;
    /// <summary>Set only on the client by ServerClient.Connect: the signed-in connection.</summary>
    [Newtonsoft.Json.JsonIgnore] public BusinessClient Client;

    /// <summary>Throws with the server's message when the request was refused.</summary>
    public void Validate() { if (!Ok) throw new InvalidOperationException(string.IsNullOrEmpty(Error) ? "Sunucu isteği reddetti (" + Code + ")." : Error); }
}

/// <summary>A recorded ledger row that a server list answers with; Tag is the row itself.</summary>
public class ItemizedRow { public BookRow Tag; }

/// <summary>What the client sees of a server user; never the hash, salt or MFA secret.</summary>
public class UserInfo { public string Id, Name, Role; public bool Active; public DateTime? AccessUntilUtc; }

/// <summary>One line of the server's audit log.</summary>
public class AuditRecord { public DateTime Utc; public string Tenant, User, Action, Detail; public long Revision; }

/// <summary>One open session as Açık oturumlar lists it; Current marks the caller's own.</summary>
public class SessionInfo { public int Id; public string Name, Role; public DateTime StartedUtc, ExpiresUtc; public bool Current; }

/// <summary>
/// The tenant's data at one revision, as the server hands it to the client after a read or a
/// commit. ProfileFingerprint is the fingerprint of the server certificate that served it.
/// </summary>
public class ServerSnapshot
{
    public long Revision;
    public BusinessData Data;
    public string ProfileFingerprint;
    public int PreparationSchema;
    public EDeliveryRecord[] EDeliveries;
    public List<EDocumentRecord> EDocuments;
}

/// <summary>What ServiceProvision set up, as the first-setup dialog reports it.</summary>
public class ServerSetupResult { public string Root, Tenant, Host, Fingerprint, ConnectionProfile; public int Port; }

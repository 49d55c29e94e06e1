using System;
using System.Collections.Generic;

/// <summary>
/// One call from the client to the business server. Op names the operation; the other fields carry
/// what that operation reads. Tenant and Token are set by BusinessClient on every call.
/// </summary>
public class ApiRequest
{
    public string Op, Tenant, Token, RequestId, DeviceId;
    public string Name, User, Id, Kind, Pin, Pin2, Password, AdminUser, AdminPassword, ArchivePassword, Export, Confirm, Code, MfaCode, MfaSecret, VerificationCode;
    public bool Active, RememberLogin, IncludeCancelled;
    public DateTime? ExpiresUtc, FromDate, ToDate;
    public string Date;
    public long Revision;
    public int Line, KeepCount, Year;
    public BusinessData Data;
    public byte[] File;
    public string Folder, ExternalRoot, MigrationBlob, Module, Term, Series, HistoryKey, DocumentType, ProductionJobKey, ReceivableClass, TaxNumber, DraftId, Payload;
    public Dictionary<string, string> ClientPreferences;
    public SignedLicense License;
    public RecoveryAuthorization RecoveryAuthorization;
    public PortalCommand Portal;
    public BackupStorageSettings BackupStorage;
    public CapacityRequest CapacityRequest;
    public Book Items;
    public DocumentRecord Record;
    public List<CartLine> RetailLines;
    public decimal RetailDiscount;
    public string ServiceId, ServiceAction, ServiceState, ServiceNote;
    public string EDProvider, EDJob, EDDocument, EDSeries, EDSecret, EDReason;
    public int EDYear;
    public OfflineSale Sale;
}

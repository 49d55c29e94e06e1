 /// <summary>
 /// A stock item. AlternateBarcodes and Campaign have no initializer and are null until assigned.
 /// </summary>
 public class ItemCard {
  public string Id { get; set; } public string Name { get; set; } public string Barcode { get; set; } public string Unit { get; set; }
  public string Category { get; set; } public string Brand { get; set; } public string Model { get; set; } public string Shelf { get; set; }
  public decimal Price { get; set; } public decimal Opening { get; set; }
  public string Notes { get; set; }
  public decimal PurchasePrice { get; set; } public decimal MinimumStock { get; set; } public ProductCampaign Campaign { get; set; }
  public System.Collections.Generic.List<ProductBarcode> AlternateBarcodes { get; set; }
  public bool PurchaseCostEntered { get; set; } public bool PurchaseTaxIncluded { get; set; } public decimal PurchaseVatRate { get; set; }
  public bool ServiceOnly { get; set; } public string TrackingMode { get; set; } public string Condition { get; set; }
  public decimal NewPrice { get; set; } public decimal UsedPrice { get; set; } public decimal RenewedPrice { get; set; } public decimal FaultyPrice { get; set; }
  public decimal VatRate { get; set; } public bool TaxIncluded { get; set; } }
 /// <summary>
 /// A customer or supplier record. CreditLimit is 0 until set.
 /// </summary>
 public class PartyCard {
  public string Id { get; set; } public string Name { get; set; } public string Phone { get; set; } public string Type { get; set; }
  public string Address { get; set; } public string City { get; set; } public string District { get; set; } public string Email { get; set; }
  public string TaxOffice { get; set; } public string TaxNumber { get; set; } public string Contact { get; set; } public string GroupName { get; set; } public string Notes { get; set; }
  public decimal CreditLimit { get; set; } }
 /// <summary>
 /// A repair ticket. An unset Date is DateTime.MinValue.
 /// </summary>
 public class ServiceCard {
  public string Id { get; set; } public string Party { get; set; } public string Device { get; set; } public string Serial { get; set; }
  public string Fault { get; set; } public string Status { get; set; } public string Note { get; set; }
  public string Brand { get; set; } public string Model { get; set; } public string Accessories { get; set; }
  public string BodyCondition { get; set; } public string Technician { get; set; } public string ParentService { get; set; }
  public System.DateTime Date { get; set; } }
 /// <summary>
 /// Data carried to another install. Lists and dictionaries start empty so readers can iterate
 /// without null checks. Strings and Tenant start null.
 /// </summary>
 public class BusinessMigration {
  public int FormatVersion, DataSchemaVersion;
  public string ProducerVersion, IssuerPublic, ExportUser, BusinessHash, RecoveryRecipient;
  public System.DateTime CreatedUtc; public TenantRecord Tenant;
  public string BackupPassword;
  public System.Collections.Generic.List<EDeliveryState> DeliveryArchives
            = new System.Collections.Generic.List<EDeliveryState>();
  public System.Collections.Generic.List<EDeliveryState> RecoveryDeliveryArchives
            = new System.Collections.Generic.List<EDeliveryState>();
  public System.Collections.Generic.List<ServerUser> Users = new System.Collections.Generic.List<ServerUser>();
  public System.Collections.Generic.List<AuditRecord> Audit = new System.Collections.Generic.List<AuditRecord>();
  public System.Collections.Generic.Dictionary<string, string> PortableMfa
            = new System.Collections.Generic.Dictionary<string, string>();
  public System.Collections.Generic.Dictionary<string, string> Preferences
            = new System.Collections.Generic.Dictionary<string, string>(); }
 /// <summary>
 /// Counts describing a migration. Unlike BusinessMigration, Preferences here is null until
 /// assigned.
 /// </summary>
 public class MigrationSummary { public string Business, Tenant, BusinessHash, ExportUser;
  public int Users, Items, Parties, Entries;
  public bool LoginRequired; public System.Collections.Generic.Dictionary<string, string> Preferences; }

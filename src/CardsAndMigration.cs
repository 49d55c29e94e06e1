 /// <summary>
 /// Plain data cards for stock items, parties and service jobs, plus the payload and summary of a
 /// business migration. Each card stores a value under one property and exposes the other names
 /// that lists and editors read as aliases that forward to it. The aliases are skipped by both
 /// Newtonsoft.Json and JavaScriptSerializer, so serialized output carries each value only under
 /// its stored name. The migration payload starts every list and dictionary empty rather than null.
 /// </summary>
 public class ItemCard {
  public string Id { get; set; } public string Name { get; set; } public string Barcode { get; set; } public string Unit { get; set; }
  public string Category { get; set; } public string Brand { get; set; } public string Model { get; set; } public string Shelf { get; set; }
  public decimal Price { get; set; } public decimal Opening { get; set; }
  public string Notes { get; set; }
  public decimal PurchasePrice { get; set; } public decimal MinimumStock { get; set; } public ProductCampaign Campaign { get; set; }
  /// <summary>
  /// No initializer, so this list is null until assigned and readers must allow for that.
  /// </summary>
  public System.Collections.Generic.List<ProductBarcode> AlternateBarcodes { get; set; }
  public bool PurchaseCostEntered { get; set; } public bool PurchaseTaxIncluded { get; set; } public decimal PurchaseVatRate { get; set; }
  public bool ServiceOnly { get; set; } public string TrackingMode { get; set; } public string Condition { get; set; }
  public decimal NewPrice { get; set; } public decimal UsedPrice { get; set; } public decimal RenewedPrice { get; set; } public decimal FaultyPrice { get; set; }
  /// <summary>
  /// VatRate and TaxIncluded describe the sale Price; SalePriceIncludesVat below reads and writes
  /// TaxIncluded.
  /// </summary>
  public decimal VatRate { get; set; } public bool TaxIncluded { get; set; }
  // The other names that some pages use for the same fields.
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Code { get { return Id; } set { Id = value; } }
  /// <summary>
  /// Setting an alias writes the stored property, so a value set through SalePrice is read back
  /// from Price.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal SalePrice { get { return Price; } set { Price = value; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public bool SalePriceIncludesVat { get { return TaxIncluded; } set { TaxIncluded = value; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string UnitType { get { return Unit; } set { Unit = value; } }
  /// <summary>
  /// Get-only: true when TrackingMode has text other than "Yok", so null, empty or "Yok" all give
  /// false, and deserializers cannot set it.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public bool UsesTracking { get { return !string.IsNullOrEmpty(TrackingMode) && TrackingMode != "Yok"; } }
  // The stock list reads the minimum stock as Critical; the recipe editor reads the purchase price as StandardCost.
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal Critical { get { return MinimumStock; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public decimal StandardCost { get { return PurchasePrice; } } }
 public class PartyCard {
  /// <summary>The cari code, which is the card's Id under the name the lists show.</summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Code { get { return Id; } set { Id = value; } }
  public string Id { get; set; } public string Name { get; set; } public string Phone { get; set; } public string Type { get; set; }
  public string Address { get; set; } public string City { get; set; } public string District { get; set; } public string Email { get; set; }
  public string TaxOffice { get; set; } public string TaxNumber { get; set; } public string Contact { get; set; } public string GroupName { get; set; } public string Notes { get; set; }
  /// <summary>
  /// Defaults to 0 when absent from the serialized data.
  /// </summary>
  public decimal CreditLimit { get; set; } }
 public class ServiceCard {
  public string Id { get; set; } public string Party { get; set; } public string Device { get; set; } public string Serial { get; set; }
  public string Fault { get; set; } public string Status { get; set; } public string Note { get; set; }
  public string Brand { get; set; } public string Model { get; set; } public string Accessories { get; set; }
  public string BodyCondition { get; set; } public string Technician { get; set; } public string ParentService { get; set; }
  public System.DateTime Date { get; set; }
  // The names that the serial/lot history reads: the customer (Cari) and the technician.
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Cari { get { return Party; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Person { get { return Technician; } }
  // The service list reads the customer as PartyId and Owner, the serial as SerialNo and the acceptance time as ReceivedUtc.
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string PartyId { get { return Party; } }
  /// <summary>
  /// Get-only aliases, so a serializer filling a card can set only Party, Serial and Date; these
  /// names then follow them.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string Owner { get { return Party; } }
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public string SerialNo { get { return Serial; } }
  /// <summary>
  /// Returns Date unchanged, with no conversion of its DateTimeKind.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore, System.Web.Script.Serialization.ScriptIgnore] public System.DateTime ReceivedUtc { get { return Date; } }
  /// <summary>The serviced stock item, the customer's phone, the parts used and how the service is paid; null until set.</summary>
  public string Item { get; set; } public string Phone { get; set; } public string Parts { get; set; } public string PaymentType { get; set; } public string PaymentStatus { get; set; } }
 public class BusinessMigration {
  /// <summary>
  /// Public fields, not properties; version numbers default to 0 when missing from the payload.
  /// </summary>
  public int FormatVersion, DataSchemaVersion;
  public string ProducerVersion, IssuerPublic, ExportUser, BusinessHash, RecoveryRecipient;
  public System.DateTime CreatedUtc; public TenantRecord Tenant;
  public string BackupPassword;
  /// <summary>
  /// Two separate archive lists of the same element type, both empty until filled.
  /// </summary>
  public System.Collections.Generic.List<EDeliveryState> DeliveryArchives
            = new System.Collections.Generic.List<EDeliveryState>();
  public System.Collections.Generic.List<EDeliveryState> RecoveryDeliveryArchives
            = new System.Collections.Generic.List<EDeliveryState>();
  public System.Collections.Generic.List<ServerUser> Users = new System.Collections.Generic.List<ServerUser>();
  public System.Collections.Generic.List<AuditRecord> Audit = new System.Collections.Generic.List<AuditRecord>();
  /// <summary>
  /// Both dictionaries start empty, so lookups on a fresh payload find no keys rather than failing
  /// on null.
  /// </summary>
  public System.Collections.Generic.Dictionary<string, string> PortableMfa
            = new System.Collections.Generic.Dictionary<string, string>();
  public System.Collections.Generic.Dictionary<string, string> Preferences
            = new System.Collections.Generic.Dictionary<string, string>(); }
 public class MigrationSummary { public string Business, Tenant, BusinessHash, ExportUser;
  public int Users, Items, Parties, Entries;
  /// <summary>
  /// Unlike the migration payload, Preferences here has no initializer and is null until assigned.
  /// </summary>
  public bool LoginRequired; public System.Collections.Generic.Dictionary<string, string> Preferences; }

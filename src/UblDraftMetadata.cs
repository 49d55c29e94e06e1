using System;

/// <summary>The UBL details of an e-document draft that the user fills in (profile, invoice type, references, driver). Format 1 is this layout.</summary>
public sealed class UblDraftMetadata
{
    public int Format = 1;
    public string Profile = "", InvoiceType = "", ReferenceNumber = "", ReferenceDate = "", DriverFirstName = "", DriverLastName = "", DriverIdentity = "";
    public DateTime IssueDate;
}

/// <summary>The UBL fields as the preparation editor shows them: the draft's own values, or the defaults of its kind and source.</summary>
public sealed class UblPreparationOptions
{
    public string Profile, InvoiceType, ReferenceNumber, ReferenceDate, DriverFirstName, DriverLastName, DriverIdentity;
    public DateTime IssueDate;
}

public static class UblDraftFields
{
    /// <summary>The profiles that a kind allows; the first is its default.</summary>
    public static string[] Profiles(string kind) { return kind == "e-Fatura" ? new[] { "TEMELFATURA", "TICARIFATURA" } : new[] { kind == "e-Arşiv" ? "EARSIVFATURA" : "TEMELIRSALIYE" }; }
    public static readonly string[] InvoiceTypes = { "SATIS", "ISTISNA", "IADE" };

    /// <summary>A purchase return is invoiced as IADE; every other source as SATIS, unless the draft says otherwise. An empty reference on the draft takes the given one.</summary>
    public static UblPreparationOptions Options(EDocumentRecord doc, string reference)
    {
        var u = doc.Ubl ?? new UblDraftMetadata();
        var profiles = Profiles(doc.Kind);
        return new UblPreparationOptions
        {
            Profile = Array.IndexOf(profiles, u.Profile) >= 0 ? u.Profile : profiles[0],
            InvoiceType = string.IsNullOrEmpty(u.InvoiceType) ? (doc.SourceType == "Alış iadesi" ? "IADE" : "SATIS") : u.InvoiceType,
            IssueDate = u.IssueDate,
            ReferenceNumber = string.IsNullOrEmpty(u.ReferenceNumber) ? reference ?? "" : u.ReferenceNumber,
            ReferenceDate = u.ReferenceDate ?? "", DriverFirstName = u.DriverFirstName ?? "", DriverLastName = u.DriverLastName ?? "", DriverIdentity = u.DriverIdentity ?? ""
        };
    }
}

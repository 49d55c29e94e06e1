/*
 * Builds an unsigned UBL-TR XML draft from a record, a draft snapshot and the seller and buyer
 * data, without touching any of them. The record's Kind decides whether the root is an Invoice or
 * a DespatchAdvice. UblDraftFields supplies the profile, the invoice type, the reference and the
 * driver fields. The shared helpers format amounts, quantities, parties, VAT subtotals, unit codes
 * and the UUID, so both document forms use the same number formats. Optional parts are passed as
 * null, and LINQ to XML leaves null content out.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// The unsigned UBL-TR form of a draft: an Invoice (e-Fatura, e-Arşiv) or a DespatchAdvice
/// (e-İrsaliye) with the seller, the buyer, the lines and the totals of its snapshot. It is a local
/// preparation file: no signature, no official number, and its note says that it is not official.
/// </summary>
public static class UblDraftXml
{
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    /// <summary>
    /// Amounts are rounded to 2 places half away from zero and written with a dot whatever the
    /// machine's culture, so 12.345 becomes "12.35".
    /// </summary>
    static string Amount(decimal value) { return Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Quantities keep at most 3 decimals with no trailing zeros: 2.5 gives "2.5" and 3 gives "3".
    /// </summary>
    static string Number(decimal value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Every amount element carries currencyID TRY.
    /// </summary>
    static XElement Money(string name, decimal value) { return new XElement(Cbc + name, new XAttribute("currencyID", "TRY"), Amount(value)); }

    public static string Build(EDocumentRecord r, EInvoiceDraft draft, EDocumentSettings seller, EDocumentParty buyer)
    {
        var ubl = UblDraftFields.Options(r, "");
        bool despatch = r.Kind == "e-İrsaliye";
        XNamespace root = despatch ? "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2" : "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        // With no issue date the current local time is used. A UTC date is converted to local
        // time, and any other date is used as it is. Both IssueDate and IssueTime come from this
        // one value.
        DateTime issued = ubl.IssueDate == default(DateTime) ? DateTime.Now : (ubl.IssueDate.Kind == DateTimeKind.Utc ? ubl.IssueDate.ToLocalTime() : ubl.IssueDate);
        // The ID is a fixed text rather than an issued number, and the UUID is derived from the
        // record id. The first note is always present; the record's own note is added only when it
        // is not empty.
        var doc = new XElement(root + (despatch ? "DespatchAdvice" : "Invoice"),
            new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
            new XElement(Cbc + "UBLVersionID", "2.1"), new XElement(Cbc + "CustomizationID", "TR1.2"), new XElement(Cbc + "ProfileID", ubl.Profile),
            new XElement(Cbc + "ID", "RESMI-DEGIL"), new XElement(Cbc + "CopyIndicator", "false"), new XElement(Cbc + "UUID", Guid(r.Id)),
            new XElement(Cbc + "IssueDate", issued.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), new XElement(Cbc + "IssueTime", issued.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            despatch ? new XElement(Cbc + "DespatchAdviceTypeCode", "SEVK") : new XElement(Cbc + "InvoiceTypeCode", ubl.InvoiceType),
            new XElement(Cbc + "Note", "RESMİ DEĞİLDİR — imzasız yerel hazırlık taslağı"),
            string.IsNullOrEmpty(r.Note) ? null : new XElement(Cbc + "Note", r.Note),
            despatch ? null : new XElement(Cbc + "DocumentCurrencyCode", "TRY"),
            new XElement(Cbc + "LineCountNumeric", draft.Lines.Count),
            string.IsNullOrEmpty(ubl.ReferenceNumber) ? null : new XElement(Cac + (!despatch && ubl.InvoiceType == "IADE" ? "BillingReference" : "AdditionalDocumentReference"),
                !despatch && ubl.InvoiceType == "IADE" ? (object)new XElement(Cac + "InvoiceDocumentReference", new XElement(Cbc + "ID", ubl.ReferenceNumber), new XElement(Cbc + "IssueDate", ubl.ReferenceDate)) : new object[] { new XElement(Cbc + "ID", ubl.ReferenceNumber), new XElement(Cbc + "IssueDate", ubl.ReferenceDate) }),
            PartyElement(despatch ? "DespatchSupplierParty" : "AccountingSupplierParty", seller.LegalName, seller.TaxNumber, seller.TaxOffice, seller.Address, seller.City, seller.District, seller.GivenName, seller.FamilyName),
            PartyElement(despatch ? "DeliveryCustomerParty" : "AccountingCustomerParty", buyer.Name, buyer.TaxNumber, buyer.TaxOffice, buyer.Address, buyer.City, buyer.District, r.BuyerGivenName, r.BuyerFamilyName));
        // The despatch form has one Shipment with the delivery address, the vehicle plate and the
        // driver. The despatch date and time are included only when ShipmentUtc is set, and they
        // are converted to local time.
        if (despatch)
        {
            doc.Add(new XElement(Cac + "Shipment", new XElement(Cbc + "ID", "1"),
                new XElement(Cac + "Delivery", new XElement(Cac + "DeliveryAddress", new XElement(Cbc + "StreetName", r.ShipmentAddress ?? "")),
                    r.ShipmentUtc == default(DateTime) ? null : new XElement(Cac + "Despatch", new XElement(Cbc + "ActualDespatchDate", r.ShipmentUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), new XElement(Cbc + "ActualDespatchTime", r.ShipmentUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture)))),
                new XElement(Cac + "ShipmentStage", new XElement(Cac + "TransportMeans", new XElement(Cac + "RoadTransport", new XElement(Cbc + "LicensePlateID", new XAttribute("schemeID", "PLAKA"), r.Vehicle ?? ""))),
                    new XElement(Cac + "DriverPerson", new XElement(Cbc + "FirstName", ubl.DriverFirstName), new XElement(Cbc + "FamilyName", ubl.DriverLastName), new XElement(Cbc + "NationalityID", ubl.DriverIdentity)))));
            // Lines are numbered from 1, and each OrderLineReference repeats the same number.
            int n = 0;
            foreach (var l in draft.Lines)
                doc.Add(new XElement(Cac + "DespatchLine", new XElement(Cbc + "ID", ++n), new XElement(Cbc + "DeliveredQuantity", new XAttribute("unitCode", UnitCode(l.Unit)), Number(l.Qty)),
                    new XElement(Cac + "OrderLineReference", new XElement(Cbc + "LineID", n)), new XElement(Cac + "Item", new XElement(Cbc + "Name", l.Name), new XElement(Cac + "SellersItemIdentification", new XElement(Cbc + "ID", l.Item)))));
        }
        else
        {
            // The header tax amount is draft.Vat. Below it there is one subtotal per VAT rate, in
            // rising rate order, that sums the net and VAT of the lines at that rate.
            var tax = new XElement(Cac + "TaxTotal", Money("TaxAmount", draft.Vat));
            foreach (var g in draft.Lines.GroupBy(x => x.VatRate).OrderBy(x => x.Key)) tax.Add(Subtotal(g.Sum(x => x.Net), g.Sum(x => x.Vat), g.Key, r));
            // The line extension and tax-exclusive totals both take draft.Net; the tax-inclusive
            // and payable totals both take draft.Gross.
            doc.Add(tax, new XElement(Cac + "LegalMonetaryTotal", Money("LineExtensionAmount", draft.Net), Money("TaxExclusiveAmount", draft.Net), Money("TaxInclusiveAmount", draft.Gross), Money("PayableAmount", draft.Gross)));
            int n = 0;
            foreach (var l in draft.Lines)
                doc.Add(new XElement(Cac + "InvoiceLine", new XElement(Cbc + "ID", ++n), new XElement(Cbc + "InvoicedQuantity", new XAttribute("unitCode", UnitCode(l.Unit)), Number(l.Qty)), Money("LineExtensionAmount", l.Net),
                    new XElement(Cac + "TaxTotal", Money("TaxAmount", l.Vat), Subtotal(l.Net, l.Vat, l.VatRate, r)),
                    new XElement(Cac + "Item", new XElement(Cbc + "Name", l.Name), new XElement(Cac + "SellersItemIdentification", new XElement(Cbc + "ID", l.Item))),
                    new XElement(Cac + "Price", Money("PriceAmount", l.UnitPrice))));
        }
        // XElement.ToString leaves out the XML declaration, so it is put in front by hand,
        // followed by a newline.
        return new XDeclaration("1.0", "UTF-8", null) + Environment.NewLine + doc.ToString();
    }

    /// <summary>
    /// The exemption code and reason are written only for a zero rate on a record that has a
    /// ZeroTaxCode; otherwise TaxCategory holds only the tax scheme.
    /// </summary>
    static XElement Subtotal(decimal net, decimal vat, decimal rate, EDocumentRecord r)
    {
        return new XElement(Cac + "TaxSubtotal", Money("TaxableAmount", net), Money("TaxAmount", vat), new XElement(Cbc + "Percent", Number(rate)),
            new XElement(Cac + "TaxCategory", rate == 0 && !string.IsNullOrEmpty(r.ZeroTaxCode) ? new object[] { new XElement(Cbc + "TaxExemptionReasonCode", r.ZeroTaxCode), new XElement(Cbc + "TaxExemptionReason", r.ZeroTaxReason) } : null,
                new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", "KDV"), new XElement(Cbc + "TaxTypeCode", "0015"))));
    }

    static XElement PartyElement(string role, string name, string taxNumber, string office, string address, string city, string district, string given, string family)
    {
        // A tax number of exactly 11 characters is tagged TCKN and gets a Person element with
        // given and family names. Any other length, including a null number, is tagged VKN and
        // gets no Person element.
        bool person = (taxNumber ?? "").Length == 11;
        return new XElement(Cac + role, new XElement(Cac + "Party",
            new XElement(Cac + "PartyIdentification", new XElement(Cbc + "ID", new XAttribute("schemeID", person ? "TCKN" : "VKN"), taxNumber ?? "")),
            new XElement(Cac + "PartyName", new XElement(Cbc + "Name", name ?? "")),
            new XElement(Cac + "PostalAddress", new XElement(Cbc + "StreetName", address ?? ""), new XElement(Cbc + "CitySubdivisionName", district ?? ""), new XElement(Cbc + "CityName", city ?? ""), new XElement(Cac + "Country", new XElement(Cbc + "Name", "Türkiye"))),
            new XElement(Cac + "PartyTaxScheme", new XElement(Cac + "TaxScheme", new XElement(Cbc + "Name", office ?? ""))),
            person ? new XElement(Cac + "Person", new XElement(Cbc + "FirstName", given ?? ""), new XElement(Cbc + "FamilyName", family ?? "")) : null));
    }

    /// <summary>UN/ECE unit codes for the units the item cards use; any other unit is a piece.</summary>
    static string UnitCode(string unit)
    {
        // The unit is trimmed and lower-cased first, so " KG " gives "KGM". Any unit not listed,
        // such as "adet", gives "C62".
        switch ((unit ?? "").Trim().ToLowerInvariant()) { case "kg": return "KGM"; case "g": case "gr": return "GRM"; case "lt": case "l": case "litre": return "LTR"; case "m": case "metre": return "MTR"; case "m2": return "MTK"; case "saat": return "HUR"; case "paket": return "PA"; case "koli": return "CT"; default: return "C62"; }
    }

    /// <summary>A stable UUID for a draft: the draft id as it is when it is a GUID, else one made from its SHA-256.</summary>
    static string Guid(string id)
    {
        // A GUID id is written back in the standard format. Any other id, including null which is
        // treated as empty, takes the first 16 bytes of its UTF-8 SHA-256, so the same id always
        // gives the same UUID.
        System.Guid g; if (System.Guid.TryParse(id, out g)) return g.ToString();
        var b = new byte[16]; using (var sha = System.Security.Cryptography.SHA256.Create()) Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(id ?? "")), b, 16); return new System.Guid(b).ToString();
    }
}

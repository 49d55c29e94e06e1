/*
 * Turns a posted sale or purchase return into an e-document draft, then carries it through
 * editing, the preflight and unsigned UBL output. CreateEDocumentDraft freezes the source lines
 * and totals into a JSON snapshot on an EDocumentRecord. The buyer and the business details are
 * read again from the live party card and EDocumentSettings each time the problem list, the
 * preflight or the XML builder runs. The shipment and UBL editors work only while the state is
 * "Taslak", and the preflight must pass before any XML is built. Every change appends an entry to
 * EDocumentHistory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// E-document preparation: drafts made from a posted sale or purchase return, their UBL and shipment
/// details, the preflight, the unsigned XML and the event history. Nothing here sends a document;
/// a draft never changes sales or stock.
/// </summary>
public partial class BusinessData
{
    /// <summary>
    /// Append-only log filled by AddEDocumentEvent. An entry with an empty Document belongs to the
    /// business settings rather than to a draft.
    /// </summary>
    public List<EDocumentEvent> EDocumentHistory = new List<EDocumentEvent>();
    /// <summary>
    /// These are the only kinds CreateEDocumentDraft accepts. "e-İrsaliye" switches the problem
    /// list to the shipment checks and the XML check to despatch lines.
    /// </summary>
    public static readonly string[] EDocumentKinds = { "e-Fatura", "e-Arşiv", "e-İrsaliye" };

    /// <summary>
    /// Finds a draft by Id and throws ArgumentException when none matches, so callers can use the
    /// result without a null check.
    /// </summary>
    EDocumentRecord EDocument(string id) { var r = EDocuments.FirstOrDefault(x => x.Id == id); if (r == null) throw new ArgumentException("E-belge taslağı bulunamadı: " + id); return r; }
    /// <summary>
    /// True only for a non-null string of ASCII digits whose length is one of the given lengths.
    /// Digits("1234567890", 10, 11) is true, while "123456789" and "12345678A" are false.
    /// </summary>
    static bool Digits(string value, params int[] lengths) { return value != null && lengths.Contains(value.Length) && value.All(c => c >= '0' && c <= '9'); }

    public void SaveEDocumentSettings(string legalName, string taxNumber, string taxOffice, string address, string city, string district, string givenName, string familyName, string providerName)
    {
        // An empty tax number may be saved so that partial details can be kept; EDocumentProblems
        // keeps reporting it until it has 10 or 11 digits.
        taxNumber = (taxNumber ?? "").Trim();
        if (taxNumber.Length > 0 && !Digits(taxNumber, 10, 11)) throw new ArgumentException("VKN 10, TCKN 11 haneli rakam olmalı.");
        // Replaces the whole settings object, so a field passed as null becomes empty. Drafts keep
        // their own SettingsSnapshot, but the problem list and the XML read this live object.
        EDocumentSettings = new EDocumentSettings { LegalName = (legalName ?? "").Trim(), TaxNumber = taxNumber, TaxOffice = (taxOffice ?? "").Trim(), Address = (address ?? "").Trim(), City = (city ?? "").Trim(), District = (district ?? "").Trim(), GivenName = (givenName ?? "").Trim(), FamilyName = (familyName ?? "").Trim(), ProviderName = (providerName ?? "").Trim() };
        AddEDocumentEvent(null, "İşletme e-belge bilgileri kaydedildi", null);
    }

    public void AddEDocumentEvent(string document, string action, string detail)
    {
        // Only validates here: an unknown draft id throws before anything is logged.
        if (document != null) EDocument(document);
        // A detail is joined after an em dash, so action "A" with detail "B" gives "A — B". A
        // blank detail leaves the action alone.
        EDocumentHistory.Add(new EDocumentEvent { Id = Guid.NewGuid().ToString("N"), Document = document ?? "", Action = string.IsNullOrWhiteSpace(detail) ? action : action + " — " + detail, Utc = UtcNow() });
    }

    /// <summary>
    /// Makes a draft from "Type / key" as the draft dialog lists its sources: the lines of that sale
    /// or purchase return, frozen with their amounts. Answers what the preflight still misses, or "".
    /// </summary>
    public string CreateEDocumentDraft(string source, string kind)
    {
        // Splits at the first " / ": "Satış / S-12" gives cut 5, type "Satış" and key "S-12".
        // Everything after that first separator belongs to the key.
        int cut = (source ?? "").IndexOf(" / ", StringComparison.Ordinal);
        if (cut < 0) throw new ArgumentException("Kaynak satışı seçin.");
        string type = source.Substring(0, cut), key = source.Substring(cut + 3);
        if (type != "Satış" && type != "Alış iadesi") throw new ArgumentException("E-belge yalnız satıştan veya alış iadesinden hazırlanır.");
        if (!EDocumentKinds.Contains(kind)) throw new ArgumentException("Belge türünü seçin.");
        // Every uncancelled entry of that type whose DocumentKey matches becomes a draft line, so
        // one source can yield many lines.
        var lines = Entries.Where(x => !x.Cancelled && x.Type == type && DocumentKey(x) == key).ToList();
        if (lines.Count == 0) throw new ArgumentException("Kaynak belge bulunamadı veya iptal edilmiş.");
        // At most one draft per source key and kind may be open. A dropped draft ("Vazgeçildi")
        // does not block a new one.
        if (EDocuments.Any(x => x.Source == key && x.Kind == kind && x.State != "Vazgeçildi")) throw new InvalidOperationException("Bu kaynak için aynı türde açık bir e-belge taslağı var.");
        // The first line's party and date stand for the whole document.
        var card = Parties.FirstOrDefault(x => x.Id == lines[0].Party);
        var draft = new EInvoiceDraft { Kind = kind, SourceType = type, Source = key, Party = lines[0].Party, Date = lines[0].Date };
        foreach (var e in lines)
        {
            var item = Items.FirstOrDefault(x => x.Id == e.Item);
            // UnitPrice is net over quantity at four decimals, rounded away from zero: net 100
            // over quantity 3 gives 33.3333. A zero quantity gives 0 instead of dividing. Net, VAT
            // and gross are copied as posted, not recomputed.
            draft.Lines.Add(new EInvoiceDraftLine { Entry = e.Id, Item = e.Item, Name = item != null ? item.Name : e.Item, Unit = item != null ? item.Unit : "", Qty = e.Qty, UnitPrice = e.Qty == 0 ? 0 : Math.Round(e.NetAmount / e.Qty, 4, MidpointRounding.AwayFromZero), Discount = e.Discount, VatRate = e.VatRate, Net = e.NetAmount, Vat = e.VatAmount, Gross = e.Amount });
        }
        // Totals are sums of the copied line amounts, so they match the source entries exactly.
        draft.Net = draft.Lines.Sum(x => x.Net); draft.Vat = draft.Lines.Sum(x => x.Vat); draft.Gross = draft.Lines.Sum(x => x.Gross);
        // Without a party card, only the party id is kept as the name. The tax number and address
        // stay empty, and the problem list will name them.
        var party = card == null ? new EDocumentParty { Name = lines[0].Party } : new EDocumentParty { Name = card.Name, TaxNumber = card.TaxNumber, TaxOffice = card.TaxOffice, Address = card.Address, City = card.City, District = card.District };
        var r = new EDocumentRecord { Id = Guid.NewGuid().ToString("N"), Kind = kind, Source = key, SourceType = type, Snapshot = WireJson.Encode(draft), PartySnapshot = WireJson.Encode(party), SettingsSnapshot = WireJson.Encode(EDocumentSettings), CreatedUtc = UtcNow() };
        // The default profile and invoice type come from UblDraftFields for this record. The other
        // UBL fields keep their defaults until UpdateEDocumentUblDetails runs.
        var options = UblDraftFields.Options(r, "");
        r.Ubl = new UblDraftMetadata { Format = 1, Profile = options.Profile, InvoiceType = options.InvoiceType };
        EDocuments.Add(r);
        AddEDocumentEvent(r.Id, "Taslak oluşturuldu", kind + " / " + type + " " + key);
        // Missing details do not stop creation: the draft is kept, and the caller gets the list of
        // what to complete.
        var missing = EDocumentProblems(r);
        return missing.Count == 0 ? "" : "Taslak oluşturuldu. Ön kontrolden önce tamamlayın:\n- " + string.Join("\n- ", missing);
    }

    /// <summary>Only a draft that is not ready can be dropped; the sale and stock stay as they are.</summary>
    public void CancelEDocumentDraft(string id, string reason)
    {
        var r = EDocument(id);
        // A draft already marked "Hazır" or already dropped is refused.
        if (r.State != "Taslak") throw new InvalidOperationException("Yalnız hazır olmayan taslaktan vazgeçilebilir.");
        reason = Normalization.Required(reason, "İptal nedeni");
        r.State = "Vazgeçildi";
        AddEDocumentEvent(id, "Taslaktan vazgeçildi", reason);
    }

    public void UpdateEDocumentShipment(string id, string address, string vehicle, string driver, string buyerGivenName, string buyerFamilyName, DateTime shipmentUtc)
    {
        var r = EDocument(id);
        if (r.State != "Taslak") throw new InvalidOperationException("Yalnız taslak ayrıntıları düzenlenebilir.");
        // The plate is upper-cased with the invariant culture, so the stored value does not depend
        // on the machine's culture.
        r.ShipmentAddress = (address ?? "").Trim(); r.Vehicle = (vehicle ?? "").Trim().ToUpperInvariant(); r.Driver = (driver ?? "").Trim();
        r.BuyerGivenName = (buyerGivenName ?? "").Trim(); r.BuyerFamilyName = (buyerFamilyName ?? "").Trim();
        // The default DateTime stands for "no shipment time" and is stored as is; any other value
        // is converted to UTC.
        r.ShipmentUtc = shipmentUtc == default(DateTime) ? default(DateTime) : shipmentUtc.ToUniversalTime();
        AddEDocumentEvent(id, "Sevk bilgileri güncellendi", null);
    }

    public void UpdateEDocumentUblDetails(string id, string profile, string invoiceType, DateTime issueDate, string referenceNumber, string referenceDate, string driverFirstName, string driverLastName, string driverIdentity, string note, string zeroTaxCode, string zeroTaxReason)
    {
        var r = EDocument(id);
        if (r.State != "Taslak") throw new InvalidOperationException("Yalnız taslak ayrıntıları düzenlenebilir.");
        // The allowed profiles depend on the draft's kind.
        if (!UblDraftFields.Profiles(r.Kind).Contains(profile)) throw new ArgumentException("Belge profili bu belge türüne uygun değil.");
        if (!UblDraftFields.InvoiceTypes.Contains(invoiceType)) throw new ArgumentException("Fatura türünü seçin.");
        referenceDate = (referenceDate ?? "").Trim(); driverIdentity = (driverIdentity ?? "").Trim(); zeroTaxCode = (zeroTaxCode ?? "").Trim();
        DateTime parsed;
        // A blank reference date means none. Otherwise it must be a four-digit year, a two-digit
        // month and a two-digit day joined by hyphens, and it is kept as a string.
        if (referenceDate.Length > 0 && !DateTime.TryParseExact(referenceDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new ArgumentException("Referans tarihi yyyy-MM-dd biçiminde olmalı.");
        if (driverIdentity.Length > 0 && !Digits(driverIdentity, 11)) throw new ArgumentException("Sürücü kimlik alanı 11 haneli TCKN olmalı.");
        if (zeroTaxCode.Length > 0 && !Digits(zeroTaxCode, 3)) throw new ArgumentException("%0 KDV neden kodu 3 haneli olmalı.");
        // The whole metadata object is replaced, so every UBL field must be passed again on each
        // save. Format is always 1.
        r.Ubl = new UblDraftMetadata { Format = 1, Profile = profile, InvoiceType = invoiceType, IssueDate = issueDate, ReferenceNumber = (referenceNumber ?? "").Trim(), ReferenceDate = referenceDate, DriverFirstName = (driverFirstName ?? "").Trim(), DriverLastName = (driverLastName ?? "").Trim(), DriverIdentity = driverIdentity };
        r.Note = (note ?? "").Trim(); r.ZeroTaxCode = zeroTaxCode; r.ZeroTaxReason = (zeroTaxReason ?? "").Trim();
        AddEDocumentEvent(id, "UBL ayrıntıları güncellendi", null);
    }

    /// <summary>The buyer as the party card says now; the snapshot of the draft when the card is gone.</summary>
    EDocumentParty EDocumentBuyer(EDocumentRecord r)
    {
        // Only the party id is taken from the frozen snapshot; the rest of the buyer comes from
        // the live card when it exists.
        var draft = WireJson.Decode<EInvoiceDraft>(r.Snapshot);
        var card = Parties.FirstOrDefault(x => x.Id == draft.Party);
        // The card's tax number is trimmed, so the digit checks do not fail on padding.
        if (card != null) return new EDocumentParty { Name = card.Name, TaxNumber = (card.TaxNumber ?? "").Trim(), TaxOffice = card.TaxOffice, Address = card.Address, City = card.City, District = card.District };
        // A record without a party snapshot yields an empty party, which the problem list reports
        // as missing name, tax number and address.
        return string.IsNullOrEmpty(r.PartySnapshot) ? new EDocumentParty() : WireJson.Decode<EDocumentParty>(r.PartySnapshot);
    }

    /// <summary>What a draft misses before it can be marked ready: the business's e-document details, the buyer's, the shipment and the UBL details its kind and type need.</summary>
    List<string> EDocumentProblems(EDocumentRecord r)
    {
        // The checks run against the current settings and buyer, not the snapshots taken at
        // creation, so correcting a party card later clears its problems. An empty list means the
        // draft is complete.
        var p = new List<string>(); var s = EDocumentSettings ?? new EDocumentSettings(); var b = EDocumentBuyer(r); var draft = WireJson.Decode<EInvoiceDraft>(r.Snapshot); var ubl = UblDraftFields.Options(r, "");
        if (string.IsNullOrWhiteSpace(s.LegalName)) p.Add("İşletme ticari unvanı");
        if (!Digits(s.TaxNumber, 10, 11)) p.Add("İşletme VKN / TCKN");
        if (string.IsNullOrWhiteSpace(s.TaxOffice)) p.Add("İşletme vergi dairesi");
        if (string.IsNullOrWhiteSpace(s.Address) || string.IsNullOrWhiteSpace(s.City) || string.IsNullOrWhiteSpace(s.District)) p.Add("İşletme adresi, il ve ilçe");
        // An 11-digit number also requires the owner's given and family names.
        if (Digits(s.TaxNumber, 11) && (string.IsNullOrWhiteSpace(s.GivenName) || string.IsNullOrWhiteSpace(s.FamilyName))) p.Add("Şahıs işletmesi sahibinin adı ve soyadı");
        if (string.IsNullOrWhiteSpace(b.Name)) p.Add("Alıcı adı / unvanı");
        // For "e-Arşiv" the buyer's tax number may be empty, but it must have 10 or 11 digits when
        // present. Every other kind requires it.
        if (r.Kind == "e-Arşiv" ? !string.IsNullOrEmpty(b.TaxNumber) && !Digits(b.TaxNumber, 10, 11) : !Digits(b.TaxNumber, 10, 11)) p.Add("Alıcı VKN / TCKN (cari kart)");
        if (string.IsNullOrWhiteSpace(b.Address) || string.IsNullOrWhiteSpace(b.City)) p.Add("Alıcı adresi ve ili (cari kart)");
        if (Digits(b.TaxNumber, 11) && (string.IsNullOrWhiteSpace(r.BuyerGivenName) || string.IsNullOrWhiteSpace(r.BuyerFamilyName))) p.Add("Müşteri adı ve soyadı (TCKN için)");
        if (draft.Lines.Count == 0) p.Add("Belge satırı");
        // On invoice kinds, any 0% VAT line needs both the code and its reason.
        if (r.Kind != "e-İrsaliye" && draft.Lines.Any(x => x.VatRate == 0) && (string.IsNullOrWhiteSpace(r.ZeroTaxCode) || string.IsNullOrWhiteSpace(r.ZeroTaxReason))) p.Add("%0 KDV neden kodu ve açıklaması");
        // An "IADE" invoice type needs the original invoice's number and date.
        if (r.Kind != "e-İrsaliye" && ubl.InvoiceType == "IADE" && (string.IsNullOrWhiteSpace(ubl.ReferenceNumber) || string.IsNullOrWhiteSpace(ubl.ReferenceDate))) p.Add("İadede asıl fatura numarası ve tarihi");
        if (r.Kind == "e-İrsaliye")
        {
            if (string.IsNullOrWhiteSpace(r.ShipmentAddress)) p.Add("Teslimat adresi");
            // Compares with the default DateTime that UpdateEDocumentShipment stores for an unset
            // time.
            if (r.ShipmentUtc == default(DateTime)) p.Add("Sevk zamanı");
            if (string.IsNullOrWhiteSpace(r.Vehicle)) p.Add("Taşıt plakası");
            // The driver identity must be exactly 11 digits here, even though the editor lets it
            // stay blank.
            if (string.IsNullOrWhiteSpace(ubl.DriverFirstName) || string.IsNullOrWhiteSpace(ubl.DriverLastName) || !Digits(ubl.DriverIdentity, 11)) p.Add("Sürücü adı, soyadı ve TCKN");
        }
        return p;
    }

    /// <summary>Refuses a draft that misses anything (the list says what); answers a short summary otherwise.</summary>
    public string EDocumentPreflight(string id)
    {
        var r = EDocument(id);
        // Dropped drafts are refused, while a draft already marked "Hazır" can be checked again.
        if (r.State != "Taslak" && r.State != "Hazır") throw new InvalidOperationException("Bu taslak kullanımdan kaldırılmış: " + r.State);
        var p = EDocumentProblems(r);
        if (p.Count > 0) throw new InvalidOperationException("Ön kontrol geçmedi. Eksik veya hatalı:\n- " + string.Join("\n- ", p));
        var d = WireJson.Decode<EInvoiceDraft>(r.Snapshot); var ubl = UblDraftFields.Options(r, "");
        // Amounts use N2 in the current culture. The invoice type is left out for a despatch note.
        return "Ön kontrol geçti: " + r.Kind + " (" + ubl.Profile + (r.Kind == "e-İrsaliye" ? "" : " / " + ubl.InvoiceType) + ")\nAlıcı: " + EDocumentBuyer(r).Name + "\nSatır: " + d.Lines.Count + "\nMatrah: " + d.Net.ToString("N2") + " TL\nKDV: " + d.Vat.ToString("N2") + " TL\nToplam: " + d.Gross.ToString("N2") + " TL";
    }

    /// <summary>
    /// Builds the XML from the frozen lines, the live settings (an empty object when none are set)
    /// and the buyer from EDocumentBuyer.
    /// </summary>
    string EDocumentXml(EDocumentRecord r) { return UblDraftXml.Build(r, WireJson.Decode<EInvoiceDraft>(r.Snapshot), EDocumentSettings ?? new EDocumentSettings(), EDocumentBuyer(r)); }

    /// <summary>
    /// Builds the unsigned XML of a draft that passes the preflight and reads it back: its lines and
    /// totals against the draft. No official schema package is here, so the schema gate does not pass.
    /// </summary>
    public string EDocumentBuildReport(string id)
    {
        // Called only for its exception: a failing draft throws before any XML is built.
        EDocumentPreflight(id);
        var r = EDocument(id); var d = WireJson.Decode<EInvoiceDraft>(r.Snapshot); string xml = EDocumentXml(r);
        var x = XDocument.Parse(xml); XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        // Counts the line elements directly under the root in the aggregate namespace:
        // DespatchLine for a despatch note, InvoiceLine otherwise.
        int lines = x.Root.Elements(cac + (r.Kind == "e-İrsaliye" ? "DespatchLine" : "InvoiceLine")).Count();
        // For invoices, the PayableAmount text must equal the draft gross rounded to two decimals
        // away from zero and printed with the invariant culture: a gross of 1180.005 must read
        // "1180.01". Despatch notes skip the total check.
        bool totals = r.Kind == "e-İrsaliye" || x.Root.Element(cac + "LegalMonetaryTotal").Element(cbc + "PayableAmount").Value == Math.Round(d.Gross, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);
        if (lines != d.Lines.Count || !totals) throw new InvalidOperationException("Oluşan XML taslak satırları veya toplamlarıyla uyuşmuyor.");
        // The size is the UTF-8 byte count of the string. The schema line always reports a failed
        // check.
        return "İmzasız UBL taslağı oluşturuldu ve okundu.\nKök: " + x.Root.Name.LocalName + "\nSatır: " + lines + "\nBoyut: " + Encoding.UTF8.GetByteCount(xml) + " bayt\nSHA-256: " + WireJson.Hash(xml) + "\nŞema (XSD) kontrolü: GEÇMEDİ — yerel resmî şema paketi yok.";
    }

    /// <summary>Writes the unsigned XML of a draft that passes the preflight as RESMI-DEGIL-id.xml under Documents\SysaNix\E-Belge and answers its path.</summary>
    public string ExportEDocumentXml(string id)
    {
        // The preflight guards the write, so nothing is written for an incomplete draft.
        EDocumentPreflight(id);
        var r = EDocument(id);
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SysaNix", "E-Belge");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(folder);
        // The name comes from the record id, so exporting the same draft again writes to the same
        // path.
        string path = Path.Combine(folder, "RESMI-DEGIL-" + r.Id + ".xml");
        ArchiveFile.AtomicWrite(path, Encoding.UTF8.GetBytes(EDocumentXml(r)));
        return path;
    }
}

/*
 * Checks the e-document path from a posted sale: the sale becomes a draft, preflight checks the
 * business settings and the details for the document kind, and only a draft that passes exports
 * UBL XML. Each test builds its own BusinessData through Sold, so the tests share no state. The
 * last test covers delivery instead. An EDeliveryStore keeps its state in a new temporary folder,
 * and an EDeliveryCoordinator moves one record through prepare, send, query and archive against
 * the local demo provider.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

public class EDocumentTests
{
    /// <summary>
    /// These are the UBL 2 aggregate and basic component namespaces. Exported elements are looked
    /// up under them, so an element in any other namespace would not be found.
    /// </summary>
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Posts two sale lines in group S1 for one customer, and the tests refer to that sale as
    /// "Satış / S1". When settings is false the business settings are never saved, and that is what
    /// makes preflight fail in the second test.
    /// </summary>
    static BusinessData Sold(bool settings)
    {
        var d = new BusinessData { Business = "Deneme" };
        d.Parties.Add(new PartyCard { Id = "C1", Name = "Ayşe Market", Type = "Müşteri", TaxNumber = "1234567890", TaxOffice = "Kadıköy", Address = "Moda Cd. 1", City = "İstanbul", District = "Kadıköy" });
        d.Items.Add(new ItemCard { Id = "I1", Name = "Kablo", Unit = "Adet", Price = 100, Opening = 50, VatRate = 20 });
        d.Items.Add(new ItemCard { Id = "I2", Name = "Priz", Unit = "Adet", Price = 40, Opening = 50, VatRate = 10 });
        d.Post(new Entry { Group = "S1", Type = "Satış", Party = "C1", Item = "I1", Qty = 2, Price = 100, VatRate = 20 });
        d.Post(new Entry { Group = "S1", Type = "Satış", Party = "C1", Item = "I2", Qty = 3, Price = 40, VatRate = 10 });
        if (settings) d.SaveEDocumentSettings("Deneme Ltd", "9876543210", "Beşiktaş", "Barbaros Blv. 2", "İstanbul", "Beşiktaş", "", "", "");
        return d;
    }

    [Fact]
    public void DraftFromASaleExportsXmlWithItsLinesAndTotals()
    {
        var d = Sold(true);
        // An empty return means the draft was made with no warnings. Compare the second test,
        // where the same call returns text that names VKN.
        Assert.Equal("", d.CreateEDocumentDraft("Satış / S1", "e-Fatura"));
        var r = d.EDocuments.Single();
        string path = d.ExportEDocumentXml(r.Id);
        // The exported file is read and then deleted, so the test leaves nothing behind where it
        // exported.
        var x = XDocument.Parse(File.ReadAllText(path)); File.Delete(path);
        Assert.Equal(2, x.Root.Elements(Cac + "InvoiceLine").Count());
        // Totals traced from Sold: 2 × 100 + 3 × 40 = 320 net. VAT is 40 at 20% plus 12 at 10%,
        // which gives 52, and 320 + 52 = 372 payable.
        Assert.Equal("372.00", x.Root.Element(Cac + "LegalMonetaryTotal").Element(Cbc + "PayableAmount").Value);
        Assert.Equal("52.00", x.Root.Element(Cac + "TaxTotal").Element(Cbc + "TaxAmount").Value);
        Assert.Contains("SHA-256", d.EDocumentBuildReport(r.Id));
        Assert.Contains(d.EDocumentHistory, e => e.Document == r.Id);
        // A second draft for the same sale is refused, so one sale yields at most one e-document.
        Assert.Throws<InvalidOperationException>(() => d.CreateEDocumentDraft("Satış / S1", "e-Fatura"));
    }

    [Fact]
    public void PreflightRefusesADraftWithMissingSettings()
    {
        var d = Sold(false);
        // Without settings the draft is still created and only warns. The refusal comes later, at
        // preflight and at export.
        Assert.Contains("VKN", d.CreateEDocumentDraft("Satış / S1", "e-Arşiv"));
        var id = d.EDocuments.Single().Id;
        var refused = Assert.Throws<InvalidOperationException>(() => d.EDocumentPreflight(id));
        Assert.Contains("İşletme ticari unvanı", refused.Message);
        Assert.Throws<InvalidOperationException>(() => d.ExportEDocumentXml(id));
        // A tax number that contains letters is rejected when the settings are saved.
        Assert.Throws<ArgumentException>(() => d.SaveEDocumentSettings("X", "12AB", "", "", "", "", "", "", ""));
    }

    [Fact]
    public void ShipmentAndUblDetailsAreCheckedForTheKind()
    {
        var d = Sold(true);
        d.CreateEDocumentDraft("Satış / S1", "e-İrsaliye"); var id = d.EDocuments.Single().Id;
        // A basic invoice profile on a despatch kind is refused, so the profile has to match the
        // document kind.
        Assert.Throws<ArgumentException>(() => d.UpdateEDocumentUblDetails(id, "TEMELFATURA", "SATIS", DateTime.UtcNow, "", "", "", "", "", "", "", ""));
        // Preflight blocks an e-İrsaliye until the shipment is recorded with a time.
        Assert.Contains("Sevk zamanı", Assert.Throws<InvalidOperationException>(() => d.EDocumentPreflight(id)).Message);
        d.UpdateEDocumentShipment(id, "Depo 3", "34 abc 12", "Ali", "", "", DateTime.UtcNow);
        d.UpdateEDocumentUblDetails(id, "TEMELIRSALIYE", "SATIS", DateTime.UtcNow, "", "", "Ali", "Kaya", "12345678901", "", "", "");
        // On success preflight returns a summary. "Satır: 2" counts the two sale lines.
        Assert.Contains("Satır: 2", d.EDocumentPreflight(id));
        string path = d.ExportEDocumentXml(id);
        Assert.Equal(2, XDocument.Parse(File.ReadAllText(path)).Root.Elements(Cac + "DespatchLine").Count()); File.Delete(path);
    }

    [Fact]
    public void OnlyANotReadyDraftIsAbandonedAndWithAReason()
    {
        var d = Sold(true);
        d.CreateEDocumentDraft("Satış / S1", "e-Fatura"); var r = d.EDocuments.Single();
        Assert.Throws<ArgumentException>(() => d.CancelEDocumentDraft(r.Id, " "));
        // The state is set by hand to reach the ready case. Abandoning is allowed only while the
        // state is "Taslak".
        r.State = "Hazır"; Assert.Throws<InvalidOperationException>(() => d.CancelEDocumentDraft(r.Id, "Yanlış müşteri"));
        r.State = "Taslak"; d.CancelEDocumentDraft(r.Id, "Yanlış müşteri");
        Assert.Equal("Vazgeçildi", r.State);
        Assert.Throws<InvalidOperationException>(() => d.EDocumentPreflight(r.Id));
    }

    [Fact]
    public void LocalFlowRunsToItsArchiveAndOnlyInTheDemoArea()
    {
        // The GUID in the folder name keeps each run's store apart from earlier runs.
        var folder = Path.Combine(Path.GetTempPath(), "edelivery-" + Guid.NewGuid().ToString("N"));
        var p = new EDeliveryLocalDemo();
        var store = new EDeliveryStore(folder, EDeliveryLocalDemo.Tenant, p.Id, true, null, null);
        var coordinator = new EDeliveryCoordinator(store, EDeliveryLocalDemo.Tenant, p, false);
        var draft = new EDocumentRecord { Id = "LOCAL-DEMO-1", Kind = "e-Fatura", State = "Hazır" };
        var queued = coordinator.Prepare(draft, "<LOCAL-DEMO-NOT-OFFICIAL/>");
        // Sending needs a stored credential, so the coordinator refuses until SetCredential has
        // run.
        Assert.Throws<EDeliveryServiceException>(() => coordinator.Send(queued.Id));
        store.SetCredential(WireJson.Random());
        Assert.Equal("Pending", coordinator.Send(queued.Id).State);
        Assert.Equal("Accepted", coordinator.Query(queued.Id).State);
        var archived = coordinator.Archive(queued.Id);
        // Archive records a 64-character hash of the original.
        Assert.Equal(64, archived.OriginalHash.Length);
        // The original read back from the store is byte for byte the XML that was given to
        // Prepare.
        Assert.Equal("<LOCAL-DEMO-NOT-OFFICIAL/>", System.Text.Encoding.UTF8.GetString(store.Original(archived)));
        // Preparing the same draft again returns the existing queue entry instead of creating a
        // new one.
        Assert.Equal(queued.Id, coordinator.Prepare(draft, "<LOCAL-DEMO-NOT-OFFICIAL/>").Id);
        // The demo provider is bound to its own tenant, so a store and coordinator built for
        // "ACME" are refused when constructed.
        Assert.Throws<EDeliveryServiceException>(() => new EDeliveryCoordinator(new EDeliveryStore(folder, "ACME", p.Id, true, null, null), "ACME", p, false));
        Assert.Throws<EDeliveryServiceException>(() => new EDeliveryCoordinator(store, EDeliveryLocalDemo.Tenant, p, true));
        // Only a ready draft can be prepared; a "Taslak" draft throws.
        Assert.Throws<EDeliveryServiceException>(() => coordinator.Prepare(new EDocumentRecord { Id = "X", Kind = "e-Fatura", State = "Taslak" }, "<a/>"));
    }
}

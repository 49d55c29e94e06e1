/*
 * Builds the plain-text delivery note for one service record. It reads the service card, the
 * newest matching service case, the customer, the item names and the business header, and it
 * changes nothing. Checks of the role, the record and the delivery state all run before any text
 * is written. The time printed at the bottom comes from the caller's utcNow, so the output depends
 * only on the arguments.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// The delivery note of a delivered service: the business, the customer and device, what was done,
/// the approved quote, who took the device and the warranty, with lines to sign. Only a delivered
/// service has one.
/// </summary>
public static class ServiceDeliveryDocument
{
    public static string Build(BusinessData d, string id, string role, DateTime utcNow)
    {
        // An empty role and the read-only role are both refused.
        if (role == "Salt okunur" || string.IsNullOrEmpty(role)) throw new UnauthorizedAccessException("Teslim belgesi için servis yetkisi gerekli.");
        var card = d.Services.FirstOrDefault(x => x.Id == id);
        if (card == null) throw new ArgumentException("Servis kaydı bulunamadı: " + id);
        // The case is matched by its own id or by its card id, and the newest one by ReceivedUtc
        // is used.
        var job = d.ServiceCases.Where(x => x.Id == id || x.CardId == id).OrderByDescending(x => x.ReceivedUtc).FirstOrDefault();
        // The note is made only when the card is marked delivered and the case records who took
        // the device.
        if (card.Status != "Teslim edildi" || job == null || string.IsNullOrEmpty(job.DeliveredTo)) throw new InvalidOperationException("Teslim belgesi yalnız teslim edilmiş servis için hazırlanır.");
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var party = d.Parties.FirstOrDefault(x => x.Id == card.Party);
        var b = new StringBuilder();
        b.AppendLine(d.Business); if (!string.IsNullOrWhiteSpace(d.Address)) b.AppendLine(d.Address);
        b.AppendLine(new string('=', 60)).AppendLine("SERVİS TESLİM BELGESİ").AppendLine(new string('=', 60));
        b.AppendLine("Servis no      : " + card.Id);
        b.AppendLine("Kabul tarihi   : " + BusinessData.BusinessDay(card.Date).ToString("dd.MM.yyyy", tr));
        b.AppendLine("Teslim tarihi  : " + job.DeliveredUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr));
        // When the party card is missing, the raw party id is printed instead. A phone number,
        // when present, is added after a middle dot.
        b.AppendLine("Müşteri        : " + (party == null ? card.Party : party.Name + (string.IsNullOrWhiteSpace(party.Phone) ? "" : " · " + party.Phone)));
        // Blank device, brand and model parts are left out, so no double spaces appear.
        b.AppendLine("Cihaz          : " + string.Join(" ", new[] { card.Device, card.Brand, card.Model }.Where(x => !string.IsNullOrWhiteSpace(x))));
        b.AppendLine("Seri / IMEI    : " + card.Serial);
        b.AppendLine("Aksesuar       : " + card.Accessories);
        b.AppendLine("Bildirilen arıza: " + card.Fault);
        // The case technician is used first; the card technician is used only when the case has
        // none.
        b.AppendLine("Teknisyen      : " + (string.IsNullOrWhiteSpace(job.Technician) ? card.Technician : job.Technician));
        // History entries with a blank note are not listed.
        var done = job.History.Where(h => !string.IsNullOrWhiteSpace(h.Note)).ToList();
        if (done.Count > 0) { b.AppendLine().AppendLine("YAPILAN İŞLEMLER"); foreach (var h in done) b.AppendLine("- " + h.Utc.ToLocalTime().ToString("dd.MM.yyyy", tr) + " " + h.Note); }
        // The last approved quote in list order is shown, not the one with the highest version.
        var quote = job.Quotes.LastOrDefault(q => q.Approved);
        if (quote != null)
        {
            b.AppendLine().AppendLine("ONAYLI TEKLİF (sürüm " + quote.Version + ")");
            foreach (var line in quote.Lines) { var item = d.Items.FirstOrDefault(x => x.Id == line.Item); b.AppendLine("- " + (item == null ? line.Item : item.Name) + " × " + line.Qty.ToString("0.###", tr) + " = " + line.Total.ToString("N2", tr) + " TL"); }
            // The total is the sum of the line totals as stored, with no VAT or discount added.
            b.AppendLine("Toplam: " + quote.Lines.Sum(x => x.Total).ToString("N2", tr) + " TL");
        }
        b.AppendLine().AppendLine("Teslim alan    : " + job.DeliveredTo);
        b.AppendLine("Garanti        : " + (job.WarrantyMonths > 0 ? job.WarrantyMonths + " ay (teslim tarihinden itibaren)" : "Garanti verilmedi"));
        b.AppendLine().AppendLine("Teslim eden imza: ....................    Teslim alan imza: ....................");
        b.AppendLine().AppendLine("Belge zamanı: " + utcNow.ToLocalTime().ToString("dd.MM.yyyy HH:mm", tr));
        return b.ToString();
    }
}

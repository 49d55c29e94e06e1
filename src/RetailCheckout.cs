/*
 * Reads finished sales from BusinessData and does not change it. BelowCost checks a cart against
 * the item purchase costs before a sale. Receipt rebuilds the printed receipt from the saved sale
 * and collection entries that share one batch id. Money values on the receipt come from TaxMath,
 * so the totals there follow the same discount and VAT arithmetic as the sale itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>The saved barcode sale seen at the till: its receipt text and the below-cost warning.</summary>
public static class RetailCheckout
{
    /// <summary>
    /// True when a line's net unit price after the discount is below the item's entered purchase
    /// cost without VAT. Items with no entered cost are not judged.
    /// </summary>
    public static bool BelowCost(BusinessData data, List<CartLine> lines, decimal discount)
    {
        // A null cart has no lines and so is never below cost.
        foreach (CartLine line in lines ?? new List<CartLine>())
        {
            ItemCard item = data.Items.FirstOrDefault(i => i.Id == line.Item);
            // A line is skipped when its item is unknown, its quantity is zero or negative, or the
            // item has neither an entered cost nor a positive purchase price.
            if (item == null || line.Qty <= 0 || !(item.PurchaseCostEntered || item.PurchasePrice > 0)) continue;
            // A VAT-inclusive purchase price is reduced to its net value. For example, 120 at 20%
            // gives 120 × 100 / 120 = 100.
            decimal cost = item.PurchaseTaxIncluded ? item.PurchasePrice * 100m / (100m + item.PurchaseVatRate) : item.PurchasePrice;
            // The line net after the discount is compared with the cost times the quantity,
            // rounded to 2 places half away from zero. For example, 3 units at a cost of 100 need
            // a net of at least 300.00. The first line found below cost ends the loop.
            if (TaxMath.Calculate(line.Qty * line.Price, discount, line.VatRate, line.TaxIncluded).Net < Math.Round(cost * line.Qty, 2, MidpointRounding.AwayFromZero)) return true;
        }
        return false;
    }

    /// <summary>
    /// The receipt of the sale saved under the batch id, laid out for a roll of the given width in
    /// millimetres (80 mm holds 48 characters a line, 58 mm 34).
    /// </summary>
    public static string Receipt(BusinessData data, string batch, int widthMm, RetailReceiptOptions options)
    {
        options = (options ?? RetailReceiptOptions.Defaults()).Checked();
        // Only uncancelled "Satış" entries of the batch become receipt lines. Collection entries
        // are summed separately further down.
        var sales = data.Entries.Where(e => e.Group == batch && e.Type == "Satış" && !e.Cancelled).ToList();
        if (sales.Count == 0) throw new ArgumentException("Bu kayıtla satış bulunamadı: " + batch);
        // Integer arithmetic gives about 0.6 characters per millimetre: 80 mm gives 48, 58 mm
        // gives 34, and anything under 40 mm is raised to 24.
        int width = Math.Max(24, widthMm * 6 / 10);
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var b = new StringBuilder();
        // Null or empty text prints nothing. Text as wide as the line or wider is printed
        // unpadded. Shorter text gets floor((width − length) / 2) leading spaces.
        Action<string> center = s => { s = s ?? ""; if (s.Length > 0) b.AppendLine(s.Length >= width ? s : new string(' ', (width - s.Length) / 2) + s); };
        // The value is right-aligned against the label. If label and value cannot fit with one
        // space between them, the label takes its own line and the value is right-aligned on the
        // next.
        Action<string, string> pair = (l, r) => { l = l ?? ""; r = r ?? ""; int gap = width - l.Length - r.Length; b.AppendLine(gap >= 1 ? l + new string(' ', gap) + r : l + "\r\n" + r.PadLeft(width)); };
        Func<decimal, string> money = v => v.ToString("N2", tr) + " TL";
        center((string.IsNullOrWhiteSpace(options.BusinessName) ? data.Business : options.BusinessName).ToUpper(tr));
        if (options.ShowAddress) center(data.Address);
        if (options.ShowTaxOffice) center(data.TaxOffice);
        if (options.ShowTaxNumber) center(data.TaxNumber);
        b.AppendLine(new string('-', width));
        center(options.SaleTitle);
        // The date and time printed come from the first sale entry of the batch.
        DateTime when = sales[0].Date;
        pair(options.DateLabel, when.ToString("dd.MM.yyyy")); pair(options.TimeLabel, when.ToString("HH:mm"));
        // A batch id longer than the room after the label and one space is cut. The cut never goes
        // below 8 characters: with a 34-wide roll and a 10-character label, a 36-character id is
        // cut to 23.
        pair(options.ReceiptNumberLabel, batch.Length > width - options.ReceiptNumberLabel.Length - 1 ? batch.Substring(0, Math.Max(8, width - options.ReceiptNumberLabel.Length - 1)) : batch);
        string party = sales[0].Party;
        PartyCard customer = data.Parties.FirstOrDefault(p => p.Id == party);
        // The walk-in retail party never gets a customer line, even when ShowCustomer is set.
        if (options.ShowCustomer && customer != null && party != BusinessData.RetailParty) pair(options.CustomerLabel, customer.Name);
        b.AppendLine(new string('-', width));
        decimal subtotal = 0, grand = 0, net = 0, vat = 0;
        foreach (Entry s in sales)
        {
            ItemCard item = data.Items.FirstOrDefault(i => i.Id == s.Item);
            b.AppendLine(item == null ? s.Item : item.Name);
            // The line shows the gross before the discount. The totals add both the gross before
            // and the gross after the discount, so the subtotal minus the grand total is the
            // discount printed below.
            TaxResult before = TaxMath.Calculate(s.Qty * s.Price, 0, s.VatRate, s.TaxIncluded), after = TaxMath.Calculate(s.Qty * s.Price, s.Discount, s.VatRate, s.TaxIncluded);
            pair("  " + s.Qty.ToString("0.###", tr) + " " + (item == null ? "" : item.Unit ?? "") + " x " + s.Price.ToString("N2", tr) + " %" + s.VatRate.ToString("0.##", tr), money(before.Gross));
            subtotal += before.Gross; grand += after.Gross; net += after.Net; vat += after.Vat;
        }
        b.AppendLine(new string('-', width));
        pair(options.ProductCountLabel, sales.Count + " satır / " + sales.Sum(s => s.Qty).ToString("0.###", tr));
        pair(options.SubtotalLabel, money(subtotal));
        if (subtotal != grand) pair(options.DiscountLabel, money(subtotal - grand));
        pair(options.TaxBaseLabel, money(net));
        pair(options.VatLabel, money(vat));
        pair(options.GrandTotalLabel, money(grand));
        // The amount paid is the sum of uncancelled cash and card collection entries in the same
        // batch.
        decimal paid = data.Entries.Where(e => e.Group == batch && (e.Type == "Tahsilat" || e.Type == "Kart tahsilatı") && !e.Cancelled).Sum(e => e.Amount);
        pair(options.PaymentLabel, money(paid));
        // The credit line appears only when the paid amount is less than the grand total.
        if (grand - paid > 0) pair(options.CreditLabel, money(grand - paid));
        b.AppendLine(new string('-', width));
        center(options.Thanks); center(options.Notice); center(options.Website);
        return b.ToString();
    }
}

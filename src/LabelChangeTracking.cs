using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public static class LabelChangeTracking
{
    // Yayım imzası yalnız etikette görünen içeriktir. Stok gibi yazıcıda görünmeyen alanlarda
    // gereksiz "değişti" uyarısı yok; barkod, ad, fiyat veya birim değişince var.
    public static string Signature(ProductLabelContent item)
    {
        // Fields are joined before hashing, so a null field and an empty one give the same
        // signature. The price uses invariant "0.00", so 12.5 and 12.50 match on any machine
        // culture.
        return WireJson.Hash(WireJson.Encode(new[] { item.Name ?? "", item.Barcode ?? "", item.Unit ?? "", item.Price.ToString("0.00", CultureInfo.InvariantCulture) }));
    }

    public static string Status(string id, ProductLabelContent item, IEnumerable<LabelPriceStamp> stamps)
    {
        var last = (stamps ?? Enumerable.Empty<LabelPriceStamp>()).LastOrDefault(x => x.Item == id);
        // Only the newest stamp for the id counts.
        return last == null ? "Henüz onaylanmadı" : last.Signature == Signature(item) ? "Güncel" : "Etiket değişti";
    }

    public static List<LabelPriceStamp> Confirm(
        IEnumerable<LabelPriceStamp> previous,
        IEnumerable<KeyValuePair<string, ProductLabelContent>> selected)
    {
        // Duplicate stamps collapse to the newest one per item. Confirming an item replaces its
        // stamp.
        var latest = (previous ?? Enumerable.Empty<LabelPriceStamp>()).GroupBy(x => x.Item).ToDictionary(g => g.Key, g => g.Last());
        foreach (var pair in selected)
            latest[pair.Key] = new LabelPriceStamp { Item = pair.Key, Signature = Signature(pair.Value), ConfirmedUtc = DateTime.UtcNow };
        return latest.Values.ToList();
    }

    /// <summary>Marks the labels of the given items as checked in the stamp list with the content now shown.</summary>
    public static void ConfirmLabelsChecked(IEnumerable<string> ids, ProductLabelContent item, ProductLabelTemplate template, List<LabelPriceStamp> stamps)
    {
        var confirmed = Confirm(stamps, ids.Select(id => new KeyValuePair<string, ProductLabelContent>(id, item)));
        stamps.Clear(); stamps.AddRange(confirmed);
    }
}

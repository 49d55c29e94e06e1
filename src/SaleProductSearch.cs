using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>How a search text matched a product, best first.</summary>
public enum SaleBarcodeMatch { Exact, Code, Name, Words }

/// <summary>One search hit: the matched record, how it matched and the barcode that ties it to other lists.</summary>
public sealed class SaleProductMatch<T> where T : class
{
    public T Resolved; public SaleBarcodeMatch Kind; public string Barcode;
    Func<T, string> barcodeOf;
    internal SaleProductMatch(T item, SaleBarcodeMatch kind, Func<T, string> barcode) { Resolved = item; Kind = kind; barcodeOf = barcode; Barcode = barcode(item); }
    /// <summary>The record of the same barcode in another list, or null.</summary>
    public T Find(IEnumerable<T> list) { return list.FirstOrDefault(x => barcodeOf(x) == Barcode); }
}

/// <summary>
/// Finds sale products by barcode, code or name. An exact barcode comes first, then code, then
/// names that contain the whole text, then names holding every word of it ("su 1").
/// </summary>
public static class SaleProductSearch
{
    public static List<SaleProductMatch<ItemCard>> Find(IEnumerable<ItemCard> items, string query) { return Find(items, query, x => x.Barcode, x => x.Id, x => x.Name); }
    internal static List<SaleProductMatch<Product>> Find(IEnumerable<Product> items, string query) { return Find(items, query, x => x.Barcode, x => x.Code, x => x.Name); }

    static List<SaleProductMatch<T>> Find<T>(IEnumerable<T> items, string query, Func<T, string> barcode, Func<T, string> code, Func<T, string> name) where T : class
    {
        string q = (query ?? "").Trim();
        var all = (items ?? Enumerable.Empty<T>()).ToList();
        if (q.Length == 0) return all.Select(x => new SaleProductMatch<T>(x, SaleBarcodeMatch.Name, barcode)).ToList();
        string[] words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var found = new List<SaleProductMatch<T>>();
        foreach (var x in all)
        {
            string n = name(x) ?? "";
            SaleBarcodeMatch? kind = string.Equals(barcode(x), q, StringComparison.Ordinal) ? SaleBarcodeMatch.Exact
                : string.Equals(code(x), q, StringComparison.OrdinalIgnoreCase) ? SaleBarcodeMatch.Code
                : n.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0 ? SaleBarcodeMatch.Name
                : words.All(w => (n + " " + code(x) + " " + barcode(x)).IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0) ? SaleBarcodeMatch.Words
                : (SaleBarcodeMatch?)null;
            if (kind.HasValue) found.Add(new SaleProductMatch<T>(x, kind.Value, barcode));
        }
        return found.OrderBy(m => m.Kind).ToList();
    }

    public static string DescribeMatch<T>(SaleProductMatch<T> match) where T : class
    {
        switch (match.Kind)
        {
            case SaleBarcodeMatch.Exact: return "Barkod tam eşleşti";
            case SaleBarcodeMatch.Code: return "Stok kodu eşleşti";
            case SaleBarcodeMatch.Name: return "Ürün adında geçiyor";
            default: return "Bütün kelimeler geçiyor";
        }
    }
}
